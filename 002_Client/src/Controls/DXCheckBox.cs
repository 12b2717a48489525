/*
 * A check box built from a label on the left and a 12x12 box child on the right. UpdateLayout
 * centres both vertically and resizes the control to fit; it reruns when the label resizes or the
 * padding changes. A click on an enabled box toggles Checked. A filled square drawn inside the box
 * shows the ticked state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>A caption followed by a box that a click ticks or clears; sized to fit both.</summary>
    public class DXCheckBox : DXControl
    {
        public DXLabel Label { get; }
        public DXImageControl Box { get; }

        public event EventHandler<EventArgs> CheckedChanged;
        public bool Checked
        {
            get => _Checked;
            // An equal value returns early, so the event fires only on a real change.
            set { if (_Checked == value) return; _Checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }
        private bool _Checked;

        /// <summary>Sets Checked without raising CheckedChanged.</summary>
        public void SetSilentState(bool value) => _Checked = value;

        public int LabelBoxPadding
        {
            get => _LabelBoxPadding;
            set { if (_LabelBoxPadding == value) return; _LabelBoxPadding = value; UpdateLayout(); }
        }
        private int _LabelBoxPadding = 4;

        public DXCheckBox()
        {
            Label = new DXLabel { Parent = this, IsControl = false };
            Box = new DXImageControl { Parent = this, FixedSize = true, DrawImage = false, Size = new Size(12, 12), DrawTexture = true, BackColour = Color.FromArgb(20, 20, 20), Border = true, IsControl = false };
            // The tick is the box inset by 3 pixels on each side (6x6 in a 12x12 box), clipped to
            // the visible box, and grey while disabled.
            Box.BeforeChildrenDraw += (o, e) =>
            {
                if (!Checked) return;
                Rectangle tick = Rectangle.Inflate(Box.DisplayArea, -3, -3);
                Shared.Rendering.RenderingPipelineManager.FillRectangle(Rectangle.Intersect(tick, Box.ClipArea), IsEnabled ? Color.FromArgb(231, 204, 140) : Color.Gray);
            };
            Label.SizeChanged += (o, e) => UpdateLayout();
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            // A self-sizing label with no text counts as zero size, so the box sits at x 0.
            Size label = Label.Text == null && Label.AutoSize ? Size.Empty : Label.Size;
            int height = Math.Max(Box.Size.Height, label.Height);
            Label.Location = new Point(0, (height - label.Height) / 2);
            // A 50x14 label with padding 4 gives height 14, the box at (54, 1) and a 66x14
            // control.
            Box.Location = new Point(label.Width == 0 ? 0 : label.Width + LabelBoxPadding, (height - Box.Size.Height) / 2);
            Size = new Size(Box.Location.X + Box.Size.Width, height);
        }

        public override void OnMouseClick(MouseEventArgs e)
        {
            if (!IsEnabled) return;
            // Toggling goes through the setter, so CheckedChanged fires before the base click
            // handling.
            Checked = !Checked;
            base.OnMouseClick(e);
        }
    }
}
