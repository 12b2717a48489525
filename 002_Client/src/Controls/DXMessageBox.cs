/*
 * Builds modal prompt windows placed on the active scene. DXMessageBox shows a caption and a
 * wrapped message over zero, one or two buttons, and DXInputWindow adds a text box with Confirm
 * and Cancel. Both close through DialogButton, which runs the button's own click handlers before
 * AfterClick disposes the window. Both hand drawing and texture release to SakuraPromptArtwork.
 * Enter and Escape are mapped onto the buttons.
 */
using Client.UserModels;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    public enum DXMessageBoxButtons
    {
        /// <summary>
        /// None gives no buttons and no footer. Such a box closes only through Enter or Escape,
        /// which then call Dispose.
        /// </summary>
        None,
        OK,
        YesNo,
        OKCancel,
    }

    /// <summary>
    /// A modal message window in the middle of the scene: the text wrapped at 380 px over a row of
    /// buttons. Any button closes it after its own click handlers have run.
    /// </summary>
    public class DXMessageBox : DXWindow
    {
        public const int TextWidth = 380;

        public DXLabel Label { get; }
        public DXButton OKButton { get; }
        public DXButton YesButton { get; }
        public DXButton NoButton { get; }
        public DXButton CancelButton { get; }
        public DXMessageBoxButtons Buttons { get; }

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        /// <summary>
        /// Constructing the box is all that is needed, because the constructor parents it to the
        /// active scene. Callers can attach handlers to the returned OKButton.
        /// </summary>
        public static DXMessageBox Show(string message, string caption) => new DXMessageBox(message, caption, DXMessageBoxButtons.OK);

        public DXMessageBox(string message, string caption, DXMessageBoxButtons buttons = DXMessageBoxButtons.OK)
        {
            Buttons = buttons;
            Parent = ActiveScene;
            Modal = true;
            Movable = false;
            HasFooter = buttons != DXMessageBoxButtons.None;
            CloseButton.Visible = false;
            TitleLabel.Text = caption;

            Label = new DXLabel
            {
                Parent = this,
                AutoSize = false,
                IsControl = false,
                DrawFormat = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter,
                Text = message,
            };
            // The label is as tall as the message wrapped at TextWidth with its own flags, plus 8
            // px. A null message is measured as an empty string.
            Label.Size = new Size(TextWidth, TextRenderer.MeasureText(message ?? string.Empty, Label.Font, new Size(TextWidth, int.MaxValue), Label.DrawFormat).Height + 8);

            // The button fields not made for the chosen set stay null, and the rest of the class
            // checks for null.
            if (buttons == DXMessageBoxButtons.OK || buttons == DXMessageBoxButtons.OKCancel) OKButton = Button("OK");
            if (buttons == DXMessageBoxButtons.YesNo) { YesButton = Button("Yes"); NoButton = Button("No"); }
            if (buttons == DXMessageBoxButtons.OKCancel) CancelButton = Button("Cancel");

            SetClientSize(Label.Size);
            // Only the buttons that exist are passed to the skin.
            Sakura = new SakuraPromptArtwork(this, Label, Array.FindAll(new[] { OKButton, YesButton, NoButton, CancelButton }, b => b != null));
        }

        /// <summary>The Sakura notice skin: it sizes the box to its text and the screen, scrolls long text and draws the panel.</summary>
        private readonly SakuraPromptArtwork Sakura;

        /// <summary>
        /// The skin does all the drawing, and the base drawing is not called.
        /// </summary>
        protected override void DrawControl() => Sakura.Draw();

        public override void DisposeTexture()
        {
            // Sakura is assigned last in the constructor, so a call before that sees null.
            Sakura?.Release();
            base.DisposeTexture();
        }

        private DXButton Button(string text)
        {
            DialogButton button = new DialogButton { Parent = this, Size = new Size(80, DefaultHeight), Label = { LocalizedText = text } };
            // Dispose runs only after the button's click handlers, which closes the box.
            button.AfterClick = Dispose;
            return button;
        }

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            // Size changes during construction can arrive before Label exists.
            if (Label == null) return;
            Label.Location = ClientArea.Location;
            DXButton[] buttons = { OKButton, YesButton, NoButton, CancelButton };
            // The buttons are 80 px wide with 20 px gaps and centred. For example, two buttons
            // take 180 px, so in a 400 px window x is 110 and the second button sits at 210. One
            // button sits at 160.
            int count = Array.FindAll(buttons, b => b != null).Length, x = (nValue.Width - (count * 80 + (count - 1) * 20)) / 2;
            foreach (DXButton button in buttons)
            {
                if (button == null) continue;
                button.Location = new Point(x, nValue.Height - 43);
                x += 100;
            }
            // The box is re-centred after every resize.
            Centre();
        }

        private void Centre()
        {
            // Clamping at 0 keeps a box larger than its parent at the top-left corner.
            if (Parent != null) Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
        }

        public override void OnParentChanged(DXControl oValue, DXControl nValue)
        {
            base.OnParentChanged(oValue, nValue);
            Centre();
        }

        /// <summary>Enter presses the first button, Escape the last.</summary>
        public override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Escape) { base.OnKeyDown(e); return; }
            // Enter presses OK, or Yes. Escape presses Cancel, then No, then OK, so an OK-only box
            // answers both keys with OK. With no buttons the box is disposed.
            DXButton button = e.KeyCode == Keys.Enter ? OKButton ?? YesButton : CancelButton ?? NoButton ?? OKButton;
            e.Handled = true;
            if (button != null) button.OnMouseClick(null);
            else Dispose();
        }
    }

    /// <summary>A window button that closes its window once the click handlers have run.</summary>
    internal sealed class DialogButton : DXButton
    {
        /// <summary>
        /// DialogButton.OnMouseClick invokes this after the base click handlers.
        /// </summary>
        public Action AfterClick;

        public override void OnMouseClick(MouseEventArgs e)
        {
            // A disabled button neither runs its handlers nor closes the window.
            if (!IsEnabled) return;
            base.OnMouseClick(e);
            AfterClick?.Invoke();
        }
    }

    /// <summary>A modal prompt with a message, a text box and Confirm / Cancel.</summary>
    public class DXInputWindow : DXWindow
    {
        public DXLabel Label { get; }
        public DXTextBox ValueTextBox { get; }
        public DXButton ConfirmButton { get; }
        public DXButton CancelButton { get; }
        /// <summary>
        /// This reads the inner WinForms text box directly.
        /// </summary>
        public string Value => ValueTextBox.TextBox.Text;

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public DXInputWindow(string message, string caption)
        {
            Parent = ActiveScene;
            Modal = true;
            HasFooter = true;
            CloseButton.Visible = false;
            TitleLabel.Text = caption;
            Label = new DXLabel { Parent = this, AutoSize = false, IsControl = false, Text = message, DrawFormat = TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter };
            ValueTextBox = new DXTextBox { Parent = this, Size = new Size(200, 20) };
            ConfirmButton = new DialogButton { Parent = this, Size = new Size(80, DefaultHeight), Label = { LocalizedText = "Confirm" }, AfterClick = Dispose };
            CancelButton = new DialogButton { Parent = this, Size = new Size(80, DefaultHeight), Label = { LocalizedText = "Cancel" }, AfterClick = Dispose };
            // SuppressKeyPress keeps Enter and Escape from reaching the text box. The chosen
            // button then closes the window through its AfterClick.
            ValueTextBox.TextBox.KeyDown += (o, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConfirmButton.OnMouseClick(null); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CancelButton.OnMouseClick(null); }
            };
            // The layout is fixed: a 300x40 label, and the text box 50 px in and 50 px down inside
            // the client area.
            Label.Size = new Size(300, 40);
            SetClientSize(new Size(300, 70));
            Label.Location = ClientArea.Location;
            ValueTextBox.Location = new Point(ClientArea.Left + 50, ClientArea.Top + 50);
            // The two buttons are centred as a pair with a 20 px gap between them (90 px left of
            // the middle and 10 px right of it).
            ConfirmButton.Location = new Point(Size.Width / 2 - 90, Size.Height - 43);
            CancelButton.Location = new Point(Size.Width / 2 + 10, Size.Height - 43);
            // Centring happens once here, because this window does not re-centre on a resize.
            if (Parent != null) Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
            // Unlike the message box, the skin also receives the text box to frame.
            Sakura = new SakuraPromptArtwork(this, Label, new[] { ConfirmButton, CancelButton }, ValueTextBox);
            // Focus goes to the text box so the user can type at once.
            ValueTextBox.SetFocus();
        }

        /// <summary>The Sakura input skin: it lays out the text, the framed text box and the buttons and draws the panel.</summary>
        private readonly SakuraPromptArtwork Sakura;

        protected override void DrawControl() => Sakura.Draw();

        public override void DisposeTexture()
        {
            // A call before the constructor assigns Sakura sees null.
            Sakura?.Release();
            base.DisposeTexture();
        }
    }
}
