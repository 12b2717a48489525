/*
 * Draws a highlight as four corner brackets around a rectangle, layering the strokes
 * CardDuelHighlightStyle gives for the role and the current tick count, so animated roles pulse
 * from frame to frame. The renderer's line width is saved first and restored in a finally block,
 * so an exception while drawing cannot leave a stroke width behind for later lines.
 */
using System;
using System.Linq;
using Shared.Rendering;
using Client.Controls;

namespace Client.Scenes.Views
{
    internal static class CardDuelHighlightPainter
    {
        public static void Draw(System.Drawing.Rectangle area, CardDuelHighlight role)
        {
            if (role == CardDuelHighlight.None)
                return;

            System.Drawing.Color color = CardDuelHighlightStyle.Tint(role);
            float original = RenderingPipelineManager.GetLineWidth();
            try
            {
                foreach ((float width, int alpha) in CardDuelHighlightStyle.Strokes(
                             role, Environment.TickCount64))
                {
                    RenderingPipelineManager.SetLineWidth(width);
                    foreach (System.Drawing.Point[] corner in CardDuelHighlightStyle.Corners(
                                 area.Size, CardDuelHighlightStyle.Animated(role)))
                    {
                        RenderingPipelineManager.DrawLine(
                        [.. corner.Select(p => new LinePoint(area.X + p.X, area.Y + p.Y))],
                        System.Drawing.Color.FromArgb(alpha, color));
                    }
                }
            }
            finally
            {
                RenderingPipelineManager.SetLineWidth(original);
            }
        }
    }
}
