/*
 * Copies the update URL, install folder and any protected paths from the arguments into Config,
 * echoes the updater's events to the console, and updates only a missing or outdated client.
 */
using UOLauncher;
using static UOLauncher.UpdateManager;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- UPDATE_URL INSTALL_FOLDER [PROTECTED_PATH...]");
    return 1;
}

Config.UpdateBaseUrl = args[0];
Config.ClientInstallPath = args[1];
Config.ProtectedPaths = args[2..];

using var cts = new CancellationTokenSource();
// Setting Cancel keeps Ctrl+C from ending the process, so the token stops the work instead.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

var updater = new UpdateManager();
updater.LogMessage += Console.WriteLine;
updater.StatusChanged += s => Console.WriteLine($"status: {s}");
updater.ProgressChanged += p => Console.WriteLine($"progress: {p}%");

var (status, remoteVersion) = await updater.CheckUpdateStatusAsync(cts.Token);
Console.WriteLine($"{status} {remoteVersion}");

if (status is UpdateStatus.NotInstalled or UpdateStatus.UpdateAvailable)
    return await updater.RunUpdateCheckAsync(remoteVersion, cts.Token) ? 0 : 1;
return status == UpdateStatus.NoConnection ? 1 : 0;
