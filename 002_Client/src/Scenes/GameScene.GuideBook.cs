using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Scenes.Views;

namespace Client.Scenes
{
    /// <summary>The guide book (key F1) and the travel state it shows.</summary>
    public sealed partial class GameScene
    {
        public GuideBookDialog GuideBookBox { get; private set; }

        partial void CreateGuideWindows()
        {
            GuideBookBox = new GuideBookDialog { Parent = this, Visible = false };
            GuideBookBox.Location = new Point((UISize.Width - GuideBookBox.Size.Width) / 2, (UISize.Height - GuideBookBox.Size.Height) / 2);
            KeyDown += (o, e) =>
            {
                if (e.KeyCode != Keys.F1 || FocusControl is DXTextBox) return;
                GuideBookBox.Visible = !GuideBookBox.Visible;
                if (GuideBookBox.Visible) GuideBookBox.BringToFront();
                e.Handled = true;
            };
        }

        partial void TravelStateChanged() => GuideBookBox.RefreshTravelAvailability();
    }
}
