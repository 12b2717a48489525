/*
 * Renders a menu panel of seven rows, each a nine-sliced button with an icon cut from an embedded
 * strip image, scaled from the native 230×344 layout by height. Drawing goes through a
 * SakuraMapStyle whose factory ignores the viewport, sidebar and mini inputs. Draw always passes
 * empty rectangles and false, so only an owner size change rebuilds the texture. Fonts are cached
 * per effective size and disposed along with the textures.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Client.Controls;
using Client.Envir;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace Client.Scenes.Views;

sealed class SakuraMenuArtwork : IDisposable
{
    readonly SakuraMapStyle render = new((size, _, _, _) => CreateSizedSurface(size));
    readonly Dictionary<float, Font> fonts = new();

    internal static readonly Size NativeSize = new(230, 344);
    internal static readonly Color Ink = SakuraCraftPainter.Ivory;
    internal static readonly Color Rose = SakuraCraftPainter.Rose;
    /// <summary>
    /// Rows start at 70, are 35 apart and 29 high, so row 6 ends at 309 of the native 344.
    /// </summary>
    internal static Rectangle Row(int i) => new(16, 70 + i * 35, 198, 29);
    internal static Rectangle Caption(int i) => new(56, 70 + i * 35, 152, 29);
    /// <summary>
    /// Gives the row's icon rectangle in the strip image. An index outside 0–6 throws from the
    /// array lookup.
    /// </summary>
    internal static Rectangle Icon(int i) => new (187, new[]{299,457,615,774,932,1092,1251}[i] + 15, 122, 108);

    internal static Bitmap CreateSurface()
    {
        return CreateSizedSurface(NativeSize);
    }

    internal static Bitmap CreateSizedSurface(Size size)
    {
        var result = SakuraSocialArtwork.Surface(size);
        using var papers = typeof(SakuraMenuArtwork).Assembly.GetManifestResourceStream("Client.Assets.SakuraMenu.menu-approved.png")!;
        using var strips = new Bitmap(papers);
        using var button = SakuraJournalArtwork.CreateButtonSurface();
        using var graphics = Graphics.FromImage(result);
        SakuraCraftPainter.Prepare(graphics);
        graphics.ScaleTransform(2,2);
        // Only the height ratio is used, for both axes. At height 688 the scale is 2, so row 0 is
        // placed at (32, 140) in logical units, whatever the width is.
        var scale = size.Height / (float)NativeSize.Height;
        for (var i = 0; i < 7; i++)
        {
            var row = Row(i);
            var target = new RectangleF(row.X * scale, row.Y * scale, row.Width * scale, row.Height * scale);
            // Each row is nine-sliced with 6-pixel source corners drawn 3·scale wide, and the
            // middle cells stretch.
            var xs = new[]{0,6,58,64}; var targetX = new[]{target.Left,target.Left+3*scale,target.Right-3*scale,target.Right};
            var ys = new[]{0,6,58,64}; var targetY = new[]{target.Top,target.Top+3*scale,target.Bottom-3*scale,target.Bottom};
            for (var y = 0; y < 3; y++) for (var x = 0; x < 3; x++) graphics.DrawImage(button, RectangleF.FromLTRB(targetX[x],targetY[y],targetX[x+1],targetY[y+1]), Rectangle.FromLTRB(xs[x],ys[y],xs[x+1],ys[y+1]), GraphicsUnit.Pixel);
            graphics.DrawImage(strips, new RectangleF(23*scale,(row.Y+2)*scale,26*scale,24*scale), Icon(i), GraphicsUnit.Pixel);
        }
        return result;
    }

    internal Font Font(float points)
    {
        // The size is clamped to at least 7 and used as the cache key, so calls that resolve to
        // the same size share one Font.
        var key = MathF.Max(7, CEnvir.FontSize(points));
        if (!fonts.TryGetValue(key, out var font)) fonts[key] = font = new Font("Georgia", key);
        return font;
    }

    internal void Draw(DXControl owner)
    {
        render.Frame(owner, Rectangle.Empty, Rectangle.Empty, false);
    }
    /// <summary>
    /// The cached fonts are owned here. Callers must not dispose what Font returns.
    /// </summary>
    public void Dispose() { render.Dispose(); foreach (var font in fonts.Values) font.Dispose(); fonts.Clear(); }
}
