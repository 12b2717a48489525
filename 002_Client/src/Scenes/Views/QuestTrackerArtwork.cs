/*
 * Draws the quest tracker's panel frame and its round parchment buttons, keeping the rendered
 * bitmaps cached. The frame cache holds only the most recent panel size, while button bitmaps are
 * kept per size and expanded state until disposal. The scroll image is cut from an embedded sheet
 * on first use and shared by every collapsed button. ScrollButton is static and draws straight
 * onto the target without caching. Dispose releases every cached bitmap.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Client.Scenes.Views;

/// <summary>
/// Panel y botones del seguimiento de misiones, con el pergamino recortado de
/// su textura, guardados en caché por tamaño y con alfa limpio.
/// </summary>
internal sealed class QuestTrackerArtwork : IDisposable
{
    /// <summary>
    /// Holds at most one entry, because a new size clears the old ones.
    /// </summary>
    private readonly Dictionary<Size, Bitmap> frames = new();
    private readonly Dictionary<(Size Size, bool Expanded), Bitmap> buttons = new();
    private Bitmap scroll;

    internal static Bitmap CreateSurface() => SakuraCraftArtwork.Load("frame-master.png");

    private Bitmap Scroll
    {
        get
        {
            if (scroll != null)
            {
                return scroll;
            }

            using Stream stream = typeof(QuestTrackerArtwork).Assembly
                .GetManifestResourceStream("Client.Assets.SakuraTracker.tracker-approved.png");
            using Bitmap source = new(stream);
            // Copies a 166x160 region starting at (1234, 120) into its own bitmap, so the source
            // sheet and stream can be released right away.
            scroll = new(166, 160, PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(scroll);
            g.DrawImage(source, new Rectangle(0, 0, 166, 160), new Rectangle(1234, 120, 166, 160),
                GraphicsUnit.Pixel);
            return scroll;
        }
    }

    public void Frame(Graphics g, Size size)
    {
        // On a cache miss every older frame is disposed, so switching back and forth between two
        // sizes redraws each time.
        if (!frames.TryGetValue(size, out Bitmap frame))
        {
            foreach (Bitmap old in frames.Values)
            {
                old.Dispose();
            }

            frames.Clear();

            using Bitmap panel = SakuraTargetArtwork.Panel(size);
            frame = new(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using Graphics tg = Graphics.FromImage(frame);
            SakuraCraftPainter.Prepare(tg);
            tg.DrawImage(panel, new Rectangle(Point.Empty, size));
            using Pen rule = new(SakuraCraftPainter.Bronze, 0.8f);
            // Draws a rule at y 43 with 14 px margins; at width 300 it runs from x 14 to x 286.
            tg.DrawLine(rule, 14, 43, size.Width - 14, 43);
            // The Graphics is released before CleanAlpha works on the bitmap's pixels.
            tg.Dispose();
            SakuraTargetArtwork.CleanAlpha(frame);
            frames.Add(size, frame);
        }

        // Drawn at the origin, so the target Graphics is expected to start at the panel's top-left
        // corner.
        g.DrawImageUnscaled(frame, Point.Empty);
    }

    public void Parchment(Graphics g, Rectangle bounds, bool expanded = false)
    {
        // Buttons are keyed by size and state, and they are only freed by Dispose.
        if (!buttons.TryGetValue((bounds.Size, expanded), out Bitmap button))
        {
            button = new(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using Graphics bg = Graphics.FromImage(button);
            SakuraCraftPainter.Prepare(bg);
            Rectangle r = new(Point.Empty, bounds.Size);
            SakuraTargetArtwork.Circle(bg, r);
            // The saved state limits the ellipse clip to the inner content; the corner dot is
            // drawn after the restore, outside the clip.
            GraphicsState state = bg.Save();
            using (GraphicsPath path = new())
            {
                // For a 48x48 button the clip is the 32x32 circle at (8, 8).
                path.AddEllipse(8, 8, r.Width - 16, r.Height - 16);
                bg.SetClip(path);
                if (expanded)
                {
                    using Pen ivory = new(SakuraCraftPainter.Ivory, 2f);
                    // The expanded state shows a short ivory dash across the middle instead of the
                    // scroll.
                    bg.DrawLine(ivory, 16, r.Height / 2, 32, r.Height / 2);
                }
                else
                {
                    // The scroll is stretched to the whole button, and the clip trims it to the
                    // inner circle.
                    bg.DrawImage(Scroll, r);
                }
            }

            bg.Restore(state);
            using SolidBrush inset = new(Color.FromArgb(15, 16, 15));
            using Pen trim = new(SakuraCraftPainter.BronzeLight, 1f);
            // A 17 px dot that sits 4 px from the top and 2 px from the right edge.
            Rectangle dot = new(r.Width - 19, 4, 17, 17);
            bg.FillEllipse(inset, dot);
            bg.DrawEllipse(trim, dot);
            buttons.Add((bounds.Size, expanded), button);
        }

        g.DrawImageUnscaled(button, bounds.Location);
    }

    public void Divider(Graphics g, Rectangle bounds) => SakuraTargetArtwork.Divider(g, bounds);

    public static void ScrollButton(Graphics g, Rectangle bounds, bool up)
    {
        using (SolidBrush inset = new(Color.FromArgb(18, 17, 15)))
        {
            g.FillRectangle(inset, bounds);
        }

        using (Pen frame = new(SakuraCraftPainter.Bronze))
        {
            // Width and height are reduced by 1 so the one-pixel outline stays inside bounds.
            g.DrawRectangle(frame, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        }

        SakuraSocialArtwork.ScrollArrow(g, bounds, up);
    }

    public void Dispose()
    {
        foreach (Bitmap frame in frames.Values)
        {
            frame.Dispose();
        }
        frames.Clear();

        foreach (Bitmap button in buttons.Values)
        {
            button.Dispose();
        }
        buttons.Clear();

        scroll?.Dispose();
        // Clearing the field lets the Scroll getter rebuild the image if it is used again after
        // Dispose.
        scroll = null;
    }
}
