/*
 * Side panel that shows passive bonus lines ten per page, with previous and next buttons, a points
 * summary and a reset button. The owner calls Update with the full list and the point counts;
 * Update clamps the current page, and RefreshPage fills the text and sets the navigation controls.
 * The reset button starts disabled until the owner sets ResetEnabled. Every label is pass-through,
 * so mouse input reaches the panel and its buttons.
 */
namespace Client.Scenes.Views;

internal sealed class PassiveTreeSummaryPanel : DXControl
{
    private readonly DXLabel _stats, _points, _page;
    private readonly DXButton _reset, _previous, _next;
    private List<string> _entries = [];
    private int _index;
    private const int PageRows = 10;

    public PassiveTreeSummaryPanel(Action reset)
    {
        Size = new(264, 344);
        BackColour = Color.FromArgb(255, 10, 14, 19);
        DrawTexture = true;
        Border = true;
        BorderColour = Color.FromArgb(133, 108, 65);
        CacheInParent = false;
        Label("BONIFICACIONES PASIVAS", 14, 14, 236, 26,
            Color.FromArgb(235, 204, 146), 10F, true);
        Label("Tu progreso · cada elección cuenta", 14, 42, 236, 20,
            Color.FromArgb(155, 165, 168), 8F, false);
        _stats = Label("", 14, 80, 236, 180,
            Color.FromArgb(220, 225, 217), 9F, false);
        _points = Label("", 14, 265, 236, 22,
            Color.FromArgb(239, 200, 116), 9F, true);
        _page = Label("", 88, 239, 88, 20,
            Color.FromArgb(163, 173, 179), 8F, false);
        // The buttons move _index without any check of their own; RefreshPage clamps it back into
        // range, so an index can never stay past either end.
        _previous = Button("‹", 14, 237, 32, () => { _index--; RefreshPage(); });
        _next = Button("›", 218, 237, 32, () => { _index++; RefreshPage(); });
        _reset = Button("REINICIAR PUNTOS", 48, 302, 168, reset);
        _reset.Enabled = false;
    }

    public bool ResetEnabled { set => _reset.Enabled = value; }

    public void Update(List<string> entries, int available, int spent)
    {
        _entries = entries;
        // Keeps the current page across updates where possible: with 25 entries the last page
        // index is (25-1)/10 = 2, so an index of 4 drops to 2, and an empty list gives 0.
        _index = Math.Min(_index, Math.Max(0, (_entries.Count - 1) / PageRows));
        // The total of 63 is fixed in the text.
        _points.Text = $"{available} disponibles  ·  {spent}/63 usados";
        RefreshPage();
    }

    private void RefreshPage()
    {
        // Ceiling division that never gives fewer than one page: 0 entries gives 1 page and 25
        // entries give 3.
        int pages = Math.Max(1, (_entries.Count + PageRows - 1) / PageRows);
        _index = Math.Clamp(_index, 0, pages - 1);
        // An empty list shows a prompt in place of bonus lines.
        _stats.Text = _entries.Count == 0 ? "Elige un nodo iluminado\npara comenzar tu camino."
            : string.Join("\n", _entries.Skip(_index * PageRows).Take(PageRows));
        _page.Text = $"{_index + 1} / {pages}";
        // Paging controls are hidden entirely when everything fits on a single page.
        _next.Visible = _previous.Visible = _page.Visible = pages > 1;
        _previous.Enabled = _index > 0;
        _next.Enabled = _index < pages - 1;
    }

    private DXButton Button(string text, int x, int y, int width, Action action)
    {
        DXButton button = new()
        {
            Parent = this,
            Location = new(x, y),
            Size = new(width, 24),
            LabelStyle = ButtonLabelStyle.Gold,
            Label = { Text = text }
        };
        // Only left clicks run the action.
        button.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) action(); };
        return button;
    }

    /// <summary>
    /// Builds a fixed-size, word-wrapped label that passes the mouse through to the panel.
    /// </summary>
    private DXLabel Label(string text, int x, int y, int width, int height, Color colour, float size, bool bold) => new()
    {
        Parent = this,
        Text = text,
        Location = new(x, y),
        Size = new(width, height),
        AutoSize = false,
        ForeColour = colour,
        Font = new("Segoe UI", Envir.CEnvir.FontSize(size),
            bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
        DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak
            | System.Windows.Forms.TextFormatFlags.NoPrefix,
        PassThrough = true
    };
}
