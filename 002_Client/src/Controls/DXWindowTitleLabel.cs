/*
 * Caption label that stretches across the full width of whichever control holds it, at the window
 * header height and nudged down by a small fixed offset, drawing centred single-line outlined
 * text. It hooks the parent's SizeChanged when attached, and unhooks it from the old parent on
 * reparenting and from the current parent on dispose, so a parent it has left stops resizing it.
 */
using Client.Envir;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    public sealed class DXWindowTitleLabel : DXLabel
    {
        private const int OpticalVerticalOffset = 3;

        public DXWindowTitleLabel()
        {
            AutoSize = false;
            Font = new Font(Config.FontName, CEnvir.FontSize(10F), FontStyle.Regular);
            ForeColour = Constants.PrimaryColour;
            Outline = true;
            OutlineColour = Color.Black;
            DrawFormat = TextFormatFlags.VerticalCenter
                | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix;

            IsControl = false;
        }

        public override void OnParentChanged(DXControl oValue, DXControl nValue)
        {
            // Unhook from the previous parent first so a reparented label is no longer resized by
            // it.
            if (oValue != null)
                oValue.SizeChanged -= Parent_SizeChanged;

            base.OnParentChanged(oValue, nValue);

            if (nValue != null)
                nValue.SizeChanged += Parent_SizeChanged;

            UpdateBounds();
        }

        private void Parent_SizeChanged(object sender, System.EventArgs e)
        {
            UpdateBounds();
        }

        private void UpdateBounds()
        {
            if (Parent == null) return;

            Location = new Point(0, OpticalVerticalOffset);
            Size = new Size(Parent.Size.Width, DXWindow.HeaderSize);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Parent != null)
                Parent.SizeChanged -= Parent_SizeChanged;

            base.Dispose(disposing);
        }
    }
}
