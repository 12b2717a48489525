/*
 * Builds and runs an in-game administration window: a fixed header, a left navigation column and a
 * body area whose contents are disposed and rebuilt each time a page is opened. Process sends a
 * GMPanelRequest carrying the current filter, player page and selected name about every three
 * seconds, and also after a search pause or a selection change. The server's GMPanelData comes
 * back through UpdateData, which stores it and calls RefreshLive to repaint whichever page widgets
 * currently exist. Actions go through Run, which validates arguments with GMCommandCatalog, can
 * ask for confirmation, and sends a request tagged with a sequence number; only one such request
 * may be pending until a reply with that number arrives or 15 seconds pass. Page builders assign
 * shared fields such as _table, _detail, _search and _pageLabel, so the refresh methods depend on
 * OpenPage having nulled or replaced them first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;

namespace Client.Scenes.Views;

public sealed class GMPanelDialog : DXWindow
{
    /// <summary>
    /// Shared palette for every widget; Accent together with the fixed teal highlight colour marks
    /// active or selected buttons throughout the panel.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(15, 21, 32), Surface = Color.FromArgb(23, 32, 47),
        Elevated = Color.FromArgb(32, 44, 62), Line = Color.FromArgb(49, 64, 84), Accent = Color.FromArgb(66, 218, 185),
        Text = Color.FromArgb(232, 239, 249), Muted = Color.FromArgb(147, 167, 192),
        Danger = Color.FromArgb(247, 128, 137);
    public override UserModels.WindowType Type => UserModels.WindowType.None;
    /// <summary>
    /// Automatic visibility is turned off; this class hides itself on Escape, on the X button, and
    /// in Process when the user is no longer an admin.
    /// </summary>
    public override bool CustomSize => false; public override bool AutomaticVisibility => false;

    /// <summary>
    /// W and H are the body pane's size, so they only make sense after BuildShell has created
    /// _body; every page builder lays out its widgets relative to them.
    /// </summary>
    private int W => _body.Size.Width;
    private int H => _body.Size.Height;
    private string OwnName => GameScene.Game?.User?.Name ?? "";
    /// <summary>
    /// Falls back to the GM's own name when no player is selected; for example, the item recipient
    /// box and the guild player box then default to the GM's character.
    /// </summary>
    private string Target => _selectedName.Length > 0 ? _selectedName : OwnName;

    // MODELOS
    private sealed record Entry(string Name, string Subtitle, string Value, string Info);

    /// <summary>
    /// Latest server snapshot; it stays null until the first reply, and RefreshLive does nothing
    /// while it is null.
    /// </summary>
    private GMPanelData _data;
    /// <summary>
    /// Replaced only when a reply's Selection list holds an entry whose name matches _selectedName,
    /// or when a row is clicked; otherwise the previous player data stays on screen.
    /// </summary>
    private GMOnlinePlayerInfo _selected;
    private bool _offline;
    private bool _paused;
    /// <summary>
    /// True while BuildShell runs; Request returns early during that time so no query goes out from
    /// a half-built shell.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Static and bumped with Interlocked.Increment, so sequence numbers keep rising across every
    /// instance of the dialog.
    /// </summary>
    private static int _sequence;
    private int _playerPage;
    /// <summary>
    /// _pending holds the sequence of the action awaiting a reply, 0 when none; _historyIndex is
    /// set to -1 after each console run so the next Up key shows the newest entry.
    /// </summary>
    private int _catalogPage, _pending, _historyIndex, _activityPage;
    /// <summary>
    /// _searchAt is the debounce deadline for a player search, with MinValue meaning no search is
    /// waiting; _lastData drives the stale-data warning in Process.
    /// </summary>
    private DateTime _nextRefresh = DateTime.MinValue, _searchAt = DateTime.MinValue, _lastData = DateTime.MinValue, _sentAt;
    /// <summary>
    /// Last scene size the window was fitted to; Fit only resizes and rebuilds when the scene size
    /// differs from this.
    /// </summary>
    private Size _layout;
    private DXControl _body, _table, _detail;
    private DXLabel _connection, _status, _pageLabel, _profileLabel, _activityLabel, _activityPageLabel, _worldLabel, _lightClockLabel;
    private DXTextBox _search, _console;
    private Entry _entry;
    /// <summary>
    /// _shell holds the frame controls that BuildShell disposes on rebuild; _rows holds the rows of
    /// whichever list the current page shows (players, catalog or commands).
    /// </summary>
    private readonly List<DXControl> _shell = new(), _rows = new();
    private readonly Dictionary<string, DXControl> _nav = new();
    private readonly List<DXLabel> _metrics = new();
    private readonly List<string> _commandHistory = new();

    // ESTADO
    private string _selectedName = "", _page = "Inicio", _profileTab = "Ficha", _filter = "";
    /// <summary>
    /// Mode and aura buttons are filled by BuildSelf and keyed by command name and aura number;
    /// RefreshLive reads them only while the page is "Mi GM".
    /// </summary>
    private readonly Dictionary<string, DXControl> _modes = new();
    private readonly Dictionary<int, DXControl> _auras = new();

    /// <summary>
    /// Remembers the hour typed on the lighting page, so it is still there the next time the page
    /// is built.
    /// </summary>
    private string _chosenLightTime = "21:30";
    private List<Entry> _catalog = new();

    /// <summary>
    /// Switches to the players page on the Ficha tab with the given name selected; _selected is
    /// only filled once a later reply includes that name.
    /// </summary>
    public void SetObservationTarget(string name)
    {
        _selectedName = name ?? ""; _page = "Jugadores"; _profileTab = "Ficha";
        OpenPage(_page);
    }

    /// <summary>
    /// Requires an admin user and a selected player the panel knows to be online, and refuses the
    /// GM's own character, with a different message when already observing.
    /// </summary>
    private void ObserveSelected()
    {
        if (GameScene.Game?.IsAdmin != true || _selected?.Online != true) { Status("Selecciona un jugador conectado.", Danger); return; }
        if (_selectedName == OwnName) { Status(GameScene.Game.Observer ? "Ya estás observando a ese jugador." : "No puedes observar tu propio personaje.", Muted); return; }
        CEnvir.Enqueue(new ObserverRequest { Name = _selectedName });
    }

    /// <summary>
    /// Builds the shell once at a default size and starts hidden; Fit rebuilds it at the real scene
    /// size once the window is shown or processed.
    /// </summary>
    public GMPanelDialog()
    {
        HasTitle = false; HasFooter = false; HasTopBorder = false; TitleLabel.Visible = false;
        CloseButton.Visible = false; Movable = true; Border = true; BorderColour = Line;
        BackColour = Background; Size = new Size(1000, 660); BuildShell(); Visible = false;
    }

    /// <summary>
    /// Skips drawing when hidden or when the display area is empty, and otherwise draws the border
    /// after the child controls so it sits on top of them.
    /// </summary>
    public override void Draw()
    {
        if (!IsVisible || DisplayArea.Width <= 0 || DisplayArea.Height <= 0) return;

        OnBeforeDraw();
        DrawControl();
        OnBeforeChildrenDraw();
        DrawChildControls();
        DrawBorder();
        OnAfterDraw();
    }

    public override void OnVisibleChanged(bool oldValue, bool visible)
    {
        base.OnVisibleChanged(oldValue, visible);
        if (!visible) return;
        // Resetting _nextRefresh to MinValue makes the next Process tick send a request straight
        // away.
        Fit(); _nextRefresh = DateTime.MinValue;
    }

    public override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { Visible = false; e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Runs every frame while visible: keeps the layout fitted, fires a debounced search, sends the
    /// periodic refresh unless paused, and times out a pending action.
    /// </summary>
    public override void Process()
    {
        base.Process();
        if (!Visible) return;
        if (!GameScene.Game.IsAdmin) { Visible = false; return; }

        Fit();
        // Each keystroke in the player search pushes _searchAt 1.1 s ahead, so the request goes
        // out once, 1.1 s after the last keystroke, and the deadline is cleared.
        if (_searchAt != DateTime.MinValue && CEnvir.Now >= _searchAt)
        {
            _searchAt = DateTime.MinValue; Request();
        }
        // Request moves _nextRefresh three seconds ahead, so a search or manual refresh also
        // delays the next periodic one.
        if (!_paused && CEnvir.Now >= _nextRefresh) Request();

        // After 15 s without a matching reply the pending slot is freed so new actions can be
        // sent; the operation may still have applied, which is why the message asks to check the
        // profile first.
        if (_pending > 0 && CEnvir.Now - _sentAt > TimeSpan.FromSeconds(15)) { _pending = 0; Status("Sin respuesta. Comprueba la ficha antes de repetir la operación.", Danger); }
        // The online label switches to a warning when 12 s pass with no data; UpdateData restores
        // it on the next reply.
        if (_connection != null && _lastData != DateTime.MinValue && CEnvir.Now - _lastData > TimeSpan.FromSeconds(12)) _connection.Text = "SIN DATOS RECIENTES";
    }

    /// <summary>
    /// Clamps the window to 760–1160 wide and 564–720 high with a 24 px margin, then centres it.
    /// Example: a 1920×1080 scene gives 1160×720 at (380, 180); an 800×600 scene gives 776×576 at
    /// (12, 12).
    /// </summary>
    private void Fit()
    {
        Size scene = SceneLayoutSize;
        if (scene.IsEmpty || scene == _layout) return;
        _layout = scene;
        Size = new Size(Math.Min(1160, Math.Max(760, scene.Width - 24)), Math.Min(720, Math.Max(564, scene.Height - 24)));
        Location = new Point(Math.Max(0, (scene.Width - Size.Width) / 2), Math.Max(0, (scene.Height - Size.Height) / 2));
        BuildShell();
    }

    // BLOQUES DE INTERFAZ
    private void BuildShell()
    {
        // Disposes the previous frame controls and clears every list that could still point at
        // disposed widgets before building anew.
        _building = true; foreach (DXControl box in _shell.ToArray()) box.Dispose(); _shell.Clear(); _rows.Clear(); _nav.Clear(); _metrics.Clear();
        // The navigation column narrows from 152 to 128 px when the window is under 950 px wide.
        int side = Size.Width < 950 ? 128 : 152;
        DXControl header = Pane(this, 0, 0, Size.Width, 62, Surface);
        _shell.Add(header); header.PassThrough = true;
        Label(header, "GM / CONTROL", 20, 9, 300, 27, Text, 17, true);
        Label(header, "Administración del mundo y la comunidad", 20, 37, 420, 18, Muted, 9);
        _connection = Label(header, "CONECTANDO", Size.Width - 290, 22, 225, 20, Accent, 9, true);
        Button(header, "X", Size.Width - 46, 15, 30, () => Visible = false);

        DXControl nav = Pane(this, 0, 63, side, Size.Height - 63, Surface);
        _shell.Add(nav);
        string[] labels = { "Inicio", "Jugadores", "Mapas", "Objetos", "Monstruos", "Eventos", "Mi GM", "Luz / hora", "Servidor", "Actividad" };
        // The labels double as page names: the captured key is what OpenPage switches on and what
        // _nav is keyed by for highlighting.
        for (int i = 0; i < labels.Length; i++) { string key = labels[i]; DXControl b = Button(nav, (i + 1).ToString("00") + "   " + key, 8, 18 + i * 36, side - 16, () => OpenPage(key)); _nav[key] = b; }
        Label(nav, "F12  ·  Cerrar / abrir", 12, Size.Height - 114, side - 20, 22, Muted); Label(nav, "Sesión administrativa", 12, Size.Height - 92, side - 20, 20, Accent, 8);

        _body = Pane(this, side + 18, 104, Size.Width - side - 36, Size.Height - 166, Background); _shell.Add(_body);
        // The tag lets OpenPage find this label among the shell controls and retitle it without
        // holding a field for it.
        DXLabel title = Label(this, _page, side + 18, 73, 400, 25, Text, 14, true); title.Tag = "PageTitle"; _shell.Add(title);
        DXControl refresh = Button(this, "Actualizar", Size.Width - 222, 71, 94, Request); _shell.Add(refresh);
        // Toggling pause rebuilds the whole shell so the button text flips; resuming sends a
        // request at once instead of waiting for the timer.
        DXControl pause = Button(this, _paused ? "Reanudar" : "Pausar", Size.Width - 120, 71, 100, () => { _paused = !_paused; BuildShell(); if (!_paused) Request(); });
        _shell.Add(pause);
        _status = Label(this, "Listo. Selecciona una herramienta.", side + 20, Size.Height - 45, Size.Width - side - 42, 32, Muted); _shell.Add(_status);
        _building = false;
        OpenPage(_page);
    }

    /// <summary>
    /// Disposes the body's children and nulls every page-specific reference, so RefreshLive and
    /// callbacks never write to widgets from the previous page. A name the switch does not know
    /// leaves the body empty.
    /// </summary>
    private void OpenPage(string name)
    {
        _page = name; foreach (DXControl child in _body.Controls.ToArray()) child.Dispose(); _rows.Clear(); _metrics.Clear();
        _profileLabel = null; _activityLabel = null; _activityPageLabel = null; _worldLabel = null; _search = null; _table = null; _detail = null; _pageLabel = null; _console = null; _lightClockLabel = null;
        foreach (KeyValuePair<string, DXControl> p in _nav) p.Value.BackColour = p.Key == name ? Color.FromArgb(25, 82, 79) : Elevated;
        foreach (DXLabel label in _shell.OfType<DXLabel>()) if (label.Tag is "PageTitle") label.Text = name;
        switch (name)
        {
            case "Inicio": BuildHome(); break;
            case "Jugadores": BuildPlayers(); break;
            case "Mapas": case "Objetos": case "Monstruos": BuildCatalog(); break;
            case "Eventos": BuildEvents(); break;
            case "Mi GM": BuildSelf(); break;
            case "Luz / hora": BuildLighting(); break;
            case "Servidor": BuildServer(); break;
            case "Actividad": BuildActivity(); break;
        }
        // Paints the new page straight away from the last snapshot instead of waiting for the next
        // reply.
        RefreshLive();
    }

    /// <summary>
    /// Every request, manual or periodic, reschedules the next periodic refresh three seconds out.
    /// </summary>
    private void Request()
    {
        if (_building) return;
        _nextRefresh = CEnvir.Now.AddSeconds(3);
        CEnvir.Enqueue(Query());
    }

    /// <summary>
    /// Carries the current view state; Run reuses it and adds the sequence, operation and
    /// arguments, so an action's reply also refreshes the list and the selection.
    /// </summary>
    private GMPanelRequest Query() => new()
    {
        Search = _filter,
        IncludeOffline = _offline,
        Page = _playerPage,
        SelectedName = _selectedName,
    };

    public void UpdateData(GMPanelData data)
    {
        _data = data;
        _lastData = CEnvir.Now;
        GMOnlinePlayerInfo selected = data.Selection?.FirstOrDefault(x => x.Name == _selectedName);
        if (selected != null) _selected = selected;
        // Only replies to actions carry a sequence and message. _pending is cleared only when the
        // sequence matches, so a late reply to an older action shows its status without unblocking
        // a newer wait.
        if (data.Sequence > 0 && !string.IsNullOrEmpty(data.ActionMessage))
        {
            if (_pending == data.Sequence) _pending = 0;
            string prefix = data.ActionSucceeded ? "OK · " : "ERROR · ";
            Status(prefix + data.ActionMessage, data.ActionSucceeded ? Accent : Danger);
        }

        if (_connection != null)
        {
            _connection.Text = data.OnlineCount + " ONLINE  /  " + data.Uptime.ToString("hh\\:mm\\:ss");
            _connection.ForeColour = Accent;
        }
        RefreshLive();
    }

    /// <summary>
    /// Updates only widgets that exist for the current page, checked either by page name or by a
    /// null reference that OpenPage reset.
    /// </summary>
    private void RefreshLive()
    {
        if (_data == null) return;

        if (_page is "Mi GM")
        {
            foreach (KeyValuePair<string, DXControl> mode in _modes)
            {
                // Any mode key other than GAMEMASTER and SUPERMAN reads the observer flag.
                bool active = mode.Key == "GAMEMASTER" ? _data.OwnGameMaster : mode.Key == "SUPERMAN" ? _data.OwnSuperman : _data.OwnObserver;
                mode.Value.BackColour = active ? Color.FromArgb(25, 82, 79) : Elevated;
                mode.Value.BorderColour = active ? Accent : Line;
            }
            foreach (KeyValuePair<int, DXControl> aura in _auras) aura.Value.BackColour = aura.Key == _data.CurrentAura ? Color.FromArgb(25, 82, 79) : Elevated;
        }

        // Only the home page fills four metric labels. Memory is shown in MiB, for example
        // 524288000 bytes → "500 MB".
        if (_metrics.Count >= 4)
        {
            _metrics[0].Text = _data.OnlineCount.ToString();
            _metrics[1].Text = _data.ConnectionCount.ToString();
            _metrics[2].Text = (_data.MemoryBytes / 1048576.0).ToString("N0") + " MB";
            _metrics[3].Text = _data.ConnectionDelay + " ms";
        }
        if (_worldLabel != null) _worldLabel.Text = $"Mundo: {_data.TimeOfDayLabel}    ·    Observadores: {_data.ObserverCount}\n" +
                                                    $"Guardado: {_data.SaveDelay} ms    ·    Red: {Bytes(_data.DownloadSpeed)}/s entrada / {Bytes(_data.UploadSpeed)}/s salida\n" +
                                                    $"Acceso: {(_data.AllowLogin ? "abierto" : "cerrado")}    ·    Registro: {(_data.AllowNewAccount ? "abierto" : "cerrado")}    ·    Autoactivación: {(_data.AutoActivateAccounts ? "sí" : "no")}";
        if (_lightClockLabel != null) _lightClockLabel.Text = "Hora aplicada en el servidor: " + _data.TimeOfDayLabel;

        if (_page == "Jugadores") { RefreshPlayers(); RefreshProfile(); }
        if (_activityLabel != null)
        {
            List<string> entries = _data.Activity ?? new List<string>();
            // Entries per page come from the label height at 52 px each, at least one. Example:
            // height 300 → 5 per page; 12 entries → 3 pages. The < and > buttons may push the page
            // out of range, and the clamp pulls it back.
            int perPage = Math.Max(1, _activityLabel.Size.Height / 52), pages = Math.Max(1, (entries.Count + perPage - 1) / perPage);
            _activityPage = Math.Clamp(_activityPage, 0, pages - 1);
            // Entries longer than 145 characters are cut to 142 characters plus "...".
            _activityLabel.Text = entries.Count == 0 ? "Todavía no hay operaciones en esta sesión del servidor." : string.Join("\n\n", entries.Skip(_activityPage * perPage).Take(perPage).Select(x => x.Length > 145 ? x.Substring(0, 142) + "..." : x));
            if (_activityPageLabel != null) _activityPageLabel.Text = $"{_activityPage + 1}/{pages} · {entries.Count} eventos · detalle completo en System Logs";
        }
    }

    private void BuildHome()
    {
        // Four cards share the width with three 10 px gaps.
        int cardWidth = (W - 30) / 4;
        string[] cardNames = { "JUGADORES ONLINE", "CONEXIONES", "MEMORIA", "RETARDO" };
        for (int i = 0; i < cardNames.Length; i++)
        {
            DXControl card = Pane(_body, i * (cardWidth + 10), 0, cardWidth, 88, Surface);
            Label(card, cardNames[i], 12, 12, cardWidth - 24, 18, Muted, 8, true);
            _metrics.Add(Label(card, "--", 12, 35, cardWidth - 24, 40, i == 0 ? Accent : Text, 21, true));
        }

        DXControl describe = Pane(_body, 0, 100, W, 106, Surface);
        Label(describe, "ESTADO DEL SERVIDOR", 14, 10, W - 28, 22, Accent, 10, true);
        _worldLabel = Label(describe, "Esperando datos del servidor...", 14, 36, W - 28, 63, Text);

        Label(_body, "ACCESOS RÁPIDOS", 0, 220, W, 24, Muted, 10, true);
        string[] labels = { "Gestionar jugadores", "Entregar objetos", "Viajar por mapas", "Anunciar un evento" };
        string[] destinations = { "Jugadores", "Objetos", "Mapas", "Eventos" };
        // Lays the four shortcuts out as a 2×2 grid: i % 2 picks the column and i / 2 the row.
        for (int i = 0; i < 4; i++) { string dest = destinations[i]; Button(_body, labels[i], i % 2 * (W / 2 + 4), 254 + (i / 2) * 40, W / 2 - 8, () => OpenPage(dest)); }
        if (H > 390) Label(_body, "Selecciona un jugador y conserva el objetivo al cambiar de herramienta.", 0, 348, W, 36, Muted);
    }

    private void BuildPlayers()
    {
        _search = Input(_body, 0, 0, W - 180, _filter); _search.TextBox.PlaceholderText = "Buscar personaje, cuenta, mapa o IP...";
        // Resets to the first page and arms the debounce timer rather than requesting on every
        // keystroke.
        _search.TextBox.TextChanged += (_, _) => { _filter = _search.TextBox.Text.Trim(); _playerPage = 0; _searchAt = CEnvir.Now.AddMilliseconds(1100); };
        // Rebuilding the page flips the button caption; the request then fetches the list for the
        // new scope.
        Button(_body, _offline ? "Todos los personajes" : "Solo conectados", W - 170, 0, 170, () => { _offline = !_offline; _playerPage = 0; OpenPage("Jugadores"); Request(); });

        // The table takes 49% of the width and the detail pane takes the rest after a 12 px gap.
        int tableWidth = (int)(W * .49);
        _table = Pane(_body, 0, 43, tableWidth, H - 82, Surface);
        _detail = Pane(_body, tableWidth + 12, 43, W - tableWidth - 12, H - 43, Surface);
        Label(_table, "PERSONAJE / MAPA", 10, 8, tableWidth - 20, 20, Muted, 8, true);
        Button(_body, "<", 0, H - 31, 34, () => { _playerPage = Math.Max(0, _playerPage - 1); Request(); });
        _pageLabel = Label(_body, "Esperando...", 42, H - 30, tableWidth - 84, 27, Muted, 8);
        // Advances only when another page of ten exists. Example: 25 players, page 1 → 2×10 = 20 <
        // 25 so it moves to page 2; on page 2, 30 ≥ 25 so it stays. A request is sent either way.
        Button(_body, ">", tableWidth - 34, H - 31, 34, () => { if (_data != null && (_playerPage + 1) * 10 < _data.TotalPlayers) _playerPage++; Request(); });
        BuildProfile();
    }

    private void RefreshPlayers()
    {
        // Ignores a snapshot whose search text or offline flag differ from the current view, so a
        // late reply to an earlier search cannot overwrite the rows. The page number is taken from
        // the server.
        if (_table == null || _data.Search != _filter || _data.IncludeOffline != _offline) return;
        foreach (DXControl row in _rows.ToArray()) row.Dispose(); _rows.Clear();
        _playerPage = _data.Page;
        // Rows are at most 38 px high and shrink so ten fit; at 31 px or less the map and ping
        // line is dropped.
        int rowHeight = Math.Min(38, (_table.Size.Height - 32) / 10);
        foreach (GMOnlinePlayerInfo p in _data.Players ?? new List<GMOnlinePlayerInfo>())
        {
            int y = 32 + _rows.Count * rowHeight;
            DXControl row = Pane(_table, 5, y, _table.Size.Width - 10, rowHeight - 2, p.Name == _selectedName ? Color.FromArgb(25, 82, 79) : Elevated);
            // Selecting a row rebuilds the profile, repaints the rows to move the highlight, and
            // requests fresh data so the reply fills the detail.
            row.MouseClick += (_, e) =>
            {
                if (e != null && e.Button != MouseButtons.Left) return;
                _selectedName = p.Name; _selected = p; BuildProfile(); RefreshPlayers(); Request();
            };
            string dot = p.Online ? "●" : "○";
            Label(row, $"{dot} {p.Name}   ·   {p.Level} {p.Class}", 7, 1, row.Size.Width - 14, rowHeight > 31 ? 18 : rowHeight - 3, p.Online ? Text : Muted);
            if (rowHeight > 31) Label(row, p.MapName + (p.Online ? $"  ·  {p.Ping} ms" : "  ·  desconectado"), 19, 18, row.Size.Width - 25, 16, Muted, 8);
            _rows.Add(row);
        }
        // Page count is a ceiling over pages of ten, at least one; for example 25 results → "x /
        // 3".
        _pageLabel.Text = $"{_playerPage + 1} / {Math.Max(1, (_data.TotalPlayers + 9) / 10)}  ·  {_data.TotalPlayers} resultados";
    }

    /// <summary>
    /// Rebuilds the whole detail pane for the current tab; each tab button captures its own name
    /// and calls this method again.
    /// </summary>
    private void BuildProfile()
    {
        if (_detail == null) return;
        foreach (DXControl child in _detail.Controls.ToArray()) child.Dispose();
        int wDetail = _detail.Size.Width;
        Label(_detail, _selectedName.Length > 0 ? _selectedName : "Selecciona un personaje", 12, 10, wDetail - 24, 27, Text, 13, true);
        string[] tabs = { "Ficha", "Cuenta", "Acciones", "Sanciones" };
        for (int i = 0; i < tabs.Length; i++)
        {
            string t = tabs[i];
            DXControl b = Button(_detail, t, 6 + i * ((wDetail - 12) / 4), 47, (wDetail - 16) / 4, () => { _profileTab = t; BuildProfile(); });
            if (_profileTab == t) b.BackColour = Color.FromArgb(25, 82, 79);
        }

        _profileLabel = null;
        // With no selection only a hint is shown, and _profileLabel stays null so RefreshProfile
        // does nothing.
        if (_selectedName.Length == 0) { Label(_detail, "Busca por nombre, cuenta, mapa o IP.\nActiva Todos para incluir desconectados.", 14, 98, wDetail - 28, 80, Muted); return; }

        if (_profileTab is "Ficha" or "Cuenta")
        {
            _profileLabel = Label(_detail, "", 14, 92, wDetail - 28, _detail.Size.Height - 144, Text);
            // While observing, the button row splits in two so a logout button can leave observer
            // mode.
            int buttonY = _detail.Size.Height - 43, split = GameScene.Game.Observer ? (wDetail - 34) / 2 : wDetail - 24;
            Button(_detail, "Observer", 12, buttonY, split, ObserveSelected);
            if (GameScene.Game.Observer) Button(_detail, "Salir de Observer", 22 + split, buttonY, split, () => CEnvir.Enqueue(new Logout()));
            RefreshProfile(); return;
        }
        if (_profileTab == "Acciones")
        {
            int half = (wDetail - 34) / 2;
            Button(_detail, "Ir al jugador", 12, 90, half, () => TargetAction("GOTO"));
            Button(_detail, "Traer", 22 + half, 90, half, () => TargetAction("RECALL"));
            Button(_detail, "Curar HP / MP", 12, 128, half, () => TargetAction("HEAL"));
            Button(_detail, "Dar habilidades", 22 + half, 128, half, () => TargetAction("GIVESKILLS"));
            Button(_detail, "Limpiar PK", 12, 166, half, () => TargetAction("REMOVEPKPOINTS"));
            Button(_detail, "Entregar objeto", 22 + half, 166, half, () => OpenPage("Objetos"));
            // The level box starts at the selected player's level, or 1 when no data is loaded.
            DXTextBox value = Input(_detail, 12, 210, Math.Min(88, wDetail - 140), (_selected?.Level ?? 1).ToString());
            Button(_detail, "Cambiar nivel", 110, 210, wDetail - 122, () => TargetAction("LEVEL", value.TextBox.Text));
            DXTextBox money = Input(_detail, 12, 250, 88, "100");
            Button(_detail, "+ GG", 110, 250, (wDetail - 132) / 2, () => TargetAction("GIVEGAMEGOLD", money.TextBox.Text));
            Button(_detail, "- GG", 116 + (wDetail - 132) / 2, 250, (wDetail - 132) / 2, () => TargetAction("TAKEGAMEGOLD", money.TextBox.Text));
            // selectedClass is a local captured by both the cycling click handler and the apply
            // button, so the class applied is the one last shown.
            MirClass selectedClass = _selected?.Class ?? MirClass.Warrior;
            DXControl race = Button(_detail, "Raza: " + selectedClass, 12, 294, half, () => { });
            race.Hint = "Pulsa para elegir Warrior, Wizard, Taoist o Assassin.";
            race.MouseClick += (_, e) =>
            {
                if (e != null && e.Button != MouseButtons.Left) return;
                Array all = Enum.GetValues(typeof(MirClass));
                // Steps to the next value in the enum's declared order and wraps from the last
                // back to the first.
                selectedClass = (MirClass)all.GetValue((Array.IndexOf(all, selectedClass) + 1) % all.Length);
                race.Text = "Raza: " + selectedClass;
                // The caption is drawn by the button's child label, so that label is rewritten as
                // well as the button text.
                foreach (DXLabel l in race.Controls.OfType<DXLabel>()) l.Text = race.Text;
            };
            // The danger flag only colours the caption red; whether a confirmation appears depends
            // on the command catalog in Run.
            Button(_detail, "Cambiar raza", 22 + half, 294, half, () => TargetAction("CLASS", selectedClass.ToString()), true);
            // The private message row only appears when the detail pane is at least 410 px high.
            if (_detail.Size.Height >= 410) { DXTextBox note = Input(_detail, 12, 336, wDetail - 24, ""); Button(_detail, "Enviar aviso privado", 12, 374, wDetail - 24, () => TargetAction("MESSAGE", note.TextBox.Text)); }
            return;
        }
        // Any tab other than Ficha, Cuenta and Acciones gets the sanctions layout; the minutes box
        // is shared by the ban and both mute buttons.
        Label(_detail, "Duración en minutos", 12, 89, wDetail - 24, 20, Muted);
        DXTextBox minutes = Input(_detail, 12, 113, 80, "60");
        Button(_detail, "Expulsar", 106, 113, wDetail - 118, () => TargetAction("KICK"), true);
        DXTextBox reason = Input(_detail, 12, 152, wDetail - 24, "Incumplimiento de normas");
        int half2 = (wDetail - 34) / 2;
        Button(_detail, "Suspender", 12, 194, half2, () => TargetAction("BAN", minutes.TextBox.Text, reason.TextBox.Text), true);
        Button(_detail, "Retirar ban", 22 + half2, 194, half2, () => TargetAction("UNBAN"));
        Button(_detail, "Silenciar chat", 12, 232, half2, () => TargetAction("CHATBAN", minutes.TextBox.Text), true);
        Button(_detail, "Restaurar chat", 22 + half2, 232, half2, () => TargetAction("UNCHATBAN"));
        Button(_detail, "Silenciar global", 12, 270, half2, () => TargetAction("GLOBALBAN", minutes.TextBox.Text), true);
        Button(_detail, "Restaurar global", 22 + half2, 270, half2, () => TargetAction("UNGLOBALBAN"));
        if (_detail.Size.Height > 350) Button(_detail, "Activar cuenta pendiente", 12, 310, wDetail - 24, () => TargetAction("ACTIVATE"));
    }

    private void RefreshProfile()
    {
        if (_profileLabel == null) return;
        if (_selected == null) { _profileLabel.Text = "La ficha no está disponible. Actualiza la búsqueda."; return; }
        var p = _selected;
        // The account tab shows the IP only for online players, and the ban reason line only when
        // the account is banned.
        if (_profileTab == "Cuenta") { _profileLabel.Text = $"Cuenta: {p.Account}\nIP actual: {(p.Online ? p.IPAddress : "—")}\n\nActivada: {(p.Activated ? "Sí" : "No")}   Admin: {(p.Admin ? "Sí" : "No")}\nÚltimo acceso: {p.LastLogin:g}\n\nSuspensión: {(p.Banned ? p.BanExpiry.ToString("g") : "Sin ban")}\n{(p.Banned ? p.BanReason + "\n" : "")}Chat: {Expiry(p.ChatBanExpiry)}\nGlobal: {Expiry(p.GlobalBanExpiry)}"; return; }
        _profileLabel.Text = $"{(p.Online ? "CONECTADO" : "DESCONECTADO")}   ·   {p.Class}   ·   Nivel {p.Level}\n\n" +
                             $"Gremio: {(string.IsNullOrEmpty(p.Guild) ? "—" : p.Guild)}\n\n" +
                             $"Mapa: {p.MapName} [{p.MapIndex}]\nPosición: {p.Location.X}, {p.Location.Y}\nHP: {p.Health:N0}   MP: {p.Mana:N0}\n\n" +
                             $"Oro: {p.Gold:N0}   GG: {p.GameGold:N0}\nPing: {p.Ping} ms\n\nGM: {(p.GameMaster ? "Sí" : "No")}  Superman: {(p.Superman ? "Sí" : "No")}\nObserver: {(p.Observer ? "Sí" : "No")}";
    }

    /// <summary>
    /// Compares with local DateTime.Now; any date not later than now shows as available.
    /// </summary>
    private static string Expiry(DateTime date) => date > DateTime.Now ? date.ToString("g") : "Disponible";

    /// <summary>
    /// Prepends the selected name as the first argument, so LEVEL with "50" becomes Run("LEVEL",
    /// name, "50").
    /// </summary>
    private void TargetAction(string command, params string[] args)
    {
        if (_selectedName.Length == 0) { Status("Selecciona un jugador.", Danger); return; }
        Run(command, new[] { _selectedName }.Concat(args).ToArray());
    }

    /// <summary>
    /// Builds a sorted snapshot from the client's global lists, where maps fall back to their file
    /// name when they have no description. Filtering and paging then run locally with no server
    /// request.
    /// </summary>
    private void BuildCatalog()
    {
        _catalog = _page switch
        {
            "Mapas" => Library.Globals.MapInfoList.Binding.OrderBy(x => x.Description).Select(x => new Entry(x.Description ?? x.FileName, "Mapa #" + x.Index, x.FileName, "Archivo: " + x.FileName + "\nÍndice: " + x.Index)).ToList(),
            "Objetos" => Library.Globals.ItemInfoList.Binding.OrderBy(x => x.ItemName).Select(x => new Entry(x.ItemName, x.ItemType.ToString(), x.ItemName, $"Tipo: {x.ItemType}\nPila máxima: {x.StackSize}\nPeso: {x.Weight}\nImagen: {x.Image}")).ToList(),
            _ => Library.Globals.MonsterInfoList.Binding.OrderBy(x => x.MonsterName).Select(x => new Entry(x.MonsterName, "Nivel " + x.Level, x.MonsterName, $"Nivel: {x.Level}\nÍndice: {x.Index}")).ToList(),
        };
        _catalogPage = 0; _entry = null;
        _search = Input(_body, 0, 0, W, ""); _search.TextBox.PlaceholderText = "Buscar en el catálogo...";
        _search.TextBox.TextChanged += (_, _) => { _catalogPage = 0; RefreshCatalog(); };
        int half = W / 2; _table = Pane(_body, 0, 43, half, H - 85, Surface); _detail = Pane(_body, half + 12, 43, W - half - 12, H - 43, Surface);
        Label(_detail, "CATÁLOGO DEL SERVIDOR", 12, 12, _detail.Size.Width - 24, 24, Accent, 10, true);
        Label(_detail, "Selecciona un registro para ver sus datos y acciones.", 12, 54, _detail.Size.Width - 24, 80, Muted);
        // The page may go below zero here; RefreshCatalog clamps it.
        Button(_body, "<", 0, H - 31, 34, () => { _catalogPage--; RefreshCatalog(); });
        _pageLabel = Label(_body, "", 42, H - 30, half - 84, 27, Muted, 8);
        Button(_body, ">", half - 34, H - 31, 34, () => { _catalogPage++; RefreshCatalog(); });
        RefreshCatalog();
    }

    /// <summary>
    /// Matches case-insensitively on Name, Subtitle or Value, and an empty filter matches
    /// everything. Rows are 36 px apart; for example a 400 px table gives 10 per page, and 23
    /// matches → 3 pages.
    /// </summary>
    private void RefreshCatalog()
    {
        foreach (DXControl row in _rows.ToArray()) row.Dispose(); _rows.Clear();
        string filter = _search.TextBox.Text.Trim();
        List<Entry> matches = _catalog.Where(x => (x.Name ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase) || x.Subtitle.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.Value.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        int perPage = Math.Max(1, (_table.Size.Height - 12) / 36), pages = Math.Max(1, (matches.Count + perPage - 1) / perPage);
        _catalogPage = Math.Clamp(_catalogPage, 0, pages - 1);
        foreach (Entry entry in matches.Skip(_catalogPage * perPage).Take(perPage))
        {
            // A click stores the entry, fills the detail pane, and redraws the list so the chosen
            // row is highlighted.
            DXControl row = Button(_table, entry.Name, 6, 6 + _rows.Count * 36, _table.Size.Width - 12, () => { _entry = entry; ShowEntry(); RefreshCatalog(); });
            row.Hint = entry.Subtitle + " · " + entry.Value;
            if (_entry == entry) row.BackColour = Color.FromArgb(25, 82, 79);
            _rows.Add(row);
        }
        _pageLabel.Text = $"{_catalogPage + 1}/{pages}  ·  {matches.Count} registros";
    }

    /// <summary>
    /// Maps offer MOVE with the file name and optionally X and Y, items offer MAKE with quantity
    /// and recipient, and monsters offer MONSTER with quantity.
    /// </summary>
    private void ShowEntry()
    {
        foreach (DXControl child in _detail.Controls.ToArray()) child.Dispose();
        int wDetail = _detail.Size.Width; Entry e = _entry;
        Label(_detail, e.Name, 14, 12, wDetail - 28, 54, Text, 14, true); Label(_detail, e.Info, 14, 76, wDetail - 28, 85, Muted);
        if (_page == "Mapas")
        {
            Button(_detail, "Viajar a posición aleatoria", 14, 174, wDetail - 28, () => Run("MOVE", e.Value)); Label(_detail, "Coordenadas exactas", 14, 222, wDetail - 28, 20, Muted);
            DXTextBox x = Input(_detail, 14, 251, (wDetail - 40) / 2, "100"), y = Input(_detail, 26 + (wDetail-40) / 2, 251, (wDetail - 40) / 2, "100");
            Button(_detail, "Viajar a X / Y", 14, 296, wDetail - 28, () => Run("MOVE", e.Value, x.TextBox.Text, y.TextBox.Text));
        }
        else
        {
            Label(_detail, "Cantidad", 14, 174, wDetail - 28, 20, Muted); DXTextBox quantity = Input(_detail, 14, 202, wDetail - 28, "1");
            if (_page == "Objetos") { Label(_detail, "Destinatario conectado", 14, 242, wDetail - 28, 20, Muted); DXTextBox target = Input(_detail, 14, 270, wDetail - 28, Target); Button(_detail, "Crear y entregar", 14, 312, wDetail - 28, () => Run("MAKE", e.Value, quantity.TextBox.Text, target.TextBox.Text)); }
            else Button(_detail, "Invocar delante de mí", 14, 254, wDetail - 28, () => Run("MONSTER", e.Value, quantity.TextBox.Text));
        }
    }

    private void BuildEvents()
    {
        Label(_body, "COMUNICACIÓN GLOBAL", 0, 0, W, 23, Accent, 10, true);
        DXTextBox announcement = Input(_body, 0, 35, W, "");
        Button(_body, "Publicar anuncio", 0, 76, 180, () => Run("ANNOUNCE", announcement.TextBox.Text));
        Label(_body, "CONQUISTAS", 0, 130, W, 24, Accent, 10, true); DXTextBox castle = Input(_body, 0, 165, W, "Sabuk");
        int split = (W - 20) / 3;
        Button(_body, "Iniciar", 0, 206, split, () => Run("STARTCONQUEST", castle.TextBox.Text));
        Button(_body, "Finalizar", split + 10, 206, split, () => Run("ENDCONQUEST", castle.TextBox.Text), true);
        Button(_body, "Asignarme castillo", 2 * (split + 10), 206, split, () => Run("TAKECASTLE", castle.TextBox.Text), true);
        Label(_body, "GREMIO", 0, 263, W, 24, Accent, 10, true);
        // The player box starts as Target; the guild box starts with literal text that is sent as
        // typed unless replaced.
        DXTextBox player = Input(_body, 0, 298, W / 2 - 6, Target), guild = Input(_body, W / 2 + 6, 298, W / 2 - 6, "Nombre del gremio");
        Button(_body, "Crear gremio para el jugador", 0, 339, W, () => Run("CREATEGUILD", player.TextBox.Text, guild.TextBox.Text));
    }

    /// <summary>
    /// Rebuilds the mode and aura buttons and their lookup tables so RefreshLive can highlight the
    /// GM's active modes and current aura.
    /// </summary>
    private void BuildSelf()
    {
        Label(_body, "ESTADO PERSONAL", 0, 0, W, 24, Accent, 10, true);
        int split = (W - 20) / 3;
        _modes.Clear(); _auras.Clear();
        _modes["GAMEMASTER"] = Button(_body, "Modo GM", 0, 36, split, () => Run("GAMEMASTER"));
        _modes["SUPERMAN"] = Button(_body, "Invulnerabilidad", split + 10, 36, split, () => Run("SUPERMAN"));
        _modes["OBSERVER"] = Button(_body, "Invisibilidad", 2 * (split + 10), 36, split, () => Run("OBSERVER"));

        Label(_body, "AURAS COSMÉTICAS · 0 desactiva el efecto", 0, 94, W, 24, Accent, 10, true);
        // Seven columns with six 8 px gaps take 48 px, which is why that amount is subtracted
        // before dividing.
        int columns = 7, auraWidth = (W - 48) / columns;
        // Auras 0 to 41 give 42 buttons in six rows of seven; 0 is labelled as no aura.
        for (int a = 0; a <= 41; a++)
        {
            int aura = a;
            DXControl button = Button(_body, a == 0 ? "Sin aura" : "Aura " + a, a % columns * (auraWidth + 8), 132 + (a / columns) * 38, auraWidth, () => Run("AURA", aura.ToString()));
            _auras[a] = button; if (_data?.CurrentAura == a) button.BackColour = Color.FromArgb(25, 82, 79);
        }
        if (H > 410) Label(_body, "La selección se aplica a tu personaje y es visible en el mundo.", 0, 375, W, 26, Muted, 9);
    }

    private void BuildServer()
    {
        _worldLabel = Label(_body, "Cargando estado...", 0, 0, W, 72, Text);
        Label(_body, "ACCESO AL SERVIDOR · cambios de sesión", 0, 85, W, 24, Accent, 10, true);
        // Four buttons with three 10 px gaps.
        int split = (W - 30) / 4;
        Button(_body, "Abrir registros", 0, 120, split, () => Run("REGISTRATION", "1"));
        Button(_body, "Cerrar registros", split + 10, 120, split, () => Run("REGISTRATION", "0"), true);
        Button(_body, "Abrir acceso", 2 * (split + 10), 120, split, () => Run("LOGINS", "1"));
        Button(_body, "Cerrar acceso", 3 * (split + 10), 120, split, () => Run("LOGINS", "0"), true);

        Label(_body, "ILUMINACIÓN GLOBAL", 0, 173, W, 24, Accent, 10, true);
        string[] dayLabels = { "Automático", "Día", "Noche" };
        // The DAY argument is the label's index: Automático 0, Día 1, Noche 2, matching the
        // "Automático" button on the lighting page, which also sends 0.
        for (int i = 0; i < 3; i++) { string value = i.ToString(); Button(_body, dayLabels[i], i * (W / 4), 208, W / 4 - 10, () => Run("DAY", value)); }
        Button(_body, "Elegir hora...", W * 3 / 4, 208, W / 4 - 10, () => OpenPage("Luz / hora"));

        Label(_body, "CLIMA DEL MAPA ACTUAL", 0, 260, W, 24, Accent, 10, true);
        string[] weathers = { "Clear", "Rain", "Storm", "Snow", "Fog", "BloodRain", "Meteor", "SandStorm", "Cyclone", "Tornado" };
        // Ten weather buttons in two rows of five.
        for (int i = 0; i < weathers.Length; i++) { string value = weathers[i]; Button(_body, value, i % 5 * (W / 5), 296 + (i / 5) * 36, W / 5 - 8, () => Run("SETWEATHER", value)); }
        // The maintenance row only appears when the body is at least 442 px high.
        if (H >= 442)
        {
            Button(_body, "Liberar memoria", 0, 390, W / 3 - 8, () => Run("GCOLLECT"));
            Button(_body, "Limpiar IP blocks", W / 3, 390, W / 3 - 8, () => Run("CLEARIPBLOCKS"), true);
            Button(_body, "Vaciar mapa", W * 2 / 3, 390, W / 3 - 8, () => Run("CLEARMAP"), true);
        }
    }

    // PÁGINA "Luz / hora": el servidor fija la fase, sin tocar su reloj ni persistencia.
    private void BuildLighting()
    {
        Label(_body, "HORA DE ILUMINACIÓN · TODO EL SERVIDOR", 0, 0, W, 24, Accent, 10, true);
        _lightClockLabel = Label(_body, "Esperando la hora del servidor...", 0, 32, W, 26, Text);
        Label(_body, "La hora queda fija hasta volver a Automático o reiniciar el servidor.\nNo cambia el reloj del PC, los guardados ni los temporizadores. Sí cambia la fase del mundo.", 0, 64, W, 46, Muted);

        Label(_body, "Hora exacta (HH:mm)", 0, 120, 155, 24, Text);
        var hour = Input(_body, 156, 116, 84, _chosenLightTime);
        // Caps the box at five characters, the length of HH:mm, overriding the default set by
        // Input.
        hour.MaxLength = 5;
        DXLabel preview = Label(_body, "", 0, 155, W, 26, Accent);

        // Stores the text on every change so it survives page switches, and previews the light
        // stage only when WorldLightClock.TryParse accepts it.
        void Preview(object _, EventArgs __)
        {
            _chosenLightTime = hour.TextBox.Text;
            if (WorldLightClock.TryParse(_chosenLightTime, out int minute))
                preview.Text = $"Selección: {_chosenLightTime} · {WorldLightClock.StageName(WorldLightClock.Evaluate(minute).Item1)} · pendiente de aplicar";
            else preview.Text = "Usa una hora entre 00:00 y 23:59.";
        }

        // Wraps around a 1440-minute day; the double modulo keeps negatives in range. Example:
        // minute 10 minus 15 → -5 → (-5 % 1440 + 1440) % 1440 = 1435. Setting the text fires
        // Preview.
        void Step(int amount)
        {
            if (!WorldLightClock.TryParse(hour.TextBox.Text, out int minute)) return;
            hour.TextBox.Text = WorldLightClock.Format(((minute + amount) % 1440 + 1440) % 1440);
        }

        hour.TextBox.TextChanged += Preview;
        Button(_body, "−15 min", 250, 116, 76, () => Step(-15));
        Button(_body, "+15 min", 334, 116, 76, () => Step(15));
        Button(_body, "Aplicar hora", 420, 116, W - 420, () => Run("TIME", hour.TextBox.Text));
        // Enter applies the hour like the button does, and SuppressKeyPress keeps the key from
        // reaching the text box.
        hour.TextBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Run("TIME", hour.TextBox.Text); e.SuppressKeyPress = true; } };

        Label(_body, "PRESELECCIONES · elige y pulsa Aplicar hora", 0, 193, W, 24, Muted, 9, true);
        (string Label, string Time)[] presets = { ("Amanecer", "06:00"), ("Alba", "07:00"), ("Día", "12:00"), ("Atardecer", "20:00"), ("Ocaso", "21:30"), ("Noche", "23:00") };
        // Presets only fill the box; the hour is applied later with the button or Enter.
        for (int i = 0; i < presets.Length; i++) { var preset = presets[i]; Button(_body, preset.Label + " " + preset.Time, i % 3 * (W / 3), 226 + (i / 3) * 36, W / 3 - 8, () => hour.TextBox.Text = preset.Time); }

        Button(_body, "Automático · reanudar ciclo", 0, 309, W / 2 - 8, () => Run("DAY", "0"));
        Button(_body, "Clima del mapa...", W / 2, 309, W / 2 - 8, () => OpenPage("Servidor"));

        Label(_body, "Activa Iluminación inmersiva en Configuración para ver el efecto.\nLas cuevas conservan su luz propia. Luciérnagas: exterior, noche y sin lluvia ni tormenta.", 0, 349, W, 45, Muted, 8);
        // Runs the preview once so the remembered hour is described as soon as the page opens.
        Preview(null, EventArgs.Empty);
    }

    /// <summary>
    /// Console input with a command history: Enter runs the line, and Up walks from the newest
    /// entry (index 0) to older ones, stopping at the oldest.
    /// </summary>
    private void BuildActivity()
    {
        Label(_body, "CONSOLA · admite parámetros entre comillas", 0, 0, W, 24, Accent, 10, true);
        _console = Input(_body, 0, 35, W - 112, "");
        Button(_body, "Ejecutar", W - 102, 35, 102, RunConsole);
        _console.TextBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { RunConsole(); e.SuppressKeyPress = true; }
            if (e.KeyCode == Keys.Up && _commandHistory.Count > 0) { _historyIndex = Math.Min(_historyIndex + 1, _commandHistory.Count - 1); _console.TextBox.Text = _commandHistory[_historyIndex]; e.SuppressKeyPress = true; }
        };
        Button(_body, "Catálogo de comandos", 0, 76, 195, BuildCommandPalette);
        // Fills a MESSAGE template with the target name in quotes so names with spaces stay a
        // single token.
        Button(_body, "Aviso al seleccionado", 207, 76, 195, () => { _console.TextBox.Text = "MESSAGE \"" + Target + "\" \"Tu mensaje\""; _console.TextBox.Focus(); });
        Label(_body, "ACTIVIDAD GM · últimos eventos del servidor", 0, 126, W, 24, Muted, 10, true);
        // Starts on the first page; the arrow buttons change the page and RefreshLive clamps it to
        // the valid range.
        _activityPage = 0;
        _activityLabel = Label(_body, "", 0, 165, W, H - 205, Text);
        Button(_body, "<", 0, H - 31, 34, () => { _activityPage--; RefreshLive(); });
        _activityPageLabel = Label(_body, "", 42, H - 30, W - 84, 27, Muted, 8);
        Button(_body, ">", W - 34, H - 31, 34, () => { _activityPage++; RefreshLive(); });
    }

    /// <summary>
    /// Replaces the body's contents without OpenPage, so _page stays "Actividad"; nulling
    /// _activityLabel stops RefreshLive from writing to the disposed label. "Volver" rebuilds the
    /// activity page.
    /// </summary>
    private void BuildCommandPalette()
    {
        foreach (DXControl child in _body.Controls.ToArray()) child.Dispose();
        _activityLabel = null; _rows.Clear();
        _search = Input(_body, 0, 0, W - 110, ""); _search.TextBox.PlaceholderText = "Buscar comando o herramienta...";
        Button(_body, "Volver", W - 100, 0, 100, () => OpenPage("Actividad"));
        _table = Pane(_body, 0, 43, W, H - 84, Surface);
        _pageLabel = Label(_body, "", 42, H - 30, W - 84, 27, Muted, 9);
        _catalogPage = 0; _search.TextBox.TextChanged += (_, _) => { _catalogPage = 0; RefreshCommands(); };
        Button(_body, "<", 0, H - 31, 34, () => { _catalogPage--; RefreshCommands(); });
        Button(_body, ">", W - 34, H - 31, 34, () => { _catalogPage++; RefreshCommands(); });
        RefreshCommands();
    }

    // Dibuja los registros visibles tras aplicar el filtro y el número de página.
    private void RefreshCommands()
    {
        foreach (DXControl row in _rows.ToArray()) row.Dispose(); _rows.Clear();
        string text = _search.TextBox.Text;
        // Searches the concatenation of command, group and label, so a query can also match across
        // the boundary between two fields.
        GMCommandSpec[] matches = GMCommandCatalog.All.Where(x => (x.Command + x.Group + x.Label).Contains(text, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Rows are 38 px apart; the page is clamped after the arrows change it.
        int perPage = Math.Max(1, (_table.Size.Height - 12) / 38), pages = Math.Max(1, (matches.Length + perPage - 1) / perPage);
        _catalogPage = Math.Clamp(_catalogPage, 0, pages - 1);
        foreach (GMCommandSpec spec in matches.Skip(_catalogPage * perPage).Take(perPage))
        {
            // A click reopens the activity page, which recreates _console, then pre-fills the
            // command with a trailing space when it takes arguments and shows its syntax.
            DXControl row = Button(_table, spec.Command + "   ·   " + spec.Label + "   /   " + spec.Syntax, 6, 6 + _rows.Count * 38, W - 12, () => { OpenPage("Actividad"); _console.TextBox.Text = spec.Command + (spec.MinArgs > 0 ? " " : ""); _console.TextBox.Focus(); Status("Uso: " + spec.Command + " " + spec.Syntax, Accent); });
            _rows.Add(row);
        }
        _pageLabel.Text = $"{_catalogPage + 1}/{pages} · {matches.Length} herramientas";
    }

    // INTERACCIÓN
    // Acepta parámetros entre comillas y rechaza la línea si quedan abiertas.
    private void RunConsole()
    {
        // A leading '@' is dropped, so "@kick x" and "kick x" run the same command.
        string raw = _console.TextBox.Text.Trim().TrimStart('@');
        if (raw.Count(x => x == '"') % 2 != 0) { Status("Cierra las comillas del parámetro.", Danger); return; }
        // Each token is either a quoted run or a non-space run, with quotes stripped. Example:
        // MESSAGE "Some Player" "Hello there" → MESSAGE, Some Player, Hello there.
        string[] tokens = Regex.Matches(raw, @"""([^""]*)""|\S+").Select(x => x.Value.Trim('"')).ToArray();
        if (tokens.Length == 0) return;
        // History is kept newest first with at most 30 lines, and the operation name is
        // upper-cased before Run.
        _commandHistory.Insert(0, raw);
        if (_commandHistory.Count > 30) _commandHistory.RemoveAt(30);
        _historyIndex = -1; Run(tokens[0].ToUpperInvariant(), tokens.Skip(1).ToArray());
    }

    /// <summary>
    /// Central path for every action: silently ignores non-admins, blocks while observing, trims
    /// arguments (null becomes empty), validates them, and allows only one pending operation.
    /// </summary>
    private void Run(string operation, params string[] arguments)
    {
        if (GameScene.Game?.IsAdmin != true) return;
        if (GameScene.Game.Observer) { Status("Observación de solo lectura. Sal de Observer para ejecutar acciones.", Danger); return; }
        var args = arguments.Select(x => (x ?? "").Trim()).ToArray();
        // Validate returns an error message, or null when the arguments are acceptable.
        string error = GMCommandCatalog.Validate(operation, args);
        if (error != null) { Status(error, Danger); return; }
        if (_pending > 0) { Status("Hay una operación pendiente de respuesta.", Muted); return; }

        if (GMCommandCatalog.Find(operation).Confirm)
        {
            string classNote = operation == "CLASS"
                ? "\n\nLa cuenta debe estar desconectada y sin equipo incompatible.\nConserva nivel, objetos y habilidades aprendidas; solo estarán activas las de su nueva raza."
                : "";
            // Lists the operation label and each argument on its own line; only the Yes button
            // sends, and closing the box another way sends nothing.
            DXMessageBox box = new(GMCommandCatalog.Find(operation).Label + "\n\n" + string.Join("\n", args) + classNote + "\n\n¿Aplicar esta operación?", "Confirmar operación GM", DXMessageBoxButtons.YesNo);
            box.YesButton.MouseClick += (_, _) => Send();
            return;
        }

        Send();

        void Send()
        {
            // Checks admin, observer and pending again at send time, because they may have changed
            // while the confirmation box was open.
            if (GameScene.Game?.IsAdmin != true || GameScene.Game.Observer) return;
            if (_pending > 0) return;
            GMPanelRequest request = Query();
            // The request is built from Query, so the reply to the action also refreshes the
            // current list view.
            request.Sequence = Interlocked.Increment(ref _sequence);
            request.Operation = operation; request.Arguments = args.ToList();
            _pending = request.Sequence; _sentAt = CEnvir.Now;
            CEnvir.Enqueue(request);
            Status("Pendiente · " + operation + " · esperando al servidor...", Muted);
        }
    }

    // COMPONENTES VISUALES
    private void Status(string text, Color color)
    {
        // Does nothing before BuildShell has created the status label.
        if (_status == null) return;
        _status.Text = text; _status.ForeColour = color;
    }

    /// <summary>
    /// Below 1 MiB the value is shown in KB, otherwise in MB, each with one decimal: 1536 → "1.5
    /// KB", 3145728 → "3.0 MB".
    /// </summary>
    private static string Bytes(long value) => value < 1048576 ? (value / 1024.0).ToString("0.0") + " KB" : (value / 1048576.0).ToString("0.0") + " MB";

    private static DXControl Pane(DXControl parent, int x, int y, int width, int height, Color colour) => new()
    {
        Parent = parent, Location = new Point(x, y), Size = new Size(width, height),
        BackColour = colour, Border = false, DrawTexture = true,
    };

    private static DXLabel Label(DXControl parent, string text, int x, int y, int width, int height,
        Color colour, int fontSize = 9, bool bold = false) => new()
        {
            Parent = parent, Text = text, Location = new Point(x, y), Size = new Size(width, height),
            AutoSize = false, ForeColour = colour, Outline = false,
            Font = new Font("Segoe UI", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
            DrawFormat = TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak,
            PassThrough = true,
        };

    /// <summary>
    /// Builds a 30 px pane with a centred, ellipsised caption; the click runs on a left click, or
    /// when the event args are null. The border turns red or accent on hover depending on the
    /// danger flag.
    /// </summary>
    private static DXControl Button(DXControl parent, string text, int x, int y, int width, Action click, bool danger = false)
    {
        DXControl button = Pane(parent, x, y, width, 30, Elevated);
        button.Border = true; button.BorderColour = Line;
        DXLabel label = Label(button, text, 5, 0, width - 10, 30, danger ? Danger : Text);
        label.DrawFormat = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        button.MouseEnter += (_, _) => button.BorderColour = danger ? Danger : Accent;
        button.MouseLeave += (_, _) => button.BorderColour = Line;
        button.MouseClick += (_, e) =>
        {
            if (e == null || e.Button == MouseButtons.Left) click();
        };
        return button;
    }

    /// <summary>
    /// Wraps a DXTextBox in a bordered 30 px frame; clicking the frame focuses the box, and the
    /// border shows the accent colour while focused. MaxLength defaults to 240.
    /// </summary>
    private static DXTextBox Input(DXControl parent, int x, int y, int width, string value)
    {
        DXControl frame = Pane(parent, x, y, width, 30, Background);
        frame.Border = true; frame.BorderColour = Line;
        DXTextBox input = new() { Parent = frame, Size = new Size(width - 12, 28), MaxLength = 240, Border = false, BackColour = Background };
        input.Font = new Font("Segoe UI", 10F); input.Location = new Point(6, Math.Max(1, (30 - input.Size.Height) / 2));
        frame.MouseClick += (_, _) => input.TextBox.Focus();
        input.TextBox.GotFocus += (_, _) => frame.BorderColour = Accent;
        input.TextBox.LostFocus += (_, _) => frame.BorderColour = Line;
        input.TextBox.ForeColor = Text; input.TextBox.BackColor = Background; input.TextBox.Text = value;
        return input;
    }
}
