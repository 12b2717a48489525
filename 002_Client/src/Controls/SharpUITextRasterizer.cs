/*
 * Rasterises a string into a premultiplied ARGB bitmap whose colour is the ink colour and whose
 * alpha is the glyph coverage. CreateSurface does that work for both entry points. CopyTo writes
 * its rows into a raw pixel buffer with its own pitch. Draw paints it onto a Graphics, optionally
 * replacing the destination pixels instead of blending. Each caller disposes the intermediate
 * bitmap before returning.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Client.Controls
{
    internal static class SharpUITextRasterizer
    {
        internal static void CopyTo(IntPtr destination, int pitch, string text, Font pixelFont, Size textureSize,
            Rectangle textBounds, Color ink, TextFormatFlags format)
        {
            // checked makes a row width too large for int throw OverflowException; destination
            // must hold textureSize.Height rows of pitch bytes, and only the row width is checked
            // here.
            var rowBytes = checked(textureSize.Width * 4);
            if (destination == IntPtr.Zero || pitch < rowBytes)
                throw new ArgumentException("Invalid text texture buffer.");

            using var rasterized = CreateSurface(text, pixelFont, textureSize, textBounds, ink, format);
            var data = rasterized.LockBits(new Rectangle(Point.Empty, rasterized.Size), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppPArgb);

            try
            {
                var row = new byte[rowBytes];
                // Copies row by row because the bitmap stride and the buffer pitch can differ; the
                // managed row array bridges the two pointers.
                for (var y = 0; y < textureSize.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, IntPtr.Add(destination, y * pitch), row.Length);
                }
            }
            finally
            {
                rasterized.UnlockBits(data);
            }
        }

        internal static void Draw(Graphics destination, string text, Font pixelFont, Size textureSize,
            Rectangle textBounds, Color ink, TextFormatFlags format, bool transparentBackground)
        {
            using var rasterized = CreateSurface(text, pixelFont, textureSize, textBounds, ink, format);
            var compositing = destination.CompositingMode;
            try
            {
                // SourceCopy overwrites destination pixels, alpha included, so transparent parts
                // of the text clear what was underneath; the previous mode is restored in finally.
                if (transparentBackground)
                    destination.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                destination.DrawImageUnscaled(rasterized, 0, 0);
            }
            finally { destination.CompositingMode = compositing; }
        }

        /// <summary>
        /// Draws white text on black, then turns brightness into alpha. Colour bytes are the ink
        /// colour premultiplied by coverage, so they are zero where coverage is zero.
        /// </summary>
        internal static Bitmap CreateSurface(string text, Font pixelFont, Size textureSize,
            Rectangle textBounds, Color ink, TextFormatFlags format)
        {
            // At least 1x1, since Bitmap rejects zero sizes.
            var width = Math.Max(1, textureSize.Width);
            var height = Math.Max(1, textureSize.Height);
            using var rasterized = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            rasterized.SetResolution(96F, 96F);

            using (var device = Graphics.FromImage(rasterized))
            {
                // White text on black makes each pixel's brightness stand for glyph coverage.
                device.Clear(Color.Black);
                TextRenderer.DrawText(device, text ?? string.Empty, pixelFont, textBounds, Color.White, Color.Black,
                    format);
            }

            var surface = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            surface.SetResolution(96F, 96F);
            BitmapData source = null, destination = null;
            try
            {
                var bounds = new Rectangle(0, 0, width, height);
                source = rasterized.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                destination = surface.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                var sourceRow = new byte[width * 4];
                var destinationRow = new byte[width * 4];
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(IntPtr.Add(source.Scan0, y * source.Stride), sourceRow, 0, sourceRow.Length);
                    for (var x = 0; x < width; x++)
                    {
                        var i = x * 4;
                        // Bytes are B, G, R, A; the channels are weighted 1:2:1 with +2 to round,
                        // so pure white gives (255+510+255+2)/4 = 255.
                        var luminance = (sourceRow[i] + 2 * sourceRow[i + 1] + sourceRow[i + 2] + 2) / 4;
                        // Maps brightness 16..239 onto 0..255, clipping both ends, then scales by
                        // ink alpha. Example: luminance 128 gives 112*255/223 = 128, and with ink
                        // alpha 128 that becomes 128*128/255 = 64.
                        var coverage = Math.Clamp((luminance - 16) * 255 / 223, 0, 255) * ink.A / 255;
                        // Premultiplied, so red ink (255,0,0) at coverage 64 writes bytes 0, 0,
                        // 64, 64.
                        destinationRow[i] = (byte)(ink.B * coverage / 255);
                        destinationRow[i + 1] = (byte)(ink.G * coverage / 255);
                        destinationRow[i + 2] = (byte)(ink.R * coverage / 255);
                        destinationRow[i + 3] = (byte)coverage;
                    }
                    Marshal.Copy(destinationRow, 0, IntPtr.Add(destination.Scan0, y * destination.Stride), destinationRow.Length);
                }
                return surface;
            }
            catch
            {
                // Unlocks before Dispose and nulls destination so finally does not unlock it
                // twice; the surface is returned only on success.
                if (destination != null) { surface.UnlockBits(destination); destination = null; }
                surface.Dispose();
                throw;
            }
            finally
            {
                // On success, finally unlocks both bitmaps after the return value is taken, so
                // callers receive an unlocked surface.
                if (source != null) rasterized.UnlockBits(source);
                if (destination != null) surface.UnlockBits(destination);
            }
        }
    }
}
