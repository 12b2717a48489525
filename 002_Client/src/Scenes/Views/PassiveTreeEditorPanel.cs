/*
 * Provides the editing overlay for the passive tree dialog: a toolbar, a properties box for the
 * selected node, a box for the selected decoration, a right-click menu and modal windows, all of
 * which write into the dialog's draft tree. LoadNode copies the current selection into the fields
 * while _loading is set, and Apply parses those fields back into the draft through Draft.Change.
 * Actions that make their own edits call Apply first, so text the user typed is committed before
 * the next change. Only one menu or window is open at a time, kept in _popup. Invalid input
 * surfaces as ArgumentException, mostly from Number, and is reported through the dialog's Status.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Library;
using MirDB;

namespace Client.Scenes.Views
{
    internal sealed class PassiveTreeEditorPanel : DXControl
    {
        /// <summary>
        /// Owning dialog; it holds the tree, the draft, the selection and the edit operations that
        /// every control here calls into.
        /// </summary>
        private readonly PassiveTreeDialog _dialog;
        private readonly DXControl _toolbar;
        /// <summary>
        /// Shown for a selected node only while no decoration is selected; LoadNode keeps it and
        /// _decorative mutually exclusive.
        /// </summary>
        private readonly DXControl _properties;
        private readonly DXControl _decorative;
        private readonly DXLabel _title, _stats;
        private readonly DXTextBox _scale, _value, _image, _decorScale, _rotation;
        private readonly DXComboBox _from, _stat;
        /// <summary>
        /// The single open context menu or modal window; opening another one disposes the previous
        /// one first.
        /// </summary>
        private DXControl? _popup;
        /// <summary>
        /// Set while LoadNode fills the controls, so the _from change handler does not add a
        /// connection and Apply writes nothing back.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Id of the node whose values are in the fields (-1 before the first load); Apply and
        /// ChangeSize write to this node, not to whatever is selected later.
        /// </summary>
        private int _loaded = -1;

        public PassiveTreeEditorPanel(PassiveTreeDialog dialog)
        {
            _dialog = dialog;
            DrawTexture = false;
            _toolbar = Panel(this, 8, 60, 824, 26, Color.Gray);
            int x = 4;
            // Lays buttons out left to right with a 4 px gap by advancing the captured x: the
            // first button sits at x=4, and after a 70 px button the next one starts at 78.
            void Tool(string text, int width, Action action) { PassiveTreeDialog.Button(_toolbar, text, x, 2, width, action).Size = new Size(width, 22); x += width + 4; }
            Tool("Principal", 70, () => dialog.AddMode(PassiveTreeNodeType.Main));
            Tool("Secundario", 70, () => dialog.AddMode(PassiveTreeNodeType.Substat));
            Tool("Subnodo", 70, () => dialog.AddMode(PassiveTreeNodeType.Subnode));
            Tool("Conectar", 70, dialog.Connect);
            Tool("Decorativo", 70, () => dialog.AddMode(PassiveTreeNodeType.Decorative));
            Tool("Guardar", 55, dialog.Save);
            Tool("Cargar", 55, dialog.ReloadDraft);
            Tool("Todos", 55, dialog.SelectAll);
            Tool("Copiar", 55, dialog.Copy);
            Tool("Pegar", 55, dialog.Paste);
            Tool("Rotar +15°", 64, () => dialog.Rotate(15));
            Tool("Rotar -15°", 64, () => dialog.Rotate(-15));
            // The toolbar's width ends up equal to the final x, so it covers exactly the buttons
            // added above.
            _toolbar.Size = new Size(x, 26);

            _properties = Panel(this, 0, 94, 212, 234, Color.Orange);
            _title = PassiveTreeDialog.Label(_properties, "Nodo —", 6, 4, 198, 18);
            PassiveTreeDialog.Label(_properties, "Tamaño (×100):", 6, 24, 198, 18);
            // Shows the node diameter divided by 10, so the default "9" stands for a diameter of
            // 90.
            _scale = Field(_properties, "9", 6, 42, 100, 12);
            PassiveTreeDialog.Button(_properties, "−", 110, 40, 30, () => ChangeSize(-1));
            PassiveTreeDialog.Button(_properties, "+", 144, 40, 30, () => ChangeSize(1));
            PassiveTreeDialog.Label(_properties, "Añadir línea desde:", 6, 66, 198, 18);
            _from = Choice(_properties, 6, 84, 198);
            // Choosing a source adds a connection from it right away; the _loading guard matters
            // because LoadNode rebuilds this list and clears its selection.
            _from.SelectedItemChanged += (_, _) => { if (!_loading && _from.SelectedItem is int source) dialog.AddConnection(source); };
            _stats = PassiveTreeDialog.Label(_properties, "Estadísticas:", 6, 108, 198, 18);
            _stat = Choice(_properties, 6, 128, 106);
            foreach (Stat stat in PassiveTreeCodec.EditableStats) Item(_stat, stat, stat.ToString());
            // Defaults the stat picker to the first editable stat and sets the visible label to
            // match.
            _stat.SelectedItem = PassiveTreeCodec.EditableStats[0];
            _stat.SelectedLabel.Text = _stat.SelectedItem.ToString();
            _value = Field(_properties, "1", 116, 128, 54, 8);
            PassiveTreeDialog.Button(_properties, "+", 174, 126, 32, SetStat);
            PassiveTreeDialog.Button(_properties, "Editar estadísticas…", 6, 154, 200, () => StatWindow(false));
            PassiveTreeDialog.Button(_properties, "Eliminar nodo", 6, 181, 100, dialog.DeleteSelection);
            PassiveTreeDialog.Button(_properties, "Reglas…", 110, 181, 96, Rules);
            PassiveTreeDialog.Button(_properties, "Deshacer", 6, 208, 98, () => dialog.Edit(() => dialog.Draft.Undo(), false));
            PassiveTreeDialog.Button(_properties, "Rehacer", 108, 208, 98, () => dialog.Edit(() => dialog.Draft.Redo(), false));

            _decorative = Panel(this, 0, 340, 212, 140, Color.MediumPurple);
            PassiveTreeDialog.Label(_decorative, "Decorativo (Interface.zl)", 6, 4, 198, 18);
            PassiveTreeDialog.Label(_decorative, "Índice imagen:", 6, 25, 92, 18);
            _image = Field(_decorative, "289", 100, 23, 104, 12);
            PassiveTreeDialog.Label(_decorative, "Escala (×100):", 6, 49, 94, 18);
            _decorScale = Field(_decorative, "20", 100, 47, 104, 12);
            PassiveTreeDialog.Label(_decorative, "Rotación (°):", 6, 73, 94, 18);
            _rotation = Field(_decorative, "0", 100, 71, 104, 12);
            // Rebuilds the dialog only when Apply accepted the decoration fields; on a validation
            // error the status message is left in place.
            PassiveTreeDialog.Button(_decorative, "Aplicar", 6, 100, 74, () => { if (Apply()) dialog.Rebuild(false); });
            PassiveTreeDialog.Button(_decorative, "Eliminar", 84, 100, 120, dialog.DeleteDecoration);
            // Hidden at start; LoadNode shows it once a decoration index is selected.
            _decorative.Visible = false;
        }

        /// <summary>
        /// Only child controls count as hits. Empty areas of this dialog-sized panel therefore
        /// report no mouse-over, even though Layout stretches it over the whole dialog.
        /// </summary>
        public override bool IsMouseOver(Point point) => IsVisible && IsEnabled && Controls.Any(c => c.IsMouseOver(point));

        /// <summary>
        /// Stretches the overlay to the dialog and anchors both side boxes 220 px from the right
        /// edge, never left of x=8: a width of 1024 gives x=804, while a width of 150 gives 8.
        /// </summary>
        public void Layout()
        {
            Size = _dialog.Size;
            Location = Point.Empty;
            _properties.Location = new Point(Math.Max(8, Size.Width - 220), 94);
            _decorative.Location = new Point(Math.Max(8, Size.Width - 220), 340);
        }

        public void LoadNode()
        {
            _loading = true;
            _loaded = _dialog.Selected;
            PassiveTreeNode? node = _dialog.Tree.Find(_loaded);
            // A selected decoration takes precedence, so the node properties are hidden even when
            // a node is also selected.
            _properties.Visible = node != null && _dialog.DecorativeIndex < 0;
            _decorative.Visible = _dialog.DecorativeIndex >= 0;
            if (node != null)
            {
                _title.Text = _dialog.SelectionCount > 1 ? $"{_dialog.SelectionCount} nodos seleccionados" : $"Nodo {node.Id}";
                // Formats the diameter in the invariant culture with up to two decimals, e.g. a
                // diameter of 95 shows as "9.5".
                _scale.TextBox.Text = (node.Diameter / 10d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                // The items are copied with ToArray before disposal, so the ListBox.Controls
                // sequence is not enumerated while it changes. The list is then refilled with
                // every other node, and node 0 is labelled "Centro".
                foreach (DXListBoxItem item in _from.ListBox.Controls.OfType<DXListBoxItem>().ToArray()) item.Dispose();
                foreach (PassiveTreeNode source in _dialog.Tree.Nodes.Where(n => n.Id != _loaded))
                    Item(_from, source.Id, source.Id == 0 ? "Centro" : $"Nodo {source.Id}");
                // Resets the picker to a prompt; no connection is added here because _loading is
                // still true.
                _from.SelectedItem = null;
                _from.SelectedLabel.Text = "Seleccionar…";
                _stats.Text = $"Estadísticas: {node.Stats.Values.Count}";
            }
            // The index is checked against the decoration count, so a stale index leaves the
            // decoration fields as they were.
            if (_dialog.DecorativeIndex >= 0 && _dialog.DecorativeIndex < _dialog.Tree.Decorations.Count)
            {
                PassiveTreeDecoration value = _dialog.Tree.Decorations[_dialog.DecorativeIndex];
                _image.TextBox.Text = value.ImageIndex.ToString();
                _decorScale.TextBox.Text = value.ScalePercent.ToString();
                _rotation.TextBox.Text = value.Rotation.ToString();
            }
            _loading = false;
        }

        /// <summary>
        /// Returns true when there is nothing to write, and false only after a validation error has
        /// been reported through Status. The decoration path is tried first, mirroring the
        /// visibility rules in LoadNode.
        /// </summary>
        public bool Apply()
        {
            if (_loading || !_dialog.Editing) return true;
            try
            {
                if (_decorative.Visible && _dialog.DecorativeIndex >= 0)
                {
                    // Image 0–9999, scale 5–200 and rotation 0–360 are all parsed before Change
                    // runs, so one bad field leaves the draft untouched.
                    int image = Number(_image, 0, 9999), scale = Number(_decorScale, 5, 200), rotation = Number(_rotation, 0, 360);
                    _dialog.Draft.Change(t =>
                    {
                        PassiveTreeDecoration value = t.Decorations[_dialog.DecorativeIndex];
                        value.ImageIndex = image; value.ScalePercent = scale; value.Rotation = rotation;
                    });
                }
                else if (_properties.Visible && _loaded >= 0)
                {
                    // A comma is accepted as the decimal separator by turning it into a dot. The
                    // 2.4–30 range maps to diameters 24–300, the same bounds that ChangeSize
                    // clamps to.
                    if (!double.TryParse(_scale.TextBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double scale) || !double.IsFinite(scale) || scale is < 2.4 or > 30)
                        throw new ArgumentException("Tamaño: introduce un valor entre 2.4 y 30.");
                    // Multiplies by 10 and rounds to an integer, so "9.46" becomes 95. A node
                    // missing from the draft is skipped silently.
                    _dialog.Draft.Change(t => { PassiveTreeNode? node = t.Find(_loaded); if (node != null) node.Diameter = (int)Math.Round(scale * 10d); });
                }
                return true;
            }
            catch (ArgumentException ex)
            {
                _dialog.Status(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Commits any typed size first, then steps the diameter by 10 units (1.0 in the size
        /// field) within 24–300; for example, 295 + 10 is clamped to 300.
        /// </summary>
        private void ChangeSize(int delta)
        {
            if (!Apply()) return;
            _dialog.Edit(() => _dialog.Draft.Change(t =>
            {
                PassiveTreeNode? node = t.Find(_loaded);
                // Relies on _loaded naming a node that exists in the draft.
                node!.Diameter = Math.Clamp(node.Diameter + delta * 10, 24, 300);
            }), false);
        }

        private void SetStat()
        {
            // Values are limited to ±100000; a bad number is reported through Status rather than
            // thrown.
            try { if (_stat.SelectedItem is Stat stat) _dialog.SetStat(stat, Number(_value, -100000, 100000)); }
            catch (ArgumentException ex) { _dialog.Status(ex.Message); }
        }

        /// <summary>
        /// Offers copy, paste, duplicate and rotate entries when several nodes are selected, and
        /// connection and stat entries for a single node.
        /// </summary>
        public void Context(Point point, bool multiple)
        {
            ClosePopup();
            var items = multiple
                ? new[] { ("Copiar", (Action)_dialog.Copy), ("Pegar", _dialog.Paste), ("Duplicar", () => { _dialog.Copy(); _dialog.Paste(); }), ("Rotar 15°", () => _dialog.Rotate(15)), ("Rotar -15°", () => _dialog.Rotate(-15)) }
                : new[] { ("Conectar línea", (Action)_dialog.Connect), ("Conectar con centro", () => _dialog.AddConnection(0)), ("Añadir estadística", () => StatWindow(true)) };
            // Converts the point to panel coordinates by subtracting DisplayArea, then clamps so
            // the 160 px menu stays inside. The height is 22 px per entry plus 10, so three
            // entries give 76.
            _popup = Panel(this, Math.Clamp(point.X - DisplayArea.X, 0, Math.Max(0, Size.Width - 160)), Math.Clamp(point.Y - DisplayArea.Y, 0, Math.Max(0, Size.Height - items.Length * 22 - 10)), 160, items.Length * 22 + 10, Color.Gray);
            for (int i = 0; i < items.Length; i++)
            {
                // Copied into a local so each button's lambda captures its own entry rather than
                // the shared loop variable.
                var entry = items[i];
                // Closes the menu before running the action, so an action such as StatWindow can
                // open its own popup.
                PassiveTreeDialog.Button(_popup, entry.Item1, 4, 4 + 22 * i, 152, () => { ClosePopup(); entry.Item2(); }).Size = new Size(152, 20);
            }
        }

        public void ClosePopup()
        {
            _popup?.Dispose();
            _popup = null;
        }

        /// <summary>
        /// Opens a centred modal window with a title and a close button, replacing any open popup;
        /// Math.Max keeps it on the panel when the panel is smaller than the window.
        /// </summary>
        private DXControl Window(string title, int width, int height)
        {
            ClosePopup();
            _popup = Panel(this, Math.Max(0, (Size.Width - width) / 2), Math.Max(0, (Size.Height - height) / 2), width, height, Color.Gray);
            _popup.Modal = true;
            PassiveTreeDialog.Label(_popup, title, 8, 6, width - 44, 22);
            PassiveTreeDialog.Button(_popup, "×", width - 30, 3, 26, ClosePopup);
            return _popup;
        }

        private void StatWindow(bool add)
        {
            PassiveTreeNode? node = _dialog.Tree.Find(_dialog.Selected);
            // The centre node (id 0) gets no stat window.
            if (node == null || node.Id == 0) return;
            DXControl box = Window($"Estadísticas · Nodo {node.Id}", 330, 310);
            var list = new DXListBox { Parent = box, Location = new Point(8, 34), Size = new Size(314, 174), Border = true, BackColour = Color.Black };
            foreach (var pair in node.Stats.Values)
            {
                var item = new DXListBoxItem { Parent = list, Item = pair.Key };
                item.Label.Text = $"{pair.Key}: {pair.Value}";
            }
            var stat = Choice(box, 8, 220, 206);
            foreach (Stat item in PassiveTreeCodec.EditableStats) Item(stat, item, item.ToString());
            stat.SelectedItem = PassiveTreeCodec.EditableStats[0];
            stat.SelectedLabel.Text = stat.SelectedItem.ToString();
            DXTextBox value = Field(box, "1", 220, 220, 100, 8);
            // Selecting an existing stat in the list loads its key and current value into the
            // editor below.
            list.SelectedItemChanged += (_, _) =>
            {
                if (list.SelectedItem?.Item is Stat selected)
                {
                    stat.SelectedItem = selected;
                    stat.SelectedLabel.Text = selected.ToString();
                    value.TextBox.Text = node.Stats[selected].ToString();
                }
            };
            PassiveTreeDialog.Button(box, add ? "Añadir / cambiar" : "Guardar valor", 8, 260, 156, () =>
            {
                // Reopens the window after a change so the list shows the new values; Window
                // closes the old instance first.
                try { _dialog.SetStat((Stat)stat.SelectedItem!, Number(value, -100000, 100000)); StatWindow(false); }
                catch (ArgumentException ex) { _dialog.Status(ex.Message); }
            });
            // Removes a stat by setting its value to 0 through the same SetStat call.
            PassiveTreeDialog.Button(box, "Quitar estadística", 170, 260, 150, () => { _dialog.SetStat((Stat)stat.SelectedItem!, 0); StatWindow(false); });
        }

        private void Rules()
        {
            // Commits pending size text first; if it is invalid the rules window does not open.
            if (!Apply()) return;
            PassiveTreeNode? node = _dialog.Tree.Find(_dialog.Selected);
            if (node == null) return;
            DXControl box = Window($"Reglas · Nodo {node.Id}", 400, 456);
            PassiveTreeDialog.Label(box, "Nombre", 8, 32, 100, 20);
            DXTextBox name = Field(box, node.Name, 8, 54, 384, 64);
            PassiveTreeDialog.Label(box, "Descripción", 8, 82, 100, 20);
            DXTextBox description = Field(box, node.Description, 8, 104, 384, 512);
            // A negative ClassId is shown as "Anterior"; otherwise the class name of the tree is
            // shown.
            PassiveTreeDialog.Label(box, "Árbol independiente: " + (_dialog.Tree.ClassId < 0 ? "Anterior" : PassiveTreeClasses.Name((MirClass)_dialog.Tree.ClassId)), 8, 134, 384, 20);
            PassiveTreeDialog.Label(box, "Todos sus nodos pertenecen exclusivamente a esta raza. Cambia de árbol con el selector GM.", 8, 160, 384, 44, Color.Silver);
            PassiveTreeDialog.Label(box, "Coste", 8, 213, 100, 20);
            DXTextBox cost = Field(box, node.Cost.ToString(), 8, 236, 110);
            PassiveTreeDialog.Label(box, "Nivel mínimo", 136, 213, 115, 20);
            DXTextBox level = Field(box, node.MinimumLevel.ToString(), 136, 236, 110);
            var all = new DXCheckBox { Parent = box, Location = new Point(8, 270), Label = { Text = "Exigir todos los enlaces" }, Checked = node.RequireAllParents };
            var aura = new DXCheckBox { Parent = box, Location = new Point(210, 270), Label = { Text = "Aura" }, Checked = node.GrantsAura };
            PassiveTreeDialog.Label(box, "Imagen", 8, 299, 100, 20);
            DXComboBox art = Choice(box, 8, 322, 180);
            // Offers a fixed set of four image indices; the current artwork value is preselected
            // and its number shown.
            foreach (int value in new[] { 289, 293, 294, 295 }) Item(art, value, value.ToString());
            art.SelectedItem = node.Artwork; art.SelectedLabel.Text = node.Artwork.ToString();
            PassiveTreeDialog.Label(box, "Runa (0=sin; 1–26)", 204, 299, 184, 20);
            DXTextBox rune = Field(box, node.Rune.ToString(), 204, 322, 180);
            PassiveTreeDialog.Button(box, "Aplicar al borrador", 8, 364, 384, () =>
            {
                try
                {
                    // For a class-specific tree the node's class mask becomes that class's single
                    // bit, e.g. ClassId 2 gives 4; otherwise the node's existing mask is kept.
                    int mask = _dialog.Tree.ClassId < 0 ? node.Classes : 1 << _dialog.Tree.ClassId;
                    // Cost may be 0 only for the centre node and must be at least 1 for the
                    // others. The level must be 1–65535 and the rune 0–26.
                    int stoneCost = Number(cost, node.Id == 0 ? 0 : 1, 10000);
                    int required = Number(level, 1, ushort.MaxValue);
                    int stone = Number(rune, 0, 26);
                    string title = name.TextBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("Falta el nombre.");
                    _dialog.Edit(() => _dialog.Draft.Change(t =>
                    {
                        PassiveTreeNode item = t.Find(node.Id)!;
                        item.Name = title; item.Description = description.TextBox.Text;
                        // The centre node takes only name and description; its other rule fields
                        // stay unchanged.
                        if (item.Id != 0) { item.Classes = mask; item.Cost = stoneCost; item.MinimumLevel = required; item.RequireAllParents = all.Checked; item.GrantsAura = aura.Checked; item.Artwork = (int)art.SelectedItem!; item.Rune = stone; }
                    }), true);
                    ClosePopup();
                }
                catch (ArgumentException ex) { _dialog.Status(ex.Message); }
            });
            PassiveTreeDialog.Button(box, "Árbol: puntos / plantilla / vaciar…", 8, 402, 384, TreeRules);
        }

        /// <summary>
        /// Edits tree-wide values: maximum points (0–10000) and points per level (1–100).
        /// </summary>
        private void TreeRules()
        {
            DXControl box = Window("Árbol del servidor", 380, 252);
            PassiveTreeDialog.Label(box, "Máximo de puntos / puntos por nivel", 8, 34, 364, 22);
            DXTextBox max = Field(box, _dialog.Tree.MaximumPoints.ToString(), 8, 62, 172);
            DXTextBox per = Field(box, _dialog.Tree.PointsPerLevel.ToString(), 194, 62, 172);
            PassiveTreeDialog.Button(box, "Aplicar reglas", 8, 96, 358, () =>
            {
                try
                {
                    int m = Number(max, 0, 10000), n = Number(per, 1, 100);
                    _dialog.Edit(() => _dialog.Draft.Change(t => { t.MaximumPoints = m; t.PointsPerLevel = n; }), true);
                    ClosePopup();
                }
                catch (ArgumentException ex) { _dialog.Status(ex.Message); }
            });
            PassiveTreeDialog.Button(box, "Plantilla de esta raza (sin estadísticas)", 8, 136, 358, () =>
                PassiveTreeDialog.Confirm("¿Reemplazar este borrador por la rama original de su raza? No cambia el servidor hasta Guardar.",
                    () => { _dialog.Edit(() => _dialog.Draft.Change(PassiveTreeReferenceLayout.Apply), true); ClosePopup(); _dialog.CentreTree(); }));
            PassiveTreeDialog.Button(box, "Vaciar: dejar solo el centro", 8, 176, 358, () =>
                PassiveTreeDialog.Confirm("¿Vaciar el borrador? No cambia el servidor hasta Guardar.",
                    () => { _dialog.Edit(_dialog.Draft.Clear, true); ClosePopup(); _dialog.CentreTree(); }));
            PassiveTreeDialog.Label(box, "Guardar publica. Cargar descarta el borrador tras confirmar.", 8, 216, 364, 30, Color.Silver);
        }

        /// <summary>
        /// Dark, nearly opaque (alpha 240) bordered container used for the toolbar, side boxes and
        /// popups.
        /// </summary>
        private static DXControl Panel(DXControl parent, int x, int y, int width, int height, Color border)
            => new() { Parent = parent, Location = new Point(x, y), Size = new Size(width, height), DrawTexture = true, BackColour = Color.FromArgb(240, 45, 42, 40), Border = true, BorderColour = border };

        /// <summary>
        /// Single-line field with a fixed height of 22; max caps the input length and defaults to
        /// 12 characters.
        /// </summary>
        private static DXTextBox Field(DXControl parent, string text, int x, int y, int width, int max = 12)
            => new() { Parent = parent, Location = new Point(x, y), Size = new Size(width, 22), MaxLength = max, TextBox = { Text = text }, Border = true };

        private static DXComboBox Choice(DXControl parent, int x, int y, int width)
            => new() { Parent = parent, Location = new Point(x, y), Size = new Size(width, 22), NormalHeight = 22, DropDownHeight = 170 };

        /// <summary>
        /// Adds an entry whose Item carries the value read back through SelectedItem.
        /// </summary>
        private static void Item(DXComboBox box, object value, string text)
            => new DXListBoxItem { Parent = box.ListBox, Item = value, Label = { Text = text } };

        /// <summary>
        /// Parses an integer and enforces an inclusive range. On failure it throws an
        /// ArgumentException naming the range, which the callers catch and show through Status.
        /// </summary>
        private static int Number(DXTextBox box, int min, int max)
        {
            if (!int.TryParse(box.TextBox.Text, out int value) || value < min || value > max) throw new ArgumentException($"Introduce un número entre {min} y {max}.");
            return value;
        }
    }
}
