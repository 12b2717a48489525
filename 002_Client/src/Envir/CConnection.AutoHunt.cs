/*
 * Passes auto-hunt time, storage, safe-zone and gold updates to the game scene or the user's
 * object. Each update is dropped when no game or no user exists.
 */
using Client.Models;
using Client.Scenes;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    /// <summary>Auto-hunt's server packets (GameScene.AutoHunt.cs).</summary>
    public sealed partial class CConnection
    {
        private void Process(S.AutoTimeChanged p) => GameScene.Game?.SetAutoTime(p.AutoTime);
        private void Process(S.StorageItems p) => GameScene.Game?.SetStorage(p);

        private void Process(S.SafeZoneChanged p)
        {
            if (MapObject.User != null) MapObject.User.InSafeZone = p.InSafeZone;
        }

        private void Process(S.GoldChanged p)
        {
            if (MapObject.User != null) MapObject.User.Gold.Amount = p.Gold;
        }
    }
}
