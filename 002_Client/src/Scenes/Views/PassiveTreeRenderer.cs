/*
 * Draws passive-tree nodes, a hover highlight and the curves that join nodes, each as a new
 * premultiplied-alpha bitmap that the caller owns. Node and Edge paint at three times the target
 * size with antialiasing and then shrink the result through Reduce with bicubic filtering, so thin
 * rings and curves stay smooth at small sizes. Highlight draws straight at final size. DrawNode
 * works in a 100-unit box centred on the origin and stacks its layers in order (aura, body, rims,
 * socket, teeth, keystone needles, shadowed icon, jewel, pending arcs), so each later layer paints
 * over the earlier ones.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace Client.Scenes.Views;

internal static class PassiveTreeRenderer
{
    /// <summary>
    /// Equals the body radius of 36 that DrawNode uses in its 100-unit box, expressed as a fraction
    /// of the bitmap side.
    /// </summary>
    public const float FrameRadius = 0.36f;

    /// <summary>
    /// For size 40 the node is painted on a 120×120 supersample, which is disposed once Reduce has
    /// copied it down to 40×40.
    /// </summary>
    public static Bitmap Node(Library.PassiveTreeNode node, PassiveVisualState state, int size)
    {
        using Bitmap supersample = new(size * 3, size * 3, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(supersample);
        DrawNode(g, supersample, node, state);

        return Reduce(supersample, new(size, size));
    }

    private static void DrawNode(Graphics g, Bitmap supersample, Library.PassiveTreeNode node, PassiveVisualState state)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Maps 100 drawing units onto the supersample, e.g. 120 px / 100 = 1.2 px per unit; the
        // translate then puts the origin at the centre, so every shape below uses coordinates from
        // -50 to 50.
        g.ScaleTransform(supersample.Width / 100f, supersample.Height / 100f);
        g.TranslateTransform(50, 50);

        Color colour = PassiveTreePresentation.Colour(state);
        // Only these three states get the aura, the bright ring, lit star points, the light icon
        // and the branch-coloured jewel; every other state is drawn dim.
        bool lit = state is PassiveVisualState.Allocated or PassiveVisualState.Pending or PassiveVisualState.Available;
        bool major = node.Type is Library.PassiveNodeType.Keystone or Library.PassiveNodeType.Notable;

        if (lit)
        {
            using GraphicsPath aura = new();
            // The radius-49 aura nearly fills the box and fades from the state colour at the
            // centre to transparent at the rim, with alpha 115 when allocated and 65 otherwise.
            aura.AddEllipse(-49, -49, 98, 98);
            using PathGradientBrush brush = new(aura)
            {
                CenterColor = Color.FromArgb(state == PassiveVisualState.Allocated ? 115 : 65, colour),
                SurroundColors = [Color.Transparent]
            };
            g.FillPath(brush, aura);
        }

        using (LinearGradientBrush body = new(new(-24, -36), new(28, 36), Color.FromArgb(183, 163, 119), Color.FromArgb(35, 30, 26)))
            g.FillEllipse(body, -36, -36, 72, 72);

        using (Pen outer = new(Color.FromArgb(20, 19, 18), 1.8f))
            g.DrawEllipse(outer, -36, -36, 72, 72);
        // Major nodes (keystone, notable) get a brighter bevel, alpha 205 against 155.
        using (Pen bevel = new(Color.FromArgb(major ? 205 : 155, 188, 169, 132), .7f))
            g.DrawEllipse(bevel, -34.7f, -34.7f, 69.4f, 69.4f);

        using (LinearGradientBrush socket = new(new(0, -32), new(0, 32), Color.FromArgb(9, 13, 20), Color.FromArgb(25, 32, 35)))
            g.FillEllipse(socket, -31, -31, 62, 62);
        using (Pen inner = new(Color.FromArgb(7, 9, 12), 2f))
            g.DrawEllipse(inner, -31, -31, 62, 62);
        // The lit ring is near-opaque and twice as thick as the unlit one.
        using (Pen ring = new(Color.FromArgb(lit ? 245 : 120, colour), lit ? 1.6f : .8f))
            g.DrawEllipse(ring, -29, -29, 58, 58);

        if (state == PassiveVisualState.NoPoints)
        {
            using Pen blocked = new(Color.FromArgb(205, 188, 162, 111), 1.1f) { DashStyle = DashStyle.Dot };
            // The dotted ring at radius 38 sits just outside the radius-36 body.
            g.DrawEllipse(blocked, -38, -38, 76, 76);
        }

        // Mastery gets 4 teeth, Minor 6 and every other type 8.
        int teeth = node.Type == Library.PassiveNodeType.Mastery
            ? 4 : node.Type == Library.PassiveNodeType.Minor ? 6 : 8;
        for (int i = 0; i < teeth; i++)
        {
            // Each tooth rotates about the centre from a saved state and is restored afterwards,
            // so the rotations never accumulate; the 22.5° offset shifts every tooth off the
            // vertical.
            GraphicsState state0 = g.Save();
            g.RotateTransform(i * 360f / teeth + 22.5f);
            using Pen gap = new(Color.FromArgb(195, 16, 18, 20), 1f);
            using SolidBrush gold = new(Color.FromArgb(213, major ? 207 : 162, major ? 177 : 147, major ? 112 : 121));
            g.DrawArc(gap, -33, -33, 66, 66, -81, 22);
            g.FillEllipse(gold, -1.2f, -35, 2.4f, 2.4f);
            // Star points are drawn in the same rotated frame as the tooth, so a major node gets
            // one star per tooth.
            if (major) DrawStarPoint(g, lit ? colour : Color.FromArgb(84, 74, 57));
            g.Restore(state0);
        }

        if (node.Type == Library.PassiveNodeType.Keystone)
        {
            using Pen needle = new(Color.FromArgb(188, 173, 135, 80), .75f);
            for (int i = 0; i < 8; i++)
            {
                GraphicsState state0 = g.Save();
                g.RotateTransform(i * 45);
                // Eight curls at 45° steps give keystones a full ring of needles.
                g.DrawBezier(needle, -20, -16, -30, -40, 8, -18, 19, -24);
                g.Restore(state0);
            }
        }

        GraphicsState iconState = g.Save();
        float scale = node.Type == Library.PassiveNodeType.Keystone ? .49f : .45f;
        g.ScaleTransform(scale, scale);
        // The icon is drawn twice: first shifted by (1.5, 2) in near-opaque black as a drop
        // shadow, then shifted back and drawn again on top in the light or dim colour.
        g.TranslateTransform(1.5f, 2f);
        PassiveTreeIconCatalog.Draw(g, PassiveTreeIconCatalog.GetIcon(node), Color.FromArgb(220, 0, 0, 0));
        g.TranslateTransform(-1.5f, -2f);
        Color icon = lit ? Color.FromArgb(244, 235, 211) : Color.FromArgb(155, 163, 164);
        PassiveTreeIconCatalog.Draw(g, PassiveTreeIconCatalog.GetIcon(node), icon);
        g.Restore(iconState);

        using SolidBrush jewel = new(lit ? PassiveTreePresentation.BranchColour(node.Family) : Color.FromArgb(75, 83, 88));
        // A small diamond at the bottom of the socket, from y 29 to 35.
        g.FillPolygon(jewel, [new(0, 29), new(2, 32), new(0, 35), new(-2, 32)]);

        if (state == PassiveVisualState.Pending)
        {
            using Pen waiting = new(Color.FromArgb(225, colour), 2f);
            // Two 110° arcs set opposite each other at radius 41 leave two 70° gaps, marking the
            // pending state outside every other layer.
            g.DrawArc(waiting, -41, -41, 82, 82, -80, 110);
            g.DrawArc(waiting, -41, -41, 82, 82, 100, 110);
        }
    }

    private static void DrawStarPoint(Graphics graphics, Color colour)
    {
        // A diamond from y -40 to -30, placed outside the radius-36 body in the frame of the
        // current tooth.
        PointF[] star = [new(0, -40), new(3, -35), new(0, -30), new(-3, -35)];
        using SolidBrush fill = new(colour);
        graphics.FillPolygon(fill, star);
        using Pen edge = new(Color.FromArgb(190, 224, 206, 151), .6f);
        graphics.DrawPolygon(edge, star);
    }

    /// <summary>
    /// No supersampling here: for size 40 the radius is 16.6 around (20, 20), and two 50° arcs are
    /// drawn on opposite sides, from -70° and from 110°.
    /// </summary>
    public static Bitmap Highlight(int size)
    {
        Bitmap result = new(size, size, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(result);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using Pen pen = new(Color.FromArgb(230, 255, 238, 191), 1.1f);
        float radius = size * .415f;
        g.DrawArc(pen, size / 2f - radius, size / 2f - radius, radius * 2, radius * 2, -70, 50);
        g.DrawArc(pen, size / 2f - radius, size / 2f - radius, radius * 2, radius * 2, 110, 50);
        return result;
    }

    public static Bitmap Edge(PassiveTreeGraphCache.Edge edge, bool glow)
    {
        using Bitmap supersample = new(edge.Bounds.Width * 3, edge.Bounds.Height * 3, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(supersample);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.ScaleTransform(3, 3);
        // The bitmap spans only the edge's bounds, so tree coordinates are shifted by the bounds
        // origin to land inside it, after scaling ×3 for the supersample.
        g.TranslateTransform(-edge.Bounds.X, -edge.Bounds.Y);
        using GraphicsPath path = new();
        path.AddBezier(edge.Start, edge.Control1, edge.Control2, edge.End);
        if (glow)
        {
            // Glow stacks five passes of widths 12, 10, 8, 6 and 4 at alpha 12 each, so the centre
            // of the curve collects the most passes and comes out brightest.
            for (int width = 12; width >= 4; width -= 2)
            {
                using Pen pen = new(Color.FromArgb(12, 255, 255, 255), width)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                };
                g.DrawPath(pen, path);
            }
        }
        else
        {
            using Pen pen = new(Color.White, 1.65f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            g.DrawPath(pen, path);
        }

        return Reduce(supersample, edge.Bounds.Size);
    }

    /// <summary>
    /// The returned bitmap is new and the caller still disposes the source.
    /// </summary>
    private static Bitmap Reduce(Bitmap source, Size size)
    {
        Bitmap result = new(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(result);
        // SourceCopy writes the filtered pixels, alpha included, in place of the target's pixels
        // instead of blending them in.
        g.CompositingMode = CompositingMode.SourceCopy;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(source, new Rectangle(Point.Empty, size));
        return result;
    }
}
