namespace Launcher
{
    /// <summary>One entry of the server-list service's {"items":[...]}; the names are its JSON names.</summary>
    public class ServerInfo
    {
        public int id { get; set; }
        public string name { get; set; } = string.Empty;
        public string zone_host { get; set; } = string.Empty;
        public int zone_port { get; set; }
    }
}
