/*
 * Builds a companion-panel bitmap from the shared social surface with three preset rectangles,
 * then strokes bronze box outlines over it at double scale.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Client.Scenes.Views
{
    static class SakuraCompanionArtwork
    {
        internal static Bitmap Surface(Size size)
        {
            Bitmap b = SakuraSocialArtwork.Surface(size,
                new Rectangle(16, 76, 248, 250),
                new Rectangle(16, 330, 248, 46),
                new Rectangle(266, 76, 208, 300));

            using Graphics g = Graphics.FromImage(b);
            SakuraCraftPainter.Prepare(g);
            // Box coordinates are in half-size units, so Box(17, 12, …) lands at (31, 88), i.e.
            // (62, 176) in pixels.
            g.ScaleTransform(2f, 2f);

            using Pen pen = new Pen(SakuraCraftPainter.Bronze, 1f);

            Box(17, 12, 221, 133);
            Box(64, 17, 129, 124);
            // Four rows, 22 units apart and 20 tall, leave 2-unit gaps.
            for (int c = 0; c < 4; c++)
                Box(71, 154 + c * 22, 155, 20);

            return b;

            // Subtracting 1 keeps the outline within width by height.
            void Box(int x, int y, int width, int height) =>
                g.DrawRectangle(pen, x + 14, y + 76, width - 1, height - 1);
        }
    }
}
