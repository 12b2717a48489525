using Client.Scenes.Views;

namespace Client.Scenes
{
    public sealed partial class GameScene
    {
        /// <summary>The staff panel; F12 opens and closes it for an admin.</summary>
        public GMPanelDialog GMPanelDialog { get; private set; }

        partial void CreateGMWindows()
        {
            GMPanelDialog = new GMPanelDialog { Parent = this };
            // An admin who starts observing gets the panel back on the watched player's profile,
            // where "Salir de Observer" leaves.
            if (!Observer || !IsAdmin) return;
            GMPanelDialog.Visible = true;
            GMPanelDialog.SetObservationTarget(User.Name);
        }
    }
}
