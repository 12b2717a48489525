/*
 * Lays out DXListBoxItem children as a vertical stack of ItemHeight rows, shifted by a vertical
 * scroll bar, with at most one row selected. Rows keep the list up to date themselves. Gaining or
 * losing a parent refreshes the list's scroll range and row positions. Clicking a row makes it
 * SelectedItem, which swaps the Selected flags and raises SelectedItemChanged.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>A scrolling list of DXListBoxItem rows; a click selects one.</summary>
    public class DXListBox : DXControl
    {
        public DXVScrollBar ScrollBar { get; }

        public event EventHandler<EventArgs> SelectedItemChanged;
        /// <summary>
        /// The old row is deselected before the new one is selected. The event fires once for each
        /// real change, including a change to null.
        /// </summary>
        public DXListBoxItem SelectedItem
        {
            get => _SelectedItem;
            set
            {
                if (_SelectedItem == value) return;
                if (_SelectedItem != null) _SelectedItem.Selected = false;
                _SelectedItem = value;
                if (value != null) value.Selected = true;
                SelectedItemChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private DXListBoxItem _SelectedItem;

        public DXListBox()
        {
            DrawTexture = true;
            BackColour = Color.FromArgb(16, 16, 16);
            Border = true;
            Clip = true;
            ScrollBar = new DXVScrollBar { Parent = this, Change = DXListBoxItem.ItemHeight, HideWhenNoScroll = true };
            // Scrolling only moves the rows, because the scroll range does not change.
            ScrollBar.ValueChanged += (o, e) => UpdateItems();
            MouseWheel += ScrollBar.DoMouseWheel;
            // Rows leaving with the list are no change of selection (the owners' settings keep their values).
            Disposing += (o, e) => SelectedItemChanged = null;
        }

        /// <summary>Selects the row whose Item equals the value (or nothing).</summary>
        public void SelectItem(object item) => SelectedItem = Items.FirstOrDefault(x => Equals(x.Item, item));

        /// <summary>
        /// A new array is built from the child controls on every access, so row order is child
        /// order.
        /// </summary>
        public DXListBoxItem[] Items => Controls.OfType<DXListBoxItem>().ToArray();

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            UpdateScrollBar();
            UpdateItems();
        }

        /// <summary>Stacks the rows from the scroll position down.</summary>
        public void UpdateItems()
        {
            // This leaves a 1 px border on each side and the scroll bar's width when the bar is
            // visible. For example, a 200 px list with a visible 14 px bar gives 184 px rows.
            int width = Size.Width - (ScrollBar.Visible ? ScrollBar.Size.Width : 0) - 2;
            // Rows start 1 px below the top border minus the scroll value. Rows scrolled above
            // that get negative positions and are cut off by Clip.
            int y = 1 - ScrollBar.Value;
            foreach (DXListBoxItem item in Items)
            {
                item.Location = new Point(1, y);
                item.Size = new Size(Math.Max(0, width), DXListBoxItem.ItemHeight);
                y += DXListBoxItem.ItemHeight;
            }
        }

        public void UpdateScrollBar()
        {
            // The bar sits inside the 1 px border on the right. VisibleSize is the inner height
            // and MaxValue is the total row height, for example 10 rows give 160.
            ScrollBar.Location = new Point(Size.Width - ScrollBar.Size.Width - 1, 1);
            ScrollBar.Size = new Size(ScrollBar.Size.Width, Math.Max(0, Size.Height - 2));
            ScrollBar.VisibleSize = Math.Max(0, Size.Height - 2);
            ScrollBar.MaxValue = Items.Length * DXListBoxItem.ItemHeight;
        }
    }

    public class DXListBoxItem : DXControl
    {
        public const int ItemHeight = 16;

        public DXLabel Label { get; }
        public object Item { get; set; }
        public event EventHandler<EventArgs> SelectedChanged;
        public bool Selected
        {
            get => _Selected;
            set { if (_Selected == value) return; _Selected = value; SelectedChanged?.Invoke(this, EventArgs.Empty); }
        }
        private bool _Selected;

        public DXListBoxItem()
        {
            Size = new Size(100, ItemHeight);
            Label = new DXLabel { Parent = this, IsControl = false, Location = new Point(2, 1) };
        }

        public override void OnParentChanged(DXControl oValue, DXControl nValue)
        {
            base.OnParentChanged(oValue, nValue);
            // A row that leaves its list clears the selection if it was the selected row, then the
            // old list re-lays its remaining rows.
            if (oValue is DXListBox oldList) { if (oldList.SelectedItem == this) oldList.SelectedItem = null; oldList.UpdateScrollBar(); oldList.UpdateItems(); }
            if (nValue is DXListBox list) { list.UpdateScrollBar(); list.UpdateItems(); }
        }

        public override void OnMouseClick(MouseEventArgs e)
        {
            // Disabled rows cannot be selected.
            if (!IsEnabled) return;
            // The selection is set before the base click handlers run, so they already see it.
            if (Parent is DXListBox list) list.SelectedItem = this;
            base.OnMouseClick(e);
        }

        protected override void DrawControl()
        {
            base.DrawControl();
            // Only the visible part is shaded, and the selected shade takes precedence over the
            // hover shade.
            Rectangle area = Rectangle.Intersect(DisplayArea, ClipArea);
            if (area.Width <= 0 || area.Height <= 0) return;
            if (Selected) Shared.Rendering.RenderingPipelineManager.FillRectangle(area, Color.FromArgb(120, 150, 110, 50));
            else if (MouseControl == this) Shared.Rendering.RenderingPipelineManager.FillRectangle(area, Color.FromArgb(40, 255, 255, 255));
        }
    }
}
