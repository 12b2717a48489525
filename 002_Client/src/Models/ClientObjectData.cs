using Library;
using Library.SystemModels;

namespace Client.Models
{
    /// <summary>What the server told of an object beyond its appearance (S.ObjectData), kept in GameScene.DataDictionary by ObjectID.</summary>
    public sealed class ClientObjectData
    {
        public uint ObjectID { get; set; }
        public MonsterInfo MonsterInfo { get; set; }
        public long Health { get; set; }
        public long MaxHealth { get; set; }
        public int BossPhase { get; set; }
        public int BossPhaseCount { get; set; }
        public Stats Stats { get; set; }
    }
}
