namespace Library.Mythic
{
    /// <summary>What the client sends about Mythic+ (C.MythicCommand).</summary>
    public enum MythicCommandAction
    {
        RequestState,
        Start,
        Abandon,
        ClaimReward,
    }

    /// <summary>A Mythic+ dungeon of the server's catalogue: which key item opens it, for which key levels, its time limit and objectives.</summary>
    public sealed class ClientMythicDungeonInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>The ItemInfo.Index of the key item; the key's level is the ClientUserItem.Level.</summary>
        public int KeyItemInfoIndex { get; set; }
        public int TimeLimitMinutes { get; set; }
        public int MinimumKeyLevel { get; set; }
        public int MaximumKeyLevel { get; set; }
        public int RequiredEnemyKills { get; set; }
        public int RequiredBossKills { get; set; }
    }

    /// <summary>
    /// The state of a player's Mythic+ run (an empty one while there is none). Finishing by
    /// ThreeLevelDeadline upgrades the key by 3, by TwoLevelDeadline by 2, by Deadline by 1;
    /// after Deadline the run is in Overtime and the key loses a level.
    /// </summary>
    public sealed class ClientMythicRunInfo
    {
        public bool Active { get; set; }
        public bool Pending { get; set; }
        public string StatusMessage { get; set; }
        public string DungeonName { get; set; }
        public int KeyLevel { get; set; }
        public string Affixes { get; set; }
        public DateTime Deadline { get; set; }
        public DateTime ThreeLevelDeadline { get; set; }
        public DateTime TwoLevelDeadline { get; set; }
        public bool Overtime { get; set; }
        public int EnemyKills { get; set; }
        public int EnemyTotal { get; set; }
        public int BossKills { get; set; }
        public int BossTotal { get; set; }
        public int Deaths { get; set; }
        /// <summary>The enemies and bosses are done; the final boss is next.</summary>
        public bool ObjectivesComplete { get; set; }
        public bool FinalBossSpawned { get; set; }
        public bool FinalBossKilled { get; set; }
        public bool RewardChestAvailable { get; set; }
        public bool RewardClaimed { get; set; }
    }
}
