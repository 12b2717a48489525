/*
 * Shows a class's passive tree from the server as a pannable, zoomable map, lets the player buy
 * nodes, and lets users with edit rights edit a draft copy and save it back. Opening the dialog
 * sends a PassiveTreeRequest, and the reply reaches UpdateState, which drops stale replies, parses
 * the definition into _server and rebuilds the canvas. Tree returns the draft's tree while editing
 * and _server otherwise, and editor changes go through Edit, which applies the editor form, runs
 * the change and rebuilds. The camera is _centre and _zoom in world units: CanvasPoint and World
 * convert between world and screen, and ClampCamera keeps the view inside _backgroundWorld.
 * TreeCanvas draws the background, grid, decorations, links and glow, and one NodeControl per node
 * does hit-testing, dragging and clicks.
 */
using System;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using Shared.Rendering;

namespace Client.Scenes.Views;

public sealed class PassiveTreeDialog : DXControl
{
    /// <summary>
    /// Node ids the server reports as owned. UpdateState replaces the whole set each time, and it
    /// drives CanAllocate, the reset button and the gold glow.
    /// </summary>
    private readonly HashSet<int> _allocated = new();
    /// <summary>
    /// Sidebar text, rebuilt from state.Stats on every accepted state.
    /// </summary>
    private string _appliedStatsText = "Total bonuses\n(none yet)";
    /// <summary>
    /// Last definition parsed from the server. Drafts start from it, and allocation requests send
    /// its revision.
    /// </summary>
    private PassiveTreeDefinition _server;
    private readonly TreeCanvas _canvas;
    private readonly DXControl _sidebar;
    private readonly DXLabel _header, _details, _status;
    private readonly DXButton _reset, _close, _info;
    private readonly DXCheckBox _edit, _free;
    private readonly DXControl _debug;
    /// <summary>
    /// _waiting blocks allocating and resetting while a request is pending and is cleared by the
    /// next accepted state. _saving runs from confirming a save until the server answers or 20
    /// seconds pass.
    /// </summary>
    private bool _canEdit, _waiting, _saving;
    private int _available, _total;
    /// <summary>
    /// Start of the save in flight; Process compares it with CEnvir.Now for the 20-second timeout.
    /// </summary>
    private DateTime _saveStarted;
    /// <summary>
    /// Camera state: _zoom is screen pixels per world unit, _centre is the world point at the
    /// canvas centre, and _backgroundWorld is the world rectangle the background art covers. Fit
    /// recomputes all three.
    /// </summary>
    private float _zoom = 0.65f;
    private PointF _centre = new(512, 470);
    private RectangleF _backgroundWorld = new(-4000, -2500, 10000, 5625);
    /// <summary>
    /// Live preview of a node drag: _dragNode is the grabbed node, or -1, and _dragPoint is its
    /// provisional world position. Screen shifts every selected node by the same offset.
    /// </summary>
    private Point _dragPoint;
    private int _dragNode = -1;
    /// <summary>
    /// Editor multi-selection. Rebuild drops ids missing from the tree and, while editing, keeps at
    /// least Selected in it.
    /// </summary>
    private readonly HashSet<int> _selection = new();
    /// <summary>
    /// Cloned nodes kept for Paste; Copy fills it.
    /// </summary>
    private List<PassiveTreeNode> _clipboard = new();
    internal PassiveTreeDraft Draft { get; private set; }
    internal PassiveTreeDefinition Tree => Draft?.Tree ?? _server;
    internal bool Editing => Draft != null;
    internal int Selected { get; private set; }
    /// <summary>
    /// Child node whose parent links are toggled in connect mode; -1 means connect mode is off.
    /// </summary>
    internal int LinkChild = -1;
    private PassiveTreeEditorPanel _editor;
    private MirClass _viewClass;
    /// <summary>
    /// Class asked for but not yet answered. UpdateState ignores replies for other classes while it
    /// is set, and Process clears it after 15 seconds.
    /// </summary>
    private MirClass? _requestedClass;
    /// <summary>
    /// Reopens the editor once the class that was switched to has arrived.
    /// </summary>
    private bool _resumeEditor;
    private DateTime _classRequestStarted;
    /// <summary>
    /// Pending placement: 0 for none, otherwise a PassiveTreeNodeType value used by the next left
    /// click on the canvas.
    /// </summary>
    private int _addType;
    /// <summary>
    /// Index into Tree.Decorations of the chosen decoration, or -1 for none.
    /// </summary>
    private int _decorative = -1;
    private bool _dragDecoration;
    /// <summary>
    /// The anchor is the world point where the decoration drag began. The preview is the position
    /// drawn until mouse-up commits it.
    /// </summary>
    private Point _decorationAnchor, _decorationPreview;

    public WindowType Type => WindowType.None;

    public PassiveTreeDialog()
    {
        Movable = false;
        Sort = true;
        BackColour = Color.Black;
        // The window fills the game area minus 70 pixels of height, but never goes below 640x520.
        Size = new(Math.Max(640, Config.GameSize.Width), Math.Max(520, Config.GameSize.Height - 70));

        _canvas = new(this) { Parent = this };
        // The sidebar stays hidden here; RefreshDetails shows it whenever the editor is closed.
        _sidebar = new DXControl { Parent = this, Size = new(212, 430), DrawTexture = true, BackColour = Color.FromArgb(220, 45, 42, 40), Border = true, BorderColour = Color.Gray, Visible = false };
        _header = Label(this, "Available points: 0", 8, 8, 370, 20, Color.White);
        _details = Label(_sidebar, "", 12, 72, 264, 246, Color.Gainsboro);
        // The reset button is created inside the sidebar, but it is moved to the dialog's bottom
        // bar and relabelled further down.
        _reset = Button(_sidebar, "Devolver todos los puntos", 12, 386, 264, () =>
        {
            Confirm("¿Devolver todos tus puntos? Es gratuito.", () =>
            {
                // The reset only marks the dialog as waiting. Points change when the server's next
                // state arrives.
                _waiting = true;
                CEnvir.Enqueue(new PassiveTreeReset());
                RefreshDetails();
            });
        });
        _debug = new DXControl
        {
            Parent = this,
            Location = new(8, 28),
            Size = new(506, 28),
            DrawTexture = true,
            BackColour = Color.FromArgb(180, 40, 38, 36),
            Border = true,
            BorderColour = Color.Gray,
            Visible = false,
        };
        Label(_debug, "Debug:", 4, 6, 45, 18, Color.White);
        _edit = new DXCheckBox
        {
            Parent = _debug,
            Location = new(50, 4),
            Label = { LocalizedText = "Editor", ForeColour = Color.White },
        };
        // The checkbox is first put back to the real editing state, and ToggleEditor then decides
        // what happens. When editing, it only opens a discard prompt, so the box must not show
        // unchecked before the user agrees.
        _edit.CheckedChanged += (_, _) =>
        {
            _edit.SetSilentState(Editing);
            ToggleEditor();
        };
        _free = new DXCheckBox
        {
            Parent = _debug,
            Location = new(130, 4),
            Label = { LocalizedText = "Libre", ForeColour = Color.White },
            Enabled = false,
        };
        // One button per playable class, 104 pixels apart, starting at x 190.
        int xPos = 190;
        foreach (var race in PassiveTreeClasses.Playable)
        {
            Button(_debug, PassiveTreeClasses.Name(race), xPos, 3, 100, () => SwitchClass(race)).Size = new(100, 22);
            xPos += 104;
        }

        _close = new DXButton { Parent = this, Index = 15, LibraryFile = Library.LibraryFile.GameInter, Hint = "Cerrar" };
        _close.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) Visible = false;
        };
        _reset.Parent = this;
        _reset.Size = new Size(100, 22);
        _reset.Label.LocalizedText = "Reset";

        _info = Button(this, "Info", 116, 0, 100,
            () =>
            {
                Confirm("Rueda: zoom. Arrastrar el fondo: desplazar. Clic en un nodo: ver y confirmar compra.\n" +
                        "GM: Editor, Shift+clic para seleccionar varios, clic derecho para herramientas.\n" +
                        "Los efectos y las compras se validan en el servidor.", () => { });
            });

        _status = Label(this, "", 228, 0, 600, 28, Color.Silver);
        // The controls must exist before layout and the first details refresh.
        LayoutWindow();
        RefreshDetails();
    }

    private void LayoutWindow()
    {
        // Setting Size inside the constructor can get here before the controls exist.
        if (_canvas == null) return;
        _canvas.Location = Point.Empty;
        _canvas.Size = Size;
        // The sidebar height is a third of the window, kept between 70 and 240. For example, a
        // 600-pixel window gives 200 and a 900-pixel one gives 240.
        _sidebar.Size = new(240, Math.Min(240, Math.Max(70, Size.Height / 3)));
        _sidebar.Location = new(Math.Max(8, Size.Width - 248), Size.Height - _sidebar.Size.Height - 8);
        _details.Location = new(8, 8);
        _details.Size = new(224, _sidebar.Size.Height - 16);
        _close.Location = new(Size.Width - _close.Size.Width - 3, 3);
        _reset.Location = new(8, Size.Height - 30);
        _info.Location = new(116, Size.Height - 30);
        _status.Location = new(228, Size.Height - 30); _status.Size = new(Math.Max(100, Size.Width - 236), 28);
        _editor?.Layout();
        // MinimumZoom depends on the canvas size, so the camera is clamped again after every
        // resize.
        ClampCamera();
        _canvas.Positions();
    }

    public override void OnVisibleChanged(bool old, bool value)
    {
        base.OnVisibleChanged(old, value);
        if (value)
        {
            BringToFront();
            // Each time the dialog is shown it asks the server for fresh state; the reply comes
            // back through UpdateState.
            CEnvir.Enqueue(new PassiveTreeRequest());
        }
    }

    public void UpdateState(PassiveTreeState state)
    {
        if (state == null) return;

        // Losing edit rights cancels any pending class switch, any resume of the editor and any
        // open draft.
        if (!state.CanEdit)
        {
            _requestedClass = null;
            _resumeEditor = false;
            if (Editing) EndEditing();
        }

        // Ignora respuestas antiguas al cambiar rápido de pestaña.
        if ((_requestedClass != null && state.Class != _requestedClass.Value) ||
            (Editing && state.Class != _viewClass)) return;

        // This is true on the first tree received or on a change of class; it triggers Fit and a
        // full rebuild.
        bool firstClassView = _server == null || state.Class != _viewClass;
        bool structureChanged = false;
        if (!string.IsNullOrEmpty(state.DefinitionJson))
        {
            try
            {
                PassiveTreeDefinition fresh = PassiveTreeCodec.Read(state.DefinitionJson, true);
                // A negative ClassId is accepted as not tied to a class. Any other value must
                // equal the class of the reply.
                if (fresh.ClassId >= 0 && fresh.ClassId != (int)state.Class)
                    throw new ArgumentException("Raza incoherente.");
                // This is computed before _server is replaced, so it compares the revision held so
                // far with the incoming one.
                structureChanged = firstClassView || _server.Revision != state.Revision;
                _server = fresh;
                _viewClass = state.Class;
                _requestedClass = null;
            }
            catch (Exception)
            {
                // _waiting stays true, so allocation and reset remain blocked until a state with a
                // readable tree arrives.
                Status("No se ha podido leer el árbol del servidor. No se permitirán compras.");
                _waiting = true;
                return;
            }
        }
        else if (firstClassView || _server.Revision != state.Revision)
        {
            // El primer paquete puede venir sin JSON para comprobar vigencia.
            RequestView(state.Class);
            return;
        }

        // The remaining fields are applied only once a usable tree is held for this class.
        _canEdit = state.CanEdit;
        _debug.Visible = _canEdit;
        if (!_canEdit && Editing) EndEditing();
        _allocated.Clear();
        // A null AllocatedNodes list counts as no owned nodes.
        foreach (int id in state.AllocatedNodes ?? new()) _allocated.Add(id);
        _available = state.AvailablePoints;
        _total = state.TotalPoints;
        _waiting = false;
        // The format "+#;-#;0" gives signed values, for example 5 becomes "+5", -3 becomes "-3"
        // and 0 becomes "0".
        _appliedStatsText = "Total bonuses\n" + (state.Stats?.Values.Count > 0
            ? string.Join("\n", state.Stats.Values.Select(s => $"{s.Key}: {s.Value:+#;-#;0}"))
            : "(none yet)");
        // The editor closes only when the server confirms a save this client started. A success
        // flag with no save pending leaves a draft open.
        var serverMessageApplied = state.SaveSucceeded && _saving;
        if (serverMessageApplied)
        {
            EndEditing();
            Status(state.Message);
        }
        else if (!string.IsNullOrEmpty(state.Message)) Status(state.Message);
        // Any server message or success ends the save wait, including a rejection, so the editor
        // form becomes usable again.
        if (!string.IsNullOrEmpty(state.Message) || state.SaveSucceeded) _saving = false;
        if (_editor != null) _editor.Enabled = !_saving;
        // The draft is kept, but it was based on an older revision than the one the server now
        // holds.
        if (Editing && _server.Revision != Draft.Tree.Revision)
            Status("El servidor tiene otra revisión. Tu borrador sigue intacto; sal del editor para recargar antes de guardar.");
        // While editing, the canvas shows the draft, so a server change must not rebuild over it.
        if (!Editing && structureChanged) Rebuild();
        if (firstClassView && Tree != null) Fit();
        // After a class switch, the editor reopens only once the new tree was parsed, which clears
        // _requestedClass.
        if (_resumeEditor && _requestedClass == null)
        {
            _resumeEditor = false;
            if (_canEdit && !Editing) ToggleEditor();
        }
        RefreshDetails();
    }

    private void RequestView(MirClass race)
    {
        // Users with edit rights ask for a preview of the given class. Other users send the flag
        // as false.
        CEnvir.Enqueue(new PassiveTreeRequest { PreviewClass = _canEdit, Class = race });
    }

    internal void SwitchClass(MirClass race)
    {
        // Switching is refused while saving or while another class request is pending, so only one
        // request is in flight at a time.
        if (!_canEdit || _saving || _requestedClass != null || !PassiveTreeClasses.IsPlayable(race)) return;
        // If the editor form holds invalid input, the switch stops and the form keeps it.
        if (Editing && !_editor.Apply()) return;
        if (Editing && Draft.Dirty)
        {
            Confirm("¿Descartar el borrador sin guardar y cambiar de árbol?", () => Load());
            return;
        }
        Load();

        // Closes any draft first and then marks the request as pending. _waiting blocks
        // allocation, and _resumeEditor reopens the editor on the new class.
        void Load()
        {
            if (Editing) EndEditing();
            _requestedClass = race;
            _resumeEditor = true;
            _waiting = true;
            _classRequestStarted = CEnvir.Now;
            RequestView(race);
            Status($"Cargando árbol de {PassiveTreeClasses.Name(race)}…");
        }
    }

    internal void Status(string text) { _status.LocalizedText = text; }

    private void ToggleEditor()
    {
        // The editor needs a server tree, no class switch in flight and a playable class in view.
        if (!_canEdit || _server == null || _requestedClass != null || !PassiveTreeClasses.IsPlayable(_viewClass)) return;
        if (_saving) { Status("Esperando confirmación del servidor…"); return; }
        // With a draft open, the toggle becomes a discard prompt. The draft ends only if the user
        // answers yes.
        if (Editing) Confirm("¿Descartar el borrador y volver al árbol del servidor?", EndEditing);
        else
        {
            // The draft is built from _server. Tree now returns the draft's tree until EndEditing
            // clears it.
            Draft = new PassiveTreeDraft(_server);
            _editor = new(this) { Parent = this };
            _editor.Layout();
            _sidebar.Visible = false;
            _edit.SetSilentState(true);
            _free.Enabled = true;
            _reset.Visible = _info.Visible = false;
            // The selection is seeded with the current node, so the editor form has a target at
            // once.
            _selection.Clear(); _selection.Add(Selected);
            Status($"BORRADOR GM · {PassiveTreeClasses.Name(_viewClass)} · guardar cambia solo este árbol.");
            Rebuild(); _editor.LoadNode();
        }
    }

    private void EndEditing()
    {
        // Clearing Draft makes Tree fall back to _server, so the Rebuild at the end redraws the
        // server tree.
        Draft = null;
        LinkChild = -1;
        _saving = false;
        _editor?.Dispose();
        _editor = null;
        _sidebar.Visible = false;
        _edit.SetSilentState(false); _free.Enabled = false;
        _reset.Visible = _info.Visible = true;
        _selection.Clear();
        _addType = 0; _decorative = -1;
        Rebuild(); RefreshDetails(); Status("");
    }

    internal void Save()
    {
        // The form is applied and the tree validated locally before asking, so invalid trees never
        // reach the prompt.
        if (!Editing || !_canEdit || _saving || !_editor.Apply()) return;
        try { PassiveTreeCodec.Validate(Tree); }
        catch (Exception e) { Status(e.Message); return; }
        Confirm($"¿Guardar el árbol de {PassiveTreeClasses.Name(_viewClass)} en el servidor?\nSolo afecta a esa raza; las otras dos no cambian. Los puntos de nodos inválidos se devuelven.", () =>
        {
            // Conditions are checked again because the editor may have closed, or a save started,
            // while the prompt was open.
            if (!Editing || !_canEdit || _saving) return;
            _saving = true;
            _saveStarted = CEnvir.Now;
            _editor.Enabled = false;
            // The whole draft is sent as JSON, tagged with the class and the draft tree's
            // revision.
            CEnvir.Enqueue(new PassiveTreeSave
            {
                Class = _viewClass,
                Revision = Draft.Tree.Revision,
                DefinitionJson = PassiveTreeCodec.Write(Tree)
            });
            Status("Guardando y esperando confirmación del servidor…");
        });
    }

    public override void Process()
    {
        base.Process();
        // A class request with no reply after 15 seconds is dropped, so the class buttons work
        // again.
        if (_requestedClass != null && CEnvir.Now - _classRequestStarted > TimeSpan.FromSeconds(15))
        {
            _requestedClass = null;
            _resumeEditor = false;
            Status("No llegó el árbol solicitado. Puedes volver a pulsar su raza para reintentar.");
        }
        // A save with no reply after 20 seconds unlocks the form and keeps the draft.
        if (_saving && CEnvir.Now - _saveStarted > TimeSpan.FromSeconds(20))
        {
            _saving = false;
            if (_editor != null) _editor.Enabled = true;
            Status("No llegó la confirmación. Conservamos el borrador; comprueba la revisión antes de reintentar.");
            // Sincroniza la revisión actual, pero evita recargar accidentalmente el borrador.
            RequestView(_viewClass);
        }
    }

    internal void Edit(Action action, bool applyForm = true)
    {
        if (!Editing || _saving) return;
        if (applyForm && !_editor.Apply()) return;
        try { action(); Rebuild(); _editor.LoadNode(); }
        catch (ArgumentException e) { Status(e.Message); }
    }

    internal void AddNode()
    {
        // The new node's parent is the selected node, or the root 0 if nothing matches. It is
        // placed 90 units to the right, with X clamped to ±10000.
        Edit(() =>
        {
            var parent = Tree.Find(Selected) ?? Tree.Find(0);
            Selected = Draft.Add(parent.Id,
                Math.Clamp(parent.X + 90, -10000, 10000), parent.Y,
                PassiveNodeType.Minor, 90);
        });
    }

    internal void Select(int id)
    {
        if (Editing)
        {
            if (_saving || !_editor.Apply()) return;
            // In connect mode a click toggles a link between LinkChild and the clicked node
            // instead of changing the selection.
            if (LinkChild >= 0)
            {
                try { Draft.ToggleParent(LinkChild, id); Rebuild(); _editor.LoadNode(); Status("Enlace cambiado en el borrador. Escape termina Conectar."); }
                catch (ArgumentException e) { Status(e.Message); }
                return;
            }
        }
        // Shift-click toggles membership. A plain click on an unselected node starts a new
        // selection. A click on a node already selected keeps the group, so it can be dragged
        // together.
        if (Editing && CEnvir.Shift)
        {
            if (!_selection.Add(id)) _selection.Remove(id);
        }
        else if (Editing && !_selection.Contains(id))
        {
            _selection.Clear(); _selection.Add(id);
        }
        Selected = id; _decorative = -1;
        RefreshDetails(); _editor?.LoadNode();
        // Outside the editor, clicking a node that can be bought opens a purchase prompt, and a
        // yes runs Allocate.
        if (!Editing && CanAllocate(Tree.Find(id)))
            Confirm($"¿Asignar {Tree.Find(id).Cost} punto(s) a {Tree.Find(id).Name}?", Allocate);
    }

    /// <summary>
    /// Returns true only when a drag may start. Shift presses are left to Select for toggling.
    /// </summary>
    internal bool BeginDrag(int id)
    {
        if (!Editing || _saving || LinkChild >= 0 || !_editor.Apply()) return false;
        if (CEnvir.Shift) return false;
        if (!_selection.Contains(id)) { _selection.Clear(); _selection.Add(id); }
        Selected = id; _decorative = -1; _editor.LoadNode();
        return true;
    }

    internal void MoveNode(int id, Point point)
    {
        if (!Editing || _saving) return;
        PassiveTreeNode node = Tree.Find(id);
        if (node == null) return;
        // The drag offset is the drop point minus the node's stored position, applied to the whole
        // selection. For example, a node at (100,50) dropped at (130,75) moves every selected node
        // by (30,25).
        Draft.Move(_selection.Count == 0 ? new[] { id } : _selection,
            point.X - node.X, point.Y - node.Y, !_free.Checked);
        Rebuild(false);
        _editor.LoadNode();
    }

    internal void Rebuild(bool artwork = true)
    {
        if (Tree == null) return;
        // After deletes, undo or a reload, a missing Selected falls back to the root 0.
        if (Tree.Find(Selected) == null) Selected = 0;
        // An index past the end of the decoration list is reset and any decoration drag is
        // cancelled.
        if (_decorative >= Tree.Decorations.Count) { _decorative = -1; _dragDecoration = false; }
        _selection.RemoveWhere(id => Tree.Find(id) == null);
        if (Editing && _selection.Count == 0) _selection.Add(Selected);
        _canvas.Rebuild(artwork);
        RefreshDetails();
    }

    private void Allocate()
    {
        // The checks are repeated because state may have changed while the purchase prompt was
        // open.
        if (Editing || _waiting || _server == null || !CanAllocate(Tree.Find(Selected))) return;
        _waiting = true;
        RefreshDetails();
        // Sends the server revision the client is showing with the node id.
        CEnvir.Enqueue(new PassiveTreeAllocate { NodeId = Selected, Revision = _server.Revision });
    }

    private bool CanAllocate(PassiveTreeNode n)
    {
        // A node can be bought only if all of these hold: nothing is pending, the editor is
        // closed, the node is not the root and not owned, enough points are left, its class and
        // level limits are met, and it connects to the owned set.
        return n != null && !_waiting && !Editing && n.Id != 0 && !_allocated.Contains(n.Id)
            && _available >= n.Cost
            && GameScene.Game?.User != null && PassiveTreeDefinition.MatchesClass(n, GameScene.Game.User.Class)
            && GameScene.Game.User.Level >= n.MinimumLevel
            && PassiveTreeDefinition.Connected(n, _allocated);
    }

    internal static readonly Color Gold = Color.FromArgb(227, 192, 123);

    private PassiveVisualState State(PassiveTreeNode n)
    {
        // In the editor, only the selected node uses the allocated look, and every other node
        // looks available.
        if (Editing) return n.Id == Selected ? PassiveVisualState.Allocated : PassiveVisualState.Available;
        if (n.Id == 0 || _allocated.Contains(n.Id)) return PassiveVisualState.Allocated;
        return CanAllocate(n) ? PassiveVisualState.Available : PassiveVisualState.Locked;
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        RefreshDetails();
    }

    private void RefreshDetails()
    {
        if (_header == null) return;
        // Shows spent over total points. For example, 10 total with 3 available gives "7/10".
        _header.LocalizedText = $"{PassiveTreeClasses.Name(_viewClass)} · Puntos: {_available}   ·   {_total - _available}/{_total}   ·   rev. {_server?.Revision ?? 0}";
        _reset.Enabled = !_waiting && _allocated.Count > 0 && !Editing;
        _details.Text = GameText.Lines(_appliedStatsText);
        _details.Hint = _details.Text;
        // The sidebar is shown exactly when the editor is closed.
        _sidebar.Visible = !Editing;
    }

    internal int SelectionCount => _selection.Count;
    internal int DecorativeIndex => _decorative;

    private Point Screen(PassiveTreeNode n)
    {
        // While a drag is in progress, every selected node is drawn shifted by the grabbed node's
        // offset, so the group moves together before MoveNode commits it.
        var dragged = Tree?.Find(_dragNode);
        bool isDragged = dragged != null && _selection.Contains(n.Id);
        return CanvasPoint(n.X + (isDragged ? _dragPoint.X - dragged.X : 0),
            n.Y + (isDragged ? _dragPoint.Y - dragged.Y : 0));
    }

    private Point CanvasPoint(float x, float y)
    {
        // Converts world to canvas-local pixels. For example, with zoom 0.5, centre (500,400) and
        // an 800x600 canvas, world (600,400) maps to (100*0.5+400, 0+300) = (450,300).
        return new((int)((x - _centre.X) * _zoom + _canvas.Size.Width / 2f),
                   (int)((y - _centre.Y) * _zoom + _canvas.Size.Height / 2f));
    }

    private Rectangle BackgroundBounds()
    {
        // This uses the same mapping as CanvasPoint but in absolute display coordinates. Flooring
        // the start and ceiling the end leaves no gap at fractional edges.
        var display = _canvas.DisplayArea;
        float left = (_backgroundWorld.Left - _centre.X) * _zoom + display.X + display.Width / 2f;
        float top = (_backgroundWorld.Top - _centre.Y) * _zoom + display.Y + display.Height / 2f;
        return Rectangle.FromLTRB((int)Math.Floor(left), (int)Math.Floor(top),
            (int)Math.Ceiling(left + _backgroundWorld.Width * _zoom),
            (int)Math.Ceiling(top + _backgroundWorld.Height * _zoom));
    }

    /// <summary>Zoom mínimo: evita mostrar más allá del panel de PNG y los bordes vacíos del lienzo.</summary>
    private float MinimumZoom => Math.Max(0.01f,
        Math.Max(_canvas.Size.Width / _backgroundWorld.Width, _canvas.Size.Height / _backgroundWorld.Height));

    private void ClampCamera()
    {
        // Zoom stays between the minimum and 2.5. If the minimum is higher than 2.5, the minimum
        // wins.
        float minimumZoom = MinimumZoom;
        _zoom = Math.Clamp(_zoom, minimumZoom, Math.Max(minimumZoom, 2.5f));
        float centerX = _backgroundWorld.Left + _backgroundWorld.Width / 2f;
        float centerY = _backgroundWorld.Top + _backgroundWorld.Height / 2f;
        // The centre may move by half the background size minus half the visible size. For
        // example, a 10000-wide background seen by a 1000-pixel canvas at zoom 0.5 shows 2000
        // units, so X may move 4000 either side of the background's middle.
        float xRange = Math.Max(0, (_backgroundWorld.Width - _canvas.Size.Width / _zoom) / 2f);
        float yRange = Math.Max(0, (_backgroundWorld.Height - _canvas.Size.Height / _zoom) / 2f);
        _centre.X = centerX + Math.Clamp(_centre.X - centerX, -xRange, xRange);
        _centre.Y = centerY + Math.Clamp(_centre.Y - centerY, -yRange, yRange);
    }

    private Point World(Point screen)
    {
        // The inverse of CanvasPoint, taking absolute screen points. Results are truncated to
        // whole world units.
        return new((int)((screen.X - _canvas.DisplayArea.X - _canvas.Size.Width / 2f) / _zoom + _centre.X),
                   (int)((screen.Y - _canvas.DisplayArea.Y - _canvas.Size.Height / 2f) / _zoom + _centre.Y));
    }

    private void Pan(Point delta)
    {
        // Dividing by zoom makes the map follow the mouse pixel for pixel at any zoom.
        _centre.X -= delta.X / _zoom;
        _centre.Y -= delta.Y / _zoom;
        ClampCamera();
        _canvas.Positions();
    }

    private void Zoom(int delta, Point cursor)
    {
        if (delta == 0) return;
        float oldZoom = _zoom;
        // Each wheel event changes zoom by a fixed 0.1, whatever the size of the delta.
        float next = Math.Clamp(_zoom + (delta > 0 ? 0.1f : -0.1f), MinimumZoom,
            Math.Max(MinimumZoom, 2.5f));
        float cursorX = cursor.X - _canvas.DisplayArea.X - _canvas.Size.Width / 2f;
        float cursorY = cursor.Y - _canvas.DisplayArea.Y - _canvas.Size.Height / 2f;
        // Keeps the world point under the cursor fixed. With cursor offset 100, zooming from 1.0
        // to 1.1 moves the centre by 100 - 90.9 ≈ 9.1 units toward the cursor.
        _centre.X += cursorX / oldZoom - cursorX / next;
        _centre.Y += cursorY / oldZoom - cursorY / next;
        _zoom = next;
        ClampCamera();
        _canvas.Positions();
    }

    private void Fit()
    {
        if (Tree == null) return;
        // The bounding box of every node, widened by each node's radius.
        float left = Tree.Nodes.Min(n => n.X - n.Diameter / 2), right = Tree.Nodes.Max(n => n.X + n.Diameter / 2);
        float top = Tree.Nodes.Min(n => n.Y - n.Diameter / 2), bottom = Tree.Nodes.Max(n => n.Y + n.Diameter / 2);
        _centre = new((left + right) / 2, (top + bottom) / 2);
        // Fits the box plus a 40-unit margin, treating spans below 100 as 100, with zoom kept
        // between 0.08 and 1.3.
        _zoom = Math.Clamp(Math.Min(_canvas.Size.Width / Math.Max(100, right - left + 40),
            _canvas.Size.Height / Math.Max(100, bottom - top + 40)), 0.08f, 1.3f);
        // El fondo es 16:9: se calcula un rectángulo centrado alrededor del árbol.
        float coveringWorldWidth = Math.Max(_canvas.Size.Width / (16f * _zoom), _canvas.Size.Height / (9f * _zoom)) * 1.35f;
        // coveringWorldWidth is one unit of the 16:9 ratio, and the 1.35 factor makes the
        // background larger than the fitted view. For example, a 1600x900 canvas at zoom 0.5 gives
        // 200 * 1.35 = 270, which is a 4320x2430 rectangle around the tree's centre.
        _backgroundWorld = new(_centre.X - 8f * coveringWorldWidth, _centre.Y - 4.5f * coveringWorldWidth, 16f * coveringWorldWidth, 9f * coveringWorldWidth);
        ClampCamera();
        _canvas.Positions();
    }

    public override void OnSizeChanged(Size old, Size value)
    {
        base.OnSizeChanged(old, value);
        // Size is set inside the constructor before _close exists, and this skips layout in that
        // case.
        if (_close != null) LayoutWindow();
    }

    internal static void Confirm(string message, Action action)
    {
        var box = GameText.MessageBox(message, "Árbol pasivo", DXMessageBoxButtons.YesNo);
        // Only the Yes button runs the action. Any other answer just closes the box.
        box.YesButton.MouseClick += (_, _) => action();
    }

    internal static DXButton Button(DXControl parent, string text, int x, int y, int width, Action action)
    {
        var button = new DXButton { Parent = parent, Location = new(x, y), Size = new(width, 26), Label = { LocalizedText = text } };
        // Only left clicks run the action.
        button.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) action(); };
        return button;
    }

    internal static DXLabel Label(DXControl parent, string text, int x, int y, int width, int height, Color? colour = null)
    {
        // A fixed-size, word-wrapping label. PassThrough is set so clicks reach the controls
        // beneath it.
        return new DXLabel
        {
            Parent = parent,
            LocalizedText = text,
            Location = new(x, y),
            Size = new(width, height),
            AutoSize = false,
            ForeColour = colour ?? Color.White,
            Font = new System.Drawing.Font("Segoe UI", 9f),
            DrawFormat = TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix,
            PassThrough = true
        };
    }

    internal void CentreTree() => Fit();

    internal void AddMode(int type)
    {
        if (!Editing || _saving || !_editor.Apply()) return;
        // Choosing the active type again turns placement off. Any connect mode ends.
        _addType = _addType == type ? 0 : type;
        LinkChild = -1;
        Status("Clic en el lienzo para colocar. Libre desactiva la rejilla. Escape cancela.");
    }

    internal void Connect()
    {
        if (!Editing || _saving) return;
        _addType = 0;
        // Toggles connect mode, with the current node as the child whose parent links change.
        LinkChild = LinkChild >= 0 ? -1 : Selected;
        Status("Conectar: pulsa el nodo de destino. Escape termina. Repetir un enlace lo quita del borrador.");
    }

    internal void AddConnection(int parent)
    {
        // The root is never given a parent.
        if (!Editing || Selected == 0) return;
        Edit(() =>
        {
            PassiveTreeNode child = Tree.Find(Selected);
            // Only adds the link; an existing one is left alone because ToggleParent would remove
            // it.
            if (!child.RequiredNodes.Contains(parent)) Draft.ToggleParent(child.Id, parent);
        });
    }

    internal void SelectAll()
    {
        if (!Editing || _saving) return;
        _selection.Clear();
        // Selects every node except the root, which can't be moved or deleted as part of a group.
        foreach (var n in Tree.Nodes.Where(n => n.Id != 0)) _selection.Add(n.Id);
        LinkChild = -1; _addType = 0;
        _editor.LoadNode();
    }

    internal void Copy()
    {
        if (!Editing || _saving || !_editor.Apply()) return;
        // The tree is cloned so later draft edits don't change the copied nodes. The root is never
        // copied.
        _clipboard = PassiveTreeCodec.Clone(Tree).Nodes.Where(n => n.Id != 0 && _selection.Contains(n.Id)).ToList();
        Status($"{_clipboard.Count} nodos copiados con estadísticas y restricciones.");
    }

    internal void Paste()
    {
        Edit(() =>
        {
            // Pasted copies are offset by 80 units on both axes and become the new selection.
            int[] ids = Draft.Paste(_clipboard, 80, 80);
            _selection.Clear();
            foreach (int id in ids) _selection.Add(id);
            if (ids.Length != 0) Selected = ids[0];
        });
    }

    internal void Rotate(int degrees) => Edit(() => Draft.Rotate(_selection, degrees));

    internal void SetStat(Stat stat, int value)
    {
        if (Selected == 0) { Status("El centro no concede estadísticas."); return; }
        // Writes the stat on the selected node through Draft.Change.
        Edit(() => Draft.Change(t => t.Find(Selected).Stats[stat] = value));
    }

    internal void DeleteSelection()
    {
        if (!Editing || _saving) return;
        // The ids are captured when the prompt opens, and the root is always excluded.
        var ids = _selection.Where(id => id != 0).ToHashSet();
        Confirm($"¿Eliminar {ids.Count} nodos del borrador? Revisa los enlaces de sus hijos antes de guardar.", () =>
        {
            Edit(() =>
            {
                Draft.Change(t =>
                {
                    t.Nodes.RemoveAll(n => ids.Contains(n.Id));
                    // Removed ids are also removed from every remaining node's parent list, so
                    // their children lose those links.
                    foreach (var n in t.Nodes) n.RequiredNodes = n.RequiredNodes.Where(p => !ids.Contains(p)).ToArray();
                });
                _selection.Clear(); Selected = 0;
            });
        });
    }

    internal void DeleteDecoration()
    {
        Edit(() =>
        {
            // The index is checked inside the change because the list may have shrunk since the
            // decoration was chosen.
            if (_decorative >= 0 && _decorative < Tree.Decorations.Count)
                Draft.Change(t => t.Decorations.RemoveAt(_decorative));
            _decorative = -1;
        });
    }

    internal void ReloadDraft()
    {
        if (!Editing || _saving) return;
        Confirm("¿Descartar el borrador y cargar de nuevo este árbol del servidor?", () =>
        {
            // Ending the draft makes Tree the server copy again, and the request brings the latest
            // revision.
            EndEditing();
            RequestView(_viewClass);
        });
    }

    internal void Context(int id, Point point)
    {
        if (!Editing || _saving || !_editor.Apply()) return;
        // A right-click on a node that is part of the selection keeps the group and tells the
        // popup it is a multi-selection.
        if (!_selection.Contains(id)) { _selection.Clear(); _selection.Add(id); }
        Selected = id; _decorative = -1; _editor.LoadNode();
        _editor.Context(point, _selection.Count > 1);
    }

    /// <summary>
    /// Returns true when the press was used here, so the canvas does not start panning.
    /// </summary>
    private bool CanvasDown(MouseEventArgs e)
    {
        _sidebar.Visible = false;
        if (!Editing) return false;
        // While saving, or when the form holds invalid input, the press is swallowed.
        if (_saving || !_editor.Apply()) return true;
        _editor.ClosePopup();
        if (e.Button != MouseButtons.Left) return false;

        Point world = World(e.Location);
        if (_addType == PassiveTreeNodeType.Decorative)
        {
            Edit(() =>
            {
                // The decoration list is capped at 128. Throwing an ArgumentException makes Edit
                // show the message.
                if (Tree.Decorations.Count >= 128) throw new ArgumentException("Máximo de 128 decorativos.");
                Draft.Change(t => t.Decorations.Add(new PassiveTreeDecoration { X = world.X, Y = world.Y }));
                _decorative = Tree.Decorations.Count - 1;
                _addType = 0;
            });
            return true;
        }
        if (_addType > 0)
        {
            Edit(() =>
            {
                var type = _addType;
                int parent = Selected;
                // Without Libre, the point snaps to a 25-unit grid. For example, world (137,-62)
                // becomes (125,-50).
                Point p = _free.Checked ? world
                    : new Point((int)Math.Round(world.X / 25d) * 25, (int)Math.Round(world.Y / 25d) * 25);
                // The current Selected becomes the parent. Substat creates a Notable of size 90,
                // Main a Keystone of 180, and anything else a Minor of 55.
                Selected = Draft.Add(parent, Math.Clamp(p.X, -10000, 10000), Math.Clamp(p.Y, -10000, 10000),
                    type == PassiveTreeNodeType.Substat ? PassiveNodeType.Notable : type == PassiveTreeNodeType.Main ? PassiveNodeType.Keystone : PassiveNodeType.Minor,
                    type == PassiveTreeNodeType.Substat ? 90 : type == PassiveTreeNodeType.Main ? 180 : 55);
                _selection.Clear(); _selection.Add(Selected);
                _addType = 0; _decorative = -1;
            });
            return true;
        }
        // Searches from the end, so the decoration drawn last, on top, wins. A hit is any point
        // within 50 world units on both axes.
        for (int i = Tree.Decorations.Count - 1; i >= 0; i--)
        {
            var d = Tree.Decorations[i];
            if (Math.Abs(world.X - d.X) <= 50 && Math.Abs(world.Y - d.Y) <= 50)
            {
                _decorative = i;
                _selection.Clear();
                _editor.LoadNode();
                _dragDecoration = true;
                _decorationAnchor = world;
                _decorationPreview = new(d.X, d.Y);
                return true;
            }
        }
        _decorative = -1;
        // A press that hits nothing clears the decoration choice and lets the canvas pan.
        return false;
    }

    private bool CanvasMove(MouseEventArgs e)
    {
        if (!_dragDecoration || _decorative < 0 || !Editing || _saving) return false;
        Point world = World(e.Location);
        var initial = Tree.Decorations[_decorative];
        // The preview is the decoration's stored position plus the cursor's world movement since
        // the press, clamped to ±10000.
        _decorationPreview = new(
            Math.Clamp(initial.X + world.X - _decorationAnchor.X, -10000, 10000),
            Math.Clamp(initial.Y + world.Y - _decorationAnchor.Y, -10000, 10000));
        return true;
    }

    private void EndDecorationDrag()
    {
        // The move is committed once on mouse-up, with applyForm false so the editor form is not
        // read again.
        if (_dragDecoration && Editing && !_saving && _decorative >= 0)
            Edit(() => Draft.Change(t =>
            {
                var d = t.Decorations[_decorative];
                d.X = _decorationPreview.X; d.Y = _decorationPreview.Y;
            }), false);
        _dragDecoration = false;
    }

    public override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || !Visible) return;
        if (e.KeyCode == Keys.Escape)
        {
            // In the editor, Escape only cancels connect and placement modes; otherwise it closes
            // the dialog.
            if (Editing)
            {
                LinkChild = -1; _addType = 0;
                _editor.ClosePopup();
            }
            else Visible = false;
            e.Handled = true;
        }
        else if (Editing && !_saving && !(FocusControl is DXTextBox || FocusControl is DXNumberTextBox))
        {
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.A: SelectAll(); break;
                    case Keys.C: Copy(); break;
                    case Keys.V: Paste(); break;
                    case Keys.Z: Edit(() => Draft.Undo(), false); break;
                    case Keys.Y: Edit(() => Draft.Redo(), false); break;
                    // Other Ctrl keys are left unhandled for other controls.
                    default: return;
                }
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete) { DeleteSelection(); e.Handled = true; }
        }
    }

    private void DrawDecorations()
    {
        MirImage image = default;
        RenderTexture texture = default;
        Rectangle? bounds = default;
        for (int i = 0; i < Tree.Decorations.Count; i++)
        {
            var decoration = Tree.Decorations[i];
            Point p = _dragDecoration && _decorative == i
                ? CanvasPoint(_decorationPreview.X, _decorationPreview.Y) : CanvasPoint(decoration.X, decoration.Y);
            float zoom = decoration.ScalePercent / 100f * _zoom;
            // These listed indices are drawn by the render cache itself, at a fixed base size
            // scaled by the decoration's percent and the camera zoom.
            if (decoration.ImageIndex is 285 or 289 or >= 293 and <= 295)
            {
                int size = (int)((decoration.ImageIndex == 285 ? 664 : 324) * zoom);
                _canvas.Art.DrawReferenceDecoration(decoration.ImageIndex, new(DisplayArea.X + p.X, DisplayArea.Y + p.Y),
                    Math.Max(1, size), decoration.Rotation, DisplayArea);
                continue;
            }
            // Any other index comes from Interface3. A decoration whose library or texture is
            // missing is skipped.
            if (!CEnvir.LibraryList.TryGetValue(LibraryFile.Interface3, out var library)
                || !library.TryGetTexture(decoration.ImageIndex, Shared.Envir.ImageType.None, out image, out texture, out bounds)) continue;
            float radius = Math.Max(image.Width, image.Height) * zoom;
            // The image is drawn only when its square, of half side radius, fits inside the
            // display area.
            if (!DisplayArea.Contains(new Rectangle((int)(DisplayArea.X + p.X - radius), (int)(DisplayArea.Y + p.Y - radius),
                    (int)(radius * 2), (int)(radius * 2)))) continue;
            // Applied left to right: centre the image on the origin, scale it, rotate it by
            // degrees converted to radians, then move it to the screen point.
            var matrix = System.Numerics.Matrix3x2.CreateTranslation(-image.Width / 2f, -image.Height / 2f) *
                System.Numerics.Matrix3x2.CreateScale(zoom) *
                System.Numerics.Matrix3x2.CreateRotation(decoration.Rotation * MathF.PI / 180) *
                System.Numerics.Matrix3x2.CreateTranslation(DisplayArea.X + p.X, DisplayArea.Y + p.Y);
            RenderingPipelineManager.DrawTexture(texture, bounds, matrix, System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, Color.White);
        }
    }

    // Las líneas se recortan en espacio de pantalla antes de dibujarse.
    private sealed class TreeCanvas : DXControl
    {
        private readonly PassiveTreeDialog _dialog;
        /// <summary>
        /// One control per tree node, recreated on every Rebuild.
        /// </summary>
        private readonly List<NodeControl> _nodes = new();
        /// <summary>
        /// One entry per parent id of each node that exists in the tree, from the parent to the
        /// child.
        /// </summary>
        private readonly List<(PassiveTreeNode From, PassiveTreeNode To)> _edges = new();
        internal readonly PassiveTreeRenderCache Art = new();
        /// <summary>
        /// The node art state last sent to Art.Prepare, used to skip re-preparing when only
        /// positions changed.
        /// </summary>
        private string _artSignature;

        public TreeCanvas(PassiveTreeDialog dialog)
        {
            _dialog = dialog;
            DrawTexture = false;
            CacheInParent = false;
            MouseWheel += (_, e) => _dialog.Zoom(e.Delta, e.Location);
            // A press is first offered to the dialog. If unused, a left or middle press starts
            // panning from that point.
            MouseDown += (_, e) =>
            {
                if (_dialog.CanvasDown(e)) return;
                if (e.Button is MouseButtons.Left or MouseButtons.Middle) { _last = e.Location; _panning = true; }
            };
            MouseMove += (_, e) =>
            {
                if (_dialog.CanvasMove(e)) return;
                if (_panning && e.Button != MouseButtons.None)
                {
                    _dialog.Pan(new(e.X - _last.X, e.Y - _last.Y));
                    _last = e.Location;
                }
            };
            // Any release stops panning and commits a decoration drag if one is active.
            MouseUp += (_, _) => { _panning = false; _dialog.EndDecorationDrag(); };
        }

        private Point _last;
        private bool _panning;

        public void Rebuild(bool artwork)
        {
            // Old node controls are disposed before new ones are made from the current tree.
            foreach (var node in _nodes) node.Dispose();
            _nodes.Clear();
            foreach (var node in _dialog.Tree.Nodes)
                _nodes.Add(new(_dialog, this, node) { Parent = this });

            _edges.Clear();
            var byId = _dialog.Tree.Nodes.ToDictionary(n => n.Id);
            foreach (var node in _dialog.Tree.Nodes)
                foreach (int parentId in node.RequiredNodes)
                    if (byId.TryGetValue(parentId, out var parent)) _edges.Add((parent, node));
            // The key covers the class and each node's id, type, artwork and rune. Moving or
            // re-linking nodes leaves it unchanged, so the art is not rebuilt.
            string artworkState = _dialog._viewClass + ":" + string.Join(";", _dialog.Tree.Nodes.Select(n => $"{n.Id}:{n.Type}:{n.Artwork}:{n.Rune}"));
            if (_artSignature != artworkState || (!Art.Ready && !Art.IsPreparing))
            {
                // Clon: el hilo de carga no debe leer listas que el editor puede modificar.
                Art.Prepare(PassiveTreeCodec.Clone(_dialog.Tree).Nodes, null, _dialog._viewClass);
                _artSignature = artworkState;
            }
            Positions();
        }
        public void Positions() { foreach (var node in _nodes) node.Position(); }
        public override void Process()
        {
            base.Process();
            // If art is missing and no preparation is running, preparation starts again.
            // FinishPrepare is called every frame.
            if (_dialog.Tree != null && !Art.Ready && !Art.IsPreparing)
                Art.Prepare(PassiveTreeCodec.Clone(_dialog.Tree).Nodes, null, _dialog._viewClass);
            Art.FinishPrepare();
            // The control's cache expiry is pushed forward each frame while it is processed.
            ExpireTime = CEnvir.Now + Config.CacheDuration;
            RenderingPipelineManager.RegisterControlCache(this);
        }
        public override void DisposeTexture() { Art?.Dispose(); base.DisposeTexture(); }

        protected override void DrawControl()
        {
            RenderingPipelineManager.FillRectangle(DisplayArea, Color.Black);
            Art.DrawBackground(_dialog.BackgroundBounds(), Rectangle.Intersect(DisplayArea, ClipArea));

            // The line width is shared renderer state, so the finally block restores it even after
            // the early return.
            float oldLineWidth = RenderingPipelineManager.GetLineWidth();
            try
            {
                RenderingPipelineManager.SetLineWidth(1);
                // The grid is drawn only while editing with snapping on, every 25 world units
                // across ±10000. Only lines that start within the canvas are drawn.
                if (_dialog.Editing && !_dialog._free.Checked)
                {
                    for (int x = -10000; x <= 10000; x += 25)
                    {
                        Point p = _dialog.CanvasPoint(x, -10000);
                        if (p.X >= 0 && p.X <= Size.Width) Line(p, _dialog.CanvasPoint(x, 10000), Color.FromArgb(90, 70, 70, 70));
                    }
                    for (int y = -10000; y <= 10000; y += 25)
                    {
                        Point p = _dialog.CanvasPoint(-10000, y);
                        if (p.Y >= 0 && p.Y <= Size.Height) Line(p, _dialog.CanvasPoint(10000, y), Color.FromArgb(90, 70, 70, 70));
                    }
                }
                if (_dialog.Tree == null) return;
                // Los decorativos quedan por debajo de enlaces y nodos.
                _dialog.DrawDecorations();
                foreach (var edge in _edges)
                {
                    // A link glows when the child is owned and the parent is owned or is the root.
                    bool activeBranch = _dialog._allocated.Contains(edge.To.Id) &&
                        (edge.From.Id == 0 || _dialog._allocated.Contains(edge.From.Id));
                    if (activeBranch)
                    {
                        // Four passes, widest and faintest first, with widths scaled by zoom. The
                        // plain brown line is then drawn on top of every link.
                        foreach (var glow in new[]
                        {
                            (Width: 16f, Alpha: 60),
                            (Width: 12f, Alpha: 120),
                            (Width: 8f, Alpha: 200),
                            (Width: 5f, Alpha: 255)
                        })
                        {
                            RenderingPipelineManager.SetLineWidth(Math.Max(1, glow.Width * _dialog._zoom));
                            Line(_dialog.Screen(edge.From), _dialog.Screen(edge.To), Color.FromArgb(glow.Alpha, 255, 215, 0));
                        }
                    }
                    RenderingPipelineManager.SetLineWidth(Math.Max(1, 3 * _dialog._zoom));
                    Line(_dialog.Screen(edge.From), _dialog.Screen(edge.To), Color.FromArgb(255, 79, 67, 31));
                }
                // Halo dorado alrededor de los nodos asignados.
                foreach (var node in _dialog.Tree.Nodes.Where(n => n.Id != 0 && _dialog._allocated.Contains(n.Id)))
                {
                    var c = _dialog.Screen(node);
                    foreach (var layer in new[]
                    {
                        (Radius: 14f, Width: 8f, Alpha: 60),
                        (Radius: 11f, Width: 6f, Alpha: 120),
                        (Radius: 8f, Width: 4f, Alpha: 200),
                        (Radius: 5f, Width: 2.5f, Alpha: 255)
                    })
                    {
                        // Points on a 32-segment circle. At(32) equals At(0), which closes the
                        // ring.
                        Point At(int i) => new((int)(c.X + MathF.Cos(i * MathF.PI * 2 / 32) * layer.Radius * _dialog._zoom),
                            (int)(c.Y + MathF.Sin(i * MathF.PI * 2 / 32) * layer.Radius * _dialog._zoom));
                        RenderingPipelineManager.SetLineWidth(Math.Max(1, layer.Width * _dialog._zoom));
                        for (int i = 0; i < 32; i++)
                            Line(At(i), At(i + 1), Color.FromArgb(layer.Alpha, 255, 215, 0));
                    }
                }
            }
            finally { RenderingPipelineManager.SetLineWidth(oldLineWidth); }
        }

        private void Line(Point a, Point b, Color colour)
        {
            // Clips the segment to the canvas, 0..Width by 0..Height. low and high narrow the part
            // of the segment kept. For example, from (-100,50) to (100,50) on a 50-wide canvas,
            // low 0.5 and high 0.75 keep x from 0 to 50.
            float x1 = a.X, y1 = a.Y, dx = b.X - x1, dy = b.Y - y1;
            float low = 0, high = 1;
            bool Clip(float p, float q)
            {
                if (p == 0) return q >= 0;
                float r = q / p;
                if (p < 0) { if (r > high) return false; low = Math.Max(low, r); }
                else { if (r < low) return false; high = Math.Min(high, r); }
                return true;
            }
            if (!Clip(-dx, x1) || !Clip(dx, Size.Width - x1) || !Clip(-dy, y1) || !Clip(dy, Size.Height - y1)) return;
            // Endpoints are converted from canvas-local to absolute display coordinates.
            Art.DrawSegment(new(DisplayArea.X + x1 + low * dx, DisplayArea.Y + y1 + low * dy),
                new(DisplayArea.X + x1 + high * dx, DisplayArea.Y + y1 + high * dy),
                RenderingPipelineManager.GetLineWidth(), colour);
        }
    }

    private sealed class NodeControl : DXControl
    {
        private readonly PassiveTreeDialog _dialog;
        private readonly TreeCanvas _canvas;
        private readonly PassiveTreeNode _node;
        /// <summary>
        /// _start is the press point. _offset is the node's position minus the world point pressed,
        /// so the node keeps its grip instead of jumping to the cursor. _preview is the drag
        /// target.
        /// </summary>
        private Point _start, _preview, _offset;
        private bool _drag, _moved;

        public NodeControl(PassiveTreeDialog dialog, TreeCanvas canvas, PassiveTreeNode node)
        {
            _dialog = dialog;
            _canvas = canvas;
            _node = node;
            DrawTexture = false;
            CacheInParent = false;
            LanguageHint = () =>
                $"{node.Name} · #{node.Id}\n" + GameText.F($"Coste: {node.Cost} · Nivel {node.MinimumLevel}") + "\n" +
                string.Join("\n", node.Stats.Values.Select(s => $"{GameText.T(s.Key.ToString())}: {s.Value:+#;-#;0}"));
            MouseWheel += (_, e) => dialog.Zoom(e.Delta, e.Location);
            MouseDown += (_, e) =>
            {
                _moved = false;
                // Dragging starts only for a left press that BeginDrag accepts.
                _drag = e.Button == MouseButtons.Left && dialog.BeginDrag(node.Id);
                _start = e.Location;
                var w = dialog.World(e.Location); _offset = new(node.X - w.X, node.Y - w.Y);
            };
            MouseMove += (_, e) =>
            {
                if (!_drag || e.Button != MouseButtons.Left) return;
                // The drag starts only after 4 pixels of movement, measured as |dx|+|dy|, so small
                // jitter stays a click.
                if (Math.Abs(e.X - _start.X) + Math.Abs(e.Y - _start.Y) < 4 && !_moved) return;
                _moved = true;
                Point p=dialog.World(e.Location); _preview = new(p.X + _offset.X, p.Y + _offset.Y);
                dialog._dragNode = node.Id; dialog._dragPoint = _preview;
                canvas.Positions();
            };
            MouseUp += (_, _) =>
            {
                dialog._dragNode = -1;
                // The move is committed once on release. A release without movement changes
                // nothing.
                if (_drag && _moved) dialog.MoveNode(node.Id, _preview);
                _drag = false;
            };
            MouseClick += (_, e) =>
            {
                // Right-click opens editor tools. Left-click selects, but not at the end of a
                // drag.
                if (e.Button == MouseButtons.Right && dialog.Editing) dialog.Context(node.Id, e.Location);
                else if (e.Button == MouseButtons.Left && !_moved) dialog.Select(node.Id);
            };
        }

        public void Position()
        {
            var p = _dialog.Screen(_node);
            // The size is the node diameter times a factor, with a larger factor for the root,
            // times the zoom, and never less than 8 pixels.
            int d = Math.Max(8, (int)(_node.Diameter * (_node.Id == 0 ? 0.664f : 0.324f) * _dialog._zoom));
            Size = new(d, d); Location = new(p.X - d / 2, p.Y - d / 2);
            // Controls off the canvas are hidden.
            Visible = new Rectangle(Location, Size).IntersectsWith(new Rectangle(Point.Empty, _canvas.Size));
        }

        public override bool IsMouseOver(Point p)
        {
            if (!base.IsMouseOver(p)) return false;
            float dx = p.X - DisplayArea.X - Size.Width / 2f, dy = p.Y - DisplayArea.Y - Size.Height / 2f;
            // A round hit area: the radius is √0.2 ≈ 0.45 of the width. For example, 40 pixels
            // gives about 17.9.
            return dx * dx + dy * dy <= Size.Width * Size.Width * .2f;
        }

        protected override void DrawControl()
        {
            // The node is clipped to the canvas. The selection outline is shown only in the editor
            // and never on the root.
            _canvas.Art.DrawNodeClipped(_node.Id, _dialog.State(_node), DisplayArea, Rectangle.Intersect(_canvas.DisplayArea, ClipArea),
                _dialog.Editing && _node.Id != 0 && _dialog._selection.Contains(_node.Id));
        }
    }
}
