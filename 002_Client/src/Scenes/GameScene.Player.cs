using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes.Views;
using Library;
using S = Library.Network.ServerPackets;

namespace Client.Scenes
{
    /// <summary>
    /// The player windows' side of the scene: the inspect answer, deaths and revivals (ReviveDialog:
    /// opened by the user's death, closed by the server's revive), GameGold, the guide book's boat to
    /// Bichon Province (GuideBookDialog, key F1; IslandTravelDialog) and the change of map it ends with.
    /// </summary>
    public sealed partial class GameScene
    {
        public ReviveDialog ReviveBox { get; private set; }
        public GuideBookDialog GuideBookBox { get; private set; }
        /// <summary>The auto-potion window the guide book opens: the auto-hunt dialog, whose Auto Potion tab holds those settings.</summary>
        public AutoHuntDialog AutoPotionBox => AutoHuntBox;
        public IslandTravelDialog IslandTravelBox { get; private set; }
        /// <summary>Whether the server lets the guide book send the user to Bichon Province now.</summary>
        public bool GuideBookBichonTravelUnlocked { get; private set; }

        partial void CreatePlayerWindows()
        {
            ReviveBox = new ReviveDialog { Parent = this, Visible = false };
            ReviveBox.Location = new Point((UISize.Width - ReviveBox.Size.Width) / 2, (UISize.Height - ReviveBox.Size.Height) / 3);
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

        public void ShowInspect(S.InspectInfo p)
        {
            string worn = string.Join(", ", p.Equipment?.Select(x => x.Info?.ItemName) ?? Enumerable.Empty<string>());
            ReceiveChat(string.Format(CEnvir.Language.InspectPlayerFormat, p.Name, p.Level, p.Class) + $" {p.Gender}, {p.MapName}. Worn: {(worn.Length > 0 ? worn : "-")}.", MessageType.Hint);
        }

        public void ObjectDied(S.ObjectDied p)
        {
            MapObject ob = MapControl.FindObject(p.ObjectID);
            if (ob == null) return;
            ob.MoveTo(p.Location, p.Direction);
            ob.CurrentHP = 0;
            ob.Dead = true;
            if (ob == User) ReviveBox.ShowForDeath();
        }

        public void ObjectRevive(S.ObjectRevive p)
        {
            MapObject ob = MapControl.FindObject(p.ObjectID);
            if (ob == null) return;
            ob.MoveTo(p.Location, ob.Direction);
            ob.CurrentHP = p.CurrentHP;
            ob.Dead = false;
            if (ob == User) ReviveBox.ConfirmRevive();
        }

        public void SetGameGold(long amount)
        {
            User.GameGold.Amount = amount;
            ReviveBox.RefreshBalance();
        }

        public void SetTravelState(bool unlocked)
        {
            GuideBookBichonTravelUnlocked = unlocked;
            GuideBookBox.RefreshTravelAvailability();
        }

        public void StartIslandTravel(int destinationMap)
        {
            IslandTravelBox?.Dispose();
            IslandTravelBox = new IslandTravelDialog(destinationMap) { Parent = this, Location = Point.Empty, Size = UISize, Visible = true };
            IslandTravelBox.BringToFront();
        }

        /// <summary>The user is on another map: the old map's objects go (the server sends the new ones) and a boat trip there arrives.</summary>
        public void ChangeMap(S.MapChanged p)
        {
            foreach (MapObject ob in MapControl.Objects.Where(x => x != User).ToList())
                MapControl.RemoveObject(ob.ObjectID);
            MapControl.MapInfo = Globals.MapInfoList.Binding.FirstOrDefault(x => x.Index == p.MapIndex);
            User.MoveTo(p.Location, p.Direction);
            ReceiveChat(string.Format(CEnvir.Language.WelcomeFormat, User.Name, MapControl.MapInfo?.PlayerDescription ?? MapControl.MapInfo?.Description), MessageType.Hint);
            IslandTravelBox?.ConfirmArrival();
        }
    }
}
