/*
 * Builds round class portraits for warrior, wizard and taoist and keeps them as render textures,
 * one per class. Bake crops a square from an embedded PNG, brightens it and draws it into a
 * 256×256 disc on a dark fill. Any other class gets only the empty disc. GetTexture bakes a class
 * the first time it is asked for, copies the pixels row by row into a locked dynamic texture, and
 * caches the texture only once that copy succeeds. Dispose releases every cached texture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Library;
using Shared.Rendering;

namespace Client.Scenes.Views;

/// <summary>
/// Caches the three artwork-backed class portraits as circular render textures.
/// </summary>
internal sealed class PlayerClassPortrait : IDisposable
{
    /// <summary>
    /// Holds one entry per class that has been uploaded successfully. This instance owns the
    /// textures and releases them in Dispose.
    /// </summary>
    private readonly Dictionary<MirClass, RenderTexture> textures = new Dictionary<MirClass, RenderTexture>();
    internal const int TextureSize = 256;

    /// <summary>
    /// The caller owns the returned bitmap. The crop rectangles are given in a 1672×941 coordinate
    /// space and are rescaled to the real PNG size. For a 3344×1882 image, the warrior crop
    /// (1100,55,460,460) becomes (2200,110,920,920).
    /// </summary>
    internal static Bitmap Bake(MirClass race)
    {
        (string resource, Rectangle source) = race switch
        {
            MirClass.Warrior => ("warrior", new Rectangle(1100, 55, 460, 460)),
            MirClass.Wizard => ("wizard", new Rectangle(1090, 65, 440, 440)),
            MirClass.Taoist => ("taoist", new Rectangle(255, 20, 400, 400)),
            _ => (null, Rectangle.Empty),
        };

        // Uses premultiplied ARGB, the same format that GetTexture passes to LockBits when it
        // reads the pixels back.
        var bitmap = new Bitmap(TextureSize, TextureSize, PixelFormat.Format32bppPArgb);
        // The caller never receives the bitmap if anything below throws, so the catch disposes it
        // before rethrowing.
        try
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var circle = new GraphicsPath())
            using (var background = new SolidBrush(Color.FromArgb(25, 22, 19)))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                circle.AddEllipse(0, 0, TextureSize, TextureSize);
                // Clipping to the ellipse limits the fill and the artwork to the disc. The corners
                // keep the transparency set by Clear.
                g.SetClip(circle);
                g.FillRectangle(background, 0, 0, TextureSize, TextureSize);
                // Returning here for an unmapped class still disposes the Graphics, path and brush
                // through the enclosing usings.
                if (resource == null) return bitmap;

                using Stream manifestStream = typeof(PlayerClassPortrait).Assembly
                    .GetManifestResourceStream("Client.Assets.PassiveTreeBackground." + resource + ".png")
                    ?? throw new InvalidOperationException("Falta el retrato integrado de " + resource);
                // A missing resource has already thrown InvalidOperationException by this point,
                // and the outer catch disposes the bitmap.
                using var portrait = new Bitmap(manifestStream);
                var sourceFrame = new RectangleF(source.X * portrait.Width / 1672f, source.Y * portrait.Height / 941f,
                    source.Width * portrait.Width / 1672f, source.Height * portrait.Height / 941f);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using var normalization = new ImageAttributes();
                // Mirrored tiling gives bicubic sampling real neighbouring pixels at the crop
                // edges, so the border does not blend with empty space.
                normalization.SetWrapMode(WrapMode.TileFlipXY);
                // Scales red, green and blue by 1.25 and leaves alpha at 1. A channel value of 200
                // becomes 250, and 220 saturates at 255.
                normalization.SetColorMatrix(new ColorMatrix { Matrix00 = 1.25F, Matrix11 = 1.25F, Matrix22 = 1.25F });
                g.DrawImage(portrait, new Rectangle(0, 0, TextureSize, TextureSize), sourceFrame.X, sourceFrame.Y,
                    sourceFrame.Width, sourceFrame.Height, GraphicsUnit.Pixel, normalization);
                return bitmap;
            }
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the cached texture when one exists. Otherwise it bakes the class, uploads it and
    /// caches it, so each class is baked at most once per instance.
    /// </summary>
    internal RenderTexture GetTexture(MirClass race)
    {
        if (textures.TryGetValue(race, out RenderTexture texture)) return texture;
        using Bitmap bitmap = Bake(race);
        texture = RenderingPipelineManager.CreateTexture(bitmap.Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.Dynamic);
        try
        {
            using (TextureLock lockedPixels = RenderingPipelineManager.LockTexture(texture, TextureLockMode.WriteOnly))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try
                {
                    // The buffer holds one row at 4 bytes per pixel, which is 1024 bytes at 256
                    // wide. Copying row by row honours the source Stride and the destination Pitch
                    // separately, since either can include padding.
                    var row = new byte[bitmap.Width * 4];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        Marshal.Copy(row, 0, IntPtr.Add(lockedPixels.DataPointer, y * lockedPixels.Pitch), row.Length);
                    }
                }
                finally { bitmap.UnlockBits(data); }
            }
            // The entry is added only after the upload finishes, so a failed copy never leaves a
            // half-filled texture in the cache. TryGetValue above prevents a duplicate key.
            textures.Add(race, texture);
            return texture;
        }
        catch
        {
            // Releases the texture created for this call before the exception propagates. Nothing
            // has been cached for it.
            RenderingPipelineManager.ReleaseTexture(texture);
            throw;
        }
    }

    /// <summary>
    /// Clearing the cache after release means a later GetTexture call bakes and uploads the class
    /// again.
    /// </summary>
    public void Dispose()
    {
        foreach (RenderTexture texture in textures.Values) RenderingPipelineManager.ReleaseTexture(texture);
        textures.Clear();
    }
}
