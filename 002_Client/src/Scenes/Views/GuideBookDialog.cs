/*
 * Shows the local player's name, class, level, guild, vitals, gold and location, with buttons that
 * open the professions box, request travel to Bichon Province and toggle the auto-potion box. The
 * constructor builds three panels under _mainPage, then InitialisePendingStyle moves them and
 * hands their labels and buttons to a SakuraPendingStyle artwork, which from then on draws the
 * window frame in Draw. Player details are rebuilt each time the window is shown. Travel
 * availability is recomputed on every Process tick while visible, but the label and button are
 * rewritten only when the result changes.
 */
using System;
using System.Drawing;
using System.Linq;
using Client.Controls;
using Client.Envir;
using Client.UserModels;

namespace Client.Scenes.Views
{
    public sealed class GuideBookDialog : DXWindow
    {
        private readonly DXLabel _nameLabel, _detailsLabel, _vitalsLabel, _locationLabel, _travelStatusLabel;
        private readonly DXButton _bichonTravelButton;
        private readonly DXControl _mainPage;
        /// <summary>
        /// Starts at byte.MaxValue, which none of the computed statuses (0, 1, 2) can equal, so the
        /// first RefreshTravelAvailability call always writes the label and button.
        /// </summary>
        private byte _lastTravelStatus = byte.MaxValue;

        public override WindowType Type => WindowType.GuideBookBox;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => true;

        public GuideBookDialog()
        {
            TitleLabel.LocalizedText = "GUÍA DEL JUGADOR";
            DropShadow = true;
            BackColour = Color.FromArgb(18, 20, 23);
            SetClientSize(new Size(690, 440));

            // Every panel from CreatePanel is parented here, and InitialisePendingStyle reads
            // _mainPage.Controls by position (id, actions, travel), so the creation order below
            // must stay as it is.
            _mainPage = new DXControl { Parent = this, Location = ClientArea.Location, Size = ClientArea.Size };
            DXControl id = CreatePanel(new Point(14, 14), new Size(218, 410));
            DXControl actions = CreatePanel(new Point(246, 14), new Size(430, 244));
            DXControl travel = CreatePanel(new Point(246, 272), new Size(430, 152));

            CreateHeading(id, "TU PERSONAJE", new Point(14, 12));
            _nameLabel = CreateLabel(id, string.Empty, new Point(14, 48), Constants.PrimaryColour, 13F, FontStyle.Bold);
            _detailsLabel = CreateLabel(id, string.Empty, new Point(14, 82), Color.WhiteSmoke, 9F);
            _vitalsLabel = CreateLabel(id, string.Empty, new Point(14, 160), Color.FromArgb(126, 220, 196), 9F);
            _locationLabel = CreateLabel(id, string.Empty, new Point(14, 250), Color.Gainsboro, 9F);

            CreateHeading(actions, "FUNCIONES", new Point(14, 12));
            CreateActionButton(actions, "PROFESIONES", new Point(14, 64), ShowProfessions, 396);
            _bichonTravelButton = CreateActionButton(actions, "IR A BICHON PROVINCE", new Point(14, 106), RequestBichonProvinceTravel, 396);
            // Starts disabled; RefreshTravelAvailability enables it only when travel is unlocked
            // and the user exists, is alive and the game is not in observer mode.
            _bichonTravelButton.Enabled = false;
            // Toggle ignores a null or disposed box; the tab is selected only when the toggle left
            // the box visible.
            CreateActionButton(actions, "AUTOPOCIONES", new Point(14, 148), () => { var box = GameScene.Game.AutoPotionBox; Toggle(box); if (box?.Visible == true) box.SelectAutoPotionTab(); }, 396);

            CreateHeading(travel, "VIAJES", new Point(14, 12));
            // This unnamed note becomes labels[1] of the travel panel in InitialisePendingStyle,
            // after the heading and before _travelStatusLabel.
            CreateLabel(travel, "Los destinos y permisos los controla el servidor.", new Point(14, 38), Color.Silver, 8F);
            _travelStatusLabel = CreateLabel(travel, "Bichon Province: disponible tras viajar en barco.", new Point(14, 72), Color.FromArgb(205, 170, 90), 8F);
            // Must run last, because it looks up the panels, labels and buttons created above by
            // their order.
            InitialisePendingStyle();
        }

        public override void OnVisibleChanged(bool oldValue, bool newValue)
        {
            base.OnVisibleChanged(oldValue, newValue);
            // Runs only on show, so these values stay as they were while the window is open; only
            // travel state keeps updating through Process.
            if (newValue) RefreshPlayerInformation();
        }

        private void RefreshPlayerInformation()
        {
            var user = GameScene.Game?.User;
            // Returns without changing anything when there is no user yet or the labels have not
            // been created.
            if (user == null || _nameLabel == null || _travelStatusLabel == null) return;
            // The user's Title is shown as the guild; a blank title falls back to "Sin gremio",
            // and the rank is appended in parentheses only when set, e.g. Title "Lobos" with
            // GuildRank "Líder" gives "Lobos (Líder)".
            string guild = string.IsNullOrWhiteSpace(user.Title) ? "Sin gremio" : user.Title;
            string rank = string.IsNullOrWhiteSpace(user.GuildRank) ? string.Empty : $" ({user.GuildRank})";
            string area = GameScene.Game.MapControl?.MapInfo?.PlayerDescription ?? "Desconocido";
            _nameLabel.LiteralText = user.Name;
            _detailsLabel.LocalizedText = $"Clase: {user.Class}\nNivel: {user.Level}\nGremio: {guild}{rank}";
            // N0 rounds to whole numbers and adds the current culture's group separators, so 12500
            // HP shows as "12,500" under an English culture.
            _vitalsLabel.LocalizedText = $"HP: {user.CurrentHP:N0} / {user.Stats[Library.Stat.Health]:N0}\nMP: {user.CurrentMP:N0} / {user.Stats[Library.Stat.Mana]:N0}\nOro: {user.Gold.Amount:N0}";
            _locationLabel.LocalizedText = $"UBICACIÓN\n{area}\nX: {user.CurrentLocation.X}   Y: {user.CurrentLocation.Y}";
            RefreshTravelAvailability();
        }
        public void RefreshTravelAvailability()
        {
            if (_bichonTravelButton == null || _travelStatusLabel == null) return;
            var game = GameScene.Game;
            bool unlocked = game?.GuideBookBichonTravelUnlocked ?? false;
            bool canTravel = unlocked && game?.User != null && !game.Observer && !game.User.Dead;
            // Status codes: 0 is locked, 1 is ready to travel, 2 is unlocked but blocked because
            // there is no user, the game is in observer mode or the user is dead.
            byte status = !unlocked ? (byte)0 : canTravel ? (byte)1 : (byte)2;
            // Skips the rewrite when nothing changed; also comparing Enabled means that a change
            // made to the button elsewhere is corrected on the next tick.
            if (_lastTravelStatus == status && _bichonTravelButton.Enabled == canTravel) return;
            _lastTravelStatus = status;
            _bichonTravelButton.Enabled = canTravel;
            _travelStatusLabel.LocalizedText = !unlocked
                ? "Bloqueado: termina las misiones de la isla y sal en barco."
                : canTravel
                    ? "Bichon Province disponible ahora."
                    : "No puedes viajar en tu estado actual.";
            _travelStatusLabel.ForeColour = canTravel ? Color.FromArgb(126, 220, 196) : Color.FromArgb(220, 120, 90);
        }

        public override void Process()
        {
            base.Process();
            // Polling every tick lets death or an unlock take effect without reopening the window.
            if (IsVisible) RefreshTravelAvailability();
        }

        private void RequestBichonProvinceTravel()
        {
            var user = GameScene.Game?.User;
            // Repeats the availability checks at click time because state can change between the
            // last Process tick and the click; on failure it refreshes the display instead of
            // sending.
            if (user == null || GameScene.Game.Observer || user.Dead || !GameScene.Game.GuideBookBichonTravelUnlocked)
            {
                RefreshPlayerInformation();
                return;
            }

            // The dialog only queues the request and hides itself; it does not move the player.
            CEnvir.Enqueue(new Library.Network.ClientPackets.GuideBookBichonProvinceTravel());
            Visible = false;
        }

        private static void ShowProfessions()
        {
            var game = GameScene.Game;
            if (game?.ProfessionBox == null) return;
            game.ProfessionBox.RefreshProfessions(game.Professions);
            // Centres the box in the UI and clamps to 0 when the box is larger, e.g. UI width 800
            // and box width 900 gives (800 - 900) / 2 = -50, clamped to 0.
            game.ProfessionBox.Location = new Point(Math.Max(0, (game.UISize.Width - game.ProfessionBox.Size.Width) / 2), Math.Max(0, (game.UISize.Height - game.ProfessionBox.Size.Height) / 2));
            game.ProfessionBox.Visible = true;
            game.ProfessionBox.BringToFront();
        }

        private DXControl CreatePanel(Point location, Size size)
            => new() { Parent = _mainPage, Location = location, Size = size, DrawTexture = true, BackColour = Color.FromArgb(27, 30, 34), Border = true, BorderColour = Color.FromArgb(76, 82, 90) };
        private static void CreateHeading(DXControl parent, string text, Point location) => CreateLabel(parent, text, location, Constants.PrimaryColour, 10F, FontStyle.Bold);
        private static DXLabel CreateLabel(DXControl parent, string text, Point location, Color colour, float size, FontStyle style = FontStyle.Regular)
            => new() { Parent = parent, Location = location, LocalizedText = text, Font = new Font(Config.FontName, CEnvir.FontSize(size), style), ForeColour = colour, Outline = true, OutlineColour = Color.Black, IsControl = false };
        private static DXButton CreateActionButton(DXControl parent, string text, Point location, Action action, int width = 190)
        {
            var button = new DXButton { Parent = parent, Location = location, Size = new Size(width, 26), LabelStyle = ButtonLabelStyle.Gold, Label = { LocalizedText = text } };
            // The handler ignores sender and arguments and runs the supplied action on each click.
            button.MouseClick += (_, _) => action();
            return button;
        }
        /// <summary>
        /// The control is brought to front only when this toggle made it visible.
        /// </summary>
        private static void Toggle(DXControl control) { if (control != null && !control.IsDisposed) { control.Visible = !control.Visible; if (control.Visible) control.BringToFront(); } }

        private SakuraPendingStyle pendingStyle;

        private void InitialisePendingStyle()
        {
            // The three rectangles match the panel bounds set below shifted down by the 76 px
            // offset of _mainPage, e.g. the id panel at (18, 2) inside _mainPage lands at (18,
            // 78).
            pendingStyle = new SakuraPendingStyle(this, "Guía del jugador", new(620, 426), new[] { new Rectangle(18, 78, 206, 328), new Rectangle(236, 78, 366, 174), new Rectangle(236, 264, 366, 142) });
            SakuraSocialArtwork art = pendingStyle.Art;
            _mainPage.Location = new(0, 76); _mainPage.Size = new(Size.Width, 330);
            // Relies on the three panels being the first children of _mainPage, in creation order.
            DXControl[] panels = _mainPage.Controls.ToArray(); DXControl id = panels[0], actions = panels[1], service = panels[2];
            id.Location = new(18, 2); id.Size = new(206, 328); actions.Location = new(236, 2); actions.Size = new(366, 174); service.Location = new(236, 188); service.Size = new(366, 142);
            // Panels stop drawing their own background and border because the artwork frame draws
            // these areas.
            foreach (DXControl panel in panels) panel.DrawTexture = panel.Border = false;
            // The first DXLabel in the id panel is the heading made by CreateHeading.
            art.Label(id.Controls.OfType<DXLabel>().First(), new Rectangle(14, 10, 178, 24), 10F, SakuraSocialArtwork.Gold, false, false, false); art.Label(_nameLabel, new Rectangle(14, 42, 178, 28), 12F, null, false, false, false); art.Label(_detailsLabel, new Rectangle(14, 82, 178, 78), 9F, null, false, false, true); art.Label(_vitalsLabel, new Rectangle(14, 170, 178, 64), 9F, Color.FromArgb(170, 201, 166), false, false, true); art.Label(_locationLabel, new Rectangle(14, 246, 178, 70), 9F, null, false, false, true);
            // Buttons are restyled 40 px apart (y = 44, 84, 124) and relabelled by index, so
            // target needs one entry per button in the actions panel.
            art.Label(actions.Controls.OfType<DXLabel>().First(), new Rectangle(14, 10, 338, 24), 10F, SakuraSocialArtwork.Gold, false, false, false); DXButton[] buttons = actions.Controls.OfType<DXButton>().ToArray(); string[] target = { "Profesiones", "Viajar a Bichon Province", "Autopociones" }; for (int i = 0; i < buttons.Length; i++) art.Button(buttons[i], new Rectangle(14, 44 + i * 40, 338, 30), target[i], true, null);
            // Labels here are, in order, the heading, the fixed server note and
            // _travelStatusLabel.
            DXLabel[] labels = service.Controls.OfType<DXLabel>().ToArray(); art.Label(labels[0], new Rectangle(14, 10, 338, 24), 10F, SakuraSocialArtwork.Gold, false, false, false); art.Label(labels[1], new Rectangle(14, 42, 338, 34), 9F, null, false, false, true); art.Label(_travelStatusLabel, new Rectangle(14, 86, 338, 42), 9F, SakuraSocialArtwork.Gold, false, false, true);
        }
        /// <summary>
        /// Once the artwork exists, it replaces the base window drawing with its own frame followed
        /// by the children; before that, base drawing is used.
        /// </summary>
        public override void Draw() { if (pendingStyle == null) { base.Draw(); return; } if (!IsVisible) return; OnBeforeDraw(); pendingStyle.Frame(); OnBeforeChildrenDraw(); DrawChildControls(); OnAfterDraw(); }
        /// <summary>
        /// Frees the artwork's resources before the base texture.
        /// </summary>
        public override void DisposeTexture() { pendingStyle?.Release(); base.DisposeTexture(); }
    }
}
