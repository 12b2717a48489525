/*
 * Draws one interface-library image centred in the control, scaled to fit but never beyond 1.6
 * times. When Ghost is set the image is drawn greyed out, and each successful draw extends the
 * image's cache lifetime.
 */
using Client.Controls;
using Client.Envir;
using Shared.Rendering;
using System.Drawing;

namespace Client.Scenes.Views;

sealed class AlchemyIcon : DXControl
{
    internal bool Ghost;
    /// <summary>
    /// Stays -1 to draw nothing.
    /// </summary>
    internal int ImageIndex = -1;

    internal AlchemyIcon()
    {
        Border = IsControl = DrawTexture = false;
        PassThrough = true;
    }

    protected override void DrawControl()
    {
        if (ImageIndex < 0 || !CEnvir.LibraryList.TryGetValue(Library.LibraryFile.Interface, out MirLibrary library))
        {
            return;
        }
        if (!library.TryGetTexture(ImageIndex, Shared.Envir.ImageType.Image, out MirImage image, out RenderTexture texture, out Rectangle? offset))
        {
            return;
        }
        // Fitting and centring use only the visible part of the image, so transparent margins
        // don't shrink or shift it.
        Rectangle bounds = image.GetVisibleBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        const float maximumScale = 1.6F;
        Point offsetLocation = offset?.Location ?? Point.Empty;
        Rectangle source = new(offsetLocation.X + bounds.X, offsetLocation.Y + bounds.Y, bounds.Width, bounds.Height);
        // For a 40x40 control and 20x10 visible bounds, min(2, 4) = 2 is capped to 1.6, which
        // places the image at offset (4, 12).
        float scale = Math.Min(maximumScale, Math.Min((float)Size.Width / bounds.Width, (float)Size.Height / bounds.Height));
        Point location = new(DisplayArea.X + (Size.Width - (int)(bounds.Width * scale)) / 2,
            DisplayArea.Y + (Size.Height - (int)(bounds.Height * scale)) / 2);
        if (Ghost)
        {
            RenderingPipelineManager.EnableGrayscaleEffect();
        }
        // The finally block turns the grayscale effect off even when presenting throws.
        try
        {
            PresentTexture(texture, source, Parent,
                new Rectangle(location, bounds.Size), Ghost ? Color.FromArgb(150, 150, 150) : Color.White, this,
                scale: scale, smooth: true);
        }
        finally
        {
            if (Ghost)
            {
                RenderingPipelineManager.DisableSpriteShaderEffect();
            }
        }
        // Each successful draw pushes the image's expiry forward by the configured cache duration.
        image.ExpireTime = CEnvir.Now + Config.CacheDuration;
    }
}
