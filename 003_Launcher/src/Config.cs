using Library;

namespace Launcher
{
    /// <summary>
    /// The launcher's settings. Settings.ini is shared with the client: ServerIP and ServerPort are
    /// the client's [Network] IPAddress and Port, so the server picked here is where it connects.
    /// </summary>
    [ConfigPath("Settings.ini")]
    public static class Config
    {
        [ConfigSection("Launcher")]
        public static string ServerListFile { get; set; } = "ServerList.json";

        [ConfigSection("Launcher")]
        public static string ServerListUrl { get; set; } = "http://127.0.0.1:7080/servers";

        [ConfigSection("Launcher")]
        public static bool UseLogin { get; set; }

        [ConfigSection("Launcher")]
        public static string Username { get; set; } = string.Empty;

        [ConfigSection("Launcher")]
        public static string Password { get; set; } = string.Empty;

        [ConfigSection("Network", Key = "IPAddress")]
        public static string ServerIP { get; set; } = "127.0.0.1";

        [ConfigSection("Network", Key = "Port")]
        public static int ServerPort { get; set; } = 7000;
    }
}
