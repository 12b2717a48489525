/*
 * Replaces the sprite of one NPC body (image and shape 7, frames 700 to 703) with a large artwork
 * image from the GameObjects library, scaled to a fixed height. TryLayout checks the NPC and its
 * frame size, looks up and size-checks the artwork once, then gives the source and screen
 * rectangles. TryDraw and TryMouseOver both rely on those rectangles, and a false result means the
 * replacement does not apply.
 */
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Models;

internal static class SastreHDVisual
{
    private static readonly Rectangle[] Samples =
    [
        new(83, 41, 314, 815),
        new(85, 42, 301, 810),
        new(72, 38, 304, 822),
        new(88, 49, 300, 808),
    ];

    private static readonly Rectangle[] Bodies =
    [
        new(85, 43, 310, 811),
        new(87, 44, 297, 806),
        new(74, 40, 300, 818),
        new(90, 51, 296, 804),
    ];

    private static readonly Rectangle[] OriginalBodies =
    [
        new(1, 0, 26, 72),
        new(1, 0, 24, 73),
        new(1, 0, 25, 74),
        new(1, 0, 25, 72),
    ];

    /// <summary>
    /// Expected size of each original frame; any other size turns the replacement off for that
    /// frame.
    /// </summary>
    private static readonly Size[] OriginalSizes =
    [
        new(28, 72),
        new(28, 74),
        new(28, 74),
        new(28, 72),
    ];

    /// <summary>
    /// Exact artwork sizes required at lookup; any mismatch disables the replacement for good.
    /// </summary>
    private static readonly Size[] ArtworkSizes =
    [
        new(444, 887),
        new(443, 887),
        new(444, 887),
        new(443, 887),
    ];

    private static MirLibrary artwork;
    private static bool attempted;

    private static bool TryLayout(NPCObject npc, out Rectangle sample, out RectangleF destination)
    {
        sample = default;
        destination = default;

        if (npc.NPCInfo == null || npc.NPCInfo.Image != 7 || npc.Castle != null || npc.BodyShape != 7 ||
            npc.BodyOffSet != 100 || npc.BodyLibrary == null)
            return false;

        // Frame 702 gives index 2; frames below 700 wrap to a large uint and fail the range test.
        int index = npc.BodyFrame - 700;
        if ((uint)index >= 4 || npc.BodyLibrary.GetSize(npc.BodyFrame) != OriginalSizes[index])
            return false;

        if (!attempted)
        {
            // Set before the lookup, so a failed lookup or size check is not retried.
            attempted = true;
            try
            {
                CEnvir.LibraryList.TryGetValue(LibraryFile.GameObjects, out artwork);
                if (artwork == null)
                    return false;
                for (int i = 0; i < 4; i++)
                {
                    if (artwork.GetSize(DataLibraryCatalog.SastreStart + i) != ArtworkSizes[i])
                        throw new InvalidDataException("Unexpected Sastre artwork dimensions.");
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
        Rectangle body = Bodies[index];
        // Per-frame horizontal anchor in artwork pixels, which is placed at originX.
        float originalBodyCenter = ((float[])[216.20078f, 218.94579f, 209.01584f, 221.55583f])[index];
        // One scale for both axes that makes the body 75.6 pixels tall; frame 700 gives 75.6/811,
        // about 0.093.
        float scale = 75.6f / body.Height;
        // Built only from fixed values, so this anchor is the same for all four frames.
        float originX = npc.DrawX + 28 + (216.20078f - 240) * 0.088779286f * 1.05f;
        float originY = npc.DrawY + 22;
        // The anchor lands at originX and the body's bottom at originY; frame 700's sample starts
        // (83 - 216.2) * 0.093, about 12.4 pixels, left of originX.
        destination = new RectangleF(originX + (sample.X - originalBodyCenter) * scale,
            originY + (sample.Y - body.Bottom) * scale,
            sample.Width * scale, sample.Height * scale);
        return true;
    }

    internal static bool TryDraw(NPCObject npc)
    {
        MirImage image = default;
        RenderTexture texture = default;
        Rectangle? offset = null;
        // TryLayout sets artwork, so it must succeed before TryGetTexture is called on it.
        if (!TryLayout(npc, out Rectangle source, out RectangleF destination) ||
            !artwork.TryGetTexture(DataLibraryCatalog.SastreStart + npc.BodyFrame - 700, ImageType.Image, out image, out texture, out offset))
            return false;
        if (offset.HasValue)
            source.Offset(offset.Value.Location);

        // Flushes around the linear-filtered draw keep other batched sprites on the previous
        // filter, which finally restores.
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
            // Maps the point back to artwork pixels in proportion to where it falls in
            // destination.
            int x = source.X + (int)((point.X - destination.X) * source.Width / destination.Width);
            int y = source.Y + (int)((point.Y - destination.Y) * source.Height / destination.Height);
            hit = artwork.VisiblePixel(DataLibraryCatalog.SastreStart + npc.BodyFrame - 700, new Point(x, y), true);
        }
        return true;
    }
}
