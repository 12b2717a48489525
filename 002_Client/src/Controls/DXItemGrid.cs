using Client.Envir;
using Library;
using Library.Network.ClientPackets;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>A GridSize block of DXItemCell, one per slot.</summary>
    public class DXItemGrid : DXControl
    {
        public const int CellWidth = 36, CellHeight = 36;

        public DXItemCell[] Grid { get; private set; } = Array.Empty<DXItemCell>();

        /// <summary>The items shown, one per slot; the cells read and write it.</summary>
        public ClientUserItem[] ItemGrid
        {
            get => _ItemGrid;
            set { _ItemGrid = value; foreach (DXItemCell cell in Grid) { cell.ItemGrid = value; cell.RefreshItem(); } }
        }
        private ClientUserItem[] _ItemGrid;

        public GridType GridType
        {
            get => _GridType;
            set { _GridType = value; foreach (DXItemCell cell in Grid) cell.GridType = value; }
        }
        private GridType _GridType;

        public bool AllowLink
        {
            get => _AllowLink;
            set { _AllowLink = value; foreach (DXItemCell cell in Grid) cell.AllowLink = value; }
        }
        private bool _AllowLink = true;

        public bool ReadOnly
        {
            get => _ReadOnly;
            set { _ReadOnly = value; foreach (DXItemCell cell in Grid) cell.ReadOnly = value; }
        }
        private bool _ReadOnly;

        public Size GridSize
        {
            get => _GridSize;
            set
            {
                if (_GridSize == value) return;
                _GridSize = value;
                foreach (DXItemCell cell in Grid) cell.Dispose();
                Grid = new DXItemCell[value.Width * value.Height];
                for (int i = 0; i < Grid.Length; i++)
                    Grid[i] = new DXItemCell
                    {
                        Parent = this,
                        Slot = i,
                        GridType = GridType,
                        AllowLink = AllowLink,
                        ReadOnly = ReadOnly,
                        ItemGrid = ItemGrid,
                        Location = new Point(i % value.Width * (CellWidth - 1), i / value.Width * (CellHeight - 1)),
                    };
                Size = new Size(value.Width * (CellWidth - 1) + 1, value.Height * (CellHeight - 1) + 1);
            }
        }
        private Size _GridSize;
    }

    /// <summary>
    /// One item slot: the item of its grid's ItemGrid at Slot (or its own when it has no grid).
    /// A cell of GridType None that allows links shows the item of the cell it is linked to, and
    /// that cell is Locked while linked. Without art the item's name stands in for its image.
    /// </summary>
    public class DXItemCell : DXControl
    {
        public ClientUserItem[] ItemGrid { get; set; }
        private ClientUserItem ownItem;

        public ClientUserItem Item
        {
            get => ItemGrid != null ? (Slot >= 0 && Slot < ItemGrid.Length ? ItemGrid[Slot] : null) : ownItem;
            set
            {
                if (ItemGrid != null) { if (Slot >= 0 && Slot < ItemGrid.Length) ItemGrid[Slot] = value; }
                else ownItem = value;
                UpdateLabels();
            }
        }

        /// <summary>The cell whose item this cell stands for.</summary>
        public DXItemCell Link
        {
            get => _Link;
            set
            {
                if (_Link == value) return;
                if (_Link != null) _Link.Locked = false;
                _Link = value;
                if (value != null) value.Locked = true;
                RefreshItem();
            }
        }
        private DXItemCell _Link;
        public long LinkedCount { get; set; }
        /// <summary>Set while another cell links to this one: its item is in use there.</summary>
        public bool Locked { get; set; }

        /// <summary>A linking cell takes a copy of its link's item (LinkedCount of it); every cell updates its labels.</summary>
        public void RefreshItem()
        {
            if (GridType == GridType.None && AllowLink)
                Item = Link?.Item == null ? null : new ClientUserItem(Link.Item, LinkedCount > 0 ? LinkedCount : Link.Item.Count);
            else UpdateLabels();
        }

        /// <summary>A belt shortcut cell shows the item in the same slot of the scene's belt grid.</summary>
        public void SynchronizeBeltLink()
        {
            if (GridType != GridType.BeltShortcut || ActiveScene == null) return;
            DXItemGrid belt = Descendants(ActiveScene).OfType<DXItemGrid>().FirstOrDefault(g => g.GridType == GridType.Belt);
            ClientUserItem item = belt != null && Slot >= 0 && Slot < belt.Grid.Length ? belt.Grid[Slot].Item : null;
            if (Item != item) Item = item;
        }

        /// <summary>Into a linking cell the item is linked; into a grid cell a move is asked of the server.</summary>
        public void MoveItem(DXItemCell target)
        {
            if (Item == null || target == null || target == this || ReadOnly || target.ReadOnly || Locked) return;
            if (target.GridType == GridType.None)
            {
                if (!target.AllowLink) return;
                target.LinkedCount = 1;
                target.Link = this;
                return;
            }
            CEnvir.Enqueue(new ItemMove { FromGrid = GridType, FromSlot = Slot, ToGrid = target.GridType, ToSlot = target.Slot, MergeItem = target.Item?.Info != null && target.Item.Info == Item.Info });
        }

        private DXLabel nameLabel;
        private void UpdateLabels()
        {
            ClientUserItem item = Item;
            CountLabel.Text = item != null && item.Count > 1 ? item.Count.ToString() : null;
            nameLabel.Text = item?.Info?.ItemName;
            TextureValid = false;
        }

        public GridType GridType { get; set; }
        public int Slot { get; set; }
        public bool AllowLink { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool FitItemImageToCell { get; set; }
        /// <summary>Keeps the border drawn even when empty.</summary>
        public bool FixedBorder { get; set; }
        /// <summary>Keeps BorderColour instead of the hover colour.</summary>
        public bool FixedBorderColour { get; set; }
        public DXLabel CountLabel { get; }
        public bool ShowCountLabel
        {
            get => CountLabel.Visible;
            set => CountLabel.Visible = value;
        }
        /// <summary>A hidden cell keeps its slot but draws and takes nothing.</summary>
        public bool Hidden
        {
            get => _Hidden;
            set { if (_Hidden == value) return; _Hidden = value; Visible = !value; }
        }
        private bool _Hidden;

        public DXItemCell()
        {
            Size = new Size(DXItemGrid.CellWidth, DXItemGrid.CellHeight);
            DrawTexture = true;
            BackColour = Color.FromArgb(24, 20, 16);
            Border = true;
            BorderColour = Color.FromArgb(99, 83, 50);
            CountLabel = new DXLabel { Parent = this, IsControl = false };
            CountLabel.SizeChanged += (o, e) => CountLabel.Location = new Point(Size.Width - CountLabel.Size.Width, Size.Height - CountLabel.Size.Height);
            nameLabel = new DXLabel
            {
                Parent = this,
                IsControl = false,
                AutoSize = false,
                Font = new Font(Config.FontName, CEnvir.FontSize(6F)),
                ForeColour = Color.FromArgb(220, 200, 160),
                DrawFormat = TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                Size = Size,
            };
            CountLabel.BringToFront();
        }

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            if (nameLabel != null) nameLabel.Size = nValue;
        }

        /// <summary>A locked cell (its item linked elsewhere) is shaded.</summary>
        protected override void OnAfterDraw()
        {
            base.OnAfterDraw();
            if (Locked) Shared.Rendering.RenderingPipelineManager.FillRectangle(Rectangle.Intersect(DisplayArea, ClipArea), Color.FromArgb(120, 0, 0, 0));
        }

        public void UpdateBorder()
        {
            Border = FixedBorder || MouseControl == this;
        }

        protected override void DrawBorder()
        {
            Color colour = BorderColour;
            if (!FixedBorderColour && MouseControl == this && !ReadOnly) BorderColour = Color.FromArgb(231, 204, 140);
            base.DrawBorder();
            BorderColour = colour;
        }
    }
}
