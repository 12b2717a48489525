/*
 * Forwards inspect, death, revive, game-gold, travel and map-change packets to the current
 * GameScene, one method each, passing the packet or one of its fields. Every one is skipped while
 * GameScene.Game is null.
 */
using Client.Scenes;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    /// <summary>The player windows' server packets (GameScene.Player.cs).</summary>
    public sealed partial class CConnection
    {
        private void Process(S.InspectInfo p) => GameScene.Game?.ShowInspect(p);
        private void Process(S.ObjectDied p) => GameScene.Game?.ObjectDied(p);
        private void Process(S.ObjectRevive p) => GameScene.Game?.ObjectRevive(p);
        private void Process(S.GameGoldChanged p) => GameScene.Game?.SetGameGold(p.GameGold);
        private void Process(S.GuideBookTravelState p) => GameScene.Game?.SetTravelState(p.Unlocked);
        private void Process(S.IslandTravelStart p) => GameScene.Game?.StartIslandTravel(p.DestinationMap);
        private void Process(S.MapChanged p) => GameScene.Game?.ChangeMap(p);
    }
}
