/*
 * Scrollable page that holds rows in unscaled coordinates and repositions them for a given scale
 * and scroll offset. Add records each row and grows ContentHeight, and LayoutRows sizes the
 * scrollbar and then places the rows. Every later scrollbar change places them again.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    internal sealed class SakuraConfigPage : DXControl
    {
        internal readonly DXVScrollBar Scroll;
        internal readonly List<(DXControl Control, Rectangle Bounds)> Rows = new();
        internal int ContentHeight;
        internal float Scale = 1F;
        private float verticalScale = 1F;
        private bool placing;

        internal SakuraConfigPage()
        {
            Border = DrawTexture = false;
            BackColour = Color.Transparent;
            Scroll = new DXVScrollBar { Parent = this, Change = 36, HideWhenNoScroll = true };
            Scroll.ValueChanged += (_, _) => PlaceRows();
        }

        internal void Add(DXControl control, Rectangle bounds)
        {
            control.Parent = this;
            Rows.Add((control, bounds));
            ContentHeight = Math.Max(ContentHeight, bounds.Bottom + 10);
        }

        internal void LayoutRows(float scale)
        {
            Scale = scale;
            // Heights never shrink below 80 percent, even when the horizontal scale does.
            verticalScale = Math.Max(0.8F, scale);
            // Suppresses the PlaceRows calls that ValueChanged may fire while the range is being
            // reset, so rows are placed once with the final values.
            placing = true;
            Scroll.Location = new Point(Size.Width - 14, 0);
            Scroll.Size = new Size(14, Size.Height);
            Scroll.VisibleSize = Size.Height;
            Scroll.MaxValue = (int)Math.Round(ContentHeight * verticalScale);
            placing = false;
            PlaceRows();
            Scroll.BringToFront();
        }

        private void PlaceRows()
        {
            if (placing) return;
            foreach (var (control, bounds) in Rows)
            {
                // With bounds (10,100,110,130), scale 1.5 and scroll 50, the row lands at left 15,
                // top 100, right 165, bottom 145.
                var target = Rectangle.FromLTRB((int)Math.Round(bounds.Left * Scale), (int)Math.Round(bounds.Top * verticalScale) - Scroll.Value, (int)Math.Round(bounds.Right * Scale), (int)Math.Round(bounds.Bottom * verticalScale) - Scroll.Value);
                control.Size = target.Size;
                control.Location = target.Location;
                // Rows only partly inside the page are hidden, and any combo box inside them is
                // closed.
                control.Visible = target.Top >= 0 && target.Bottom <= Size.Height;
                if (!control.Visible)
                    foreach (DXControl child in control.Controls)
                        if (child is DXComboBox combo) combo.Showing = false;
            }
        }

        /// <summary>
        /// Each 120-unit wheel notch scrolls 36 pixels; integer division drops deltas smaller than
        /// one notch.
        /// </summary>
        internal void Wheel(object? sender, MouseEventArgs e) => Scroll.Value -= e.Delta / SystemInformation.MouseWheelScrollDelta * 36;
        public override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Wheel(this, e); }
    }
}
