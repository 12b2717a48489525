/*
 * Routes GM panel data, weather and effect packets into the running game; effects are passed to
 * DemonLordVisuals.TryShow.
 */
using Client.Models;
using Client.Scenes;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    public sealed partial class CConnection
    {
        private void Process(S.GMPanelData p) => GameScene.Game?.GMPanelDialog.UpdateData(p);

        private void Process(S.MapWeather p) => GameScene.Game?.MapControl.SetWeather(p.Weather);

        /// <summary>Only the demon lord's effects have visuals (no other effect art or code ships).</summary>
        private void Process(S.MapEffect p)
        {
            if (GameScene.Game != null) DemonLordVisuals.TryShow(p);
        }

        private void Process(S.ObjectEffect p)
        {
            // An object effect is shown only when its ObjectID is found on the current map;
            // otherwise it is dropped.
            MapObject target = GameScene.Game?.MapControl.FindObject(p.ObjectID);
            if (target != null) DemonLordVisuals.TryShow(p, target);
        }
    }
}
