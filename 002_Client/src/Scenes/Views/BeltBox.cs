using Client.Controls;
using Client.UserModels;
using Library;
using System.Drawing;
using System.Linq;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The belt: six slots, each linked to a bag item by the item's Index (the server sends the links).
    /// Its grid (GridType.Belt) shows the linked bag items, so the bottom belt's shortcut cells mirror
    /// it (DXItemCell.SynchronizeBeltLink); a belt slot is used with ItemUse on GridType.Belt.
    /// </summary>
    public sealed class BeltBox : DXWindow
    {
        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public DXItemGrid Grid { get; }
        /// <summary>The Index of the bag item linked to each slot (0 = none).</summary>
        public int[] Links { get; } = new int[BottomBeltLayout.Count];

        public BeltBox()
        {
            TitleLabel.Text = "Belt";
            Grid = new DXItemGrid { Parent = this, GridType = GridType.Belt, ReadOnly = true, GridSize = new Size(Links.Length, 1), ItemGrid = new ClientUserItem[Links.Length] };
            SetClientSize(Grid.Size);
            Grid.Location = ClientArea.Location;
        }

        /// <summary>Points each slot at the bag item its link names; run every frame, it touches only cells whose item changed.</summary>
        public void RefreshLinks(ClientUserItem[] inventory)
        {
            for (int slot = 0; slot < Links.Length; slot++)
            {
                ClientUserItem item = Links[slot] == 0 ? null : inventory.FirstOrDefault(x => x != null && x.Index == Links[slot]);
                if (Grid.ItemGrid[slot] == item) continue;
                Grid.ItemGrid[slot] = item;
                Grid.Grid[slot].RefreshItem();
            }
        }
    }
}
