/*
 * Draws the animated layers of an alchemy workshop onto a caller's GDI+ surface: fire in a hearth
 * outline, bubbles in a flask outline, a receiver that fills with coloured liquid, a falling drop
 * and rising smoke. The constructor cuts a 4x4 fire atlas into 16 frames and rescales a smoke
 * image, both read from embedded resources. Filled-receiver images are read once per colour on
 * first use and then cached. Paint draws the layers in a fixed order, each over the last, timed by
 * the seconds argument and by the brew sequence's busy, fill and drop state. Every sprite draw
 * rewrites one shared ImageAttributes and ColorMatrix, so draws on one instance must not overlap.
 */
using Client.Envir;
using Client.UserModels;
using Shared.Rendering;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Client.Scenes.Views;

sealed class AlchemyEffects : IDisposable
{
    /// <summary>
    /// Smoke image, rescaled once to 144x144; Smoke stretches it to each puff's size.
    /// </summary>
    private readonly Bitmap _smoke;
    /// <summary>
    /// Fire frames in atlas reading order; PaintFire wraps its frame index modulo 16.
    /// </summary>
    private readonly Bitmap[] _fire = new Bitmap[16];
    /// <summary>
    /// Owned by this object and freed in Dispose; callers get shared instances they must not
    /// dispose.
    /// </summary>
    private readonly Dictionary<AlchemyColour, Bitmap> _filledReceivers = [];
    private readonly GraphicsPath _receiver = ReceiverMask();
    private readonly GraphicsPath _hearth = HearthMask();
    /// <summary>
    /// Sprite reuses these for every draw, setting only the alpha scale each time.
    /// </summary>
    private readonly ImageAttributes _opacity = new();
    private readonly ColorMatrix _alpha = new();

    internal AlchemyEffects()
    {
        using Bitmap atlas = Read("fire-atlas.png");
        for (int i = 0; i < 16; i++)
        {
            _fire[i] = new Bitmap(88, 40, PixelFormat.Format32bppPArgb);
            using Graphics graphics = Graphics.FromImage(_fire[i]);
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Cell i is column i % 4, row i / 4. For i = 6 on a 400x200 atlas this gives the
            // source (200, 50, 100, 50).
            Rectangle source = new(i % 4 * atlas.Width / 4, i / 4 * atlas.Height / 4, atlas.Width / 4, atlas.Height / 4);
            graphics.DrawImage(atlas, new Rectangle(0, 0, 88, 40), source, GraphicsUnit.Pixel);
        }
        using Bitmap smoke = Read("smoke.png");
        _smoke = new Bitmap(144, 144, PixelFormat.Format32bppPArgb);
        using Graphics smokeGraphics = Graphics.FromImage(_smoke);
        smokeGraphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        smokeGraphics.DrawImage(smoke, new Rectangle(0, 0, 144, 144), new Rectangle(Point.Empty, smoke.Size),
            GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap, so the result no longer needs the resource
    /// stream, which closes on return. A missing resource throws instead of returning null.
    /// </summary>
    private static Bitmap Read(string name)
    {
        using Stream stream = typeof(AlchemyEffects).Assembly.GetManifestResourceStream("Client.Assets.Alchemy." + name)
            ?? throw new InvalidOperationException("Missing alchemy effect: " + name);
        using Bitmap source = new(stream);
        return new Bitmap(source);
    }

    /// <summary>
    /// Opacity at or below zero draws nothing; values above 1 are clamped. The alpha scale is set
    /// on the shared matrix before each draw.
    /// </summary>
    private void Sprite(Graphics g, Bitmap image, Rectangle target, float opacity)
    {
        if (opacity <= 0)
        {
            return;
        }
        _alpha.Matrix33 = Math.Clamp(opacity, 0F, 1F);
        _opacity.SetColorMatrix(_alpha);
        g.DrawImage(image, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, _opacity);
    }

    /// <summary>
    /// Sets smoothing and interpolation on the caller's Graphics and leaves them set. The drop
    /// timeline starts 0.65 s after brew.Elapsed; earlier times clamp to the start of a cycle in
    /// PaintDrop.
    /// </summary>
    internal void Paint(Graphics g, AlchemyColour colour, double seconds, AlchemyBrewSequence brew)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        PaintFire(g, seconds);
        PaintBubbles(g, colour, seconds, brew.IsBusy);
        PaintReceiver(g, colour, brew.Fill);
        if (brew.DropsActive)
        {
            PaintDrop(g, colour, brew.Elapsed - .65);
        }
        // With a 3.8 s life and 0.6 s spacing, seven puffs are alive at once, drifting 9 px per
        // second to the left.
        Smoke(g, seconds, 257, 281, -9, .23F, 3.8, .6);
    }

    /// <summary>
    /// Cross-fades two neighbouring frames at 13 frames per second. At 1.3 s, frame = 16.9, so
    /// index 0 is drawn at 0.09 opacity and frame 1 at 0.81.
    /// </summary>
    internal void PaintFire(Graphics g, double seconds)
    {
        // Save and Restore keep the hearth clip from leaking into later layers.
        GraphicsState state = g.Save();
        g.SetClip(_hearth, CombineMode.Intersect);
        const double fps = 13;
        double frame = Math.Max(0, seconds) * fps;
        int index = (int)Math.Floor(frame) % 16;
        float blend = (float)(frame - Math.Floor(frame));
        Sprite(g, _fire[index], new Rectangle(269, 272, 88, 35), (1 - blend) * .9F);
        Sprite(g, _fire[(index + 1) % 16], new Rectangle(269, 272, 88, 35), blend * .9F);
        g.Restore(state);
    }

    /// <summary>
    /// Under the path's default alternate fill mode, the area where the second polygon overlaps the
    /// first is left out of the clip.
    /// </summary>
    internal static GraphicsPath HearthMask()
    {
        GraphicsPath path = new();
        path.AddPolygon(new PointF[] { new(276, 278), new(349, 278), new(351, 303), new(270, 303) });
        path.AddPolygon(new PointF[] { new(286, 302), new(296, 288), new(307, 291), new(335, 303) });
        return path;
    }

    /// <summary>
    /// Returns a new path each call, which the caller disposes: a curved bottom from x 248 to 379,
    /// closed straight across near y 201.
    /// </summary>
    internal static GraphicsPath LiquidMask()
    {
        GraphicsPath path = new();
        path.StartFigure();
        path.AddBezier(248, 201, 244, 223, 263, 249, 298, 252);
        path.AddBezier(298, 252, 343, 258, 375, 245, 379, 212);
        path.AddLine(379, 212, 377, 201);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Clips to the liquid outline, then cuts out a slanted highlight strip and two rectangles
    /// before drawing.
    /// </summary>
    internal static void PaintBubbles(Graphics g, AlchemyColour colour, double seconds, bool busy)
    {
        GraphicsState state = g.Save();
        using GraphicsPath liquid = LiquidMask();
        g.SetClip(liquid, CombineMode.Intersect);
        using GraphicsPath windowHighlight = new();
        // Give the facing and refraction room to speak from inside the
        // large flask instead of from the frame's page-like edge.
        windowHighlight.AddPolygon(new PointF[] { new(288, 161), new(299, 162), new(282, 222), new(288, 258), new(271, 258), new(274, 218) });
        using Region highlightAvoidance = new(windowHighlight);
        g.ExcludeClip(highlightAvoidance);
        g.ExcludeClip(new Rectangle(238, 220, 52, 14));
        g.ExcludeClip(new Rectangle(370, 219, 25, 16));
        int count = busy ? 19 : 10;
        Color accent = AlchemyAppearance.Accent(colour);
        for (int i = 0; i < count; i++)
        {
            double life = busy ? .4 : .24;
            // Each bubble cycles at its own rate of life + i * 0.005 per second, offset by i *
            // 0.137. For busy bubble 2 at 3 s: 1.23 + 0.274 = 1.504, so phase is 0.504 and y is
            // about 225.3.
            double phase = (Math.Max(0, seconds) * (life + i * .005) + i * .137) % 1;
            float y = 251 - (float)phase * 51;
            // i * 23 % 101 spreads bubbles across 0–100 px; the sine term wobbles each one by up
            // to 1.8 px.
            float x = 261 + (i * 23 % 101) + (float)Math.Sin(phase * 4 + i) * 1.8F;
            float r = .65F + (i % 4 * .22F);
            // Alpha rises from zero at the bottom to a peak at mid-rise (95 busy, 62 idle), then
            // falls back to zero at the top.
            int alpha = (int)(Math.Sin(phase * Math.PI) * (busy ? 95 : 62));
            using SolidBrush glass = new(Color.FromArgb(alpha / 4, 18, 24, 29));
            g.FillEllipse(glass, x - r, y - r, r * 2, r * 2);
            using Pen rim = new(Color.FromArgb(alpha / 2, 12, 20, 25), .65F);
            // GDI+ measures angles clockwise with y pointing down, so this dark arc runs along the
            // lower side and the accent arc along the upper left.
            g.DrawArc(rim, x - r, y - r, r * 2, r * 2, 25, 145);
            using Pen tint = new(Color.FromArgb(alpha, accent), .65F);
            g.DrawArc(tint, x - r, y - r, r * 2, r * 2, 198, 105);
        }
        g.Restore(state);
    }

    internal static GraphicsPath ReceiverMask()
    {
        GraphicsPath path = new();
        path.AddLine(512, 248, 533, 248);
        path.AddBezier(533, 248, 531, 253, 529, 255, 529, 262);
        path.AddBezier(529, 262, 529, 272, 544, 278, 550, 289);
        path.AddBezier(550, 289, 554, 299, 552, 305, 550, 311);
        path.AddLine(550, 311, 493, 311);
        path.AddBezier(493, 311, 489, 299, 491, 287, 501, 278);
        path.AddBezier(501, 278, 514, 271, 517, 267, 516, 258);
        path.AddBezier(516, 258, 513, 254, 512, 252, 512, 248);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// The first call for a colour reads "&lt;colour&gt;.png", lowercased, and scales it to the
    /// full 720x465 scene. Later calls return the cached bitmap.
    /// </summary>
    private Bitmap FilledReceiver(AlchemyColour colour)
    {
        if (_filledReceivers.TryGetValue(colour, out Bitmap? cached))
        {
            return cached;
        }
        using Bitmap source = Read(colour.ToString().ToLowerInvariant() + ".png");
        Bitmap receiver =
            new(720, 465, PixelFormat.Format32bppPArgb);
        using (Graphics graphics = Graphics.FromImage(receiver))
        {
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.DrawImage(source, new Rectangle(0, 0, 720, 465), new Rectangle(Point.Empty, source.Size),
                GraphicsUnit.Pixel);
        }
        _filledReceivers.Add(colour, receiver);
        return receiver;
    }

    internal void PaintReceiver(Graphics graphics, AlchemyColour colour, double requestedFill)
    {
        if (requestedFill <= 0)
        {
            return;
        }
        float fill = (float)Math.Clamp(requestedFill, 0, 1);
        // The surface climbs 30 px as fill goes from 0 to 1; a fill of 0.5 puts it at y 296.
        float surfaceY = 311 - fill * 30;
        Bitmap filled = FilledReceiver(colour);

        GraphicsState state = graphics.Save();
        graphics.SetClip(_receiver, CombineMode.Intersect);
        GraphicsState filledState = graphics.Save();
        // Inside the receiver, the upper band from y 247 to 281 shows the filled image faintly, at
        // an opacity equal to fill.
        graphics.SetClip(new RectangleF(487, 247, 70, 34), CombineMode.Intersect);
        Sprite(graphics, filled, new Rectangle(0, 0, 720, 465), fill);
        graphics.Restore(filledState);
        // Below the surface line the filled image is drawn at full opacity, clipped again to the
        // receiver outline.
        graphics.SetClip(new RectangleF(487, surfaceY, 70, 311 - surfaceY), CombineMode.Intersect);
        graphics.DrawImage(filled, new Rectangle(0, 0, 720, 465), new Rectangle(0, 0, 720, 465), GraphicsUnit.Pixel);

        // The surface line has alpha 105 up to 0.9 fill, then fades out linearly; a fill of 0.95
        // gives 52 and a full receiver gives 0.
        int highlight = (int)(105 * Math.Clamp((1 - fill) * 10, 0F, 1F));
        if (highlight > 0)
        {
            Color accent = AlchemyAppearance.Accent(colour);
            using Pen surface = new(Color.FromArgb(highlight, accent), .7F);
            // Angles 0 to 180 trace the lower half of a flat 59x3 ellipse at the surface.
            graphics.DrawArc(surface, 493, surfaceY, 59, 3, 0, 180);
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// One cycle lasts 0.48 s. The drop grows for 0.14 s, falls for 0.28 s with t² easing over 29
    /// px, then is absent for 0.06 s. At 0.28 s, t = 0.5 and y = 223.25.
    /// </summary>
    internal static void PaintDrop(Graphics graphics, AlchemyColour colour, double requestedSeconds)
    {
        double seconds = Math.Max(0, requestedSeconds) % .48;
        float y = 216;
        // Despite its name, this value scales the bead's size from 45% to full; the brush alpha
        // stays fixed.
        float opacity = seconds < .14 ? .45F + .55F * (float)(seconds / .14) : 1;
        if (seconds >= .14 + .28)
        {
            return;
        }
        if (seconds >= .14)
        {
            double t = (seconds - .14) / .28;
            y += (float)(t * t) * 29;
        }

        float cx = 522.5F;
        float width = 5.4F * opacity;
        float height = 8 * opacity;
        using GraphicsPath drop = new();
        drop.AddBezier(cx, y - height / 2, cx - width, y + height / 3, cx - width / 2, y + height / 2, cx, y + height / 2);
        drop.AddBezier(cx, y + height / 2, cx + width / 2, y + height / 2, cx + width, y + height / 3, cx, y - height / 2);
        drop.CloseFigure();
        Color accent = AlchemyAppearance.Accent(colour);
        using LinearGradientBrush bead = new(new RectangleF(cx - width, y - height / 2, width * 2, height),
            Color.FromArgb(245, accent), Color.FromArgb(230, accent.R / 2, accent.G / 2, accent.B / 2), 0F);
        graphics.FillPath(bead, drop);
        using SolidBrush wetSpark = new(Color.FromArgb(210, 255, 248, 231));
        graphics.FillEllipse(wetSpark, cx - 1.4F, y - .4F, 1.2F, 2);
    }

    /// <summary>
    /// Puffs are staggered in age by the spacing and each repeats over its life. A puff grows from
    /// 22x35 to 54x87, rises 22 px per second and fades in and out along a sine curve.
    /// </summary>
    private void Smoke(Graphics g, double seconds, float originX, float originY, float drift, float alpha, double life, double spacing)
    {
        int count = (int)Math.Ceiling(life / spacing);
        for (int i = 0; i < count; i++)
        {
            double age = (Math.Max(0, seconds) + i * spacing) % life;
            float progress = (float)(age / life);
            float fade = (float)Math.Sin(progress * Math.PI);
            float width = 22 + progress * 32;
            float height = 35 + progress * 52;
            float x = originX + (float)(drift * age) + 2 * (float)Math.Sin(age * 1.1 + i);
            float y = originY - (float)age * 22;
            GraphicsState state = g.Save();
            g.TranslateTransform(x, y);
            g.RotateTransform((float)(Math.Sin(i * 2.3) * 9));
            // The rectangle sits above the translated point, so each puff grows upward from its
            // base and tilts up to 9 degrees around it.
            Sprite(g, _smoke, new Rectangle((int)(-width / 2), (int)(-height), (int)width, (int)height), alpha * fade);
            g.Restore(state);
        }
    }

    /// <summary>
    /// Frees every cached bitmap, the clip paths and the shared image attributes.
    /// </summary>
    public void Dispose()
    {
        foreach (Bitmap bitmap in _fire)
        {
            bitmap.Dispose();
        }
        foreach (Bitmap image in _filledReceivers.Values)
        {
            image.Dispose();
        }
        _filledReceivers.Clear();
        _smoke.Dispose();
        _receiver.Dispose();
        _hearth.Dispose();
        _opacity.Dispose();
    }
}
