using Library.Mythic;

namespace Library.Network.ClientPackets
{
    /// <summary>Asks for the catalogue and run (RequestState), starts DungeonId with the key in bag slot KeyInventorySlot, abandons the run or claims its chest.</summary>
    public sealed class MythicCommand : Packet
    {
        public MythicCommandAction Action { get; set; }
        public int DungeonId { get; set; }
        public int KeyInventorySlot { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>The dungeons the server offers; sent when the game starts and on RequestState.</summary>
    public sealed class MythicCatalog : Packet
    {
        public List<ClientMythicDungeonInfo> Dungeons { get; set; } = new List<ClientMythicDungeonInfo>();
    }

    /// <summary>The player's run whenever it changes (an inactive one when there is none).</summary>
    public sealed class MythicRunUpdate : Packet
    {
        public ClientMythicRunInfo Run { get; set; }
    }

    /// <summary>The answer to a MythicCommand: accepted or why not.</summary>
    public sealed class MythicCommandResult : Packet
    {
        public string RequestId { get; set; }
        public string Message { get; set; }
        public bool Accepted { get; set; }
    }
}
