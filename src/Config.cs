namespace UOLauncher
{
    public static class Config
    {
        // ── settings ─────────────────────────────────────────────────────────────
        public static string ClientInstallPath { get; set; } = @"%LOCALAPPDATA%\UOLauncher\Client";

        // Relative to the install folder, backslash form ("Data\options.cfg" or a folder prefix "Data\").
        public static string[] ProtectedPaths { get; set; } = [];

        public static string UpdateBaseUrl { get; set; } = "https://updates.example/Downloads";
    }
}
