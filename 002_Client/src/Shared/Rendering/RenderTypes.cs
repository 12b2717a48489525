using System.Drawing;

namespace Shared.Rendering
{
    // Stand-in for the GPU renderer's handle and state types: each texture is a GDI+ Bitmap
    // (32 bpp, B,G,R,A in memory) and each surface a Graphics over the back buffer or a target.

    /// <summary>Handle to a texture; default is the invalid handle.</summary>
    public readonly struct RenderTexture
    {
        internal readonly Bitmap Bitmap;

        internal RenderTexture(Bitmap bitmap) => Bitmap = bitmap;

        public bool IsValid => Bitmap != null;
        public Size Size => Bitmap?.Size ?? Size.Empty;
    }

    /// <summary>A surface draws go to: the back buffer or a render target.</summary>
    public readonly struct RenderSurface
    {
        internal readonly Bitmap Bitmap;

        internal RenderSurface(Bitmap bitmap) => Bitmap = bitmap;
    }

    /// <summary>A texture that can also be drawn into through its surface.</summary>
    public readonly struct RenderTargetResource
    {
        public RenderTexture Texture { get; }
        public RenderSurface Surface { get; }

        internal RenderTargetResource(Bitmap bitmap)
        {
            Texture = new RenderTexture(bitmap);
            Surface = new RenderSurface(bitmap);
        }

        public bool IsValid => Texture.IsValid;
    }

    /// <summary>
    /// CPU access to a texture's pixels, 32 bpp B,G,R,A rows Pitch bytes apart; Dispose unlocks.
    /// Many painters present a texture while their `using var` lock is still open, so drawing a
    /// texture first ends its open lock (GDI+ cannot draw a locked bitmap).
    /// </summary>
    public sealed class TextureLock : IDisposable
    {
        private static readonly Dictionary<Bitmap, TextureLock> Open = new Dictionary<Bitmap, TextureLock>();
        private Bitmap bitmap;
        private readonly System.Drawing.Imaging.BitmapData data;

        internal TextureLock(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            lock (Open) Open[bitmap] = this;
        }

        internal static void End(Bitmap bitmap)
        {
            TextureLock open;
            lock (Open) Open.TryGetValue(bitmap, out open);
            open?.Dispose();
        }

        public int Pitch => data.Stride;
        public IntPtr DataPointer => data.Scan0;

        public void Dispose()
        {
            if (bitmap == null) return;
            lock (Open) Open.Remove(bitmap);
            bitmap.UnlockBits(data);
            bitmap = null;
        }
    }

    /// <summary>A point of a line strip.</summary>
    public readonly struct LinePoint
    {
        public float X { get; }
        public float Y { get; }

        public LinePoint(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public enum RenderTextureFormat
    {
        A8R8G8B8,
    }

    public enum RenderTextureUsage
    {
        None,
        Dynamic,
        RenderTarget,
    }

    public enum RenderTexturePool
    {
        Default,
        Managed,
        System,
    }

    public enum TextureLockMode
    {
        ReadWrite,
        WriteOnly,
        DiscardContents,
    }

    public enum TextureFilterMode
    {
        PointClamp,
        Linear,
        Anisotropic,
    }

    public enum BlendMode
    {
        NORMAL,
        LIGHTENED,
        HIGHLIGHT,
        Glow,
    }

    [Flags]
    public enum RenderClearFlags
    {
        Target = 1,
    }
}
