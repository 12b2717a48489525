/*
 * Shows a borderless, top-centred status bar for the current boss target. The target can be a
 * boss, a semi-boss or a player flagged as a monster. On each Process call the bar checks that
 * Boss still qualifies and updates the health and percent text. At most every 150 ms it rebuilds
 * the stat, resistance, trait and status-state details from server data, then calls ApplyLayout.
 * ApplyLayout recomputes positions only when a cached key of its inputs changes. Draw paints the
 * frame, health bar and state backgrounds through SakuraTargetStyle before the child labels, and
 * each PhaseToken paints its own cached texture with BossPhasePainter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.UserModels;
using Library;
using Library.SystemModels;
using Shared.Rendering;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
namespace Client.Scenes.Views
{
    public sealed class BossBarDialog : DXWindow
    {
        /// <summary>
        /// Draws the frame, health bar and state-cell backgrounds in Draw; its resources are
        /// released in DisposeTexture and disposed in Dispose.
        /// </summary>
        private readonly SakuraTargetStyle targetStyle = new SakuraTargetStyle(true);

        /// <summary>
        /// Key of the inputs the last ApplyLayout used; an equal key makes ApplyLayout return at
        /// once, and null forces the next call to place everything again.
        /// </summary>
        private (int Width, int Height, bool Semi, bool Expanded, bool Phases, int States, int Traits, (int Current, int Total))? lastLayout;
        /// <summary>
        /// Starting layout used before any boss is known; the constructor takes the expand button
        /// size from it.
        /// </summary>
        private BossStatusLayout layout = new BossStatusLayout(false, 600, false, false);
        /// <summary>
        /// Order matches the resistance icon indexes 1510 + i set in the constructor and the
        /// resistLabels arrays in RefreshDetails.
        /// </summary>
        private static readonly Stat[] ResistanceStats = new[] { Stat.FireResistance, Stat.IceResistance, Stat.LightningResistance, Stat.WindResistance, Stat.HolyResistance, Stat.DarkResistance, Stat.PhantomResistance, Stat.PhysicalResistance };
        private readonly DXLabel name, level, health, percent, phaseCaption;
        private readonly DXButton expand;
        private readonly DXControl details;
        /// <summary>
        /// stats holds AC, MR, DC and MC in that order; resistValues has one slot per entry of
        /// ResistanceStats.
        /// </summary>
        private readonly DXLabel[] stats = new DXLabel[4], resistValues = new DXLabel[8];
        /// <summary>
        /// traits slots are attack speed, move speed, tameability, undead and growth, as filled in
        /// RefreshDetails.
        /// </summary>
        private readonly DXImageControl[] resistIcons = new DXImageControl[8], traits = new DXImageControl[5];
        private readonly PhaseToken[] phaseTokens = new PhaseToken[BossStatusLayout.MaxPhaseTokens];
        /// <summary>
        /// Status-state cells, rebuilt only when stateKey changes and disposed by ClearStates.
        /// </summary>
        private readonly List<DXControl> stateCells = new List<DXControl>();
        private string stateKey;
        /// <summary>
        /// Compared with Boss on each Process call to detect a target switch.
        /// </summary>
        private MapObject previousBoss;
        /// <summary>
        /// Earliest time RefreshDetails may run again; DateTime.MinValue makes the next Process
        /// refresh immediately.
        /// </summary>
        private DateTime nextRefresh;
        /// <summary>
        /// Last health and maximum read from server data; Draw also passes them to the health bar.
        /// </summary>
        private long hp, maximum;
        private bool expanded, hasPhases;
        private int currentPhase, phaseCount;
        public MapObject Boss { get; set; }
        private bool Spanish => string.Equals(Config.Language, "Spanish", StringComparison.OrdinalIgnoreCase);
        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;
        public BossBarDialog()
        {
            HasTitle = HasFooter = HasTopBorder = Movable = DropShadow = Border = false;
            CloseButton.Visible = false;
            BackColour = Color.Transparent;
            Opacity = 1;
            DrawTexture = CacheInParent = CacheChildControls = false;
            Size = new Size(360, 86);
            name = Label(this, 13, "Georgia"); name.IsControl = true;
            level = Label(this, 16, "Georgia"); level.IsControl = true;
            health = Label(this, 10, "Georgia");
            percent = Label(this, 10, "Georgia");
            phaseCaption = Label(this, 9, "Georgia");
            expand = new DXButton { Parent = this, DrawImage = false, DrawTexture = false, Border = false, Size = layout.Expand.Size };
            expand.Label.Font = new Font("Georgia", 10);
            expand.Label.Visible = false;
            expand.Label.ForeColour = Color.Wheat;
            expand.Label.DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
            expand.MouseEnter += (s, e) => { expand.Label.ForeColour = Color.White; };
            expand.MouseLeave += (s, e) => { expand.Label.ForeColour = Color.Wheat; };
            // A null event argument is treated like a left click, so a call without mouse data
            // still toggles the details.
            expand.MouseClick += (s, e) =>
            {
                if (e != null && e.Button != MouseButtons.Left)
                    return;
                expanded = !expanded;
                ApplyLayout();
            };
            // Every stat, resistance and trait control is parented here, so toggling
            // details.Visible shows or hides them all together.
            details = new DXControl { Parent = this, DrawTexture = false, Border = false, Location = Point.Empty, CacheInParent = false, PassThrough = true };
            for (int i = 0; i < stats.Length; i++) { stats[i] = Label(details, 10, "Georgia"); stats[i].IsControl = true; }
            for (int i = 0; i < resistIcons.Length; i++) { resistIcons[i] = new DXImageControl { Parent = details, LibraryFile = LibraryFile.Prguse, Index = 1510 + i }; resistValues[i] = Label(details, 10, "Georgia"); }
            for (int i = 0; i < traits.Length; i++)
                traits[i] = new DXImageControl { Parent = details, LibraryFile = LibraryFile.GameInter };
            for (int i = 0; i < phaseTokens.Length; i++) phaseTokens[i] = new PhaseToken { Parent = this };
            // Boss is still null here, so Info returns null and the layout is built as a full boss
            // with no phases or states.
            ApplyLayout();
            Visible = false;
        }
        /// <summary>
        /// Creates a fixed-size, single-line, centred label with ellipsis and no prefix handling,
        /// in the bar's pale gold colour.
        /// </summary>
        private static DXLabel Label(DXControl parent, float fontSize, string family = "Georgia") => new DXLabel { Parent = parent, AutoSize = false, IsControl = false, Outline = false, Gradient = false, Font = new Font(family, fontSize), ForeColour = Color.FromArgb(248, 232, 184), DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter };
        private static void Place(DXControl c, Rectangle r)
        {
            c.Location = r.Location;
            c.Size = r.Size;
        }

        /// <summary>
        /// Skips sizes within 0.01 of the current one, so repeated layouts create no new fonts. The
        /// label gets its new font before the old one is disposed.
        /// </summary>
        private static void FontSize(DXLabel label, float size)
        {
            if (Math.Abs(label.Font.Size - size) < 0.01f)
                return;
            var old = label.Font;
            label.Font = new Font(old.FontFamily, size, old.Style);
            old.Dispose();
        }

        /// <summary>
        /// Scales an icon to fit its slot less a 2 px margin, capped at 1.5x. For example, a 32x32
        /// icon in a 27x27 slot gets min(25/32, 25/32) ≈ 0.78. When the library is null or reports
        /// an empty size, the icon is left untouched.
        /// </summary>
        private static void Fit(DXImageControl icon, Rectangle slot)
        {
            Size source = icon.Library?.GetSize(icon.Index) ?? Size.Empty;
            if (source.Width <= 0 || source.Height <= 0)
                return;
            icon.UseOffSet = false;
            icon.RenderScale = Math.Min(1.5f, Math.Min((slot.Width - 2f) / source.Width, (slot.Height - 2f) / source.Height));
            icon.Location = BossStatusLayout.FitIcon(source, slot).Location;
        }
        /// <summary>
        /// Prefers the MonsterInfo from the server data dictionary and falls back to the
        /// MonsterObject's own info; returns null for a null target or a non-monster without data.
        /// </summary>
        private static MonsterInfo Info(MapObject target)
        {
            if (target == null)
                return null;
            return GameScene.Game.DataDictionary.TryGetValue(target.ObjectID, out var data) && data.MonsterInfo != null
                ? data.MonsterInfo
                : (target as MonsterObject)?.MonsterInfo;
        }

        /// <summary>
        /// A null or dead target never qualifies; otherwise it needs boss or semi-boss info, or
        /// must be a player whose IsMonster is true.
        /// </summary>
        public static bool IsBoss(MapObject target) => target is { Dead: false } && (Info(target) is { IsBoss: true } || Info(target) is { IsSemiBoss: true } || (target as PlayerObject)?.IsMonster == true);
        public override void Process()
        {
            base.Process();
            // Losing the target resets all per-boss state, so a later boss starts from empty text
            // and states.
            if (!IsBoss(Boss))
            {
                Visible = false;
                Boss = null;
                previousBoss = null;
                hp = maximum = 0;
                ClearStates();
                return;
            }
            // On a new target the details collapse, old state cells go, and a detail refresh is
            // forced on this same call.
            if (previousBoss != Boss)
            {
                previousBoss = Boss;
                expanded = false;
                ClearStates();
                nextRefresh = DateTime.MinValue;
            }
            // Data may be missing for a freshly seen object; hp and maximum then read 0 and the
            // labels show a dash.
            GameScene.Game.DataDictionary.TryGetValue(Boss.ObjectID, out var data);
            // oldHp and oldMax keep the previous values so the text is reformatted only when
            // health changes or the label is still empty.
            long oldHp = hp, oldMax = maximum;
            hp = data?.Health ?? 0;
            maximum = data?.MaxHealth ?? 0;
            // For hp 12500 of 50000 this gives "12,500 / 50,000" and about 25% in the percent
            // label. Negative health shows as 0, and the percent is clamped to 0–100%.
            if (hp != oldHp || maximum != oldMax || string.IsNullOrEmpty(health.Text))
                health.Text = maximum > 0
                    ? $"{Math.Max(0L, hp):N0} / {maximum:N0}" : "—";
            if (hp != oldHp || maximum != oldMax || string.IsNullOrEmpty(percent.Text))
                percent.Text = maximum > 0 ? $"{Math.Clamp((double)hp / maximum, 0, 1):P0}" : "—";
            // Without a known maximum, the hint explains that health is still awaited instead of
            // repeating the dash.
            health.Hint = maximum > 0 ? health.Text : (Spanish ? "Esperando vida del servidor" : "Waiting for server health");
            currentPhase = data?.BossPhase ?? 0;
            phaseCount = data?.BossPhaseCount ?? 0;
            hasPhases = BossStatusLayout.HasPhases(currentPhase, phaseCount);
            // Throttles RefreshDetails to one run per 150 ms, since it rebuilds hints and may
            // recreate state cells.
            if (CEnvir.Now >= nextRefresh)
            {
                nextRefresh = CEnvir.Now.AddMilliseconds(150);
                RefreshDetails(data);
            }
            // Runs on every call but returns early unless size, mode, phases, state count or
            // visible traits changed.
            ApplyLayout();
        }

        private void RefreshDetails(ClientObjectData data)
        {
            // Text and trait visibility may change below, so the layout key is cleared to force a
            // full placement.
            lastLayout = null;
            MonsterInfo info = data?.MonsterInfo ?? Info(Boss);
            // Server stats win over the info's base stats, which win over the object's own stats;
            // each hint names which source was used.
            Stats stats = data?.Stats ?? info?.Stats ?? Boss.Stats;
            string role = info?.IsSemiBoss == true ? "SEMIBOSS" : "BOSS";
            name.Text = info?.MonsterName ?? Boss.Name;
            name.Hint = role + " · " + name.Text;
            // Uses the info level, then the object's level if positive, else a dash; the object
            // cast lets the two branches share a type.
            level.Text = (Spanish ? "Nv. " : "Lv. ") + (info?.Level ?? (Boss.Level > 0 ? Boss.Level : (object)"—"));
            string source = data?.Stats != null ? (Spanish ? "Datos del servidor" : "Server data") : (Spanish ? "Valores base; esperando datos actuales" : "Base values; waiting for current data");
            string[] labels = { "AC", "MR", "DC", "MC" };
            Stat[] minimum = { Stat.MinAC, Stat.MinMR, Stat.MinDC, Stat.MinMC };
            Stat[] maximum = { Stat.MaxAC, Stat.MaxMR, Stat.MaxDC, Stat.MaxMC };
            // Each label reads like "AC: 10–25" from the matching minimum and maximum stats.
            for (int i = 0; i < this.stats.Length; i++)
            {
                this.stats[i].Text = stats == null ? $"{labels[i]}: —" : $"{labels[i]}: {stats[minimum[i]]}–{stats[maximum[i]]}";
                this.stats[i].Hint = this.stats[i].Text + "\n" + source;
            }
            string[] resistLabels = Spanish
                ? new[] { "Fuego", "Hielo", "Rayo", "Viento", "Sagrado", "Oscuro", "Fantasma", "Físico" }
                : new[] { "Fire", "Ice", "Lightning", "Wind", "Holy", "Dark", "Phantom", "Physical" };
            for (int i = 0; i < resistIcons.Length; i++)
            {
                // Colour shows the sign of the resistance: green above zero, red below, wheat at
                // zero or with no stats.
                int value = stats == null ? 0 : Resistance.Percentage(stats, ResistanceStats[i]);
                resistValues[i].Text = stats == null ? "—" : $"{value}%";
                resistValues[i].ForeColour = value > 0 ? Color.FromArgb(151, 205, 133) : value < 0 ? Color.IndianRed : Color.Wheat;
                resistIcons[i].Hint = resistLabels[i] + ": " + resistValues[i].Text + "\n" + source;
            }
            Element affinity = stats?.GetAffinityElement() ?? Element.None;
            level.Hint = (Spanish ? "Nivel: " : "Level: ") + level.Text + "\n" + (Spanish ? "Afinidad: " : "Affinity: ") + affinity;
            // Without monster info no trait icons show; only the growth icon is re-enabled below.
            foreach (var icon in traits)
                icon.Visible = info != null;
            if (info != null)
            {
                traits[0].Index = MonsterStatusLayout.AttackSpeedIcon(info.AttackDelay);
                traits[0].Hint = (Spanish ? "Intervalo base de ataque: " : "Base attack interval: ") + info.AttackDelay + " ms";
                traits[1].Index = MonsterStatusLayout.MoveSpeedIcon(info.MoveDelay);
                traits[1].Hint = (Spanish ? "Intervalo base de movimiento: " : "Base movement interval: ") + info.MoveDelay + " ms";
                traits[2].Index = info.CanTame ? 631 : 632;
                traits[2].Hint = info.CanTame ? CEnvir.Language.MonsterDialogTamableIconHint : CEnvir.Language.MonsterDialogUntamableIconHint;
                traits[3].Index = info.Undead ? 635 : 634;
                traits[3].Hint = info.Undead ? CEnvir.Language.MonsterDialogUndeadIconHint : CEnvir.Language.MonsterDialogMortalIconHint;
            }
            // Growth comes from the live object, not the info, so its icon shows whenever growth
            // is above 0, overriding the loop above.
            int growth = (Boss as MonsterObject)?.GrowthLevel ?? 0;
            traits[4].Index = 630;
            traits[4].Visible = growth > 0;
            traits[4].Hint = string.Format(CEnvir.Language.MonsterDialogGrowthIconHint, growth);
            var states = BossStatusStates.Build(Boss.Poison, Boss.VisibleBuffs.Keys, Spanish);
            // The key joins the object id with each state's library, icon and hint. An unchanged
            // key leaves the existing cells in place instead of recreating them every refresh.
            string key = Boss.ObjectID + ":" + string.Join("|", states.Select(x => $"{x.Library}:{x.Icon}:{x.Hint}"));
            if (key == stateKey)
                return;
            ClearStates();
            stateKey = key;
            // At most ten cells are made. With 13 states, cells 0–8 show states 0–8 and cell 9
            // shows "+4", with the hints of states 9–12 joined in its hint.
            for (int i = 0; i < Math.Min(10, states.Count); i++)
            {
                var state = states[i];
                if (i == 9 && states.Count > 10)
                    state = new MonsterStatusState(-1, "+" + (states.Count - i), string.Join("\n", states.Skip(i).Select(x => x.Hint)));
                var cell = new DXControl { Parent = this, Size = new Size(27, 27), DrawTexture = false, CacheInParent = false, Hint = state.Hint };
                stateCells.Add(cell);
                // A negative icon index means a text mark; "VG" is drawn green, "VR" salmon,
                // anything else wheat.
                if (state.Icon >= 0)
                    Fit(new DXImageControl { Parent = cell, LibraryFile = state.Library, Index = state.Icon, IsControl = false }, new Rectangle(1, 1, 25, 25));
                else
                {
                    var label = Label(cell, state.Mark.Length > 1 ? 8f : 9f);
                    label.Text = state.Mark;
                    label.ForeColour = state.Mark == "VG" ? Color.LightGreen : state.Mark == "VR" ? Color.Salmon : Color.Wheat;
                    Place(label, new Rectangle(1, 1, 25, 25));
                }
            }
        }
        /// <summary>
        /// Clearing stateKey makes the next RefreshDetails rebuild the cells even if the states are
        /// the same.
        /// </summary>
        private void ClearStates()
        { foreach (var cell in stateCells) cell.Dispose(); stateCells.Clear(); stateKey = null; }

        private void ApplyLayout()
        {
            // Fallback sizes are used when no game scene exists yet, as during construction.
            int viewportWidth = GameScene.Game?.UISize.Width ?? 600;
            int uiHeight = GameScene.Game?.UISize.Height ?? 768;
            int traitMask = 0;
            // traitMask holds a bit mask of the visible trait icons, with bit i set when
            // traits[i] shows. For example, traits 0, 1 and 4 visible gives 1 + 2 + 16 = 19. It
            // goes into the Traits slot of the layout key, so showing or hiding a trait forces a
            // new layout.
            for (int i = 0; i < traits.Length; i++)
                if (traits[i].Visible)
                    traitMask |= 1 << i;
            (int Width, int Height, bool Semi, bool Expanded, bool Phases, int States, int Traits, (int Current, int Total)) requested = (viewportWidth, uiHeight, Info(Boss)?.IsSemiBoss == true, expanded, hasPhases, stateCells.Count, traitMask, (currentPhase, phaseCount));
            // Nothing below runs unless an input to the layout changed, so steady frames cost only
            // this comparison.
            if (lastLayout == requested)
                return;
            lastLayout = requested;
            layout = new BossStatusLayout(Info(Boss)?.IsSemiBoss == true, viewportWidth, hasPhases, expanded);
            FontSize(name, 11.5f);
            FontSize(level, 9);
            FontSize(health, 9);
            FontSize(percent, 8.5f);
            FontSize(phaseCaption, 8.5f);
            // Only the expand glyph and state marks scale with layout.Scale; the other labels use
            // fixed sizes.
            FontSize(expand.Label, 23 * layout.Scale);
            foreach (var label in stats)
                FontSize(label, 8.5f);
            foreach (var label in resistValues)
                FontSize(label, 8);
            // Height grows with expanded details, phase tokens and the number of state cells.
            Size = new Size(layout.Width, layout.Height(expanded, hasPhases, stateCells.Count));
            int uiWidth = GameScene.Game?.UISize.Width ?? 600;
            // Centres the bar horizontally and sits it 32 px from the top. On short screens it
            // moves up to keep 68 px below it, never above 0; at height 768 and bar height 86,
            // min(32, 614) gives 32.
            Location = new Point(Math.Max(0, (uiWidth - Size.Width) / 2), Math.Max(0, Math.Min(32, uiHeight - Size.Height - 68)));
            Place(name, layout.Name);
            Place(level, layout.Level);
            Place(health, layout.HealthText);
            Place(percent, layout.Percent);
            Place(expand, layout.Expand);
            expand.Label.Text = expanded ? "−" : "+";
            expand.Hint = expanded ? (Spanish ? "Ocultar detalles" : "Hide details") : (Spanish ? "Estadísticas, resistencias y estados" : "Stats, resistances and states");
            details.Size = new Size(layout.Width, layout.FrameHeight(expanded, hasPhases));
            details.Visible = expanded;
            for (int i = 0; i < this.stats.Length; i++)
                Place(this.stats[i], layout.Stat(i));
            for (int i = 0; i < resistIcons.Length; i++)
            { Fit(resistIcons[i], layout.ResistIcon(i)); Place(resistValues[i], layout.ResistValue(i)); }
            // Hidden traits are skipped, so the visible ones are packed into consecutive slots.
            var visibleTraits = traits.Where(x => x.Visible).ToArray();
            for (int i = 0; i < visibleTraits.Length; i++)
                Fit(visibleTraits[i], layout.Trait(i, visibleTraits.Length));
            // Cells may change size with the layout, so their icon or mark is refitted to the new
            // inner area each time.
            for (int i = 0; i < stateCells.Count; i++)
            {
                Place(stateCells[i], layout.State(i, stateCells.Count, expanded, hasPhases));
                foreach (var control in stateCells[i].Controls)
                {
                    Rectangle icon = new Rectangle(1, 1, stateCells[i].Size.Width - 2, stateCells[i].Size.Height - 2);
                    if (control is DXImageControl image)
                        Fit(image, icon);
                    else if (control is DXLabel label)
                    { Place(label, icon); FontSize(label, 8 * layout.Scale); }
                }
            }

            // Shows no more tokens than the layout can hold, even when the boss has more phases.
            int visibleTokens = hasPhases ? Math.Min(layout.TokenCapacity, phaseCount) : 0;
            phaseCaption.Visible = hasPhases;
            Place(phaseCaption, layout.PhaseCaption(visibleTokens));
            phaseCaption.Text = hasPhases ? $"{(Spanish ? "Fase" : "Phase")} {currentPhase} / {phaseCount}" : "";
            phaseCaption.Hint = phaseCaption.Text;
            phaseCaption.IsControl = true;

            // FirstPhase chooses which window of phases the visible tokens show; token i displays
            // phase first + i.
            int first = BossStatusLayout.FirstPhase(currentPhase, phaseCount, visibleTokens);
            for (int i = 0; i < phaseTokens.Length; i++)
            {
                phaseTokens[i].Visible = i < visibleTokens;
                if (i >= visibleTokens) continue;
                Place(phaseTokens[i], layout.PhaseToken(i, visibleTokens));
                phaseTokens[i].SetScale(layout.Scale);
                phaseTokens[i].SetPhase(first + i, currentPhase);
                phaseTokens[i].Hint = (Spanish ? "Fase " : "Phase ") + (first + i) + (first + i == currentPhase ? (Spanish ? " · Actual" : " · Current") : "");
            }
        }
        /// <summary>
        /// Frame, health bar and state backgrounds are drawn before the children, so labels and
        /// icons appear on top of them.
        /// </summary>
        public override void Draw()
        {
            if (!IsVisible)
                return;
            OnBeforeDraw();
            targetStyle.Frame(this, expanded, hasPhases, stateCells.Count);
            targetStyle.Health(this, layout.Health, hp, maximum);
            foreach (var cell in stateCells)
                targetStyle.State(cell);
            OnBeforeChildrenDraw();
            DrawChildControls();
            OnAfterDraw();
        }

        /// <summary>
        /// Releases the style's textures along with this control's own.
        /// </summary>
        public override void DisposeTexture()
        {
            targetStyle?.Release();
            base.DisposeTexture();
        }

        /// <summary>
        /// The list is only emptied here; the cells remain children of the dialog.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                targetStyle.Dispose();
                stateCells.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One phase marker with a numbered caption over a self-painted background that differs
        /// only by whether it is active.
        /// </summary>
        private sealed class PhaseToken : DXControl
        {
            private readonly DXLabel caption;
            private bool active;
            private RenderTexture handle;
            internal PhaseToken()
            {
                DrawTexture = true;
                CacheInParent = false;
                caption = Label(this, 9);
            }

            internal void SetScale(float scale) => FontSize(caption, 9 * scale);

            /// <summary>
            /// The texture depends only on size and active state, so it is invalidated only when
            /// active flips. Caption colour is bright for the current phase, dim for earlier ones
            /// and wheat for later ones.
            /// </summary>
            internal void SetPhase(int phase, int current)
            {
                bool nextActive = phase == current;
                if (active != nextActive)
                {
                    active = nextActive;
                    TextureValid = false;
                }
                caption.Text = BossStatusLayout.PhaseNumber(phase);
                caption.ForeColour = active ? Color.FromArgb(255, 237, 165) : phase < current ? Color.FromArgb(164, 143, 102) : Color.Wheat;
                Place(caption, new Rectangle(Point.Empty, Size));
            }

            /// <summary>
            /// A new texture is created when the old one is invalid or the size changed. The locked
            /// surface is wrapped in a bitmap using its pitch, painted, and the cache expiry is
            /// reset.
            /// </summary>
            protected override void CreateTexture()
            {
                if (Size.Width <= 0 || Size.Height <= 0)
                    return;
                if (!ControlTexture.IsValid || TextureSize != Size)
                {
                    DisposeTexture();
                    TextureSize = Size;
                    handle = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.None, RenderTexturePool.Managed);
                    ControlTexture = handle;
                    RenderingPipelineManager.RegisterControlCache(this);
                }
                using (var stream = RenderingPipelineManager.LockTexture(handle, TextureLockMode.WriteOnly))
                using (var bitmap = new Bitmap(Size.Width, Size.Height, stream.Pitch, PixelFormat.Format32bppPArgb, stream.DataPointer))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    BossPhasePainter.Draw(graphics, Size, active);
                TextureValid = true;
                ExpireTime = CEnvir.Now + Config.CacheDuration;
            }

            /// <summary>
            /// Releases the texture handle before the base clears its own references, and resets it
            /// so a second call does nothing.
            /// </summary>
            public override void DisposeTexture()
            {
                if (handle.IsValid)
                {
                    RenderingPipelineManager.ReleaseTexture(handle);
                    handle = default;
                }
                base.DisposeTexture();
            }
        }
    }

    /// <summary>
    /// Paints a phase token background: a vertical dark gradient with a bronze outline, warmer and
    /// brighter when active.
    /// </summary>
    internal static class BossPhasePainter
    {
        internal static void Draw(Graphics g, Size size, bool active)
        {
            g.Clear(Color.Transparent);
            // Inset by 1 px, with the outline drawn one pixel smaller, so the border stays inside
            // the token's bounds.
            Rectangle rectangle = new Rectangle(1, 1, size.Width - 2, size.Height - 2);
            using (LinearGradientBrush brush = new LinearGradientBrush(rectangle, active ? Color.FromArgb(78, 60, 33) : Color.FromArgb(16, 16, 13), Color.FromArgb(9, 10, 8), LinearGradientMode.Vertical))
            using (Pen pen = new Pen(active ? SakuraCraftPainter.BronzeLight : SakuraCraftPainter.Bronze))
            {
                g.FillRectangle(brush, rectangle);
                g.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width - 1, rectangle.Height - 1);
            }
        }
    }
}
