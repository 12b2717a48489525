/*
 * A drop-down built from a label, an arrow button and a DXListBox. The static ShowingBox keeps at
 * most one list open. Opening re-parents the list to the active scene, places it under the combo
 * and sizes it to its rows. Picking a row updates the caption, closes the list and raises
 * SelectedItemChanged. CloseUnless closes the list for a press elsewhere, and Dispose closes it
 * and frees it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>
    /// Shows the selected row; a click drops its list (DXListBox) down over the scene, and a
    /// click on a row selects it and closes the list. A click elsewhere closes it too.
    /// </summary>
    public class DXComboBox : DXControl
    {
        /// <summary>The combo whose list is open, if any.</summary>
        public static DXComboBox ShowingBox { get; private set; }

        public DXControl Background { get; }
        public DXLabel SelectedLabel { get; }
        public DXButton DownArrow { get; }
        public DXListBox ListBox { get; }
        public int NormalHeight { get; set; } = 18;
        public int DropDownHeight { get; set; } = 120;

        public event EventHandler<EventArgs> SelectedItemChanged, ShowingChanged;

        /// <summary>The selected row's Item. Setting it selects the row holding that value (or that row).</summary>
        public object SelectedItem
        {
            get => ListBox.SelectedItem?.Item;
            // A DXListBoxItem is selected as is; any other value selects the first row whose Item
            // equals it, or clears the selection when none does.
            set => ListBox.SelectedItem = value as DXListBoxItem ?? Array.Find(ListBox.Items, x => Equals(x.Item, value));
        }

        public bool Showing
        {
            get => _Showing;
            set
            {
                if (_Showing == value) return;
                _Showing = value;
                if (value)
                {
                    // Closes any other open list first, so ShowingBox names at most one combo.
                    if (ShowingBox != null && ShowingBox != this) ShowingBox.Showing = false;
                    ShowingBox = this;
                    // The list is parented to the scene rather than the combo, so it is drawn over
                    // the scene. For the same reason, Dispose frees it separately.
                    ListBox.Parent = ActiveScene ?? Parent;
                    Point origin = ListBox.Parent?.DisplayArea.Location ?? Point.Empty;
                    // DisplayArea is absolute while Location is relative to the parent, so the
                    // parent's origin is subtracted to put the list under the combo's bottom-left
                    // corner.
                    ListBox.Location = new Point(DisplayArea.X - origin.X, DisplayArea.Bottom - origin.Y);
                    // Rows times ItemHeight plus 2, capped at DropDownHeight and never below one
                    // row. With a row height of 15, four rows give 62 and twenty rows give 120.
                    ListBox.Size = new Size(Size.Width, Math.Max(DXListBoxItem.ItemHeight + 2, Math.Min(DropDownHeight, ListBox.Items.Length * DXListBoxItem.ItemHeight + 2)));
                    ListBox.UpdateScrollBar();
                    ListBox.UpdateItems();
                    ListBox.Visible = true;
                    ListBox.BringToFront();
                }
                else
                {
                    if (ShowingBox == this) ShowingBox = null;
                    ListBox.Visible = false;
                }
                ShowingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private bool _Showing;

        public DXComboBox()
        {
            DrawTexture = true;
            BackColour = Color.FromArgb(16, 16, 16);
            Border = true;
            Background = new DXControl { Parent = this, IsControl = false };
            SelectedLabel = new DXLabel { Parent = this, IsControl = false, Location = new Point(3, 1) };
            DownArrow = new DXButton { Parent = this, Label = { Text = "▼" } };
            DownArrow.MouseClick += (o, e) => Showing = !Showing;
            ListBox = new DXListBox { Visible = false };
            ListBox.SelectedItemChanged += (o, e) =>
            {
                // The list closes before listeners are told, so they see the combo shut.
                SelectedLabel.Text = ListBox.SelectedItem?.Label.Text;
                Showing = false;
                SelectedItemChanged?.Invoke(this, EventArgs.Empty);
            };
            Size = new Size(100, NormalHeight);
        }

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            Background.Size = nValue;
            // The arrow is at most 16 wide, full height and flush right.
            DownArrow.Size = new Size(Math.Min(16, nValue.Width), nValue.Height);
            DownArrow.Location = new Point(nValue.Width - DownArrow.Size.Width, 0);
        }

        public override void OnMouseClick(MouseEventArgs e)
        {
            if (!IsEnabled) return;
            Showing = !Showing;
            base.OnMouseClick(e);
        }

        public override void OnIsVisibleChanged(bool oValue, bool nValue)
        {
            base.OnIsVisibleChanged(oValue, nValue);
            // Hiding the combo closes its list, so no orphaned list stays over the scene.
            if (!nValue) Showing = false;
        }

        /// <summary>Closes the open list when the press is outside it and its combo.</summary>
        internal static void CloseUnless(DXControl target)
        {
            if (ShowingBox == null) return;
            // Walks up from the pressed control through its parents; a press inside the open combo
            // or its list keeps it open.
            for (DXControl c = target; c != null; c = c.Parent)
                if (c == ShowingBox || c == ShowingBox.ListBox) return;
            ShowingBox.Showing = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing first clears ShowingBox if it points here; the list is then disposed
                // because the combo's children do not include it.
                Showing = false;
                ListBox.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
