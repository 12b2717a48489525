namespace Library.Network.ClientPackets
{
    /// <summary>Brews Quantity elixirs of RecipeId (AlchemyRules) from the reserved bag stacks, at the open alchemist page.</summary>
    public sealed class NPCAlchemyCraft : Packet
    {
        public long OperationId { get; set; }
        public string RecipeId { get; set; }
        public int Quantity { get; set; }
        /// <summary>The herbs: bag slot and how many of its stack the brew takes.</summary>
        public List<CellLinkInfo> Materials { get; set; } = new List<CellLinkInfo>();
    }

    /// <summary>Stops the brew OperationId before it finishes; nothing is taken.</summary>
    public sealed class NPCAlchemyCancel : Packet
    {
        public long OperationId { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>The answer to a brew; on Success the herbs and gold are taken (Gold is what the user holds now) and the elixirs follow as ItemAcquired.</summary>
    public sealed class NPCAlchemyResult : Packet
    {
        public long OperationId { get; set; }
        public AlchemyCraftStatus Status { get; set; }
        public string Message { get; set; }
        public long Gold { get; set; }
    }

    /// <summary>The advanced recipes (AlchemyRecipe.Id) the user has learned from scrolls; sent with the alchemist's page and after a scroll is read.</summary>
    public sealed class AlchemyRecipes : Packet
    {
        public List<string> Learned { get; set; } = new List<string>();
        public string Message { get; set; }
    }
}
