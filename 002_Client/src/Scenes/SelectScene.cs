/*
 * Lists the account's characters on a centred panel, with one button row per character and Start
 * and Log Out buttons beneath. A click on a row selects and highlights it. A double-click selects
 * it and starts at once. StartGame queues the selected character's index, and Log Out queues a
 * logout packet. The first character is preselected, so Start works immediately whenever the list
 * isn't empty.
 */
using Client.Controls;
using Client.Envir;
using Library;
using System.Collections.Generic;
using System.Drawing;
using C = Library.Network.ClientPackets;

namespace Client.Scenes
{
    /// <summary>The account's characters (SelectInfo): pick one and start, or log out back to the login.</summary>
    public sealed partial class SelectScene : DXControl
    {
        public List<SelectInfo> Characters { get; }
        public SelectInfo SelectedCharacter { get; private set; }
        private readonly List<DXButton> Rows = new List<DXButton>();
        public DXLabel MessageLabel { get; }

        public SelectScene(List<SelectInfo> characters)
        {
            // A null list is treated as empty, and the panel then holds only the title and the
            // buttons.
            Characters = characters ?? new List<SelectInfo>();
            Size = Config.GameSize;
            BackColour = Color.FromArgb(18, 22, 30);
            DrawTexture = true;

            CreateBackground();

            // Height grows by 30 per character; for example, 3 characters give 96 + 90 = 186.
            DXControl panel = new DXControl
            {
                Parent = this,
                Size = new Size(360, 96 + Characters.Count * 30),
                BackColour = Color.FromArgb(230, 24, 20, 16),
                Border = true,
                BorderColour = Color.FromArgb(152, 116, 59),
                DrawTexture = true,
            };
            panel.Location = new Point((Size.Width - panel.Size.Width) / 2, (Size.Height - panel.Size.Height) / 2);
            new DXLabel { Parent = panel, Text = CEnvir.Language.SelectTitle, Location = new Point(12, 10), ForeColour = Color.FromArgb(231, 204, 140) };

            for (int i = 0; i < Characters.Count; i++)
            {
                SelectInfo info = Characters[i];
                // Tag keeps the row's SelectInfo, so Select can match rows to the selection by
                // reference.
                DXButton row = new DXButton { Parent = panel, Location = new Point(12, 36 + i * 30), Size = new Size(336, 26), Label = { Text = $"{info.CharacterName}   Lv {info.Level}  {info.Class}  {info.Gender}" }, Tag = info };
                // info is declared inside the loop, so each row's handlers capture their own
                // character.
                row.MouseClick += (o, e) => Select(info);
                row.MouseDoubleClick += (o, e) => { Select(info); StartGame(); };
                Rows.Add(row);
            }

            // The last row ends at 36 + (n−1)·30 + 26, which leaves an 8-pixel gap above the
            // buttons; with 3 characters, y is 130.
            int y = 40 + Characters.Count * 30;
            DXButton start = new DXButton { Parent = panel, Location = new Point(12, y), Size = new Size(110, DefaultHeight), Label = { Text = CEnvir.Language.StartGame } };
            DXButton logout = new DXButton { Parent = panel, Location = new Point(238, y), Size = new Size(110, DefaultHeight), Label = { Text = CEnvir.Language.LogOut } };
            MessageLabel = new DXLabel { Parent = panel, Location = new Point(12, y + 30), ForeColour = Color.FromArgb(255, 120, 100) };
            start.MouseClick += (o, e) => StartGame();
            logout.MouseClick += (o, e) => CEnvir.Enqueue(new C.Logout());

            if (Characters.Count > 0) Select(Characters[0]);
        }

        /// <summary>The Sakura artwork behind the list (SelectScene.Sakura.cs); without it the plain backdrop shows.</summary>
        partial void CreateBackground();

        /// <summary>Makes a select scene with this list the active one.</summary>
        public static SelectScene Show(List<SelectInfo> characters)
        {
            // Unlike LoginScene.Show, this always builds a fresh scene, even when a select scene
            // is already active.
            DXControl old = ActiveScene;
            SelectScene scene = new SelectScene(characters);
            ActiveScene = scene;
            old?.Dispose();
            return scene;
        }

        public void Select(SelectInfo info)
        {
            SelectedCharacter = info;
            foreach (DXButton row in Rows)
                row.BackColour = row.Tag == info ? Color.FromArgb(120, 86, 40) : Color.FromArgb(58, 46, 30);
        }

        public void ShowMessage(string message) => MessageLabel.Text = message;

        public void StartGame()
        {
            // With nothing selected, which happens only for an empty list, no packet is sent.
            if (SelectedCharacter == null) return;
            CEnvir.Enqueue(new C.StartGame { CharacterIndex = SelectedCharacter.CharacterIndex });
        }
    }
}
