/*
 * Builds the login screen: a centred panel with account and password boxes, a login button and a
 * red message line, drawn over an optional animated backdrop. Enter in the account box moves focus
 * to the password box. Enter in the password box, or a click on the button, runs Login, which
 * checks both fields, opens the connection and queues the login packet. Show swaps this scene in
 * as the active one and disposes the scene it replaces.
 */
using Client.Controls;
using Client.Envir;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using C = Library.Network.ClientPackets;

namespace Client.Scenes
{
    /// <summary>
    /// Account and password, the login button and the server's answer. The animated Sakura
    /// backdrop plays from Data/Login/SakuraLogin.zip; without it (or when it fails) the scene's
    /// plain backdrop shows.
    /// </summary>
    public sealed class LoginScene : DXControl
    {
        /// <summary>
        /// Resolved against the application's base directory rather than the working directory, so
        /// a launch from another folder still finds the archive.
        /// </summary>
        public static readonly string BackgroundPath = Path.Combine(AppContext.BaseDirectory, "Data", "Login", "SakuraLogin.zip");

        public DXTextBox AccountTextBox { get; }
        public DXTextBox PasswordTextBox { get; }
        public DXButton LoginButton { get; }
        public DXLabel MessageLabel { get; }

        public LoginScene()
        {
            Size = Config.GameSize;
            BackColour = Color.FromArgb(22, 16, 24);
            DrawTexture = true;

            // TryCreate gives null when the backdrop can't be made, and then only the BackColour
            // fill shows.
            SakuraLoginBackground background = SakuraLoginBackground.TryCreate(BackgroundPath);
            if (background != null)
            {
                background.Parent = this;
                background.Size = Size;
                // A later playback failure only hides the backdrop, so the plain colour shows
                // through.
                background.PlaybackFailed += (o, e) => background.Visible = false;
            }

            DXControl panel = new DXControl
            {
                Parent = this,
                Size = new Size(300, 196),
                BackColour = Color.FromArgb(230, 24, 20, 16),
                Border = true,
                BorderColour = Color.FromArgb(152, 116, 59),
                DrawTexture = true,
            };
            // Centres the panel; for example, a 1024×768 game size puts it at ((1024−300)/2,
            // (768−196)/2) = (362, 286).
            panel.Location = new Point((Size.Width - panel.Size.Width) / 2, (Size.Height - panel.Size.Height) / 2);

            new DXLabel { Parent = panel, Text = CEnvir.Language.LoginTitle, Location = new Point(12, 10), ForeColour = Color.FromArgb(231, 204, 140), Font = new Font(Config.FontName, CEnvir.FontSize(11F), FontStyle.Bold) };
            new DXLabel { Parent = panel, Text = CEnvir.Language.Account, Location = new Point(12, 48) };
            new DXLabel { Parent = panel, Text = CEnvir.Language.Password, Location = new Point(12, 80) };
            AccountTextBox = new DXTextBox { Parent = panel, Location = new Point(100, 46), Size = new Size(184, 20), MaxLength = 30 };
            PasswordTextBox = new DXTextBox { Parent = panel, Location = new Point(100, 78), Size = new Size(184, 20), MaxLength = 30 };
            PasswordTextBox.TextBox.UseSystemPasswordChar = true;
            LoginButton = new DXButton { Parent = panel, Location = new Point(184, 112), Size = new Size(100, DefaultHeight), Label = { Text = CEnvir.Language.LoginButton } };
            MessageLabel = new DXLabel { Parent = panel, AutoSize = false, Location = new Point(12, 144), Size = new Size(276, 44), ForeColour = Color.FromArgb(255, 120, 100) };

            LoginButton.MouseClick += (o, e) => Login();
            // SuppressKeyPress stops Enter from going on to the text box as a key press once focus
            // has moved.
            AccountTextBox.TextBox.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; PasswordTextBox.SetFocus(); } };
            PasswordTextBox.TextBox.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Login(); } };
        }

        /// <summary>Makes a login scene the active one (or returns the one showing).</summary>
        public static LoginScene Show()
        {
            // Returning the scene already showing avoids building a second one and disposing the
            // live one.
            if (ActiveScene is LoginScene scene) return scene;
            DXControl old = ActiveScene;
            // The new scene becomes active before the old one is disposed.
            ActiveScene = scene = new LoginScene();
            old?.Dispose();
            return scene;
        }

        public void ShowMessage(string message) => MessageLabel.Text = message;

        public void Login()
        {
            // The account must hold some non-whitespace text, while the password need only be
            // non-empty. The account is trimmed before sending; the password is sent exactly as
            // typed.
            if (string.IsNullOrWhiteSpace(AccountTextBox.TextBox.Text) || string.IsNullOrEmpty(PasswordTextBox.TextBox.Text))
            {
                ShowMessage(CEnvir.Language.LoginMissing);
                return;
            }
            // On a failed connection, the error text goes to the label and no packet is queued.
            if (!CConnection.Connect(out string error))
            {
                ShowMessage(error);
                return;
            }
            // Clears any earlier message before the request goes out.
            ShowMessage(string.Empty);
            CEnvir.Enqueue(new C.Login { Account = AccountTextBox.TextBox.Text.Trim(), Password = PasswordTextBox.TextBox.Text });
        }
    }
}
