namespace Library.Network.ServerPackets
{
    /// <summary>The user's quest log (the tracker draws the tracked ones); sent at start and when progress changes.</summary>
    public sealed class QuestLog : Packet
    {
        public List<ClientUserQuest> Quests { get; set; } = new List<ClientUserQuest>();
    }

    /// <summary>What the server tells of a monster beyond its appearance: health, boss phase and current stats.</summary>
    public sealed class ObjectData : Packet
    {
        public uint ObjectID { get; set; }
        public int MonsterIndex { get; set; }
        public long Health { get; set; }
        public long MaxHealth { get; set; }
        public int BossPhase { get; set; }
        public int BossPhaseCount { get; set; }
        public Stats Stats { get; set; }
    }

    /// <summary>The belt's links: for each belt slot the Index of the bag item it uses (0 = none).</summary>
    public sealed class BeltLinks : Packet
    {
        public List<int> ItemIndexes { get; set; } = new List<int>();
    }
}
