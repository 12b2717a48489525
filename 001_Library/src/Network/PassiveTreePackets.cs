namespace Library.Network.ClientPackets
{
    /// <summary>Asks for the passive tree state; an editor (PreviewClass) asks for the tree of <see cref="Class"/>, a player for their own.</summary>
    public sealed class PassiveTreeRequest : Packet
    {
        public bool PreviewClass { get; set; }
        public MirClass Class { get; set; }
    }

    /// <summary>Buys node <see cref="NodeId"/> of the tree revision the client shows.</summary>
    public sealed class PassiveTreeAllocate : Packet
    {
        public int NodeId { get; set; }
        public int Revision { get; set; }
    }

    /// <summary>Gives back every allocated point.</summary>
    public sealed class PassiveTreeReset : Packet
    {
    }

    /// <summary>An admin publishes the tree of <see cref="Class"/>; <see cref="Revision"/> is the one the draft was copied from.</summary>
    public sealed class PassiveTreeSave : Packet
    {
        public MirClass Class { get; set; }
        public int Revision { get; set; }
        public string DefinitionJson { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>
    /// The tree of <see cref="Class"/> (PassiveTreeCodec JSON, may be empty when only the revision is checked)
    /// with the user's allocated nodes, points and the stats they give; Message answers the last request.
    /// </summary>
    public sealed class PassiveTreeState : Packet
    {
        public MirClass Class { get; set; }
        public bool CanEdit { get; set; }
        public string DefinitionJson { get; set; }
        public int Revision { get; set; }
        public List<int> AllocatedNodes { get; set; } = new List<int>();
        public int AvailablePoints { get; set; }
        public int TotalPoints { get; set; }
        public Stats Stats { get; set; } = new Stats();
        public bool SaveSucceeded { get; set; }
        public string Message { get; set; }
    }
}
