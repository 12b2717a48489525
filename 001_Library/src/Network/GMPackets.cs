using System.Drawing;

namespace Library.Network.ClientPackets
{
    /// <summary>
    /// The GM panel's poll (no Operation) or one operation of GMCommandCatalog with its arguments;
    /// the answer is a GMPanelData for the same filter, page and selection.
    /// </summary>
    public sealed class GMPanelRequest : Packet
    {
        public string Search { get; set; } = string.Empty;
        public bool IncludeOffline { get; set; }
        public int Page { get; set; }
        public string SelectedName { get; set; } = string.Empty;
        /// <summary>Positive for an operation: the answer carries it back.</summary>
        public int Sequence { get; set; }
        public string Operation { get; set; }
        public List<string> Arguments { get; set; } = new List<string>();
    }

    /// <summary>An admin asks to watch the named online player (C.Logout leaves).</summary>
    public sealed class ObserverRequest : Packet
    {
        public string Name { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>The server's figures, a page of its players and the result of the operation with Sequence (when positive).</summary>
    public sealed class GMPanelData : Packet
    {
        public int Sequence { get; set; }
        public string ActionMessage { get; set; }
        public bool ActionSucceeded { get; set; }

        public string Search { get; set; } = string.Empty;
        public bool IncludeOffline { get; set; }
        public int Page { get; set; }
        public int TotalPlayers { get; set; }
        public List<GMOnlinePlayerInfo> Players { get; set; } = new List<GMOnlinePlayerInfo>();
        /// <summary>The selected player, when the request named one that exists.</summary>
        public List<GMOnlinePlayerInfo> Selection { get; set; } = new List<GMOnlinePlayerInfo>();

        public int OnlineCount { get; set; }
        public int ConnectionCount { get; set; }
        public int ObserverCount { get; set; }
        public long MemoryBytes { get; set; }
        public long ConnectionDelay { get; set; }
        public long SaveDelay { get; set; }
        public long DownloadSpeed { get; set; }
        public long UploadSpeed { get; set; }
        public TimeSpan Uptime { get; set; }
        public string TimeOfDayLabel { get; set; }
        public bool AllowLogin { get; set; }
        public bool AllowNewAccount { get; set; }
        public bool AutoActivateAccounts { get; set; }

        public bool OwnGameMaster { get; set; }
        public bool OwnSuperman { get; set; }
        public bool OwnObserver { get; set; }
        public int CurrentAura { get; set; }
        /// <summary>Latest GM operations, newest first.</summary>
        public List<string> Activity { get; set; } = new List<string>();
    }

    public sealed class GMOnlinePlayerInfo
    {
        public string Name { get; set; }
        public string Account { get; set; }
        public bool Online { get; set; }
        public int Level { get; set; }
        public MirClass Class { get; set; }
        public string Guild { get; set; }
        public int MapIndex { get; set; }
        public string MapName { get; set; }
        public Point Location { get; set; }
        public int Health { get; set; }
        public int Mana { get; set; }
        public long Gold { get; set; }
        public long GameGold { get; set; }
        public int Ping { get; set; }
        public string IPAddress { get; set; }
        public bool Activated { get; set; }
        public bool Admin { get; set; }
        public DateTime LastLogin { get; set; }
        public bool Banned { get; set; }
        public DateTime BanExpiry { get; set; }
        public string BanReason { get; set; }
        public DateTime ChatBanExpiry { get; set; }
        public DateTime GlobalBanExpiry { get; set; }
        public bool GameMaster { get; set; }
        public bool Superman { get; set; }
        public bool Observer { get; set; }
    }

    /// <summary>A visual effect on a map cell (the demon lord's rings, collapses, meteors…).</summary>
    public sealed class MapEffect : Packet
    {
        public Effect Effect { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
    }

    /// <summary>A visual effect on an object, which follows it.</summary>
    public sealed class ObjectEffect : Packet
    {
        public uint ObjectID { get; set; }
        public Effect Effect { get; set; }
    }

    /// <summary>The weather of the user's map by name (Clear, Rain, Storm, Snow, Fog, BloodRain, Meteor, SandStorm, Cyclone, Tornado).</summary>
    public sealed class MapWeather : Packet
    {
        public string Weather { get; set; }
    }
}
