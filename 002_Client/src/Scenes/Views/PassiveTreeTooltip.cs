/*
 * Tooltip for a passive node: a header strip with the title, the type and a right-aligned,
 * coloured state, then a separator, the bonus text, the description and a cost and requirements
 * block. SetContent sets the texts, measures the bonus and description with TextRenderer at the
 * 282-pixel wrap width, stacks the labels from those heights, and finally resizes the tooltip to
 * fit. The whole control and its children are pass-through, so hovering over the tooltip never
 * takes the mouse away from the tree beneath it.
 */
using System.Windows.Forms;

namespace Client.Scenes.Views;

internal sealed class PassiveTreeTooltip : DXControl
{
    private readonly DXLabel _title, _type, _state, _bonus, _description, _meta;
    private readonly DXControl _separator, _header;

    public PassiveTreeTooltip()
    {
        Size = new(306, 204);
        BackColour = Color.FromArgb(255, 6, 8, 13);
        DrawTexture = true;
        Border = true;
        BorderColour = Color.FromArgb(225, 151, 112, 55);
        PassThrough = true;
        CacheInParent = false;

        _header = new DXControl
        {
            Parent = this,
            Location = new(1, 1),
            Size = new(304, 31),
            BackColour = Color.FromArgb(245, 13, 16, 25),
            DrawTexture = true,
            Border = true,
            BorderColour = Color.FromArgb(110, 151, 112, 55),
            PassThrough = true
        };
        _title = Label(10, 7, 286, 22, Color.FromArgb(255, 231, 190, 101), 10F, true);
        _type = Label(10, 29, 170, 18, Color.FromArgb(200, 166, 169, 173), 7F, false);
        _state = Label(180, 29, 116, 18, Color.White, 7F, true, true);
        _separator = new DXControl
        {
            Parent = this,
            Location = new(10, 50),
            Size = new(286, 1),
            BackColour = Color.FromArgb(150, 151, 112, 55),
            DrawTexture = true,
            PassThrough = true
        };
        // The starting positions and heights of the bonus, description and meta labels are
        // replaced on each SetContent call.
        _bonus = Label(12, 57, 282, 51, Color.FromArgb(238, 208, 235, 225), 8F, true);
        _description = Label(12, 110, 282, 34, Color.FromArgb(225, 205, 205, 205), 7F, false);
        _meta = Label(12, 150, 282, 44, Color.FromArgb(215, 184, 185, 188), 7F, false);
    }

    public void SetContent(string title, string type, string bonus,
        string description, string cost, string requirements,
        string state, Color stateColour)
    {
        _title.Text = title;
        _type.Text = type;
        _state.Text = state;
        _state.ForeColour = stateColour;
        _bonus.Text = bonus;
        _description.Text = description;
        // Cost and requirements share one label, on two lines.
        _meta.Text = "Coste: " + cost + "\nRequiere: " + requirements;

        // The measured height plus 8 pixels of padding, never less than 36; e.g. text 40 pixels
        // tall gives 48.
        int bonusHeight = Math.Max(36, TextRenderer.MeasureText(bonus, _bonus.Font,
            new(282, 800), System.Windows.Forms.TextFormatFlags.WordBreak
                | System.Windows.Forms.TextFormatFlags.NoPrefix).Height + 8);
        _bonus.Size = new(282, bonusHeight);
        int descriptionHeight = Math.Max(34, TextRenderer.MeasureText(description, _description.Font,
            new(282, 400), System.Windows.Forms.TextFormatFlags.WordBreak
                | System.Windows.Forms.TextFormatFlags.NoPrefix).Height + 6);
        // The bonus starts at y 57, so 65 + bonusHeight leaves an 8-pixel gap below it; a bonus
        // height of 48 puts the description at y 113.
        _description.Location = new(12, 65 + bonusHeight);
        _description.Size = new(282, descriptionHeight);
        // Meta keeps its fixed height of 44 and sits 8 pixels below the description.
        _meta.Location = new(12, _description.Location.Y + descriptionHeight + 8);
        // Continuing the example, a description at 113 with height 34 puts meta at 155, so the
        // tooltip becomes 155 + 44 + 12 = 211 pixels tall.
        Size = new(306, _meta.Location.Y + _meta.Size.Height + 12);
    }

    /// <summary>
    /// Outlined labels, centred vertically, with optional right alignment used for the state text.
    /// </summary>
    private DXLabel Label(int x, int y, int width, int height, Color colour,
        float size, bool bold, bool right = false) => new()
    {
        Parent = this,
        Location = new(x, y),
        Size = new(width, height),
        AutoSize = false,
        ForeColour = colour,
        Outline = true,
        OutlineColour = Color.Black,
        Font = new(Envir.Config.FontName, Envir.CEnvir.FontSize(size),
            bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
        DrawFormat = (right ? System.Windows.Forms.TextFormatFlags.Right : 0)
            | System.Windows.Forms.TextFormatFlags.VerticalCenter
            | System.Windows.Forms.TextFormatFlags.WordBreak
            | System.Windows.Forms.TextFormatFlags.NoPrefix,
        PassThrough = true,
        CacheInParent = false
    };
}
