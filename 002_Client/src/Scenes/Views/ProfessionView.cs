/*
 * Provides three self-painting controls for the profession window: a gem portrait drawn from a
 * library image, a navigation button used both for profession rows and for the close button, and
 * an experience progress bar. The button and the bar paint themselves with GDI+ into a cached
 * render texture and present it every draw. They repaint only when their visual state, fraction or
 * size changes; OnSizeChanged discards the texture so the next draw rebuilds it at the new size.
 * Property setters compare before storing, and they invalidate the parent's cached child rendering
 * only on a real change.
 */
using System;
using System.Drawing;
using Client.Controls;
using Client.Envir;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

/// <summary>Paints a profession portrait from the profession-gem library at the given image index.
/// A negative or missing index paints nothing.</summary>
internal sealed class ProfessionGemPortrait : DXControl
{
    internal int ImageIndex
    {
        get
        {
            return _imageIndex;
        }
        set
        {
            // Setting the same index does not invalidate the parent's cache.
            if (_imageIndex == value) return;

            _imageIndex = value;
            InvalidateParentChildCache();
        }
    }
    private int _imageIndex = -1;

    internal ProfessionGemPortrait()
    {
        Border = IsControl = false;
        DrawTexture = false;
        PassThrough = true;
    }

    protected override void DrawControl()
    {
        if (ImageIndex < 0 || !CEnvir.LibraryList.TryGetValue(Library.LibraryFile.ProfAdvGem, out MirLibrary library) ||
            !library.TryGetTexture(ImageIndex, ImageType.Image, out MirImage image, out RenderTexture texture, out Rectangle? source))
            return;

        // The source libraries frequently include transparent or decorative padding. Measuring the
        // painted silhouette keeps every variant centred within the portrait.
        Rectangle visible = image.GetVisibleBounds();
        if (visible.Width <= 0 || visible.Height <= 0)
            return;

        Point frameOrigin = source?.Location ?? Point.Empty;
        // Uniform fit of the visible area into the control. For example, a 92×36 silhouette in a
        // 46×36 portrait gives scale 0.5, drawn 46×18 and offset 9 pixels down.
        float scale = Math.Min((float)Size.Width / visible.Width, (float)Size.Height / visible.Height);
        var destination = new Point(DisplayArea.X + (Size.Width - (int)(visible.Width * scale)) / 2,
            DisplayArea.Y + (Size.Height - (int)(visible.Height * scale)) / 2);

        // The source rectangle is the visible area offset by the frame's position inside the
        // shared texture.
        PresentTexture(texture, new Rectangle(frameOrigin.X + visible.X, frameOrigin.Y + visible.Y,
            visible.Width, visible.Height), Parent, new Rectangle(destination, visible.Size),
            Color.White, this, scale: scale);
        // Each paint pushes the image's cache expiry forward, so images stay loaded while they are
        // drawn.
        image.ExpireTime = CEnvir.Now + Config.CacheDuration;
    }
}

internal sealed class ProfessionNavigation : DXButton
{
    private int _state = -1;
    private bool _active;
    private RenderTexture _texture;

    /// <summary>
    /// -1 is the close button. Non-negative values index the ProfessionPresentation name, subtitle
    /// and description tables.
    /// </summary>
    internal int Kind { get; }
    internal Library.ClientProfessionInfo Data { get; set; }
    internal bool Active
    {
        get
        {
            return _active;
        }
        set
        {
            if (_active == value) return;

            _active = value;
            InvalidateParentChildCache();
        }
    }

    internal ProfessionNavigation(int kind, Rectangle bounds)
    {
        Kind = kind;
        FixedSize = true;
        DrawTexture = DrawImage = PixelDetect =
            Border = UseOffSet = false;
        Location = bounds.Location;
        Size = bounds.Size;
        Label.Visible = false;

        // Kind -1 gets only a "×" glyph and none of the profession labels.
        if (kind < 0)
        {
            ProfessionDialog.Label(this, "×", new Rectangle(1, 0, 33, 34), 20F,
                ProfessionAppearance.Ink, false, true, true);
            return;
        }

        // Kind 2's name uses a smaller font and wraps, matching the heading treatment in
        // ProfessionDialog.Select.
        ProfessionDialog.Label(this, ProfessionPresentation.Names[kind], new Rectangle(72, 5, 154, 31),
            kind == 2 ? 10.5F : 14F, ProfessionAppearance.Ink, kind == 2, false, true)
            .SetLocalizedTextKey("profession." + kind, ProfessionPresentation.Names[kind]);
        ProfessionDialog.Label(this, ProfessionPresentation.Subtitles[kind], new Rectangle(73, 33, 151, 23),
            9F, ProfessionAppearance.Ink, false, false, false);
        ProfessionDialog.Label(this, "APRENDIDA",
            new Rectangle(73, 55, 151, 20), 8F, ProfessionAppearance.Jade, false, false, false);
    }

    protected override void DrawControl()
    {
        // Packs the visual state into bits: active = 1, hovered = 2, pressed = 4. A hovered active
        // row is therefore 3, and any change of this value triggers a repaint.
        int state = (_active ? 1 : 0)
                    | (MouseControl == this ? 2 : 0)
                    | (Pressed ? 4 : 0);

        if (!_texture.IsValid || _state != state)
        {
            if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
            _texture = RenderingPipelineManager.CreateTexture(Size);
            using (TextureLock textureLock = RenderingPipelineManager.LockTexture(_texture))
            using (var bitmap = new Bitmap(Size.Width, Size.Height, textureLock.Pitch,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb, textureLock.DataPointer))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Painting uses the design size of the close button or a row, and the transform
                // stretches it to the current scaled size.
                Size logical = Kind < 0 ? new Size(36, 36) : new Size(233, 76);
                graphics.ScaleTransform(
                    (float)Size.Width / logical.Width,
                    (float)Size.Height / logical.Height);
                ProfessionAppearance.DrawNavigation(graphics, logical, Kind, _active,
                    MouseControl == this, Pressed);
                _state = state;
            }
        }

        PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
    }

    public override void OnSizeChanged(Size oldValue, Size newValue)
    {
        base.OnSizeChanged(oldValue, newValue);
        DisposeTexture();
    }

    public override void DisposeTexture()
    {
        if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
        _texture = default;
        // -1 never equals a packed state, which forces a repaint on the next draw.
        _state = -1;
        base.DisposeTexture();
    }
}

internal sealed class ProfessionProgress : DXControl
{
    private double _painted = -1;
    private double _fraction;
    private RenderTexture _texture;

    internal double Fraction
    {
        get
        {
            return _fraction;
        }
        set
        {
            // The value is clamped to 0..1 before comparison, so any input outside that range is
            // stored as the nearest bound.
            value = Math.Clamp(value, 0, 1);
            if (value == _fraction) return;

            _fraction = value;
            InvalidateParentChildCache();
        }
    }

    internal ProfessionProgress()
    {
        Border = IsControl = false;
        DrawTexture = false;
        PassThrough = true;
    }

    protected override void DrawControl()
    {
        // An empty bar draws nothing at all, and no texture is created for it.
        if (_fraction <= 0) return;

        // The texture is repainted only when the fraction differs from the one last painted. -1
        // marks "never painted", since clamped fractions are never negative.
        if (!_texture.IsValid || _painted != _fraction)
        {
            if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
            _texture = RenderingPipelineManager.CreateTexture(Size);
            using (TextureLock textureLock = RenderingPipelineManager.LockTexture(_texture))
            using (var bitmap = new Bitmap(Size.Width, Size.Height, textureLock.Pitch,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb, textureLock.DataPointer))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                ProfessionAppearance.DrawProgress(graphics, Size, _fraction);
                _painted = _fraction;
            }
        }

        PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
    }

    public override void OnSizeChanged(Size oldValue, Size newValue)
    {
        base.OnSizeChanged(oldValue, newValue);
        DisposeTexture();
    }

    public override void DisposeTexture()
    {
        if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
        _texture = default;
        _painted = -1;
        base.DisposeTexture();
    }
}
