/*
 * Restyles an existing prompt window into the Sakura panel look and keeps its layout in step with
 * the message text, the window size and the available viewport. The constructor moves the message
 * into a body control with its own scrollbar, styles the title and close button, and ties its own
 * disposal to the window's. Layout sizes the window from the message height and scrolls long
 * messages. It then places the optional input, count box and item cell and the action buttons, and
 * centres or clamps the window. Draw runs Layout before painting the frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;

namespace Client.Controls
{
    /// <summary>Notice, input and purchase overlays use the same authored Sakura panel and controls.</summary>
    internal sealed class SakuraPromptArtwork : IDisposable
    {
        private readonly SakuraSocialArtwork style = new(null);
        private readonly DXWindow owner;
        private readonly DXLabel message;
        private readonly DXButton[] actions;
        private readonly DXTextBox input;
        private readonly DXNumberBox number;
        private readonly DXItemCell item;
        private readonly DXControl body;
        private readonly DXVScrollBar scroll;
        private string lastText;
        private Size lastViewport;
        private Size lastSize;
        private bool placing;

        internal SakuraPromptArtwork(DXWindow window, DXLabel label, DXButton[] buttons, DXTextBox editor = null,
            DXNumberBox count = null, DXItemCell icon = null)
        {
            owner = window;
            message = label;
            actions = buttons;
            input = editor;
            number = count;
            item = icon;
            owner.Border = owner.DrawTexture = owner.DropShadow = false;
            body = new DXControl { Parent = owner, DrawTexture = false };
            message.Parent = body;
            style.Label(message, new Rectangle(0, 0, 400, 30), 9.5F, null, true, false, true);
            message.IsControl = false;
            scroll = new DXVScrollBar { Parent = owner, Visible = false, Change = 16 };
            style.Scroll(scroll, new Rectangle(0, 0, 14, 40), true);
            // Scrolling shifts the message upward inside body by the scroll value.
            scroll.ValueChanged += (_, _) => message.Location = new Point(0, -scroll.Value);
            message.MouseWheel += scroll.DoMouseWheel;
            body.MouseWheel += scroll.DoMouseWheel;
            style.Header(owner.TitleLabel, owner.CloseButton, new Size(440, 200), owner.TitleLabel.Text);
            owner.TitleLabel.Hint = owner.TitleLabel.Text;
            owner.TitleLabel.TextChanged += (_, _) => owner.TitleLabel.Hint = owner.TitleLabel.Text;
            owner.Disposing += (_, _) => Dispose();
            Layout();
        }

        internal void Layout()
        {
            // Prevents a nested Layout call while this one is still changing sizes and positions.
            if (placing) return;
            var viewport = owner.Parent is GameScene game ? game.UISize : owner.Parent?.Size ?? Config.GameSize;
            // A zero-sized viewport falls back to 1024x768.
            if (viewport.Width <= 0 || viewport.Height <= 0) viewport = new Size(1024, 768);
            // Skips all work when the text, viewport, size and close-button position are unchanged
            // since the last pass, which keeps the call made on every draw cheap.
            if (lastText == message.Text && lastViewport == viewport && lastSize == owner.Size && owner.CloseButton.Location == new Point(owner.Size.Width - 40, 13)) return;
            placing = true;
            try
            {
                // Width is 380 (320 with an item), shrunk to the viewport minus 20 but never below
                // 280: a 250-wide viewport still gives 280.
                var width = Math.Min(item != null ? 320 : 380, Math.Max(280, viewport.Width - 20));
                var tools = item != null ? 52 : input != null ? 38 : 0; var head = item != null ? 60 : 68; var foot = item != null ? 42 : input != null ? 48 : 52;
                // Message height is capped by what the viewport leaves after header, tools and
                // footer: a 768-high viewport with an input box leaves 768-20-68-38-48 = 594
                // pixels.
                message.Size = new Size(width - 44, 22); var one = 22; var fit = Math.Max(one, DXLabel.GetHeight(message, message.Size.Width).Height); var visible = Math.Max(22, Math.Min(fit, Math.Max(22, viewport.Height - 20 - head - tools - foot))); var bounded = fit > visible;
                // An overflowing message is narrowed by 20 more pixels to make room for the
                // scrollbar and is then measured again at that width.
                if (bounded) { message.Size = new Size(width - 64, fit); one = 22; fit = Math.Max(one, DXLabel.GetHeight(message, message.Size.Width).Height); }
                owner.Size = new Size(width, head + visible + tools + foot); owner.ClientArea = new Rectangle(20, head, width - 40, visible + tools);
                style.Label(owner.TitleLabel, new Rectangle(94, 12, width - 148, 28), 13F, Color.FromArgb(239, 211, 178), true);
                owner.CloseButton.Size = new Size(28, 27);
                owner.CloseButton.Location = new Point(width - 40, 13);
                body.Location = new Point(22, head); body.Size = new Size(width - (bounded ? 64 : 44), visible);
                message.Size = new Size(body.Size.Width, fit); message.Location = new Point(0, -scroll.Value);
                style.Scroll(scroll, new Rectangle(width - 36, head, 14, visible), true); scroll.MaxValue = fit; scroll.VisibleSize = visible; scroll.Visible = bounded;

                var bottom = body.Location.Y + body.Size.Height + 6;
                // The count layout also uses item and input, so a count box must come with both.
                if (number != null)
                {
                    item.Border = item.DrawTexture = item.FixedBorder = item.FixedBorderColour = true; item.BorderColour = SakuraCraftPainter.Bronze; item.Size = new Size(44, 44); item.Location = new Point((width - 282) / 2, bottom);
                    number.Location = new Point(item.Location.X + 50, bottom + 6); number.Size = new Size(228, 28); number.Border = number.DrawTexture = false;
                    style.Button(number.DownButton, new Rectangle(0, 0, 28, 28), "−");
                    style.Button(number.UpButton, new Rectangle(200, 0, 28, 28), "+");
                    style.Input(input, new Rectangle(34, 0, 160, 28), false);
                }
                else if (input != null)
                    style.Input(input, new Rectangle(32, bottom, width - 64, 28), false);
                // Buttons are 112 wide with 12-pixel gaps and are centred: two buttons in a
                // 380-wide window start at 72 and 196.
                var content = actions.Length * 112 + (actions.Length - 1) * 12; var edge = (width - content) / 2;
                for (var i = 0; i < actions.Length; i++) style.Button(actions[i], new Rectangle(edge + i * 124, owner.Size.Height - (item != null ? 38 : 42), 112, 26), actions[i].Label.Text);
                // The first layout centres the window; later ones keep it where it is, clamped so
                // it stays within the viewport.
                owner.Location = lastSize.IsEmpty ? new Point((viewport.Width - owner.Size.Width) / 2, (viewport.Height - owner.Size.Height) / 2) : new Point(Math.Clamp(owner.Location.X, 0, Math.Max(0, viewport.Width - owner.Size.Width)), Math.Clamp(owner.Location.Y, 0, Math.Max(0, viewport.Height - owner.Size.Height)));
                lastText = message.Text; lastViewport = viewport; lastSize = owner.Size;
            }
            finally { placing = false; }
        }

        internal void Draw()
        {
            Layout();
            style.Frame(owner);
        }
        internal void Release() => style.Release();
        public void Dispose() => style.Dispose();
    }
}
