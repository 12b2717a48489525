using Shared.Rendering;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The travel-route marks: the 16×16 teleport mark of a map (TravelRouteMapMarker) and the
    /// 32×32 mark over a newly found route's cell (TravelRouteDiscoveryEffect). No art for them
    /// ships, so each is painted once with GDI+ (a gold diamond on a bronze edge).
    /// </summary>
    internal static class TravelRouteArtwork
    {
        internal static readonly Mark Minimap = new Mark(16), Overhead = new Mark(32);

        internal sealed class Mark
        {
            private readonly int size;
            private RenderTexture texture;

            internal Mark(int size) => this.size = size;

            internal RenderTexture Texture
            {
                get
                {
                    if (texture.IsValid) return texture;
                    texture = RenderingPipelineManager.CreateTexture(new Size(size, size));
                    using (TextureLock surface = RenderingPipelineManager.LockTexture(texture, TextureLockMode.WriteOnly))
                    using (Bitmap bitmap = new Bitmap(size, size, surface.Pitch, PixelFormat.Format32bppArgb, surface.DataPointer))
                    using (Graphics g = Graphics.FromImage(bitmap))
                    using (SolidBrush fill = new SolidBrush(SakuraCraftPainter.BronzeLight))
                    using (Pen edge = new Pen(SakuraCraftPainter.Bronze, Math.Max(1F, size / 16F)))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);
                        float c = size / 2F, r = c - 1.5F;
                        PointF[] diamond = { new PointF(c, c - r), new PointF(c + r, c), new PointF(c, c + r), new PointF(c - r, c) };
                        g.FillPolygon(fill, diamond);
                        g.DrawPolygon(edge, diamond);
                    }
                    return texture;
                }
            }
        }
    }
}
