/*
 * Replaces the body artwork of matching NPCs with a six-frame standing animation from the
 * NPCPart10 library, and supplies matching draw, shadow and mouse hit-test routines. Apply loads
 * and checks the library once per process, keeping the result in static fields. It then rewrites
 * the NPC's library, shape and frame table. TryDraw, TryDrawShadow and TryMouseOver all go through
 * TryLayout. Each returns false when that substitution is not in effect or the texture cannot be
 * fetched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Models;

internal static class UtileroEliteVisual
{
    /// <summary>
    /// artwork stays null before the first attempt and after a failed one. attempted makes loading
    /// one-shot, so a failure is never retried.
    /// </summary>
    private static MirLibrary artwork;
    private static bool attempted;

    private static bool Eligible(NPCObject npc) => npc.NPCInfo != null && npc.Castle == null && npc.BodyOffSet == 100 &&
        (npc.NPCInfo.Image == 94 || (npc.NPCInfo.Index is 16 or 24 or 33 or 51 or 52 or 53 or 73 or 78 or 83 or 108 or 120
            ? npc.NPCInfo.Image == 3
            : npc.NPCInfo.Index == 67 && npc.NPCInfo.Image == 81));

    internal static void Apply(NPCObject npc)
    {
        // BodyShape must still equal the info image. An NPC already switched to shape 94 from
        // image 3 or 81 is therefore skipped.
        if (!Eligible(npc) || npc.BodyShape != npc.NPCInfo.Image || npc.BodyLibrary == null)
            return;

        if (!attempted)
        {
            attempted = true;
            try
            {
                // If the library is missing, the return leaves artwork null while attempted is
                // already true.
                CEnvir.LibraryList.TryGetValue(LibraryFile.NPCPart10, out artwork);
                if (artwork == null)
                    return;

                // All six frames must match SourceSize and have zero offset. A mismatch throws,
                // and the catch clears artwork. Only IO, access and invalid-data errors are
                // caught.
                for (int i = 0; i < 6; i++)
                    if (artwork.GetSize(DataLibraryCatalog.UtileroStart + i) != SourceSize(i) || artwork.GetOffSet(DataLibraryCatalog.UtileroStart + i) != Point.Empty)
                        throw new System.IO.InvalidDataException("Unexpected Utilero artwork dimensions.");
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                      or System.IO.InvalidDataException)
            {
                artwork = null;
            }
        }

        if (artwork == null)
            return;

        npc.BodyLibrary = artwork;
        npc.BodyShape = 94;
        npc.Frames = new Dictionary<MirAnimation, Frame>
        {
            [MirAnimation.Standing] = new Frame(0, 6, 0, TimeSpan.FromMilliseconds(666.6666666666666)),
        };
    }

    /// <summary>
    /// The default arm covers frames 3 and 4.
    /// </summary>
    private static Size SourceSize(int frame) => frame switch
    {
        0 or 5 => new Size(189, 372),
        1 => new Size(188, 372),
        2 => new Size(191, 373),
        _ => new Size(188, 373),
    };

    /// <summary>
    /// Body frames 9400–9405 map to source frames 0–5. Every frame is scaled to a height of 79.55
    /// with its bottom at DrawY + 24. For frame 0: scale = 79.55 / 372 ≈ 0.2138, width ≈ 40.4.
    /// centerTrim places source x 91.65 at DrawX + 28.98, so the left edge lands at about DrawX +
    /// 9.39.
    /// </summary>
    private static bool TryLayout(NPCObject npc, out Rectangle sample, out RectangleF destination)
    {
        sample = default;
        destination = default;
        if (!Eligible(npc) || artwork == null || npc.BodyLibrary != artwork || npc.BodyShape != 94 ||
            npc.BodyFrame is < 9400 or > 9405)
            return false;

        int frame = npc.BodyFrame - 9400;
        Size size = SourceSize(frame);
        sample = new Rectangle(Point.Empty, size);
        const float htmlHeight = 79.55f;
        const int feetCenterY = 24;
        float scale = htmlHeight / size.Height;
        float centerTrim = frame switch
        {
            0 => 91.65f,
            1 => 91.8f,
            2 => 93.125f,
            3 => 91.15f,
            4 => 90.825f,
            _ => 91.975f,
        };
        destination = new RectangleF(npc.DrawX + 28.983526f - centerTrim * scale, npc.DrawY + feetCenterY - htmlHeight,
            size.Width * scale, htmlHeight);
        return true;
    }

    internal static bool TryDraw(NPCObject npc)
    {
        if (!TryLayout(npc, out Rectangle sample, out RectangleF bounds) ||
            !artwork.TryGetTexture(DataLibraryCatalog.UtileroStart + npc.BodyFrame - 9400, ImageType.Image, out _, out RenderTexture texture, out Rectangle? _))
            return false;

        // Flushing first makes sprites already queued draw with the old filter.
        RenderingPipelineManager.FlushSprite();
        TextureFilterMode textureFilter = RenderingPipelineManager.GetTextureFilter();
        try
        {
            // HTML only sets the additive layer's outer inset (-3.4px), yielding
            // an invisible 1.01x bilinear resize. Preserve the inset unscaled.
            // Lower resolutions and nonstandard viewports still require linear.
            RenderingPipelineManager.SetTextureFilter(CEnvir.DrawNPC
                ? TextureFilterMode.Linear
                : TextureFilterMode.PointClamp);
            RenderingPipelineManager.DrawTexture(texture, sample, bounds, npc.DrawColour);
            // The second flush draws this sprite with the chosen filter before the finally block
            // restores the old one.
            RenderingPipelineManager.FlushSprite();
        }
        finally
        {
            RenderingPipelineManager.SetTextureFilter(textureFilter);
        }

        return true;
    }

    /// <summary>
    /// Returns true whenever the substitution applies, even if the point misses. The point is
    /// mapped back to a source pixel for a per-pixel test: the centre of bounds maps to (width/2,
    /// height/2).
    /// </summary>
    internal static bool TryMouseOver(NPCObject npc, Point point, out bool hit)
    {
        hit = false;
        if (!TryLayout(npc, out Rectangle sample, out RectangleF bounds))
            return false;

        if (bounds.Contains(point.X, point.Y))
        {
            int x = (int)((point.X - bounds.X) / bounds.Width * sample.Width);
            int y = (int)((point.Y - bounds.Y) / bounds.Height * sample.Height);
            hit = artwork.VisiblePixel(DataLibraryCatalog.UtileroStart + npc.BodyFrame - 9400, new Point(x, y), true);
        }

        return true;
    }

    internal static bool TryDrawShadow(NPCObject npc, float opacity)
    {
        if (!TryLayout(npc, out Rectangle sample, out RectangleF bounds) ||
            !artwork.TryGetTexture(DataLibraryCatalog.UtileroStart + npc.BodyFrame - 9400, ImageType.Image, out _, out RenderTexture texture, out Rectangle? _))
            return false;

        // The body at its own scale, in black, sheared to half height; its bottom row lies on the
        // body's, so a source row y lands at bounds.Y + (bounds.Height + y × scale) / 2.
        float scale = bounds.Height / sample.Height;
        float originalOpacity = RenderingPipelineManager.GetOpacity();
        RenderingPipelineManager.SetOpacity(opacity);
        // Row-vector transform: x' = scale·x − scale/2·y + X + H/2 and y' = scale/2·y + Y + H/2.
        // The bottom row (y = sample height) lands exactly on the body's bottom. The top row is
        // shifted right by H/2, so the shadow leans right.
        RenderingPipelineManager.DrawTexture(texture, sample, new System.Numerics.Matrix3x2(scale, 0F, -scale / 2F, scale / 2F,
            bounds.X + bounds.Height / 2F, bounds.Y + bounds.Height / 2F), System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, Color.Black);
        RenderingPipelineManager.SetOpacity(originalOpacity);
        return true;
    }
}
