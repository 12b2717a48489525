using System.Drawing;

namespace Library.Network.ClientPackets
{
    /// <summary>Auto-hunt switched on or off (AutoHuntDialog); the server counts the user's auto-time down while it is on.</summary>
    public sealed class SetAutoHunt : Packet
    {
        public bool Enabled { get; set; }
    }

    /// <summary>A worn Sorcery Ring takes the user to map <see cref="Index"/> at <see cref="Location"/> (a free cell when that one isn't).</summary>
    public sealed class TeleportRing : Packet
    {
        public Point Location { get; set; }
        public int Index { get; set; }
    }

    /// <summary>Sells the linked bag items to the open Sell page's NPC.</summary>
    public sealed class NPCSell : Packet
    {
        public List<CellLinkInfo> Links { get; set; } = new List<CellLinkInfo>();
    }

    /// <summary>Buys <see cref="Amount"/> of the open page's good <see cref="Index"/>.</summary>
    public sealed class NPCBuy : Packet
    {
        public int Index { get; set; }
        public long Amount { get; set; }
        public bool GuildFunds { get; set; }
    }

    /// <summary>The user strikes whatever stands next to it in <see cref="Direction"/>.</summary>
    public sealed class Attack : Packet
    {
        public MirDirection Direction { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>The user's auto-hunt time left, in seconds.</summary>
    public sealed class AutoTimeChanged : Packet
    {
        public long AutoTime { get; set; }
    }

    /// <summary>The user stepped into or out of the town's safe zone.</summary>
    public sealed class SafeZoneChanged : Packet
    {
        public bool InSafeZone { get; set; }
    }

    /// <summary>The user's gold after a sale or purchase.</summary>
    public sealed class GoldChanged : Packet
    {
        public long Gold { get; set; }
    }

    /// <summary>The user's storage, sent when the game starts (the storage keeper's page shows it in StorageBox).</summary>
    public sealed class StorageItems : Packet
    {
        public List<ClientUserItem> Items { get; set; } = new List<ClientUserItem>();
        public int Size { get; set; }
    }
}
