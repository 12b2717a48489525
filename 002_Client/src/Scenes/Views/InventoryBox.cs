/*
 * Builds the bag window from the inventory array it is given. It lays that array out in rows of
 * eight cells and hides cells past its end. Each cell gets a right-click handler that asks the
 * server to use one item from that slot.
 */
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using System.Drawing;
using System.Windows.Forms;
using C = Library.Network.ClientPackets;

namespace Client.Scenes.Views
{
    /// <summary>The bag (key I): a cell per GameScene.Inventory slot; right-click an item to use it.</summary>
    public sealed class InventoryBox : DXWindow
    {
        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public DXItemGrid Grid { get; }

        public InventoryBox(ClientUserItem[] inventory)
        {
            TitleLabel.Text = CEnvir.Language.InventoryTitle;
            // The row count rounds up. For example, 46 slots give (46 + 7) / 8 = 6 rows, which is
            // 48 cells.
            Grid = new DXItemGrid { Parent = this, GridType = GridType.Inventory, GridSize = new Size(8, (inventory.Length + 7) / 8), ItemGrid = inventory };
            SetClientSize(Grid.Size);
            Grid.Location = ClientArea.Location;
            Location = new Point(Config.GameSize.Width - Size.Width - 4, 200);
            foreach (DXItemCell cell in Grid.Grid)
            {
                // In that example the last two cells have no slot and stay hidden.
                cell.Hidden = cell.Slot >= inventory.Length;
                cell.ShowCountLabel = true;
                cell.MouseClick += (o, e) =>
                {
                    // A right-click uses one item only when the cell holds an unlocked item, no
                    // alchemy dialog is visible, and DepositToAlbum did not take the item first.
                    // The "!= true" tests let the click through when there is no game.
                    if (e?.Button == MouseButtons.Right && cell.Item != null && !cell.Locked && GameScene.Game?.AlchemyDialog?.IsVisible != true && GameScene.Game?.DepositToAlbum(cell.Item) != true)
                        CEnvir.Enqueue(new C.ItemUse { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = cell.Slot, Count = 1 } });
                };
            }
        }
    }
}
