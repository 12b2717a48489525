using Client.Envir;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>
    /// An edit field: a real WinForms TextBox placed on the main form over the control's area,
    /// shown while the control is visible. Typing goes to the TextBox; the control draws the frame.
    /// </summary>
    public class DXTextBox : DXControl
    {
        /// <summary>The text box that has the keyboard now, if any.</summary>
        public static DXTextBox ActiveTextBox { get; private set; }

        public TextBox TextBox { get; }

        public bool Editable
        {
            get => !TextBox.ReadOnly;
            set => TextBox.ReadOnly = !value;
        }
        public int MaxLength
        {
            get => TextBox.MaxLength;
            set => TextBox.MaxLength = value;
        }
        public Font Font
        {
            get => TextBox.Font;
            set => TextBox.Font = value;
        }
        public override string Text
        {
            get => TextBox.Text;
            set => TextBox.Text = value;
        }

        public DXTextBox()
        {
            DrawTexture = true;
            BackColour = Color.FromArgb(16, 16, 16);
            Border = true;
            BorderColour = Color.FromArgb(104, 90, 70);
            Size = new Size(100, 20);
            TextBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(16, 16, 16),
                ForeColor = Color.White,
                Font = new Font(Config.FontName, CEnvir.FontSize(9F)),
                Visible = false,
                // Off the tab order, so the form (and so the scene) has the keys until a box is clicked.
                TabStop = false,
            };
            TextBox.GotFocus += (o, e) =>
            {
                ActiveTextBox = this;
                FocusControl = this;
            };
            TextBox.LostFocus += (o, e) =>
            {
                if (ActiveTextBox == this) ActiveTextBox = null;
                if (FocusControl == this) FocusControl = null;
            };
            TextBox.MouseWheel += (o, e) => HandleMouseWheel(e);
            CEnvir.Target?.Controls.Add(TextBox);
        }

        /// <summary>Keeps the TextBox over the control, inside its clip, and shown only with it.</summary>
        internal void UpdateTextBox()
        {
            if (TextBox.IsDisposed) return;
            if (TextBox.Parent == null) CEnvir.Target?.Controls.Add(TextBox);
            Rectangle area = Rectangle.Intersect(Rectangle.Inflate(DisplayArea, -2, -2), ClipArea);
            if (CEnvir.Target != null) area = CEnvir.Target.LogicalToClient(area);
            bool show = IsVisible && !IsDisposed && IsInside(ActiveScene) && area.Width > 0 && area.Height > 0 && (ModalControl == null || IsInside(ModalControl));
            if (show && TextBox.Bounds != area) TextBox.Bounds = area;
            if (TextBox.Visible != show) TextBox.Visible = show;
            if (!show && TextBox.Focused) ReleaseKeyboard();
        }

        private bool IsInside(DXControl ancestor)
        {
            for (DXControl c = this; c != null; c = c.Parent)
                if (c == ancestor) return true;
            return false;
        }

        public override void Process()
        {
            base.Process();
            UpdateTextBox();
        }

        public override void OnIsVisibleChanged(bool oValue, bool nValue)
        {
            base.OnIsVisibleChanged(oValue, nValue);
            UpdateTextBox();
        }

        public void SetFocus()
        {
            if (!Editable || !IsVisible || !IsEnabled) return;
            UpdateTextBox();
            TextBox.Focus();
            FocusControl = this;
            ActiveTextBox = this;
        }

        public override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            SetFocus();
        }

        public override void OnMouseUp(MouseEventArgs e)
        {
            // The text box keeps the focus after the click.
            IsMoving = false;
        }

        public override void OnLostFocus()
        {
            base.OnLostFocus();
            if (ActiveTextBox == this) ActiveTextBox = null;
            if (TextBox.Focused) ReleaseKeyboard();
        }

        /// <summary>
        /// Takes the keyboard from the text box so keys reach the scene again: focus moves to an
        /// invisible 1×1 control off the form's edge (Mono keeps a child focused on
        /// ActiveControl = null), and the form still previews every key.
        /// </summary>
        private static void ReleaseKeyboard()
        {
            if (CEnvir.Target == null) return;
            if (keyboardSink == null || keyboardSink.IsDisposed)
                CEnvir.Target.Controls.Add(keyboardSink = new KeySink { Location = new Point(-10, -10), Size = new Size(1, 1), TabStop = false });
            keyboardSink.Focus();
        }
        private static Control keyboardSink;
        /// <summary>Takes every key as input, so Enter, Escape, Tab and the arrows reach the scene too (a button would spend them on dialog keys).</summary>
        private sealed class KeySink : Control { protected override bool IsInputKey(Keys keyData) => true; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing || TextBox.IsDisposed) return;
            if (ActiveTextBox == this) ActiveTextBox = null;
            if (TextBox.Focused) ReleaseKeyboard();
            TextBox.Parent?.Controls.Remove(TextBox);
            TextBox.Dispose();
        }
    }

    /// <summary>A text box that takes digits only and keeps a Value within MinValue..MaxValue.</summary>
    public class DXNumberTextBox : DXTextBox
    {
        public event EventHandler<EventArgs> ValueChanged;
        public long MinValue { get; set; }
        public long MaxValue { get; set; } = long.MaxValue;

        public long Value
        {
            get => _Value;
            set
            {
                value = Math.Max(MinValue, Math.Min(MaxValue, value));
                if (TextBox.Text != value.ToString()) TextBox.Text = value.ToString();
                if (_Value == value) return;
                _Value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private long _Value;

        public DXNumberTextBox()
        {
            TextBox.Text = "0";
            TextBox.KeyPress += (o, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            TextBox.TextChanged += (o, e) =>
            {
                if (!long.TryParse(TextBox.Text, out long value)) return;
                value = Math.Max(MinValue, Math.Min(MaxValue, value));
                if (_Value == value) return;
                _Value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            };
            TextBox.LostFocus += (o, e) => Value = _Value;
        }
    }

    /// <summary>A number text box between a "-" and a "+" button that step it by Change.</summary>
    public class DXNumberBox : DXControl
    {
        public DXNumberTextBox ValueTextBox { get; }
        public DXButton UpButton { get; }
        public DXButton DownButton { get; }
        public long Change { get; set; } = 1;

        public long MinValue { get => ValueTextBox.MinValue; set { ValueTextBox.MinValue = value; Value = Value; } }
        public long MaxValue { get => ValueTextBox.MaxValue; set { ValueTextBox.MaxValue = value; Value = Value; } }
        public long Value { get => ValueTextBox.Value; set => ValueTextBox.Value = value; }
        public event EventHandler<EventArgs> ValueChanged
        {
            add => ValueTextBox.ValueChanged += value;
            remove => ValueTextBox.ValueChanged -= value;
        }

        public DXNumberBox()
        {
            Border = true;
            DownButton = new DXButton { Parent = this, Label = { Text = "-" } };
            ValueTextBox = new DXNumberTextBox { Parent = this, Border = false };
            UpButton = new DXButton { Parent = this, Label = { Text = "+" } };
            DownButton.MouseClick += (o, e) => Value -= Change;
            UpButton.MouseClick += (o, e) => Value += Change;
            ValueTextBox.SizeChanged += (o, e) => UpdateLayout();
            Size = new Size(80, 20);
        }

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            UpdateLayout();
        }

        private void UpdateLayout()
        {
            int button = Math.Min(16, Size.Height);
            int text = Math.Max(0, Math.Min(ValueTextBox.Size.Width, Size.Width - button * 2 - 2));
            DownButton.Size = UpButton.Size = new Size(button, Size.Height);
            DownButton.Location = Point.Empty;
            ValueTextBox.Location = new Point(button + 1, (Size.Height - ValueTextBox.Size.Height) / 2);
            if (ValueTextBox.Size.Width != text) ValueTextBox.Size = new Size(text, ValueTextBox.Size.Height);
            UpButton.Location = new Point(ValueTextBox.Location.X + text + 1, 0);
        }
    }
}
