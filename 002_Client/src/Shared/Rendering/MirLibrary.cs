using Shared.Envir;
using System;
using System.Drawing;

namespace Shared.Rendering
{
    /// <summary>
    /// Stand-in for the image archive reader. No archive (.Zl) ships and its format is nowhere in
    /// the code, so a library keeps its path, loads nothing and reports every image missing: no
    /// texture, empty size, nothing drawn. Controls draw without art.
    /// </summary>
    public sealed class MirLibrary : IDisposable
    {
        public string FileName { get; }
        public MirImage[] Images { get; set; } = Array.Empty<MirImage>();

        public MirLibrary(string fileName)
        {
            FileName = fileName;
        }

        public void ReadLibrary() { }

        public Size GetSize(int index) => Size.Empty;
        public Point GetOffSet(int index) => Point.Empty;

        public bool TryGetTexture(int index, ImageType type, out MirImage image, out RenderTexture texture, out Rectangle? source)
        {
            image = null;
            texture = default;
            source = null;
            return false;
        }

        public bool VisiblePixel(int index, Point location, bool accurate, bool offSet = false) => false;

        public void Draw(int index, float x, float y, Color colour, bool useOffSet, float opacity, ImageType type, float floatingOffset = 0F) { }
        public void DrawBlend(int index, float x, float y, Color colour, bool useOffSet, float rate, ImageType type, byte shadow = 0) { }
        public void DrawBlendScaled(int index, float scaleX, float scaleY, Color colour, float x, float y, float angle, float rate, ImageType type, bool useOffSet = false, byte shadow = 0) { }

        public void Dispose() => Images = Array.Empty<MirImage>();
    }

    /// <summary>One image of a library; with the stand-in library none is ever loaded.</summary>
    public sealed class MirImage
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public DateTime ExpireTime { get; set; }

        /// <summary>The part of the image that holds visible pixels.</summary>
        public Rectangle GetVisibleBounds() => new Rectangle(0, 0, Width, Height);
    }
}
