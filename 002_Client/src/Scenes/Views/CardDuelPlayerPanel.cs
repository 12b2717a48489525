/*
 * Shows one duellist's HUD: frame art, a portrait frame, a portrait, and role, name and life-point
 * labels, with the bounds and alignment mirrored when portraitOnRight is true. SetState pushes the
 * text and the active flag. The TargetHighlight and ValidTarget setters and ClearHighlights all
 * feed UpdateVisualState, which passes a highlight role and a brightness value to the three art
 * controls. OnAfterDraw then draws either the highlight painter's outline or, when no highlight
 * role applies, a layered octagonal glow. The frame's DrawImageChanged event also calls
 * UpdateVisualState.
 */
using Client.Controls;
using Client.Envir;
using Library.CardDuel;
using Shared.Rendering;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Scenes.Views;

public sealed class CardDuelPlayerPanel : DXControl
{
    private readonly CardDuelArtControl _frameImage;
    private readonly DXLabel _nameLabel;
    private readonly DXLabel _lifePointsLabel;
    private readonly DXLabel _roleLabel;
    private readonly CardDuelArtControl _portraitFrameImage, _portraitImage;
    private bool _active;
    private bool _validTarget;
    private bool _targetHighlight;

    /// <summary>
    /// Both highlight setters do nothing when the value is unchanged. CurrentHighlight ranks Target
    /// above Available.
    /// </summary>
    internal bool TargetHighlight
    {
        get => _targetHighlight;
        set
        {
            if (_targetHighlight == value)
                return;
            _targetHighlight = value;
            UpdateVisualState();
        }
    }

    public bool ValidTarget
    {
        get => _validTarget;
        set
        {
            if (_validTarget == value) return;
            _validTarget = value;
            UpdateVisualState();
        }
    }

    /// <summary>
    /// portraitOnRight selects the mirrored bounds, the player or opponent portrait index, and
    /// right-aligned text.
    /// </summary>
    public CardDuelPlayerPanel(bool portraitOnRight)
    {
        Size = new Size(CardDuelLayout.PlayerPanelWidth, CardDuelLayout.PlayerPanelHeight);
        Border = false;
        BorderSize = 2F;
        BorderColour = Color.Transparent;
        DrawTexture = false;
        BackColour = Color.Transparent;
        IsControl = true;
        PassThrough = false;

        _frameImage = new CardDuelArtControl(CardDuelLayout.HudMasterImageIndex, CardDuelLayout.PlayerPanelArtSize)
        {
            Parent = this,
            Location = Point.Empty
        };
        _frameImage.RefreshAsset();

        var portraitFrame = CardDuelLayout.HudPortraitFrameBounds(portraitOnRight);
        _portraitFrameImage = new CardDuelArtControl(CardDuelLayout.PortraitFrameMasterImageIndex, portraitFrame.Size) { Parent = this, Location = portraitFrame.Location };
        var portrait = CardDuelLayout.HudPortraitBounds(portraitOnRight);
        _portraitImage = new CardDuelArtControl(portraitOnRight ? CardDuelLayout.PlayerPortraitMasterImageIndex : CardDuelLayout.OpponentPortraitMasterImageIndex, portrait.Size) { Parent = this, Location = portrait.Location };

        var nameBounds = CardDuelLayout.HudNameBounds(portraitOnRight);
        var roleBounds = CardDuelLayout.HudRoleBounds(portraitOnRight);
        var lifeBounds = CardDuelLayout.HudLifePointsBounds(portraitOnRight);
        _roleLabel = CreateLabel(roleBounds.Location, roleBounds.Size, Color.FromArgb(200, 200, 194), 11F, FontStyle.Regular);
        _nameLabel = CreateLabel(nameBounds.Location, nameBounds.Size, Color.FromArgb(239, 230, 214), 15F, FontStyle.Regular);
        _lifePointsLabel = CreateLabel(lifeBounds.Location, lifeBounds.Size, Color.FromArgb(255, 232, 180), 23F, FontStyle.Regular);
        // Keeps the highlight role and brightness in step with the frame whenever the frame's
        // image drawing state changes.
        _frameImage.DrawImageChanged += (_, _) => UpdateVisualState();
        if (portraitOnRight)
        {
            _nameLabel.DrawFormat = _lifePointsLabel.DrawFormat = TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            // The role label copies the name label's format, so all three labels become
            // right-aligned with an ellipsis.
            _roleLabel.DrawFormat = _nameLabel.DrawFormat;
        }
    }

    /// <summary>
    /// The name font is refitted only when the text changes, which avoids creating and measuring
    /// fonts on every call.
    /// </summary>
    public void SetState(string role, string name, int lifePoints, bool active)
    {
        _roleLabel.LocalizedText = role;
        if (_nameLabel.Text != name)
        {
            _nameLabel.LocalizedText = name;
            FitNameFont();
        }
        SetDisplayedLifePoints(lifePoints);
        _active = active;
        UpdateVisualState();
    }

    internal void SetDisplayedLifePoints(int lifePoints) => _lifePointsLabel.LocalizedText = CardDuelLayout.FormatLifePoints(lifePoints);

    /// <summary>
    /// Tries sizes from 15pt down to 10pt in 0.5pt steps, eleven sizes in all, and keeps the first
    /// that fits the label in both width and height. At 10pt the font is kept even if it overflows.
    /// For example, if 15pt is too wide but 14.5pt fits, 14.5pt is used. Each rejected font is
    /// disposed, and the old font is disposed only after the new one is assigned.
    /// </summary>
    private void FitNameFont()
    {
        for (var size = 15F; size >= 10F; size -= .5F)
        {
            var font = new Font("Georgia", CEnvir.FontSize(size), FontStyle.Regular);
            var measured = TextRenderer.MeasureText(_nameLabel.Text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.SingleLine);
            // The exact comparison with 10F works because subtracting 0.5 from 15 is exact in
            // binary floating point.
            if ((measured.Width <= _nameLabel.Size.Width && measured.Height <= _nameLabel.Size.Height) || size == 10F)
            {
                var old = _nameLabel.Font;
                _nameLabel.Font = font;
                old?.Dispose();
                return;
            }
            font.Dispose();
        }
    }

    /// <summary>
    /// Writes the fields directly instead of using the setters, so the visual state is refreshed
    /// once rather than up to three times.
    /// </summary>
    public void ClearHighlights()
    {
        _active = false;
        _validTarget = false;
        _targetHighlight = false;
        UpdateVisualState();
    }

    /// <summary>
    /// A disabled panel always gets None. Otherwise Target outranks Available.
    /// </summary>
    private CardDuelHighlight CurrentHighlight => !IsEnabled ? CardDuelHighlight.None
        : _targetHighlight ? CardDuelHighlight.Target
        : _validTarget ? CardDuelHighlight.Available
        : CardDuelHighlight.None;

    private void UpdateVisualState()
    {
        Border = false;
        var boldArtworkLight = CardDuelLayout.HudArtworkLight(_active);
        // Must run after every flag change, because parent caching is turned off whenever the
        // current highlight style is animated.
        CacheInParent = !CardDuelHighlightStyle.Animated(CurrentHighlight);
        if (_frameImage != null)
            _frameImage.HighlightRole = CurrentHighlight;
        if (_portraitFrameImage != null)
            _portraitFrameImage.HighlightRole = CurrentHighlight;
        if (_portraitImage != null)
            _portraitImage.HighlightRole = CurrentHighlight;
        if (_frameImage != null)
            _frameImage.BrightnessBoost = boldArtworkLight;
        if (_portraitFrameImage != null)
            _portraitFrameImage.BrightnessBoost = boldArtworkLight;
        if (_portraitImage != null)
            _portraitImage.BrightnessBoost = boldArtworkLight;
    }

    protected override void OnAfterDraw()
    {
        base.OnAfterDraw();
        if (CurrentHighlight != CardDuelHighlight.None)
        {
            var target = CardDuelLayout.HudHighlightBounds;
            // HudHighlightBounds is in local coordinates; offsetting it by DisplayArea gives the
            // drawing position.
            target.Offset(DisplayArea.Location);
            CardDuelHighlightPainter.Draw(target, CurrentHighlight);
            return;
        }
        // This point is reached only when CurrentHighlight is None. An enabled panel with
        // _validTarget already yields Available, so here the red glow applies only while the panel
        // is disabled; otherwise the gold glow marks the active player.
        if (!_validTarget && !_active) return;

        // The previous line width is restored in finally, so later drawing keeps its width even if
        // drawing here throws.
        var oldWidth = RenderingPipelineManager.GetLineWidth();
        var area = CardDuelLayout.HudHighlightBounds;
        area.Offset(DisplayArea.Location);
        var colour = _validTarget ? Color.FromArgb(255, 91, 76) : Color.FromArgb(255, 210, 106);
        try
        {
            // Three passes are drawn from wide and faint to thin and strong, with alpha 24, 48 and
            // then 120. Corner accents are drawn last at alpha 245.
            RenderingPipelineManager.SetLineWidth(6F);
            DrawGlow(area, Color.FromArgb(24, colour));
            RenderingPipelineManager.SetLineWidth(3F);
            DrawGlow(area, Color.FromArgb(48, colour));
            RenderingPipelineManager.SetLineWidth(1F);
            DrawGlow(area, Color.FromArgb(120, colour));
            DrawCornerAccents(area, Color.FromArgb(245, colour));
        }
        finally { RenderingPipelineManager.SetLineWidth(oldWidth); }
    }

    /// <summary>
    /// Draws a closed octagon whose corners are cut by 12 pixels; the ninth point repeats the first
    /// to close it. For example, the area (0,0,100,50) gives (12,0), (88,0), (100,12), (100,38),
    /// (88,50), (12,50), (0,38), (0,12) and back to (12,0).
    /// </summary>
    private static void DrawGlow(Rectangle area, Color colour)
    {
        const int inset = 12;
        RenderingPipelineManager.DrawLine([
            new LinePoint(area.Left + inset, area.Top),
            new LinePoint(area.Right - inset, area.Top),
            new LinePoint(area.Right, area.Top + inset),
            new LinePoint(area.Right, area.Bottom - inset),
            new LinePoint(area.Right - inset, area.Bottom),
            new LinePoint(area.Left + inset, area.Bottom),
            new LinePoint(area.Left, area.Bottom - inset),
            new LinePoint(area.Left, area.Top + inset),
            new LinePoint(area.Left + inset, area.Top)], colour);
    }

    /// <summary>
    /// At each of the four corners, draws a bracket that runs along the edge from 30 pixels in to
    /// 12 pixels in, crosses the corner diagonally, and runs out to 30 pixels along the other edge.
    /// The direction signs flip on the right and bottom sides so every stroke points inward.
    /// </summary>
    private static void DrawCornerAccents(Rectangle area, Color colour)
    {
        const int accent = 12;
        foreach (var right in new[] { false, true })
        foreach (var bottom in new[] { false, true })
        {
            var x = right ? area.Right : area.Left;
            var y = bottom ? area.Bottom : area.Top;
            var horizontalDirection = right ? -1 : 1;
            var verticalDirection = bottom ? -1 : 1;
            RenderingPipelineManager.DrawLine([
                new LinePoint(x + horizontalDirection * 30, y),
                new LinePoint(x + horizontalDirection * accent, y),
                new LinePoint(x, y + verticalDirection * accent),
                new LinePoint(x, y + verticalDirection * 30)], colour);
        }
    }

    /// <summary>
    /// Every label uses outlined Georgia text and has no horizontal alignment flag; only the
    /// mirrored layout changes that alignment afterwards.
    /// </summary>
    private DXLabel CreateLabel(Point location, Size size, Color colour, float fontSize, FontStyle style) => new()
    {
        Parent = this,
        Location = location,
        Size = size,
        AutoSize = false,
        ForeColour = colour,
        Outline = true,
        OutlineColour = Color.Black,
        Font = new Font("Georgia", CEnvir.FontSize(fontSize), style),
        DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis,
        IsControl = false
    };
}
