/*
 * Combines three existing gem dialogs (cutting, combining and socketing) inside one skinned window
 * with a tab for each, and keeps the last two dialogs' input cells behind a custom control panel.
 * The constructor makes the three dialogs children of this window. Cutting shows its own dialog
 * directly. Combining and socketing hide their dialogs and show the `_operation` overlay instead:
 * a scrollable list of eligible inventory slots, input and result displays, details text and an
 * action button. RefreshOperation rebuilds all of that from the inventory and the child dialogs'
 * cells whenever the window opens, changes mode, scrolls, picks or acts, and also every 150 ms
 * from Process. The painted background is rendered once into a texture and rebuilt only when the
 * mode or the selected socket changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.SystemModels;
using Shared.Rendering;

namespace Client.Scenes.Views;

public sealed class GemWorkshopDialog : DXWindow
{
  /// <summary>
  /// Used both as the window size and as the target rectangle of the full background image in
  /// DrawSkin.
  /// </summary>
  public static readonly Size WindowSize = new Size(790, 530);
  /// <summary>
  /// Tab i selects the mode whose numeric value is i, both when clicked and when RefreshOperation
  /// sets Active and Enabled.
  /// </summary>
  private readonly GemWorkshopButton[] _tabs = new GemWorkshopButton[3];
  private readonly GemCraftingDialog _cutting;
  private readonly NPCSocketCombineDialog _combining;
  private readonly NPCSocketDialog _socketing;

  /// <summary>
  /// Full-window layer holding every control used by combining and socketing; ApplyMode hides it in
  /// cutting mode.
  /// </summary>
  private readonly DXControl _operation;
  private readonly GemWorkshopButton _action;
  private readonly DXLabel _gemDetail;
  private readonly DXLabel _benchEmpty;
  private readonly DXLabel _help;
  private readonly DXLabel _listTitle;
  private readonly DXLabel _details;
  private readonly DXLabel _resultName;
  private readonly DXLabel _resultRarity;
  private readonly DXLabel _materialTitle;
  private readonly DXLabel _resultTitle;
  private readonly CardDeckRow[] _rows = new CardDeckRow[3];
  private readonly DXItemCell[] _icons = new DXItemCell[3];
  private readonly DXItemCell[] _inputs = new DXItemCell[3];
  private readonly DXLabel[] _rowNames = new DXLabel[3];
  private readonly DXLabel[] _inputNames = new DXLabel[3];
  private readonly DXLabel[] _socketLabels = new DXLabel[3];
  private readonly DXLabel _empty;
  private readonly DXLabel _hint;
  private readonly DXVScrollBar _scroll;
  /// <summary>
  /// Inventory slot indices that pass Listed, rebuilt on every refresh; the scroll bar pages
  /// through it three at a time.
  /// </summary>
  private List<int> _slots = new List<int>();
  /// <summary>
  /// Inventory slot shown by each of the three visible rows, or -1 for a hidden row, which Pick
  /// rejects.
  /// </summary>
  private readonly int[] _rowSlots = new int[3] { -1, -1, -1 };
  /// <summary>
  /// _allModes limits tab switching to the mode passed to Open. _refreshing makes a nested
  /// RefreshOperation call return at once, for example one raised by scroll bar changes made during
  /// a refresh.
  /// </summary>
  private bool _allModes, _refreshing;
  private DateTime _nextRefresh;
  private RenderTexture _skin;
  /// <summary>
  /// Key of the mode and socket the cached skin was drawn for; the starting value differs from the
  /// key of the first drawn state.
  /// </summary>
  private int _skinState = -99;

  public GemWorkshopMode Mode { get; private set; }
  /// <summary>
  /// True while any of the three embedded dialogs reports an operation in progress; mode changes,
  /// picks and actions are refused meanwhile.
  /// </summary>
  public bool IsOperating => _cutting.IsOperating || _combining.IsOperating || _socketing.IsOperating;
  public override WindowType Type => WindowType.None;
  public override bool CustomSize => true;
  public override bool AutomaticVisibility => false;

  /// <summary>
  /// Takes the three dialogs and turns them into hidden children of this window, then builds the
  /// shared overlay controls at fixed pixel positions that match the art drawn by DrawSkin.
  /// </summary>
  public GemWorkshopDialog(GemCraftingDialog cutting, NPCSocketCombineDialog combining, NPCSocketDialog socketing)
  {
    _cutting = cutting;
    _combining = combining;
    _socketing = socketing;
    HasTitle = HasFooter = HasTopBorder = false;
    Size = WindowSize;
    Movable = true;
    Border = false;
    BackColour = Color.Black;
    CloseButton.Visible = false;

    Label(this, "TALLER DE GEMAS", new Rectangle(280, 14, 222, 29), 16F, GemCraftingSkin.Ink).DrawFormat |= TextFormatFlags.HorizontalCenter;
    Button(this, "×", new Rectangle(751, 19, 24, 24), () => Visible = false, 14F);
    string[] names = ["Tallado", "Combinación", "Engarce"];
    for (int i = 0; i < 3; i++)
    {
      int mode = i;
      // The loop variable is copied to `mode` because the click lambda would otherwise capture the
      // shared `i` and see 3 once the loop ends.
      _tabs[i] = Button(this, names[i], new Rectangle(15, 66 + i * 55, 151, 45), () => SelectMode((GemWorkshopMode)mode), 10F);
      _tabs[i].Navigation = true;
      _tabs[i].Label.Location = new Point(41, 0);
      _tabs[i].Label.Size = new Size(108, 45);
    }
    _help = Label(this, "", new Rectangle(25, 239, 134, 56), 10F, GemCraftingSkin.Ink, true);
    _cutting.Parent = this;
    _cutting.Visible = false;
    _combining.Parent = this;
    _combining.Visible = false;
    // The combining and socketing dialogs are switched into their embedded form; the cutting
    // dialog is only reparented and hidden.
    _combining.EmbedInWorkshop();
    _socketing.Parent = this;
    _socketing.Visible = false;
    _socketing.EmbedInWorkshop();

    // Same size as the window and not drawing a texture of its own, so it only groups the overlay
    // controls for a single visibility toggle.
    _operation = new DXControl { Parent = this, Size = Size, DrawTexture = false, PassThrough = true, Visible = false };
    _materialTitle = Label(_operation, "", new Rectangle(570, 64, 197, 23), 11F, GemCraftingSkin.Ink);
    _resultTitle = Label(_operation, "", new Rectangle(575, 235, 193, 23), 11F, GemCraftingSkin.Ink);
    _listTitle = Label(_operation, "", new Rectangle(26, 317, 218, 22), 11F, GemCraftingSkin.Ink);
    Label(_operation, "DETALLES", new Rectangle(276, 325, 262, 23), 11F, GemCraftingSkin.Ink);
    _details = Label(_operation, "", new Rectangle(279, 353, 254, 124), 10F, GemCraftingSkin.Ink, true);
    _resultName = Label(_operation, "", new Rectangle(575, 347, 188, 45), 11F, GemCraftingSkin.Ink, true);
    _resultName.DrawFormat |= TextFormatFlags.HorizontalCenter;
    _resultRarity = Label(_operation, "", new Rectangle(575, 405, 188, 26), 11F, GemCraftingSkin.Gold);
    _resultRarity.DrawFormat |= TextFormatFlags.HorizontalCenter;
    // Dark framed strip under the scene picture that holds the one-line hint text.
    DXControl hintBackdrop = new DXControl
    {
      Parent = _operation,
      Location = new Point(185, 275),
      Size = new Size(353, 37),
      BackColour = Color.FromArgb(225, 15, 13, 10),
      DrawTexture = true,
      Border = true,
      BorderColour = Color.FromArgb(111, 87, 45),
      IsControl = false
    };
    _hint = Label(hintBackdrop, "", new Rectangle(8, 3, 337, 31), 9F, GemCraftingSkin.Ink, true);
    _gemDetail = Label(_operation, "", new Rectangle(575, 158, 190, 64), 10F, GemCraftingSkin.Ink, true);
    _benchEmpty = Label(_operation, "Arrastra tu equipo al yunque", new Rectangle(242, 177, 251, 30), 11F, GemCraftingSkin.Ink);
    _benchEmpty.BackColour = Color.FromArgb(225, 15, 13, 10);
    _benchEmpty.DrawTexture = true;
    // The single action button starts either a combine or a socket operation through Act,
    // depending on the mode.
    _action = Button(_operation, "", new Rectangle(574, 450, 192, 36), Act, 13F);

    // VisibleSize 3 matches the three list rows, and Change 1 moves the list one row per step.
    _scroll = new DXVScrollBar { Parent = _operation, Location = new Point(241, 346), Size = new Size(14, 126), VisibleSize = 3, Change = 1 };
    _scroll.ValueChanged += (_, _) => RefreshOperation();
    for (int i = 0; i < 3; i++)
    {
      int row = i;
      _rows[i] = new CardDeckRow(new Rectangle(24, 345 + i * 43, 213, 41)) { Parent = _operation };
      // The click resolves the slot through _rowSlots at click time, so it follows whatever the
      // current scroll position has put in that row.
      _rows[i].MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Pick(_rowSlots[row]); };
      _rows[i].MouseWheel += (_, e) => Scroll(e);
      _icons[i] = Icon(_rows[i], new Point(0, 1));
      _icons[i].MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Pick(_rowSlots[row]); };
      _icons[i].MouseWheel += (_, e) => Scroll(e);
      _rowNames[i] = Label(_rows[i], "", new Rectangle(39, 1, 171, 38), 9F, GemCraftingSkin.Ink, true);
      // The three chosen-gem displays for combining, 42 pixels apart down the right panel.
      _inputs[i] = Icon(_operation, new Point(572, 95 + i * 42));
      _inputNames[i] = Label(_operation, "", new Rectangle(614, 94 + i * 42, 148, 40), 9F, GemCraftingSkin.Ink, true);
      // Socket captions 66 pixels apart, in the same columns as the three socket ornaments
      // DrawSkin paints at x = 576 + i × 66.
      _socketLabels[i] = Label(_operation, "", new Rectangle(574 + i * 66, 364, 60, 32), 9F, GemCraftingSkin.Muted, true);
      _socketLabels[i].DrawFormat |= TextFormatFlags.HorizontalCenter;
    }
    _empty = Label(_operation, "No tienes objetos compatibles en la mochila.", new Rectangle(30, 355, 199, 89), 10F, GemCraftingSkin.Muted, true);
  }

  /// <summary>
  /// Wrapped labels break at words; unwrapped ones stay on one line and end in an ellipsis when too
  /// long.
  /// </summary>
  internal static DXLabel Label(DXControl parent, string text, Rectangle r, float font, Color color, bool wrap = false) => new DXLabel
  {
    Parent = parent,
    Location = r.Location,
    AutoSize = false,
    Size = r.Size,
    LocalizedText = text,
    Font = new Font("Georgia", CEnvir.FontSize(font)),
    ForeColour = color,
    Outline = false,
    IsControl = false,
    PassThrough = true,
    DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis)
  };

  /// <summary>
  /// Only a left click runs the supplied action.
  /// </summary>
  private static GemWorkshopButton Button(DXControl parent, string text, Rectangle r, Action click, float font)
  {
    GemWorkshopButton b = new GemWorkshopButton(r) { Parent = parent, Label = { LocalizedText = text, Font = new Font("Georgia", CEnvir.FontSize(font)) } };
    b.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) click(); };
    return b;
  }

  /// <summary>
  /// Builds a read-only 1×1 item grid and returns its only cell, so the cell's Parent is the grid;
  /// RefreshOperation hides that parent to hide the whole display.
  /// </summary>
  private static DXItemCell Icon(DXControl parent, Point location)
  {
    DXItemGrid g = new DXItemGrid { Parent = parent, Location = location, GridSize = new Size(1, 1), GridType = Library.GridType.None, ItemGrid = new ClientUserItem[1], ReadOnly = true, AllowLink = false, Border = false, BackColour = Color.Empty };
    g.Grid[0].ShowCountLabel = false;
    return g.Grid[0];
  }

  /// <summary>
  /// While an operation is running, the current mode is kept and only the matching child dialog is
  /// made visible again; otherwise the requested mode is applied. The inventory window is also
  /// opened so items can be dragged in.
  /// </summary>
  public void Open(GemWorkshopMode mode = GemWorkshopMode.Cutting, bool allModes = true)
  {
    _allModes = allModes;
    if (!IsOperating) ApplyMode(mode);
    else { _cutting.Visible = Mode == GemWorkshopMode.Cutting; _combining.Visible = Mode == GemWorkshopMode.Combining; _socketing.Visible = Mode == GemWorkshopMode.Socketing; }
    if (GameScene.Game?.InventoryBox != null) GameScene.Game.InventoryBox.Visible = true;
    Visible = true;
    BringToFront();
    Center();
    RefreshOperation();
  }

  public void Center()
  {
    // The child dialogs are pinned to this window's origin because the skin and overlay
    // coordinates are laid out relative to it.
    _cutting.Location = _combining.Location = _socketing.Location = Point.Empty;
    if (Parent == null) return;
    GameScene scene = Parent as GameScene;
    Size size = scene != null ? scene.UISize : Parent.Size;
    // Centres within the scene's UI size, or the parent size, and clamps at 0. For example, a
    // 1024-wide area gives x = (1024 − 790) / 2 = 117, while a 700-wide area would give −45 and is
    // clamped to 0.
    Location = new Point(Math.Max(0, (size.Width - Size.Width) / 2), Math.Max(0, (size.Height - Size.Height) / 2));
  }

  public override void OnLanguageChanged()
  {
    base.OnLanguageChanged();
    RefreshOperation();
  }

  public void SelectMode(GemWorkshopMode mode)
  {
    // Ignored when Open limited the window to one mode, while an operation runs, when the mode is
    // already active, or for a value the enum does not define.
    if (!_allModes || IsOperating || mode == Mode || !Enum.IsDefined(typeof(GemWorkshopMode), mode)) return;
    ApplyMode(mode);
    RefreshOperation();
  }

  /// <summary>
  /// Hides all three dialogs first so only the chosen one shows, and resets the list to its first
  /// row.
  /// </summary>
  private void ApplyMode(GemWorkshopMode mode)
  {
    _cutting.Visible = _combining.Visible = _socketing.Visible = false;
    Mode = mode;
    _scroll.Value = 0;
    _operation.Visible = mode != GemWorkshopMode.Cutting;
    // Cutting is started through its own Open; the other two modes are only made visible, and the
    // overlay drives them.
    if (mode == GemWorkshopMode.Cutting) _cutting.Open();
    else if (mode == GemWorkshopMode.Combining) _combining.Visible = true;
    else _socketing.Visible = true;
  }

  private void Scroll(MouseEventArgs e)
  {
    // Moves one row per wheel event whatever the delta's size; a negative delta (wheel down)
    // scrolls toward later items.
    if (e.Delta != 0) _scroll.Value += e.Delta < 0 ? 1 : -1;
  }

  /// <summary>
  /// Combining lists only active socket gems that have a next tier. Socketing lists weapons, armour
  /// and active socket gems. Both first require the socket dialog's input eligibility check.
  /// </summary>
  private bool Listed(ClientUserItem item)
  {
    if (!NPCSocketDialog.IsEligibleInput(item)) return false;
    return Mode == GemWorkshopMode.Combining
      ? Library.SocketRules.IsActive(item.Info) && Library.SocketRules.FindNextTier(item.Info, Globals.ItemInfoList.Binding) != null
      : item.Info.ItemType == Library.ItemType.Weapon || item.Info.ItemType == Library.ItemType.Armour || Library.SocketRules.IsActive(item.Info);
  }

  private void Pick(int slot)
  {
    // `Observer != false` also rejects the case where there is no game, because the
    // null-conditional result is then null. The slot must also index the inventory.
    if (IsOperating || GameScene.Game?.Observer != false || slot < 0 || slot >= GameScene.Game.Inventory.Length) return;
    DXItemCell source = GameScene.Game.InventoryBox.Grid.Grid[slot];
    if (!Listed(source.Item) || source.Locked) return;
    DXItemCell destination;
    if (Mode == GemWorkshopMode.Combining)
    {
      // Picking a gem that one of the three combine cells already links to removes it again, so a
      // row click toggles the selection.
      DXItemCell existing = new[] { _combining.GemCell1, _combining.GemCell2, _combining.GemCell3 }.FirstOrDefault(c => c.Link == source);
      if (existing != null)
      {
        existing.Link = null;
        existing.LinkedCount = 0;
        existing.RefreshItem();
        RefreshOperation();
        return;
      }
      if (!_combining.CanUseGem(source.Item, Library.GridType.None)) return;
      // The gem must pass the combine dialog's own check; the dialog then supplies the next free
      // input cell, and nothing moves if it returns null.
      destination = _combining.GetNextInputCell();
    }
    else if (Mode == GemWorkshopMode.Socketing)
    {
      // In socketing, a gem goes to the gem cell if the dialog accepts it, and any other listed
      // item becomes the target equipment.
      if (source.Item.Info.ItemType == Library.ItemType.SocketGem)
      {
        if (!_socketing.CanUseGem(source.Item, false)) return;
        destination = _socketing.GemCell;
      }
      else destination = _socketing.TargetCell;
    }
    else return;
    if (destination != null) source.MoveItem(destination);
    RefreshOperation();
  }

  private void Act()
  {
    // Same no-game and observer rule as Pick. Cutting has no action here because its own dialog
    // handles it.
    if (IsOperating || GameScene.Game?.Observer != false) return;
    if (Mode == GemWorkshopMode.Combining) _combining.StartWorkshopOperation();
    else if (Mode == GemWorkshopMode.Socketing) _socketing.StartWorkshopOperation();
    RefreshOperation();
  }

  /// <summary>
  /// Mirrors the current mode and the child dialogs' state into the tabs, help text, item list,
  /// input panels, details and action button. It only reads that state; the pick, act and move
  /// calls elsewhere change it.
  /// </summary>
  private void RefreshOperation()
  {
    if (_refreshing || _operation == null) return;
    _refreshing = true;
    try
    {
      // With no game, an empty inventory gives an empty list instead of a null dereference.
      ClientUserItem[] inventory = GameScene.Game?.Inventory ?? [];
      _tabs[0].Active = Mode == GemWorkshopMode.Cutting;
      _tabs[1].Active = Mode == GemWorkshopMode.Combining;
      _tabs[2].Active = Mode == GemWorkshopMode.Socketing;
      // A tab is enabled only when no operation runs and either all modes are allowed or it is the
      // current mode.
      for (int i = 0; i < 3; i++) _tabs[i].Enabled = !IsOperating && (_allModes || Mode == (GemWorkshopMode)i);
      _help.LocalizedText = IsOperating ? "Operación en curso…\nEspera el resultado." : Mode == GemWorkshopMode.Cutting ? "Minerales → gemas\nTú eliges la pureza." : Mode == GemWorkshopMode.Combining ? "3 gemas → 1 superior\nSin fallos." : "Elige tu equipo,\nla gema y el hueco.";
      // Cutting stops after the tabs and help text, because its own dialog draws everything else
      // and the overlay is hidden.
      if (Mode == GemWorkshopMode.Cutting) return;

      _slots = inventory.Select((item, slot) => (Item: item, Slot: slot)).Where(x => Listed(x.Item)).Select(x => x.Slot).ToList();
      // MaxValue is set to the item count. With 5 items and scroll value 2, the rows show list
      // entries 2, 3 and 4.
      _scroll.MaxValue = _slots.Count;
      _scroll.Visible = _slots.Count > 3;
      _empty.Visible = _slots.Count == 0;
      for (int i = 0; i < 3; i++)
      {
        // A row whose index passes the end of the list is hidden and its slot reset to -1.
        int index = _scroll.Value + i;
        _rows[i].Visible = index < _slots.Count;
        _rowSlots[i] = -1;
        if (!_rows[i].Visible) continue;
        int slot = _slots[index];
        ClientUserItem item = inventory[slot];
        _rowSlots[i] = slot;
        _icons[i].Item = new ClientUserItem(item, 1);
        _rowNames[i].LiteralText = item.Info.ItemName + "\n" + GameText.T(item.Info.Rarity.ToString());
        // Selection is matched by item Index against the socket target and gem cells, or against
        // the three combine cells.
        bool selected = Mode != GemWorkshopMode.Combining
          ? _socketing.TargetCell.Item?.Index == item.Index || _socketing.GemCell.Item?.Index == item.Index
          : new[] { _combining.GemCell1, _combining.GemCell2, _combining.GemCell3 }.Any(c => c.Item?.Index == item.Index);
        _rows[i].Selected = selected;
        // Missing is set for every row during an operation. In combining it is also set for
        // unselected rows whose item info differs from the input info already chosen.
        _rows[i].Missing = IsOperating || (Mode == GemWorkshopMode.Combining && !selected && _combining.GetInputInfo() != null && item.Info != _combining.GetInputInfo());
      }

      bool combining = Mode == GemWorkshopMode.Combining;
      _gemDetail.Visible = !combining;
      // The drop prompt on the anvil appears only in socketing while no equipment is on the bench.
      _benchEmpty.Visible = !combining && _socketing.TargetCell.Item == null;
      for (int i = 0; i < 3; i++)
      {
        _socketLabels[i].Visible = !combining;
        // Each caption shows its 1-based number and one of three states: no socket with that slot
        // reads closed, a socket without a gem reads empty, and otherwise it reads gem.
        var chip = _socketing.TargetCell.Item?.Sockets.FirstOrDefault(s => s.Slot == i);
        _socketLabels[i].LiteralText = String.Concat(i + 1, "\n", GameText.T(chip == null ? "Cerrado" : chip.Gem == null ? "Vacío" : "Gema"));
      }

      _materialTitle.LocalizedText = combining ? "GEMAS ELEGIDAS" : "GEMA A ENGARZAR";
      _resultTitle.LocalizedText = combining ? "RESULTADO" : "ELIGE UN HUECO";
      _listTitle.LocalizedText = combining ? "TUS GEMAS" : "TU EQUIPO Y GEMAS";
      ClientUserItem[] inputs = { _combining.GemCell1.Item, _combining.GemCell2.Item, _combining.GemCell3.Item };
      for (int i = 0; i < 3; i++)
      {
        // Hides the whole 1×1 grid that holds each input cell, not only the cell.
        _inputs[i].Parent.Visible = combining;
        _inputNames[i].Visible = combining;
        if (!combining) continue;
        _inputs[i].Item = inputs[i] == null ? null : new ClientUserItem(inputs[i], 1);
        _inputNames[i].LiteralText = inputs[i]?.Info == null ? GameText.F($"Gema {i + 1} · Sin elegir") : inputs[i].Info.ItemName + "\n" + GameText.T(inputs[i].Info.Rarity.ToString());
      }

      _resultName.Visible = _resultRarity.Visible = combining;
      if (combining)
      {
        // The result name and rarity come from the combine dialog's result cell, with placeholder
        // texts while it is empty.
        var result = _combining.ResultCell.Item?.Info;
        _resultName.LiteralText = result?.ItemName ?? GameText.T("Selecciona tres gemas");
        _resultRarity.LocalizedText = result?.Rarity.ToString() ?? "Resultado garantizado";
        _details.LocalizedText = "Tres gemas de la misma familia y rareza dan una de la rareza siguiente.\n\nEl resultado aparece antes de confirmar. Artifact es el máximo.";
        // Combining follows the embedded dialog's own start button, plus the operation and
        // observer checks.
        _action.Enabled = !IsOperating && _combining.StartButton.Enabled && GameScene.Game?.Observer == false;
      }
      else
      {
        var target = _socketing.TargetCell.Item;
        var gem = _socketing.GemCell.Item?.Info;
        // A conflict is looked for only when the chosen gem is an insert gem and equipment is set:
        // it is the first socket other than the selected one whose gem conflicts with the new gem.
        var conflict = Library.SocketRules.IsInsertGem(gem) && target != null ? target.Sockets.FirstOrDefault(x => x.Slot != _socketing.SelectedSocket && Library.SocketRules.ConflictsForInsertion(x.Gem?.Info, gem)) : null;
        _gemDetail.Text = gem == null ? GameText.T("Elige una gema en la lista o en tu mochila.") : gem.ItemName + "\n" + GameText.T(gem.Rarity.ToString()) + "\n" + GameText.T(gem.Shape == 0 ? "Abre un hueco cerrado." : "Se coloca en el hueco elegido.");
        // Details are chosen in order: instructions when no equipment is set, then the conflict
        // message, then a preview of the selected socket when an insert gem is chosen and that
        // socket exists, and otherwise general rules worded for armour or weapon.
        _details.LiteralText = target == null ? GameText.T("Elige un arma o armadura en la lista o arrástrala al banco.\n\nDespués elige una gema y pulsa uno de los tres huecos.") : conflict != null ? GameText.T(Library.SocketRules.InsertionConflictMessage(conflict.Gem.Info, gem)) : Library.SocketRules.IsInsertGem(gem) && target.Sockets.Any(x => x.Slot == _socketing.SelectedSocket) ? GemWorkshopPreview.SocketDetails(target.Sockets.First(x => x.Slot == _socketing.SelectedSocket).Gem, _socketing.GemCell.Item) : target.Info.ItemName + "\n\n" + (gem?.ItemName ?? GameText.T("Elige una gema de tu mochila.")) + "\n\n" + GameText.T(target.Info.ItemType == Library.ItemType.Armour ? "Sustituir destruye la gema anterior. No se repite familia. Solo una gema de ADV por armadura." : "Sustituir destruye la gema anterior. No se repite familia. Solo una gema de ATT por arma.");
        // Socketing needs equipment, a gem, a selected socket (0 or more), no conflict, no running
        // operation and a non-observer game.
        _action.Enabled = !IsOperating && conflict == null && target != null && _socketing.GemCell.Item != null && _socketing.SelectedSocket >= 0 && GameScene.Game?.Observer == false;
      }
      // A gem of shape 0 opens a closed socket, so the button reads accordingly instead of
      // offering to set the gem.
      _action.Label.LocalizedText = IsOperating ? "Procesando…" : combining ? "Combinar gemas" : _socketing.GemCell.Item?.Info.Shape == 0 ? "Abrir hueco" : "Engarzar gema";
      _hint.LocalizedText = combining ? "Elige tres gemas de la lista o arrástralas al círculo." : "Elige equipo, gema y hueco. Después confirma el engarce.";
    }
    finally { _refreshing = false; }
  }

  public override void Process()
  {
    base.Process();
    // Polls at most every 150 ms while visible, so the list and panels follow changes to the
    // inventory and the child cells that happen outside this window's own handlers.
    if (!IsVisible || CEnvir.Now < _nextRefresh) return;
    _nextRefresh = CEnvir.Now + TimeSpan.FromMilliseconds(150);
    RefreshOperation();
  }

  public override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
  {
    // Escape only hides the window and marks the key handled, so base handling does not also run.
    if (e.KeyCode == Keys.Escape) { Visible = false; e.Handled = true; return; }
    base.OnKeyDown(e);
  }

  /// <summary>
  /// Loads the embedded background and scene images on each call and throws if either resource is
  /// missing. It then paints the mode's scene into the 373×265 frame at (175, 54) and adds the
  /// socket ornaments for the mode.
  /// </summary>
  internal static void DrawSkin(System.Drawing.Graphics graphics, GemWorkshopMode mode, int selectedSocket)
  {
    using var stream = typeof(GemWorkshopDialog).Assembly.GetManifestResourceStream("Client.Assets.GemWorkshop.workshop-v2.png") ?? throw new InvalidOperationException("Missing embedded workshop art.");
    using var image = System.Drawing.Image.FromStream(stream);
    graphics.DrawImage(image, new Rectangle(Point.Empty, WindowSize));
    string scene = mode == GemWorkshopMode.Cutting ? "cutting-feudal.png" : mode == GemWorkshopMode.Combining ? "combining-v2.png" : "socketing-v2.png";
    using (var sceneStream = typeof(GemWorkshopDialog).Assembly.GetManifestResourceStream("Client.Assets.GemWorkshop." + scene) ?? throw new InvalidOperationException("Missing embedded workshop scene: " + scene))
    using (var sceneImage = System.Drawing.Image.FromStream(sceneStream))
    {
      graphics.DrawImage(sceneImage, new Rectangle(175, 54, 373, 265));
      using var border = new Pen(Color.FromArgb(129, 101, 55));
      graphics.DrawRectangle(border, 175, 54, 373, 265);
    }
    if (mode == GemWorkshopMode.Socketing)
    {
      // Socketing gets a gem socket at the top right and three equipment sockets in a row, and the
      // selected one gets a double highlight.
      GemWorkshopOrnaments.Socket(graphics, new Rectangle(635, 94, 58, 58));
      for (int i = 0; i < 3; i++)
      {
        Rectangle outer = new Rectangle(576 + i * 66, 309, 54, 54);
        GemWorkshopOrnaments.Socket(graphics, outer);
        if (i == selectedSocket)
        {
          using Pen glow = new Pen(Color.FromArgb(255, 220, 123), 3);
          // The highlight grows in two steps. A 54×54 socket at (576, 309) first becomes 58×58 at
          // (574, 307) for the bright line, then 64×64 at (571, 304) for the faint outer line.
          outer.Inflate(2, 2);
          graphics.DrawRectangle(glow, outer);
          using Pen soft = new Pen(Color.FromArgb(92, 242, 182, 48), 2);
          outer.Inflate(3, 3);
          graphics.DrawRectangle(soft, outer);
        }
      }
    }
    else
    {
      // The other modes get one socket in the result area, and combining adds three smaller ones
      // on the scene for the input gems.
      GemWorkshopOrnaments.Socket(graphics, new Rectangle(635, 277, 58, 58));
      if (mode == GemWorkshopMode.Combining) foreach (Point point in new[] { new Point(339, 112), new Point(288, 188), new Point(389, 188) }) GemWorkshopOrnaments.Socket(graphics, new Rectangle(point, new Size(44, 44)));
    }
  }

  protected override void OnBeforeChildrenDraw()
  {
    base.OnBeforeChildrenDraw();
    // The cache key packs the mode and the selected socket; for example, mode value 2 with socket
    // 1 gives 2 × 4 + 1 = 9. Any change of either rebuilds the skin.
    int state = (int)Mode * 4 + _socketing.SelectedSocket;
    if (!_skin.IsValid || _skinState != state)
    {
      if (_skin.IsValid) RenderingPipelineManager.ReleaseTexture(_skin);
      // The old texture is released before a new one replaces it, so each rebuild holds only one
      // skin texture.
      _skin = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.None, RenderTexturePool.Default);
      // The locked texture memory is wrapped in a premultiplied 32-bit bitmap using the lock's
      // pitch, so the GDI drawing writes straight into the texture with no extra copy step.
      using (TextureLock locked = RenderingPipelineManager.LockTexture(_skin, TextureLockMode.DiscardContents))
      using (var bitmap = new System.Drawing.Bitmap(Size.Width, Size.Height, locked.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, locked.DataPointer))
      using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
      {
        DrawSkin(graphics, Mode, _socketing.SelectedSocket);
        SakuraWorkshopFinish.Paint(graphics, Size);
        _skinState = state;
      }
    }
    // The cached skin is presented before the children draw, so the overlay and the embedded
    // dialogs appear on top of it.
    PresentTexture(_skin, Parent, DisplayArea, Color.White, this);
  }

  // Let the native craft/socket controls paint through this presentation wrapper.
  public override void Draw()
  {
    if (!IsVisible) return;
    OnBeforeDraw();
    // The skin is presented here before DrawChildControls, which keeps it beneath the child
    // controls.
    OnBeforeChildrenDraw();
    DrawChildControls();
    OnAfterDraw();
  }

  public override void DisposeTexture()
  {
    // After release the field is reset to default, the same state it starts in, so the next
    // OnBeforeChildrenDraw builds a new texture.
    if (_skin.IsValid) RenderingPipelineManager.ReleaseTexture(_skin);
    _skin = default;
    base.DisposeTexture();
  }
}
