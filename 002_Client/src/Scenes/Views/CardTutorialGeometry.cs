/*
 * Computes the pixel rectangles of a tutorial view as pure functions of a size, so nothing is
 * cached and every call reflects the current size. Fit turns the available space into that size,
 * and the other methods derive regions from it in a chain: Caption from Scene, Note and Control
 * from Caption, Choice from Note, and PracticeHit from LogicalScene, so resizing Scene moves all
 * of them.
 */
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace Client.Scenes.Views;

// Responsive tutorial geometry; every layout request derives from the
// current available bounds.
public static class CardTutorialGeometry
{
    /// <summary>
    /// Subtracts a 24-pixel margin, then clamps width to 640–1120 and height to 540–760; 1000×600
    /// gives 976×576, while 2000×1000 gives 1120×760.
    /// </summary>
    public static System.Drawing.Size Fit(System.Drawing.Size available)
        => new(Math.Min(1120, Math.Max(640, available.Width - 24)),
               Math.Min(760, Math.Max(540, available.Height - 24)));

    public static int Left(System.Drawing.Size s)
        => s.Width >= 940 ? 242 : 202;

    public static Rectangle ContentArea(System.Drawing.Size s)
        => new(Left(s) + 14, 78, s.Width - Left(s) - 60, s.Height - 145);

    public static Rectangle Scene(System.Drawing.Size s)
        => new(Left(s) + 14, 142,
               s.Width - Left(s) - 60, s.Height - 394);

    public static Rectangle Caption(System.Drawing.Size s)
    {
        var scene = Scene(s);
        return new(scene.X, scene.Bottom + 10, scene.Width, 78);
    }

    public static Rectangle Note(System.Drawing.Size s)
    {
        var caption = Caption(s);
        return new(caption.X + 18, caption.Bottom + 40, caption.Width - 36, 48);
    }

    /// <summary>
    /// The height minus 214 is split into 14 equal slots, each row 2 pixels shorter than its slot;
    /// at height 760 a slot is 39, so row 3 starts at y 239 with height 37.
    /// </summary>
    public static Rectangle Nav(System.Drawing.Size s, int i)
        => new(32, 122 + i * ((s.Height - 214) / 14),
               Left(s) - 58, (s.Height - 214) / 14 - 2);

    public static Rectangle Control(System.Drawing.Size s, int i)
    {
        var caption = Caption(s);
        int[] widths = { 88, 34, 34, 90, 112 };
        int x = caption.X;
        // Each button starts after the earlier widths plus 7-pixel gaps; i must be 0–4, and i 3
        // starts 177 pixels right of the caption.
        for (int n = 0; n < i; n++) x += widths[n] + 7;
        return new(x, caption.Bottom + 6, widths[i], 30);
    }

    public static Rectangle Choice(System.Drawing.Size s, int i)
    {
        var note = Note(s);
        // Three equal columns share the note width minus two 8-pixel gaps.
        int width = (note.Width - 16) / 3;
        return new(note.X + i * (width + 8), note.Y, width, note.Height);
    }

    public static Rectangle Previous(System.Drawing.Size s)
        => new(Left(s) + 14, s.Height - 54, 124, 32);

    public static Rectangle Next(System.Drawing.Size s)
        => new(s.Width - 198, s.Height - 54, 174, 32);

    public static Rectangle Close(System.Drawing.Size s)
        => new(s.Width - 53, 25, 28, 28);

    public static RectangleF LogicalScene(System.Drawing.Size s)
    {
        var area = Scene(s);
        // Preserve the 1000×400 virtual lesson world inside the teaching
        // frame instead of letting either dimension independently stretch it.
        float scale = Math.Min(area.Width / 1000f, area.Height / 400f);
        return new(area.X + (area.Width - 1000f * scale) / 2f,
                   area.Y + (area.Height - 400f * scale) / 2f,
                   1000f * scale, 400f * scale);
    }

    public static Rectangle PracticeHit(System.Drawing.Size s, int i)
    {
        // Use the shared fit-scaling rectangle so guidance mapping stays in
        // logical lesson coordinates after aspect preservation and centering.
        var area = LogicalScene(s);
        // LogicalScene is always 1000 logical units wide, so its width gives back the scale.
        float scale = area.Width / 1000f;
        // Logical x is 65 + 315i, so i 2 spans 695–935, inside the 1000-unit world.
        return Rectangle.Round(new RectangleF(
            area.X + (65 + i * 315) * scale,
            area.Y + 65f * scale, 240f * scale, 275f * scale));
    }
}
