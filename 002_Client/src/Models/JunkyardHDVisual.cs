/*
 * Draws one NPC appearance, whose body images measure 400×544, at about 0.2275 of that size with
 * linear filtering, along with a slanted shadow and pixel-accurate mouse hits. Apply installs an
 * eight-frame standing loop once every image from 27000 to 27007 has that size. TryLayout decides
 * whether the NPC qualifies, and gives the source rectangle and the on-screen rectangle. TryDraw,
 * TryDrawShadow and TryMouseOver each start with TryLayout and return false when it rejects the
 * NPC, which leaves the caller to use its ordinary path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using Client.Envir;
using Library;
using Shared;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Models
{
    internal static class JunkyardHDVisual
    {
        internal const int Appearance = 270;
        internal const int FrameCount = 8;

        internal static void Apply(NPCObject npc)
        {
            if (npc.NPCInfo == null || npc.NPCInfo.Image != Appearance ||
                npc.BodyShape != Appearance || npc.BodyOffSet != 100 ||
                npc.Castle != null || npc.BodyLibrary == null) return;
            // If any of the eight images has another size, the NPC's frames stay unchanged.
            for (int i = 0; i < FrameCount; i++)
                if (npc.BodyLibrary.GetSize(27000 + i) != new Size(400, 544)) return;
            npc.Frames = new Dictionary<MirAnimation, Frame>
            {
                [MirAnimation.Standing] = new Frame(0, FrameCount, 0,
                    TimeSpan.FromMilliseconds(500)),
            };
        }

        /// <summary>
        /// Samples the top 528 of the 544 rows, so the bottom 16 rows are never drawn or
        /// hit-tested.
        /// </summary>
        private static readonly Rectangle Body = new Rectangle(0, 0, 400, 528);

        internal static bool TryLayout(NPCObject npc, out Rectangle sample, out RectangleF destination)
        {
            sample = default;
            destination = default;
            if (npc.NPCInfo == null || npc.NPCInfo.Image != Appearance ||
                npc.BodyShape != Appearance || npc.BodyOffSet != 100 ||
                npc.Castle != null || npc.BodyLibrary == null) return false;
            int frame = npc.BodyFrame - 27000;
            // The uint cast folds both range checks into one. A frame below 27000 becomes a huge
            // unsigned value and fails along with 27008 and above.
            if ((uint)frame >= (uint)FrameCount) return false;
            const int logicalWidth = 400;
            if (npc.BodyLibrary.GetSize(npc.BodyFrame) != new Size(logicalWidth, 544)) return false;
            sample = Body;
            // Example: the 400×528 sample becomes about 91.0×120.1 screen pixels. Its left edge
            // sits 160 source pixels (about 36.4 screen pixels) left of x, and its bottom edge
            // rests on y.
            float scale = 0.2275449F, x = npc.DrawX + 23.036364F, y = npc.DrawY + 25F;
            destination = new RectangleF(
                x + (sample.X - 160F) * scale,
                y - sample.Height * scale,
                sample.Width * scale,
                sample.Height * scale);
            return true;
        }

        internal static bool TryDraw(NPCObject npc)
        {
            if (!TryLayout(npc, out Rectangle sample, out RectangleF destination) ||
                !npc.BodyLibrary.TryGetTexture(npc.BodyFrame, ImageType.Image,
                    out MirImage _, out RenderTexture texture, out Rectangle? offset)) return false;
            // Moves the sample to the location the texture lookup reports for this frame.
            if (offset.HasValue) sample.Offset(offset.GetValueOrDefault().Location);
            // Flushing before and after means sprites already batched are drawn under the old
            // filter, and this sprite under Linear. The finally block restores the filter even if
            // drawing throws.
            RenderingPipelineManager.FlushSprite();
            TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
            try
            {
                RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
                RenderingPipelineManager.DrawTexture(texture, sample, destination, npc.DrawColour);
                RenderingPipelineManager.FlushSprite();
            }
            finally { RenderingPipelineManager.SetTextureFilter(filter); }
            return true;
        }

        internal static bool TryDrawShadow(NPCObject npc, float opacity)
        {
            const float scale = 0.2275449F;
            if (!TryLayout(npc, out Rectangle sample, out RectangleF bounds) ||
                !npc.BodyLibrary.TryGetTexture(npc.BodyFrame, ImageType.Image,
                    out MirImage _, out RenderTexture texture, out Rectangle? offset)) return false;
            if (offset.HasValue) sample.Offset(offset.GetValueOrDefault().Location);
            // With Matrix3x2 rows, x' = scale·x - scale/2·y + tx and y' = scale/2·y + ty. On the
            // bottom source row (y = 528) the shear of -264·scale cancels the +264·scale in tx,
            // and y' comes to DrawY + 25. The feet therefore line up with the body rectangle,
            // while the top of the image leans about 60 pixels right and the shadow is half as
            // tall.
            Matrix3x2 matrix = new Matrix3x2(scale, 0F, -scale / 2F, scale / 2F,
                npc.DrawX + 23.036364F - 160F * scale + 264F * scale,
                npc.DrawY + 25F - 264F * scale);
            RenderingPipelineManager.FlushSprite();
            TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
            // Opacity is saved and restored alongside the filter, so the shadow's opacity does not
            // leak into later draws.
            float originalOpacity = RenderingPipelineManager.GetOpacity();
            try
            {
                RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
                RenderingPipelineManager.SetOpacity(opacity);
                RenderingPipelineManager.DrawTexture(texture, sample, matrix, System.Numerics.Vector3.Zero,
                    System.Numerics.Vector3.Zero, Color.Black);
                RenderingPipelineManager.FlushSprite();
            }
            finally
            {
                RenderingPipelineManager.SetOpacity(originalOpacity);
                RenderingPipelineManager.SetTextureFilter(filter);
            }
            return true;
        }

        internal static bool TryMouseOver(NPCObject npc, Point point, out bool hit)
        {
            hit = false;
            if (!TryLayout(npc, out Rectangle sample, out RectangleF bounds)) return false;
            if (bounds.Contains(point.X, point.Y))
            {
                // Maps the cursor back into sample pixels by the ratio of sample size to screen
                // size. The method returns true whenever the layout applies, and hit is true only
                // over a visible pixel.
                int x = sample.X + (int)((point.X - bounds.X) * sample.Width / bounds.Width);
                int y = sample.Y + (int)((point.Y - bounds.Y) * sample.Height / bounds.Height);
                hit = npc.BodyLibrary.VisiblePixel(npc.BodyFrame, new Point(x, y), true, false);
            }
            return true;
        }
    }
}
