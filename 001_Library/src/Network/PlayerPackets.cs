using System.Drawing;

namespace Library.Network.ClientPackets
{
    /// <summary>The player menu's Inspect: asks for what the server shows of player <see cref="ObjectID"/>.</summary>
    public sealed class Inspect : Packet
    {
        public uint ObjectID { get; set; }
    }

    /// <summary>A dead user gets up in town, free (ReviveDialog, AutoHuntManager).</summary>
    public sealed class TownRevive : Packet
    {
    }

    /// <summary>A dead user gets up where they fell, for 50 GameGold (ReviveDialog).</summary>
    public sealed class LocalRevive : Packet
    {
    }

    /// <summary>The guide book's boat to Bichon Province (IslandTravel).</summary>
    public sealed class GuideBookBichonProvinceTravel : Packet
    {
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>What the server shows of an inspected player.</summary>
    public sealed class InspectInfo : Packet
    {
        public string Name { get; set; }
        public MirClass Class { get; set; }
        public MirGender Gender { get; set; }
        public int Level { get; set; }
        public string MapName { get; set; }
        public List<ClientUserItem> Equipment { get; set; }
    }

    /// <summary>Player or monster <see cref="ObjectID"/> died (the user's own death opens the revive window).</summary>
    public sealed class ObjectDied : Packet
    {
        public uint ObjectID { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
    }

    /// <summary>Player <see cref="ObjectID"/> got up at <see cref="Location"/> with <see cref="CurrentHP"/>.</summary>
    public sealed class ObjectRevive : Packet
    {
        public uint ObjectID { get; set; }
        public Point Location { get; set; }
        public int CurrentHP { get; set; }
    }

    public sealed class GameGoldChanged : Packet
    {
        public long GameGold { get; set; }
    }

    /// <summary>Whether the guide book may send the user to Bichon Province now.</summary>
    public sealed class GuideBookTravelState : Packet
    {
        public bool Unlocked { get; set; }
    }

    /// <summary>The boat leaves for <see cref="DestinationMap"/>; the user arrives after IslandTravel.DurationMilliseconds.</summary>
    public sealed class IslandTravelStart : Packet
    {
        public int DestinationMap { get; set; }
    }

    /// <summary>The user is now on map <see cref="MapIndex"/> at <see cref="Location"/>; the objects there follow.</summary>
    public sealed class MapChanged : Packet
    {
        public int MapIndex { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
    }
}
