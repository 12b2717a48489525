/*
 * Draws each passive icon as vector strokes in a local frame centred on the origin, reaching about
 * 45 units out, so the caller's Graphics transform decides where the icon lands and how large it
 * is. Draw builds one round-capped pen 5 units wide and a solid brush in the requested colour,
 * then a switch renders the shape. Several icons share a base shape and add their own detail.
 * GetIcon turns a node's stored number into an icon value, and small private helpers wrap common
 * GDI+ calls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Library;

namespace Client.Scenes.Views;

internal static class PassiveTreeIconCatalog
{
  /// <summary>
  /// Entries repeat, and only Count reads this table, so Count is its length of 64, not a number of
  /// distinct icons.
  /// </summary>
  private static readonly PassiveIcon[] Icons =
  [
    PassiveIcon.Skull, PassiveIcon.Crown, PassiveIcon.Shield, PassiveIcon.Mana, PassiveIcon.Sword, PassiveIcon.Armour,
    PassiveIcon.Shield, PassiveIcon.Heart, PassiveIcon.Focus, PassiveIcon.Target, PassiveIcon.Evasion, PassiveIcon.Armour,
    PassiveIcon.Shield, PassiveIcon.Heart, PassiveIcon.Mana, PassiveIcon.Sword, PassiveIcon.Dagger, PassiveIcon.Evasion,
    PassiveIcon.Armour, PassiveIcon.Regeneration, PassiveIcon.Ward, PassiveIcon.Bow, PassiveIcon.Shield, PassiveIcon.Armour,
    PassiveIcon.Heart, PassiveIcon.Regeneration, PassiveIcon.Flame, PassiveIcon.Target, PassiveIcon.Sword, PassiveIcon.Barrier,
    PassiveIcon.Ward, PassiveIcon.Shield, PassiveIcon.Target, PassiveIcon.Focus, PassiveIcon.Elements, PassiveIcon.Barrier,
    PassiveIcon.Pack, PassiveIcon.Feather, PassiveIcon.Fortune, PassiveIcon.Learning, PassiveIcon.Leech, PassiveIcon.Feather,
    PassiveIcon.Pickup, PassiveIcon.Evasion, PassiveIcon.Heart, PassiveIcon.Mana, PassiveIcon.Treasure, PassiveIcon.Pack,
    PassiveIcon.Leech, PassiveIcon.Balance, PassiveIcon.Ward, PassiveIcon.Fortune, PassiveIcon.Feather, PassiveIcon.Heart,
    PassiveIcon.Balance, PassiveIcon.Mana, PassiveIcon.Treasure, PassiveIcon.Evasion, PassiveIcon.Fortune, PassiveIcon.Focus,
    PassiveIcon.Pack, PassiveIcon.Fortune, PassiveIcon.Elements, PassiveIcon.Sun
  ];

  /// <summary>
  /// Out-of-range numbers are pinned to the ends rather than rejected: 40 becomes 25 and -3 becomes
  /// 0. The table above is not consulted.
  /// </summary>
  public static PassiveIcon GetIcon(PassiveTreeNode node) => (PassiveIcon)Math.Clamp(node.Icon, 0, 25);
  public static int Count => Icons.Length;

  /// <summary>
  /// The pen and brush are disposed when the method returns. Icon values with no case below leave
  /// the canvas untouched.
  /// </summary>
  public static void Draw(Graphics g, PassiveIcon icon, Color colour)
  {
    using Pen p = new(colour, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
    using SolidBrush b = new(colour);
    switch (icon)
    {
      // The skull is filled rather than outlined. Its eye sockets, nose and teeth are then painted
      // over the fill in fixed dark colours that do not follow the colour argument.
      case PassiveIcon.Skull:
        using (GraphicsPath jaw = new())
        { jaw.AddBezier(-24, 12, -52, -44, 50, -48, 25, 12);
          jaw.AddLines([new PointF(25, 12), new PointF(17, 17), new PointF(14, 36), new PointF(-14, 36), new PointF(-17, 17), new PointF(-24, 12)]); jaw.CloseFigure(); g.FillPath(b, jaw); }
        using (SolidBrush cut = new(Color.FromArgb(13, 22, 25)))
        { g.FillEllipse(cut, -24, -8, 19, 16); g.FillEllipse(cut, 5, -8, 19, 16); g.FillPolygon(cut, [new(0, 4), new(-5, 17), new(5, 17)]); }
        // This draws three tooth gaps, at x = -8, 0 and 8.
        using (Pen tooth = new(Color.FromArgb(20, 30, 32), 2)) for (int x = -8; x <= 8; x += 8) g.DrawLine(tooth, x, 23, x, 36);
        break;
      case PassiveIcon.Crown:
        // The last point repeats the first so that the open polyline closes the crown outline.
        Zig([new(-33, -22), new(-23, 26), new(23, 26), new(33, -22), new(14, -7), new(0, -35), new(-14, -7), new(-33, -22)], g, p);
        Line(-22, 16, 22, 16, g, p); Diamond(0, 1, 6, g, p); break;
      case PassiveIcon.Shield: WardHeraldry(g, p); Line(0, -24, 0, 22, g, p); Line(-15, -5, 15, -5, g, p); break;
      // Two 150-degree arcs starting at 195 and at 15 degrees leave gaps around 0 and 180 degrees,
      // on the shield's right and left sides.
      case PassiveIcon.Barrier: WardHeraldry(g, p); g.DrawArc(p, -42, -43, 84, 88, 195, 150); g.DrawArc(p, -42, -43, 84, 88, 15, 150); break;
      case PassiveIcon.Armour: g.DrawPolygon(p, [new(-15, -30), new(-33, -19), new(-22, 1), new(-22, 31), new(22, 31), new(22, 1), new(33, -19), new(15, -30), new(8, -18), new(-8, -18)]); Line(0, -10, 0, 24, g, p); Line(-14, 6, 14, 6, g, p); break;
      // Leech reuses the heart outline and adds a small arrow pointing to the right.
      case PassiveIcon.Heart: case PassiveIcon.Leech:
        using (GraphicsPath heart = new()) { heart.AddBezier(0, -15, -25, -48, -57, -10, 0, 36); heart.AddBezier(0, 36, 57, -10, 25, -48, 0, -15); g.DrawPath(p, heart); }
        if (icon == PassiveIcon.Leech) { Line(-12, 5, 12, 5, g, p); Line(8, 0, 14, 5, g, p); Line(8, 10, 14, 5, g, p); } break;
      // Flame is the bare outline, and Mana adds an inner arc to it.
      case PassiveIcon.Mana: case PassiveIcon.Flame:
        using (GraphicsPath flame = new()) { flame.AddBezier(0, -39, -7, -12, -42, 6, -18, 29); flame.AddBezier(-18, 29, 10, 53, 45, 17, 15, -8); flame.AddBezier(15, -8, 17, 10, 3, 12, 0, -39); g.DrawPath(p, flame); }
        if (icon == PassiveIcon.Mana) g.DrawArc(p, -13, 2, 24, 26, 10, 140); break;
      // Dagger shares the sword drawing exactly.
      case PassiveIcon.Sword: case PassiveIcon.Dagger:
        g.DrawPolygon(p, [new(19, -36), new(24, -11), new(-9, 23), new(-22, 10), new(10, -25)]); Line(-29, 8, -6, 31, g, p); Line(-17, 22, -29, 34, g, p); Line(10, -19, -10, 5, g, p); break;
      case PassiveIcon.Target: g.DrawEllipse(p, -25, -25, 50, 50); g.DrawEllipse(p, -10, -10, 20, 20); Line(-36, 0, -20, 0, g, p); Line(20, 0, 36, 0, g, p); Line(0, -36, 0, -20, g, p); Line(0, 20, 0, 36, g, p); break;
      case PassiveIcon.Focus: Diamond(0, 0, 31, g, p); g.DrawEllipse(p, -10, -10, 20, 20); Line(0, -42, 0, -34, g, p); Line(0, 34, 0, 42, g, p); break;
      // Evasion is the feather plus two short horizontal strokes on its left.
      case PassiveIcon.Feather: case PassiveIcon.Evasion:
        using (GraphicsPath wing = new()) { wing.AddBezier(-25, 29, -37, -10, -2, -39, 29, -36); wing.AddBezier(29, -36, 40, 10, 3, 24, -25, 29); g.DrawPath(p, wing); }
        Line(-30, 37, 24, -29, g, p); Line(-12, 14, -16, -8, g, p); Line(-1, 2, 17, 0, g, p); if (icon == PassiveIcon.Evasion) { Line(-39, 8, -27, 8, g, p); Line(-43, 21, -32, 21, g, p); } break;
      // The arc covers 280 degrees from 35 to 315, leaving an 80-degree gap on the right side.
      // Three points beside that gap form an arrowhead.
      case PassiveIcon.Regeneration: Line(-20, 0, 20, 0, g, p); Line(0, -20, 0, 20, g, p); g.DrawArc(p, -35, -35, 70, 70, 35, 280); Zig([new(35, -9), new(34, 13), new(15, 4)], g, p); break;
      case PassiveIcon.Ward: WardHeraldry(g, p); Diamond(0, -4, 12, g, p); Line(0, 10, 0, 24, g, p); break;
      case PassiveIcon.Bow: g.DrawArc(p, -41, -34, 62, 68, -90, 180); Zig([new(-10, -34), new(5, 0), new(-10, 34)], g, p); Line(-30, 0, 37, 0, g, p); Zig([new(26, -10), new(37, 0), new(26, 10)], g, p); break;
      case PassiveIcon.Pack: g.DrawRectangle(p, -27, -17, 54, 49); g.DrawArc(p, -14, -34, 28, 30, 180, 180); Line(-26, -3, 26, -3, g, p); g.DrawRectangle(p, -6, -8, 12, 17); break;
      // Save and Restore undo every RotateTransform, so each petal is turned from the caller's own
      // transform. The turns do not accumulate, and the transform is unchanged afterwards.
      case PassiveIcon.Fortune: for (int i = 0; i < 4; i++) { GraphicsState state = g.Save(); g.RotateTransform(i * 90); g.DrawEllipse(p, -10, -31, 20, 25); g.Restore(state); } g.FillEllipse(b, -5, -5, 10, 10); break;
      case PassiveIcon.Learning:
        Zig([new(0, 31), new(-32, 21), new(-32, -28), new(0, -18), new(32, -28), new(32, 21), new(0, 31), new(0, -18)], g, p); Line(-24, -12, -9, -7, g, p); Line(9, -7, 24, -12, g, p); Line(-24, 0, -9, 5, g, p); Line(9, 5, 24, 0, g, p); break;
      case PassiveIcon.Pickup: g.DrawArc(p, -26, -33, 52, 59, 0, 180); Line(-26, -3, -26, -26, g, p); Line(26, -3, 26, -26, g, p); Line(-32, -25, -19, -25, g, p); Line(19, -25, 32, -25, g, p); Diamond(0, -14, 9, g, p); break;
      case PassiveIcon.Treasure: g.DrawRectangle(p, -31, -9, 62, 36); g.DrawArc(p, -31, -34, 62, 48, 180, 180); Line(-31, 4, 31, 4, g, p); g.DrawRectangle(p, -5, -3, 10, 16); break;
      case PassiveIcon.Balance:
        Line(0, -31, 0, 30, g, p); Line(-14, 32, 14, 32, g, p); Line(-29, -15, 29, -15, g, p); Diamond(0, -24, 7, g, p);
        // The loop runs twice, at x = -23 and x = 23, drawing one hanging pan with its strings
        // each time.
        for (int x = -23; x <= 23; x += 46) { Zig([new(x, -13), new(x - 13, 12), new(x + 13, 12), new(x, -13)], g, p); g.DrawArc(p, x - 13, 5, 26, 18, 0, 180); } break;
      case PassiveIcon.Elements: Diamond(0, 0, 12, g, p); for (int i = 0; i < 4; i++) { GraphicsState state = g.Save(); g.RotateTransform(i * 90); Diamond(0, -30, 9, g, p); g.Restore(state); } break;
      // This draws twelve rays at 30-degree steps, each running from radius 27 to radius 37.
      case PassiveIcon.Sun: g.DrawEllipse(p, -17, -17, 34, 34); for (int i = 0; i < 12; i++) { GraphicsState state = g.Save(); g.RotateTransform(i * 30); Line(0, -27, 0, -37, g, p); g.Restore(state); } break;
    }
  }

  private static void Line(float x, float y, float x2, float y2, Graphics g, Pen p) => g.DrawLine(p, x, y, x2, y2);
  /// <summary>
  /// This draws an open polyline, so callers close a shape by repeating its first point.
  /// </summary>
  private static void Zig(PointF[] points, Graphics g, Pen p) => g.DrawLines(p, points);
  /// <summary>
  /// The diamond is centred on (x, y), with corners r away along each axis.
  /// </summary>
  private static void Diamond(float x, float y, float r, Graphics g, Pen p) => g.DrawPolygon(p, [new PointF(x, y - r), new PointF(x + r, y), new PointF(x, y + r), new PointF(x - r, y)]);
  /// <summary>
  /// Shield outline shared by Shield, Barrier and Ward: straight top edges, then two curves that
  /// meet at the point (0, 39), closed back to the top-left corner.
  /// </summary>
  private static void WardHeraldry(Graphics g, Pen p)
  { using GraphicsPath path = new(); path.AddLines([new PointF(-29, -28), new PointF(0, -38), new PointF(29, -28), new PointF(24, 10)]); path.AddBezier(24, 10, 20, 25, 8, 34, 0, 39); path.AddBezier(0, 39, -8, 34, -20, 25, -24, 10); path.CloseFigure(); g.DrawPath(p, path); }
}
