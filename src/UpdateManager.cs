/*
 * Keeps a locally installed client in step with a remote copy by comparing a trimmed version
 * string fetched over HTTP with a version file in the install folder. When they differ, it
 * downloads a zip to the temp folder, extracts it into the install folder, records the new version
 * and deletes the zip. Progress, status text and timestamped log lines go out through three
 * events. Progress runs 0–90 while downloading and 90–100 while extracting, and -1 means the total
 * size is unknown. CheckUpdateStatusAsync only classifies, and RunUpdateCheckAsync can reuse the
 * version it returned to skip a second request.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UOLauncher
{
    public class UpdateManager
    {
        public enum UpdateStatus { UpToDate, UpdateAvailable, NotInstalled, NoConnection }

        public event Action<string>? LogMessage;
        public event Action<int>? ProgressChanged;
        public event Action<string>? StatusChanged;

        /// <summary>
        /// Expanded on every access, so the derived paths below follow the current environment.
        /// </summary>
        private string InstallRoot => Environment.ExpandEnvironmentVariables(Config.ClientInstallPath);
        private string LocalVersionPath => Path.Combine(InstallRoot, "version.txt");
        /// <summary>
        /// Fixed file name, so File.Create in the download truncates any zip left by an earlier
        /// run.
        /// </summary>
        private string TempZipPath => Path.Combine(Path.GetTempPath(), "client_update.zip");
        /// <summary>
        /// Shared client with no timeout, so long downloads are not cut off after HttpClient's
        /// default 100 seconds; only the cancellation token stops a request.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

        // ── public ───────────────────────────────────────────────────────────────
        public async Task<(UpdateStatus status, string remoteVersion)> CheckUpdateStatusAsync(
            CancellationToken ct = default)
        {
            // Any exception, including file errors reading the local version, is reported as
            // NoConnection.
            try
            {
                var remoteVersion = await FetchRemoteVersionAsync(ct);
                var localVersion = ReadLocalVersion();

                // Checked before comparing, so a missing folder or an empty or missing version
                // file is reported as NotInstalled rather than UpdateAvailable.
                if (!Directory.Exists(InstallRoot) || string.IsNullOrEmpty(localVersion))
                    return (UpdateStatus.NotInstalled, remoteVersion);

                // Plain ordinal inequality, not ordering: a remote "1.2" against local "1.10" also
                // counts as an update.
                if (remoteVersion != localVersion)
                    return (UpdateStatus.UpdateAvailable, remoteVersion);

                return (UpdateStatus.UpToDate, remoteVersion);
            }
            catch
            {
                // Any failure → return NoConnection, let caller decide what to do
                return (UpdateStatus.NoConnection, "");
            }
        }

        /// <summary>
        /// Returns true when nothing was needed or the update finished, and false on cancellation
        /// or any error; failures are reported through events, not thrown.
        /// </summary>
        public async Task<bool> RunUpdateCheckAsync(string? knownRemoteVersion = null, CancellationToken ct = default)
        {
            try
            {
                string remoteVersion = knownRemoteVersion ?? await FetchRemoteVersionAsync(ct);
                string localVersion = ReadLocalVersion();

                // A folder without a version file reads as "", which differs from a non-empty
                // remote version, so the full update runs.
                if (remoteVersion == localVersion && Directory.Exists(InstallRoot))
                {
                    SetProgress(100);
                    return true;
                }

                Log("Starting update...");
                await DownloadZipAsync(ct);
                Log("Extracting client archive...");
                ExtractZip();
                // Written only after extraction succeeds, so a failed extraction leaves the old
                // version recorded and the next run retries.
                SaveLocalVersion(remoteVersion);
                // Errors here are logged and swallowed, so a leftover zip does not turn a finished
                // update into a failure.
                DeleteTempZip();
                Log($"Update complete! Version {remoteVersion} installed.");
                SetProgress(100);
                return true;
            }
            catch (OperationCanceledException)
            {
                // This catch must stay before the general one, because OperationCanceledException
                // is also an Exception.
                Log("Update cancelled by user.");
                SetStatus("Cancelled.");
                return false;
            }
            catch (Exception ex)
            {
                Log($"ERROR: {ex.Message}");
                SetStatus($"Update failed: {ex.Message}");
                return false;
            }
        }

        // ── private ──────────────────────────────────────────────────────────────
        private async Task<string> FetchRemoteVersionAsync(CancellationToken ct)
        {
            string raw = await _http.GetStringAsync($"{Config.UpdateBaseUrl}/version.txt", ct);
            // Trimming lets a server reply of "1.0\n" match a local "1.0".
            return raw.Trim();
        }

        private string ReadLocalVersion()
        {
            if (!File.Exists(LocalVersionPath)) return string.Empty;
            return File.ReadAllText(LocalVersionPath).Trim();
        }

        private void SaveLocalVersion(string version)
        {
            Directory.CreateDirectory(InstallRoot);
            File.WriteAllText(LocalVersionPath, version);
        }

        private async Task DownloadZipAsync(CancellationToken ct)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk in
            // chunks instead of being buffered in memory.
            using var response = await _http.GetAsync(
                $"{Config.UpdateBaseUrl}/client.zip", HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // -1 when the server sends no Content-Length, which selects the indeterminate branches
            // below.
            long totalBytes = response.Content.Headers.ContentLength ?? -1;
            long received = 0;

            await using var fileStream = File.Create(TempZipPath);
            await using var remoteStream = await response.Content.ReadAsStreamAsync(ct);

            byte[] buffer = new byte[128 * 1024]; // 128 KB buffer
            int bytesRead;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // MinValue makes the first chunk report at once; after that, reports are throttled to
            // about every 100 ms.
            var lastReportTime = DateTime.MinValue;

            SetStatus("Connecting...");
            SetProgress(0);

            while ((bytesRead = await remoteStream.ReadAsync(buffer, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                received += bytesRead;

                if ((DateTime.Now - lastReportTime).TotalMilliseconds > 100)
                {
                    lastReportTime = DateTime.Now;
                    double elapsed = sw.Elapsed.TotalSeconds;
                    // Average speed since the start: 5 MB in 2 s gives 2.5 MB/s, while 0.5 MB/s is
                    // shown as 512 KB/s.
                    double mbps = elapsed > 0 ? (received / 1024.0 / 1024.0) / elapsed : 0;
                    string speedStr = mbps > 1 ? $"{mbps:F1} MB/s" : $"{mbps * 1024:F0} KB/s";

                    string sizeInfo = totalBytes > 0
                        ? $"{FormatBytes(received)} / {FormatBytes(totalBytes)} ({speedStr})"
                        : $"{FormatBytes(received)} ({speedStr})";

                    if (totalBytes > 0)
                    {
                        // Maps the download onto 0–90 using long arithmetic: 50 MB of 200 MB gives
                        // 50*90/200 = 22.
                        int pct = (int)(received * 90 / totalBytes);
                        SetProgress(pct);
                    }
                    else
                    {
                        SetProgress(-1);
                    }

                    SetStatus(sizeInfo);
                }
            }

            Log($"Download finished. File size: {FormatBytes(received)}");
            // Forced to 90 because the throttled updates may have stopped short of it.
            SetProgress(90);
        }

        private void ExtractZip()
        {
            Directory.CreateDirectory(InstallRoot);

            using var archive = ZipFile.OpenRead(TempZipPath);
            int totalEntries = archive.Entries.Count;
            int processed = 0;

            string rootFull = Path.GetFullPath(InstallRoot);
            // The trailing separator keeps a sibling folder such as "Game2" from passing as inside
            // root "Game".
            string rootPrefix = Path.EndsInDirectorySeparator(rootFull)
                ? rootFull
                : rootFull + Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                // GetFullPath resolves ".." segments, so the check below sees the real target
                // path.
                string destPath = Path.GetFullPath(Path.Combine(rootFull, entry.FullName));

                // Anything outside the root, other than the root itself, aborts the whole
                // extraction, and entries already written stay on disk.
                if (!destPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Path.TrimEndingDirectorySeparator(destPath),
                                   Path.TrimEndingDirectorySeparator(rootFull),
                                   StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Archive entry '{entry.FullName}' is outside the install folder.");
                }

                // An empty Name marks a directory entry, whose full name ends with a slash.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destPath);
                }
                else
                {
                    string dir = Path.GetDirectoryName(destPath)!;
                    Directory.CreateDirectory(dir);

                    bool skip = false;
                    // Protection only applies to files that already exist, so a fresh install
                    // still gets protected files; the match is a case-insensitive prefix test on
                    // the entry's relative name with '/' turned into '\'.
                    if (File.Exists(destPath))
                    {
                        foreach (var protectedPath in Config.ProtectedPaths)
                        {
                            if (entry.FullName.Replace('/', '\\')
                                            .StartsWith(protectedPath, StringComparison.OrdinalIgnoreCase))
                            {
                                Log($"Skipping protected file: {entry.FullName}");
                                skip = true;
                                break;
                            }
                        }
                    }

                    if (!skip)
                    {
                        entry.ExtractToFile(destPath, overwrite: true);
                    }
                }

                processed++;
                // For example, 25 of 50 entries gives 90 + 250/50 = 95; an empty archive never
                // enters the loop, so there is no division by zero.
                int pct = 90 + (int)(processed * 10L / totalEntries);
                SetProgress(pct);
            }

            Log($"Extracted {totalEntries} entries to: {InstallRoot}");
        }

        private void DeleteTempZip()
        {
            try
            {
                if (File.Exists(TempZipPath))
                {
                    File.Delete(TempZipPath);
                    Log("Temporary ZIP file deleted.");
                }
            }
            catch (Exception ex)
            {
                Log($"Warning: Could not delete temp ZIP: {ex.Message}");
            }
        }

        private static string FormatBytes(long bytes)
        {
            // The thresholds are strictly greater-than, so exactly 1024 bytes prints as "1024 B".
            if (bytes > 1_073_741_824) return $"{bytes / 1_073_741_824.0:F1} GB";
            if (bytes > 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
            if (bytes > 1_024) return $"{bytes / 1_024.0:F1} KB";
            return $"{bytes} B";
        }

        // ── event helpers ─────────────────────────────────────────────────────────
        private void Log(string msg)
            => LogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");

        /// <summary>
        /// Clamping keeps -1 as the unknown-progress signal and caps everything else at 100.
        /// </summary>
        private void SetProgress(int pct)
            => ProgressChanged?.Invoke(Math.Clamp(pct, -1, 100));

        private void SetStatus(string msg)
            => StatusChanged?.Invoke(msg);
    }
}
