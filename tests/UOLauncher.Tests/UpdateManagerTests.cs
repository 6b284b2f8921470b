/*
 * Runs UpdateManager against a local HttpListener serving what Publish put in _files, with Config
 * aimed at it and at a temporary install folder. Each test publishes a version and an in-memory
 * zip, seeds install files, calls the manager, then checks the folder, the recorded requests or
 * the raised events. Dispose closes the listener, ending the serving loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static UOLauncher.UpdateManager;

namespace UOLauncher.Tests
{
    // One class: Config is static and the temporary zip path is fixed, so these tests run one at a time.
    public class UpdateManagerTests : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Response bodies keyed by request path; a path not in it gets a 404.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new();
        /// <summary>
        /// Every requested path, so a test can prove a download never happened.
        /// </summary>
        private readonly List<string> _requests = new();
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly UpdateManager _manager = new();
        private string Install => Path.Combine(_dir, "client");

        public UpdateManagerTests()
        {
            // Binds port 0 to let the system pick a free loopback port, then releases it so the
            // listener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Not awaited: the loop serves requests in the background for the lifetime of the
            // test.
            _ = ServeAsync();
            // Publish stores files under /Downloads, matching this base URL's path.
            Config.UpdateBaseUrl = $"http://127.0.0.1:{port}/Downloads";
            Config.ClientInstallPath = Install;
            Config.ProtectedPaths = [];
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(_dir, true);
        }

        // ── status ───────────────────────────────────────────────────────────────
        [Fact]
        public async Task Status_ComparesInstalledVersionWithServer()
        {
            // Nothing is published yet, so the version request gets a 404 and no remote version is
            // reported.
            Assert.Equal((UpdateStatus.NoConnection, ""), await _manager.CheckUpdateStatusAsync());
            Publish("2.0");
            Assert.Equal((UpdateStatus.NotInstalled, "2.0"), await _manager.CheckUpdateStatusAsync());
            WriteInstalled("version.txt", "1.0");
            Assert.Equal((UpdateStatus.UpdateAvailable, "2.0"), await _manager.CheckUpdateStatusAsync());
            // Surrounding spaces and a CRLF in the installed version still count as a match.
            WriteInstalled("version.txt", " 2.0\r\n");
            Assert.Equal((UpdateStatus.UpToDate, "2.0"), await _manager.CheckUpdateStatusAsync());
        }

        // ── install and update ───────────────────────────────────────────────────
        [Fact]
        public async Task Install_ExtractsArchiveAndWritesVersion()
        {
            // The trailing slash makes Logs/ a directory entry, which must become an empty folder.
            Publish("2.0", ("client.txt", "root"), ("Logs/", ""), ("Data/Maps/map.dat", "map"));
            int progress = -1;
            _manager.ProgressChanged += p => progress = p;

            Assert.True(await _manager.RunUpdateCheckAsync());
            Assert.Equal("root", Read("client.txt"));
            Assert.True(Directory.Exists(Path.Combine(Install, "Logs")));
            Assert.Equal("map", Read("Data/Maps/map.dat"));
            Assert.Equal("2.0", Read("version.txt"));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "client_update.zip")));
            Assert.Equal(100, progress);
        }

        [Fact]
        public async Task Update_KeepsExistingProtectedFilesOnly()
        {
            WriteInstalled("version.txt", "1.0");
            WriteInstalled("client.txt", "old");
            WriteInstalled("Data/options.cfg", "mine");
            // Backslash prefix form, while zip entries use forward slashes; only files already on
            // disk are kept, so macros.txt is still installed.
            Config.ProtectedPaths = [@"Data\"];
            Publish("2.0", ("client.txt", "new"), ("Data/options.cfg", "theirs"), ("Data/macros.txt", "defaults"));
            var log = new List<string>();
            _manager.LogMessage += log.Add;

            Assert.True(await _manager.RunUpdateCheckAsync());
            Assert.Equal("mine", Read("Data/options.cfg"));
            Assert.Contains(log, l => l.EndsWith("Skipping protected file: Data/options.cfg"));
            Assert.Equal("defaults", Read("Data/macros.txt"));
            Assert.Equal("new", Read("client.txt"));
        }

        [Fact]
        public async Task Update_DoesNothingWhenUpToDate()
        {
            WriteInstalled("version.txt", "2.0");
            Publish("2.0", ("client.txt", "new"));

            Assert.True(await _manager.RunUpdateCheckAsync());
            // Matching versions must not trigger a download of the archive.
            Assert.DoesNotContain("/Downloads/client.zip", _requests);
            Assert.False(File.Exists(Path.Combine(Install, "client.txt")));
        }

        // ── failures ─────────────────────────────────────────────────────────────
        [Fact]
        public async Task Update_ReportsFailureAndCancellation()
        {
            string? status = null;
            _manager.StatusChanged += s => status = s;

            // An entry that climbs out of the install folder must fail the update without writing
            // outside it.
            Publish("2.0", ("../outside.txt", "escaped"));
            Assert.False(await _manager.RunUpdateCheckAsync());
            Assert.StartsWith("Update failed:", status);
            Assert.False(File.Exists(Path.Combine(_dir, "outside.txt")));

            // With the archive gone the download gets a 404, which must also surface as a failure.
            _files.Remove("/Downloads/client.zip");
            status = null;
            Assert.False(await _manager.RunUpdateCheckAsync());
            Assert.StartsWith("Update failed:", status);

            // An already-cancelled token is reported with its own status rather than as a failure.
            Assert.False(await _manager.RunUpdateCheckAsync(ct: new CancellationToken(true)));
            Assert.Equal("Cancelled.", status);
        }

        // ── helpers ──────────────────────────────────────────────────────────────
        private void Publish(string version, params (string name, string content)[] entries)
        {
            var zip = new MemoryStream();
            // Disposing the archive first writes its central directory; leaveOpen keeps the stream
            // for ToArray.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var (name, content) in entries)
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write(content);
                }
            // Served with a trailing newline, so a match needs the version trimmed.
            _files["/Downloads/version.txt"] = Encoding.UTF8.GetBytes(version + "\n");
            _files["/Downloads/client.zip"] = zip.ToArray();
        }

        private void WriteInstalled(string name, string content)
        {
            string path = Path.Combine(Install, name);
            // Creates parent folders so nested names like Data/options.cfg can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }

        private string Read(string name) => File.ReadAllText(Path.Combine(Install, name));

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener this throws, ending the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url!.AbsolutePath;
                lock (_requests) _requests.Add(path);
                if (_files.TryGetValue(path, out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it, with the 404 status when no body was written.
                context.Response.Close();
            }
        }
    }
}
