/*
 * Builds a pressable button as an image control with a child label that fills it. Pressed is set
 * by an enabled left press and cleared by any release. Drawing briefly swaps in the hover or
 * pressed frame index and then restores it. When drawn as a plain texture, a translucent overlay
 * marks hover and press.
 */
using Client.Envir;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    public enum ButtonType
    {
        Default,
        SmallButton,
    }

    public enum ButtonLabelStyle
    {
        None,
        Gold,
    }

    /// <summary>
    /// A clickable image control with a centred caption. Without art it draws its background,
    /// lighter under the mouse and darker while pressed.
    /// </summary>
    public class DXButton : DXImageControl
    {
        public DXButton()
        {
            DrawTexture = true;
            DrawImage = false;
            FixedSize = true;
            Border = true;
            BackColour = Color.FromArgb(58, 46, 30);
            CanBePressed = true;
            Sort = false;
            // The label does not size itself; OnSizeChanged stretches it to the button. Its format
            // centres a single line and shows & literally.
            Label = new DXLabel
            {
                Parent = this,
                AutoSize = false,
                IsControl = false,
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix,
            };
        }

        public DXLabel Label { get; set; }
        public ButtonType ButtonType { get; set; }
        public ButtonLabelStyle LabelStyle
        {
            get => _LabelStyle;
            set
            {
                _LabelStyle = value;
                // Gold sets the caption's colour; the constructor has already created Label, so
                // the assignment takes effect at once.
                if (value == ButtonLabelStyle.Gold && Label != null) Label.ForeColour = Color.FromArgb(231, 204, 140);
            }
        }
        private ButtonLabelStyle _LabelStyle;

        public bool CanBePressed { get; set; }
        public bool Pressed { get; private set; }
        public int HoverIndex { get; set; } = -1;
        public int PressedIndex { get; set; } = -1;
        public SoundIndex Sound { get; set; } = SoundIndex.None;

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            // The label follows only while it still matches the old size or has none. Resizing
            // 80x24 to 100x30 moves an 80x24 label to 100x30, while a 60x20 label stays as it is.
            if (Label != null && !Label.AutoSize && (Label.Size == oValue || Label.Size.IsEmpty)) Label.Size = nValue;
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press on an enabled, pressable button sets Pressed.
            if (IsEnabled && CanBePressed && e?.Button == MouseButtons.Left) Pressed = true;
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            // Cleared before the base handler, so anything it runs already sees the button
            // released.
            Pressed = false;
            base.OnMouseUp(e);
        }

        public override void OnMouseClick(MouseEventArgs e)
        {
            if (!IsEnabled) return;
            // The sound plays before click handlers run; a disabled button neither sounds nor
            // passes the click on.
            if (Sound != SoundIndex.None) DXSoundManager.Play(Sound);
            base.OnMouseClick(e);
        }

        protected override void DrawMirTexture()
        {
            // Index is saved and restored, so the hover or pressed frame lasts for this draw only.
            // Pressed wins over hover because it is applied second.
            int index = Index;
            if (HoverIndex >= 0 && MouseControl == this && IsEnabled && CanBePressed) Index = HoverIndex;
            if (PressedIndex >= 0 && Pressed && IsEnabled) Index = PressedIndex;
            base.DrawMirTexture();
            Index = index;
        }

        protected override void DrawControl()
        {
            base.DrawControl();
            // The tint applies only to enabled, pressable, texture-drawn buttons, and only to the
            // visible part.
            if (!DrawTexture || !IsEnabled || !CanBePressed) return;
            Rectangle area = Rectangle.Intersect(DisplayArea, ClipArea);
            if (area.Width <= 0 || area.Height <= 0) return;
            // Pressed darkens with alpha-70 black; hover lightens with alpha-40 white.
            if (Pressed) Shared.Rendering.RenderingPipelineManager.FillRectangle(area, Color.FromArgb(70, 0, 0, 0));
            else if (MouseControl == this) Shared.Rendering.RenderingPipelineManager.FillRectangle(area, Color.FromArgb(40, 255, 255, 255));
        }
    }
}
