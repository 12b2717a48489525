using System;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Scenes.Views;
using Library;
using Library.CardDuel;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Scenes
{
    /// <summary>
    /// The card game's windows: album and deck (opened by the card master's pages through the
    /// server), the duel challenge and the duel (opened by the server's packets), and the
    /// tutorial (key K). A card right-clicked in the bag while the album is open is stored in it.
    /// </summary>
    public sealed partial class GameScene
    {
        public CardAlbumDialog CardAlbumBox { get; private set; }
        public CardDeckDialog CardDeckBox { get; private set; }
        public CardDuelChallengeDialog CardDuelChallengeBox { get; private set; }
        public CardDuelDialog CardDuelBox { get; private set; }
        public CardTutorialDialog CardTutorialBox { get; private set; }
        /// <summary>A bag right-click deposit is waiting for the album's next state.</summary>
        public bool InventoryAlbumDepositPending { get; private set; }
        /// <summary>The album state the album window holds (its session and revision), null when closed.</summary>
        private CardAlbumView albumView;

        partial void CreateCardWindows()
        {
            CardAlbumBox = new CardAlbumDialog { Parent = this, Visible = false };
            CardDeckBox = new CardDeckDialog { Parent = this, Visible = false };
            CardDuelBox = new CardDuelDialog { Parent = this, Visible = false };
            CardDuelChallengeBox = new CardDuelChallengeDialog { Parent = this, Visible = false };
            CardTutorialBox = new CardTutorialDialog { Parent = this, Visible = false };
            KeyDown += (o, e) =>
            {
                if (e.KeyCode != Keys.K || FocusControl is DXTextBox) return;
                CardTutorialBox.FitToScene(UISize);
                CardTutorialBox.Visible = !CardTutorialBox.Visible;
                e.Handled = true;
            };
        }

        public void ReceiveCardAlbum(S.CardAlbumState p)
        {
            if (p.View != null && (p.Open || albumView?.SessionId == p.View.SessionId && p.View.Revision >= albumView.Revision)) albumView = p.View;
            InventoryAlbumDepositPending = false;
            CardAlbumBox.Apply(p);
        }

        public void ReceiveCardAlbum(S.CardAlbumClosed p)
        {
            if (albumView?.SessionId == p.SessionId) albumView = null;
            InventoryAlbumDepositPending = false;
            CardAlbumBox.CloseFromServer(p);
            CardAlbumBox.RefreshInventoryActions();
        }

        /// <summary>Stores the whole stack of a card item in the open album; false when the album isn't open or the item isn't a card.</summary>
        public bool DepositToAlbum(ClientUserItem item)
        {
            if (item?.Info?.ItemType != ItemType.Card || !CardAlbumBox.IsVisible || albumView == null) return false;
            if (Observer || InventoryAlbumDepositPending || CardAlbumBox.TransferPending) return true;
            InventoryAlbumDepositPending = true;
            CardAlbumBox.RefreshInventoryActions();
            CEnvir.Enqueue(new C.CardAlbumTransfer { SessionId = albumView.SessionId, Revision = albumView.Revision, CardId = item.Info.Shape, Count = (int)Math.Min(int.MaxValue, item.Count), Withdraw = false });
            return true;
        }
    }
}
