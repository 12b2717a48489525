using Client.Scenes;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    /// <summary>The HUD's server packets: the master/student partner, the quest log, object data (the boss bar) and the belt links.</summary>
    public sealed partial class CConnection
    {
        private void Process(S.MasterStudentPresence p) => GameScene.Game?.MasterStudentBar.UpdatePresence(p, GameScene.Game.Observer, GameScene.Game.UISize);
        private void Process(S.QuestLog p) => GameScene.Game?.UpdateQuests(p.Quests);
        private void Process(S.ObjectData p) => GameScene.Game?.UpdateObjectData(p);
        private void Process(S.BeltLinks p) => GameScene.Game?.UpdateBeltLinks(p.ItemIndexes);
    }
}
