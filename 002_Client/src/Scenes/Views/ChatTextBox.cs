/*
 * Two controls make up the chat area above the 56-pixel HUD bar. ChatBox stores received lines and
 * shows the newest eight in fixed labels, each coloured by its message type. ChatTextBox sits just
 * below it and sends the typed line as a Chat packet when Enter is pressed. The log changes only
 * through ReceiveChat, so a sent line shows up only when it comes back that way.
 */
using Client.Controls;
using Client.Envir;
using Library;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using C = Library.Network.ClientPackets;

namespace Client.Scenes.Views
{
    /// <summary>The chat log above the HUD: the latest lines, coloured by their channel.</summary>
    public sealed class ChatBox : DXControl
    {
        /// <summary>
        /// The box is 8 lines × 16 pixels plus 4 pixels of padding top and bottom, so 136 pixels
        /// tall.
        /// </summary>
        private const int Lines = 8, LineHeight = 16;
        private readonly List<DXLabel> Labels = new List<DXLabel>();
        public List<(string Text, MessageType Type)> History { get; } = new List<(string, MessageType)>();

        public ChatBox()
        {
            Size = new Size(460, Lines * LineHeight + 8);
            // This stacks the log above the chat line. With a 600-pixel-high game it starts at 600
            // − 56 − 26 − 136 = 382 and ends at 518, two pixels above the chat line's top at 520.
            Location = new Point(6, Config.GameSize.Height - 56 - 26 - Size.Height);
            BackColour = Color.FromArgb(120, 0, 0, 0);
            DrawTexture = true;
            PassThrough = true;
            // The labels are created once and reused; ReceiveChat only rewrites their text and
            // colour.
            for (int i = 0; i < Lines; i++)
                Labels.Add(new DXLabel { Parent = this, Location = new Point(4, 4 + i * LineHeight), IsControl = false });
        }

        public void ReceiveChat(string text, MessageType type)
        {
            // Null text becomes one empty line. CRLF is turned into LF before splitting, so
            // "a\r\nb" adds two entries, each with the same type.
            foreach (string line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                History.Add((line, type));
            // Only the newest 200 lines are kept; the oldest are dropped first.
            if (History.Count > 200) History.RemoveRange(0, History.Count - 200);

            // With three stored lines, labels 0–2 show them oldest first and the other five are
            // cleared to empty white text.
            var shown = History.Skip(System.Math.Max(0, History.Count - Lines)).ToList();
            for (int i = 0; i < Labels.Count; i++)
            {
                Labels[i].Text = i < shown.Count ? shown[i].Text : string.Empty;
                Labels[i].ForeColour = i < shown.Count ? Colour(shown[i].Type) : Color.White;
            }
        }

        /// <summary>
        /// Any type not listed here, including plain local chat, draws white.
        /// </summary>
        private static Color Colour(MessageType type) => type switch
        {
            MessageType.Shout => Color.Yellow,
            MessageType.System => Color.FromArgb(255, 130, 110),
            MessageType.GameMaster => Color.Orange,
            MessageType.Group => Color.Plum,
            MessageType.WhisperIn or MessageType.WhisperOut => Color.Cyan,
            MessageType.Guild => Color.LightGreen,
            MessageType.Hint => Color.FromArgb(231, 204, 140),
            _ => Color.White,
        };
    }

    /// <summary>The chat line: Enter sends what was typed (the server echoes it into the log); Escape leaves it.</summary>
    public sealed class ChatTextBox : DXControl
    {
        public DXTextBox TextBox { get; }

        public ChatTextBox()
        {
            Size = new Size(460, 22);
            Location = new Point(6, Config.GameSize.Height - 56 - 24);
            // The text box fills the whole control, and a line can be at most 200 characters.
            TextBox = new DXTextBox { Parent = this, Size = Size, MaxLength = 200 };
            TextBox.TextBox.KeyDown += (o, e) =>
            {
                // Enter sends only text that is not blank, but clears the box either way. Any key
                // other than Enter or Escape returns here, so normal typing is not handled.
                if (e.KeyCode == Keys.Enter)
                {
                    if (!string.IsNullOrWhiteSpace(TextBox.TextBox.Text)) CEnvir.Enqueue(new C.Chat { Text = TextBox.TextBox.Text });
                    TextBox.TextBox.Text = string.Empty;
                }
                else if (e.KeyCode != Keys.Escape) return;
                // Both Enter and Escape swallow the key and take focus away from the chat line.
                e.Handled = e.SuppressKeyPress = true;
                FocusControl = null;
            };
        }

        /// <summary>Starts a whisper to <paramref name="name"/>.</summary>
        public void StartPM(string name)
        {
            // The whisper prefix is "/name ", and the caret is moved to its end so typing carries
            // on after the space.
            TextBox.TextBox.Text = $"/{name} ";
            TextBox.SetFocus();
            TextBox.TextBox.SelectionStart = TextBox.TextBox.Text.Length;
        }
    }
}
