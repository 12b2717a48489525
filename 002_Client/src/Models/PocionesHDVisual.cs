/*
 * Replaces the sprite of one NPC body (image and shape 1, frames 100 to 103) with a larger artwork
 * image from the GameObjects library, placed over the spot the original frame covers. TryLayout is
 * the shared gate. It checks the NPC and its original frame size, finds and size-checks the
 * artwork once, then returns the artwork source rectangle and its screen rectangle. TryDraw and
 * TryMouseOver both start with it, and a false result means the replacement does not apply.
 */
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Models;

internal static class PocionesHDVisual
{
    /// <summary>
    /// Per-frame source rectangles in the artwork, indexed by BodyFrame minus 100, like the three
    /// arrays below.
    /// </summary>
    private static readonly Rectangle[] Samples =
    [
        new(14, 26, 78, 222),
        new(21, 27, 80, 220),
        new(21, 25, 75, 227),
        new(25, 28, 77, 220),
    ];

    /// <summary>
    /// Body bounds inside the artwork, and below them inside the original frame; TryLayout aligns
    /// one onto the other.
    /// </summary>
    private static readonly Rectangle[] Bodies =
    [
        new(16, 28, 74, 218),
        new(23, 29, 76, 216),
        new(23, 27, 71, 223),
        new(27, 30, 73, 216),
    ];

    private static readonly Rectangle[] OriginalBodies =
    [
        new(1, 0, 27, 66),
        new(1, 0, 28, 67),
        new(1, 0, 27, 67),
        new(1, 0, 28, 66),
    ];

    /// <summary>
    /// Expected original frame sizes; each artwork image must be exactly four times its size.
    /// </summary>
    private static readonly Size[] OriginalSizes =
    [
        new(28, 66),
        new(32, 68),
        new(28, 68),
        new(32, 66),
    ];

    private static MirLibrary artwork;
    /// <summary>
    /// Set before the lookup, so a missing or mis-sized artwork is never looked up again and the
    /// replacement stays off from then on.
    /// </summary>
    private static bool attempted;

    private static bool TryLayout(NPCObject npc, out Rectangle sample, out RectangleF destination)
    {
        sample = default;
        destination = default;

        if (npc.NPCInfo == null || npc.NPCInfo.Image != 1 || npc.Castle != null || npc.BodyShape != 1 ||
            npc.BodyOffSet != 100 || npc.BodyLibrary == null)
            return false;

        int index = npc.BodyFrame - 100;
        if ((uint)index >= 4 || npc.BodyLibrary.GetSize(npc.BodyFrame) != OriginalSizes[index])
            return false;

        if (!attempted)
        {
            attempted = true;
            try
            {
                CEnvir.LibraryList.TryGetValue(LibraryFile.GameObjects, out artwork);
                if (artwork == null)
                    return false;
                for (int i = 0; i < 4; i++)
                {
                    if (artwork.GetSize(DataLibraryCatalog.PocionesStart + i) !=
                        new Size(OriginalSizes[i].Width * 4, OriginalSizes[i].Height * 4))
                        throw new InvalidDataException("Unexpected Pociones artwork dimensions.");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                artwork = null;
            }
        }

        if (artwork == null)
            return false;

        sample = Samples[index];
        Rectangle body = Bodies[index], original = OriginalBodies[index];
        Point offset = npc.BodyLibrary.GetOffSet(npc.BodyFrame);
        // For frame 100, scaleX is 27/74 (about 0.365) and scaleY is 66*1.05/218 (about 0.318), so
        // the body comes out 5 percent taller than the original body.
        float scaleX = (float)original.Width / body.Width;
        float scaleY = original.Height * 1.05f / body.Height;
        float originX = npc.DrawX + offset.X + original.Left;
        float originY = npc.DrawY + offset.Y + original.Bottom;
        destination = new RectangleF(originX - (body.Left - sample.Left) * scaleX,
            originY - original.Height * 1.05f - (body.Top - sample.Top) * scaleY,
            sample.Width * scaleX, sample.Height * scaleY);
        // Enlarges the whole rectangle by another 5 percent around the body's horizontal centre
        // and bottom line, so the feet stay where the original frame put them.
        float centerX = originX + original.Width / 2f;
        destination = new RectangleF(centerX + (destination.X - centerX) * 1.05f,
            originY + (destination.Y - originY) * 1.05f,
            destination.Width * 1.05f, destination.Height * 1.05f);
        return true;
    }

    internal static bool TryDraw(NPCObject npc)
    {
        MirImage image = default;
        RenderTexture texture = default;
        Rectangle? offset = null;
        // TryLayout must succeed first because it is what sets artwork; short-circuiting keeps the
        // texture lookup from running on null.
        if (!TryLayout(npc, out Rectangle source, out RectangleF destination) ||
            !artwork.TryGetTexture(DataLibraryCatalog.PocionesStart + npc.BodyFrame - 100, ImageType.Image, out image, out texture, out offset))
            return false;
        if (offset.HasValue)
            source.Offset(offset.Value.Location);

        // Flushing before switching to linear filtering keeps earlier batched sprites on the
        // previous filter, and the second flush draws this one before finally restores it.
        RenderingPipelineManager.FlushSprite();
        TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
        try
        {
            RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
            RenderingPipelineManager.DrawTexture(texture, source, destination, npc.DrawColour);
            RenderingPipelineManager.FlushSprite();
        }
        finally
        {
            RenderingPipelineManager.SetTextureFilter(filter);
        }

        return true;
    }

    internal static bool TryMouseOver(NPCObject npc, Point point, out bool hit)
    {
        hit = false;
        if (!TryLayout(npc, out Rectangle source, out RectangleF destination))
            return false;
        if (destination.Contains(point))
        {
            // Maps the point back to artwork pixels by proportion; a point halfway across the
            // destination lands at source.X plus half of source.Width.
            int x = source.X + (int)((point.X - destination.X) * source.Width / destination.Width);
            int y = source.Y + (int)((point.Y - destination.Y) * source.Height / destination.Height);
            hit = artwork.VisiblePixel(DataLibraryCatalog.PocionesStart + npc.BodyFrame - 100, new Point(x, y), true);
        }
        return true;
    }
}
