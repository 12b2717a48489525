namespace Library.Network.ClientPackets
{
    /// <summary>
    /// Cutting (CraftRecipeId set: the materials make the recipe's gem) or combining (no recipe:
    /// three equal gems make one of the next tier). Materials, MaterialIndexes and
    /// MaterialPurities pair by position.
    /// </summary>
    public sealed class NPCSocketCombine : Packet
    {
        public long OperationId { get; set; }
        public string CraftRecipeId { get; set; }
        public int ExpectedResultInfoIndex { get; set; }
        public List<CellLinkInfo> Materials { get; set; } = new List<CellLinkInfo>();
        public List<int> MaterialIndexes { get; set; } = new List<int>();
        public List<int> MaterialPurities { get; set; } = new List<int>();
    }

    /// <summary>Sets the gem into the target's socket (a shape 0 gem opens the socket instead).</summary>
    public sealed class NPCSocket : Packet
    {
        public long OperationId { get; set; }
        public CellLinkInfo Target { get; set; }
        public CellLinkInfo Gem { get; set; }
        public int Socket { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>The outcome of a cut or a combination: the bag slots emptied and the items changed or made.</summary>
    public sealed class NPCSocketCombine : Packet
    {
        public long OperationId { get; set; }
        public bool Accepted { get; set; }
        public string Message { get; set; }
        public List<int> ClearedSlots { get; set; } = new List<int>();
        public List<ClientUserItem> Items { get; set; } = new List<ClientUserItem>();
        public int ResultSlot { get; set; } = -1;
    }

    /// <summary>The outcome of a socketing: the gem's slot emptied or shrunk, the target with its new sockets.</summary>
    public sealed class NPCSocket : Packet
    {
        public long OperationId { get; set; }
        public bool Accepted { get; set; }
        public string Message { get; set; }
        public List<int> ClearedSlots { get; set; } = new List<int>();
        public List<ClientUserItem> Items { get; set; } = new List<ClientUserItem>();
    }

    /// <summary>The gem recipes the character has learned; LearnedId names the one just learned.</summary>
    public sealed class GemRecipes : Packet
    {
        public List<string> Recipes { get; set; } = new List<string>();
        public string LearnedId { get; set; }
    }

    /// <summary>The character's professions, sent when the game starts.</summary>
    public sealed class Professions : Packet
    {
        public List<ClientProfessionInfo> ProfessionList { get; set; } = new List<ClientProfessionInfo>();
    }
}
