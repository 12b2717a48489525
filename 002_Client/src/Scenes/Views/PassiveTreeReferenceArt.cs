/*
 * Builds the passive tree's artwork from embedded resources and packs it into GPU texture atlases
 * for drawing. PassiveTreeReferenceArt decodes embedded PNGs into premultiplied 32-bit bitmaps,
 * fading the shared backdrop's border and stamping rune letters onto node art.
 * PassiveTreeRenderCache.Prepare runs Bake on a worker task, which packs every node state, the
 * highlight ring, a white seed, the reference decorations and each edge pair into 2048-pixel
 * pages, then adds the class backdrop as its own page. FinishPrepare, called later, uploads those
 * pages as textures and copies the sprite maps, and the Draw methods only draw once Ready is set.
 * Dispose cancels any pending build and releases uploaded textures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Library;
using Shared.Rendering;

namespace Client.Scenes.Views;

/// <summary>
/// Each call reads its embedded resource again and returns a new bitmap that the caller must
/// dispose.
/// </summary>
internal static class PassiveTreeReferenceArt
{
    /// <summary>
    /// Only the three colour bytes of each BGRA pixel are scaled, so the border darkens towards
    /// black while alpha is kept.
    /// </summary>
    public static Bitmap Background()
    {
        using Stream stream = typeof(PassiveTreeReferenceArt).Assembly.GetManifestResourceStream(
            "Client.Assets.PassiveTreeBackground.mir-passive-tree.png")
            ?? throw new InvalidOperationException("Falta el fondo integrado del árbol pasivo.");
        using Bitmap source = new(stream);
        // Redrawing into Format32bppPArgb fixes the byte layout that the LockBits loop relies on,
        // whatever format the PNG decoded to.
        Bitmap bitmap = new(source.Width, source.Height, PixelFormat.Format32bppPArgb);
        try
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // SourceCopy writes the source pixels as they are instead of blending them over
                // the new bitmap's empty contents.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.DrawImageUnscaled(source, 0, 0);
            }

            // The backdrop has hard border pixels at the edge of its rectangle. Fade both
            // axes so a smaller canvas does not show a border seam.
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            try
            {
                byte[] pixels = new byte[bitmap.Width * 4];
                // The fade band is 7% of the shorter side; a 2000 by 1000 image gets a 70-pixel
                // band on every edge.
                float margin = MathF.Min(bitmap.Width, bitmap.Height) * 0.07f;
                float fade(float edge)
                {
                    float t = Math.Clamp(edge / margin, 0f, 1f);
                    // Smoothstep gives 0 at the edge and 1 from the margin inward, with zero slope
                    // at both ends so no kink shows; at half the margin, t = 0.5 gives 0.5.
                    return t * t * (3 - 2 * t);
                }

                for (int y = 0; y < bitmap.Height; y++)
                {
                    // Distance to the nearer top or bottom edge; the first and last rows get 0 and
                    // become fully black.
                    float vertical = fade(Math.Min(y, bitmap.Height - 1 - y));
                    IntPtr row = IntPtr.Add(data.Scan0, y * data.Stride);
                    // Only Width * 4 bytes are copied per row, so any stride padding beyond them
                    // is left untouched.
                    Marshal.Copy(row, pixels, 0, pixels.Length);
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        // Corner pixels multiply both factors, so corners fade faster than edge
                        // midpoints.
                        float alpha = vertical * fade(Math.Min(x, bitmap.Width - 1 - x));
                        // Interior pixels with factor 1 are skipped and keep their exact values.
                        if (alpha >= 1) { continue; }

                        int offset = x * 4;
                        // The cast truncates, so a value of 255 at factor 0.5 becomes 127.
                        pixels[offset] = (byte)(pixels[offset] * alpha);
                        pixels[offset + 1] = (byte)(pixels[offset + 1] * alpha);
                        pixels[offset + 2] = (byte)(pixels[offset + 2] * alpha);
                    }
                    Marshal.Copy(pixels, 0, row, pixels.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }
        catch
        {
            // The caller only owns the bitmap once it is returned, so on any failure it is freed
            // here before rethrowing.
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loads the class panorama named by PassiveTreeClasses.Asset and copies it into premultiplied
    /// format, without the border fade that Background applies.
    /// </summary>
    public static Bitmap ClassBackground(MirClass race)
    {
        string asset = PassiveTreeClasses.Asset(race);
        using Stream stream = typeof(PassiveTreeReferenceArt).Assembly.GetManifestResourceStream(
            $"Client.Assets.PassiveTreeBackground.{asset}.png")
            ?? throw new InvalidOperationException("Falta el fondo panorámico de la raza.");
        using Bitmap source = new(stream);
        Bitmap image = new(source.Width, source.Height, PixelFormat.Format32bppPArgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(image);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImageUnscaled(source, 0, 0);
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Renders one node's artwork into a size by size square, centred and scaled to fit, with an
    /// optional rune letter on top; node id 0 uses sheet 285 instead of node.Artwork.
    /// </summary>
    public static Bitmap Node(PassiveTreeNode node, PassiveVisualState state, int size)
    {
        // The bundled sheets already carry their own glow and shadow, so the visual
        // state does not change the artwork.
        Assembly assembly = typeof(PassiveTreeReferenceArt).Assembly;
        string resource = $"Client.Assets.PassiveTreeReference.{(node.Id == 0 ? 285 : node.Artwork)}.png";
        using Stream stream = assembly.GetManifestResourceStream(resource)!;
        using Bitmap source = new(stream);
        Bitmap image = new(size, size, PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(image);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // The longer side fills the square: a 200 by 100 sheet at size 128 scales by 0.64 to 128
        // by 64, offset 32 pixels down.
        float scale = size / (float)Math.Max(source.Width, source.Height);
        RectangleF destination = new((size - source.Width * scale) / 2, (size - source.Height * scale) / 2,
            source.Width * scale, source.Height * scale);
        graphics.DrawImage(source, destination);

        // Nodes with a rune carry its letter; score nodes use a smaller letter.
        if (node.Id != 0 && node.Rune > 0)
        {
            using Stream fontStream = typeof(PassiveTreeReferenceArt).Assembly
                .GetManifestResourceStream("Client.Assets.PassiveTreeReference.darune.otf")!;
            using MemoryStream bytes = new();
            // AddMemoryFont takes an unmanaged pointer, so the font bytes go into an HGlobal block
            // that must outlive the drawing below.
            fontStream.CopyTo(bytes);
            byte[] font = bytes.ToArray();
            IntPtr pointer = Marshal.AllocHGlobal(font.Length);
            try
            {
                Marshal.Copy(font, 0, pointer, font.Length);
                using PrivateFontCollection collection = new();
                collection.AddMemoryFont(pointer, font.Length);
                using Font rune = new(collection.Families[0], size * (node.Type == PassiveNodeType.ScoreNode
                    ? 0.36f : 0.48f), FontStyle.Regular, GraphicsUnit.Pixel);
                using StringFormat format = new()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Rune 1 becomes 'A', 2 becomes 'B', and so on, centred in the whole square.
                graphics.DrawString(((char)('A' + node.Rune - 1)).ToString(), rune, Brushes.White,
                    new RectangleF(0, 0, size, size), format);
            }
            finally
            {
                // The using declarations inside try dispose the font and collection before this
                // runs, so the memory is freed after its last use.
                Marshal.FreeHGlobal(pointer);
            }
        }
        return image;
    }
}

/// <summary>
/// Owns the uploaded atlas textures and the maps from node id and state, or edge child id and
/// contour flag, to a rectangle on one page.
/// </summary>
internal sealed class PassiveTreeRenderCache : IDisposable
{
    private readonly List<RenderTexture> _pages = [];
    /// <summary>
    /// Reference decorations share this map under the negated sheet index with state Available.
    /// </summary>
    private readonly Dictionary<(int, PassiveVisualState), Sprite> _nodes = [];
    /// <summary>
    /// Keyed by the edge's child id and whether this is the contour variant (true) or the plain one
    /// (false).
    /// </summary>
    private readonly Dictionary<(int, bool), Sprite> _edges = [];
    private Sprite _highlight, _solid, _background;
    /// <summary>
    /// Set only while a bake is in flight and not yet collected by FinishPrepare or dropped by
    /// Dispose.
    /// </summary>
    private Task<BakedAtlas> _build;
    private CancellationTokenSource _cancel;

    public bool Ready { get; private set; }
    public bool IsPreparing => _build != null;

    public void Prepare(PassiveTreeGraphCache graph) =>
        Prepare(PassiveTree.Nodes, graph);

    /// <summary>
    /// Previous textures and any running build are dropped first, so Ready stays false until a
    /// later FinishPrepare succeeds.
    /// </summary>
    public void Prepare(IReadOnlyList<PassiveTreeNode> nodes, PassiveTreeGraphCache graph = null,
        MirClass race = MirClass.Warrior)
    {
        Dispose();
        _cancel = new CancellationTokenSource();
        CancellationToken token = _cancel.Token;
        // Passing the token to Task.Run as well means a cancel before the task starts leaves it
        // Canceled without running Bake.
        _build = Task.Run(() => Bake(nodes, graph, token, race), token);
    }

    /// <summary>
    /// Safe to call repeatedly: it returns at once until the build has completed, then takes
    /// ownership of the result exactly once.
    /// </summary>
    public void FinishPrepare()
    {
        if (_build is not { IsCompleted: true }) { return; }
        Task<BakedAtlas> build = _build;
        _build = null;
        // GetResult rethrows a bake fault or cancellation directly rather than wrapped in an
        // AggregateException.
        BakedAtlas baked = build.GetAwaiter().GetResult();
        try
        {
            // Pages are uploaded in bake order, so each sprite's Page index matches its position
            // in _pages.
            foreach (Bitmap image in baked.Pages) { Upload(image); }
            foreach (KeyValuePair<(int, PassiveVisualState), Sprite> pair in baked.Nodes)
            {
                _nodes.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<(int, bool), Sprite> pair in baked.Edges)
            {
                _edges.Add(pair.Key, pair.Value);
            }
            _highlight = baked.Highlight;
            _solid = baked.Solid;
            _background = baked.Background;
            Ready = true;
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            // The CPU bitmaps are freed whether or not upload succeeded; sprites are plain values
            // and stay valid.
            baked.Dispose();
        }
    }

    // Convert every node state and branch into page-local pixels.
    private static BakedAtlas Bake(IReadOnlyList<PassiveTreeNode> nodes,
        PassiveTreeGraphCache graph, CancellationToken token, MirClass race)
    {
        // The page canvas is reused; each full page is cloned into the atlas.
        BakedAtlas data = new();
        // A single working canvas; Add clones it into the atlas whenever it fills up.
        Bitmap page = new(2048, 2048, PixelFormat.Format32bppPArgb);
        try
        {
            using Graphics bakeGraphics = Graphics.FromImage(page);
            // Blending onto the transparent page gives the same pixels; SourceCopy clears the rest of the page under libgdiplus.
            bakeGraphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            // x and y mark the next free slot on the current page, and row holds the tallest
            // sprite on the current shelf so the next shelf clears it.
            int x = Padding, y = Padding, row = 0;

            foreach (PassiveTreeNode node in nodes)
            {
                // One sprite is baked per visual state even though Node ignores the state, so a
                // lookup for any state finds an entry.
                foreach (PassiveVisualState state in Enum.GetValues<PassiveVisualState>())
                {
                    token.ThrowIfCancellationRequested();
                    using Bitmap image = PassiveTreeReferenceArt.Node(node, state, node.Id == 0 ? 256 : 128);
                    data.Nodes[(node.Id, state)] = Add(image);
                }
            }

            using Bitmap ring = PassiveTreeRenderer.Highlight(128);
            data.Highlight = Add(ring);
            using Bitmap seed = new(3, 3, PixelFormat.Format32bppPArgb);
            using (Graphics seedGraphics = Graphics.FromImage(seed))
            {
                seedGraphics.Clear(Color.White);
            }
            Sprite seedSprite = Add(seed);
            // Use only the centre. A bilinear edge sample must not blend with foreign
            // pixels from the neighbouring atlas rectangle.
            data.Solid = new Sprite(seedSprite.Page, new Rectangle(seedSprite.Source.X + 1, seedSprite.Source.Y + 1, 1, 1));
            // These decorations are baked at 256 pixels under (-index, Available), the key
            // DrawReferenceDecoration looks up.
            int[] references = [285, 289, 293, 294, 295];
            foreach (int index in references)
            {
                PassiveTreeNode reference = new() { Id = -index, Artwork = index };
                using Bitmap image = PassiveTreeReferenceArt.Node(reference, PassiveVisualState.Available, 256);
                data.Nodes[(-index, PassiveVisualState.Available)] = Add(image);
            }
            // A null graph bakes no edge sprites.
            foreach (PassiveTreeGraphCache.Edge edge in graph?.Edges ?? [])
            {
                foreach (bool active in new[] { false, true })
                {
                    token.ThrowIfCancellationRequested();
                    using Bitmap image = PassiveTreeRenderer.Edge(edge, active);
                    data.Edges[(edge.ChildId, active)] = Add(image);
                }
            }
            // The last, partly filled page is cloned before the backdrop is added, so the backdrop
            // gets a page of its own.
            data.Pages.Add((Bitmap)page.Clone());

            token.ThrowIfCancellationRequested();
            // Classes that are not playable fall back to the Warrior panorama.
            MirClass backdropRace = PassiveTreeClasses.IsPlayable(race) ? race : MirClass.Warrior;
            Bitmap background = PassiveTreeReferenceArt.ClassBackground(backdropRace);
            // The page index is the count before the backdrop is appended, and its sprite spans
            // the whole bitmap from the origin.
            data.Background = new Sprite(data.Pages.Count, new Rectangle(Point.Empty, background.Size));
            data.Pages.Add(background);
            return data;

            Sprite Add(Bitmap image)
            {
                // Shelf packing with 2 * Padding between sprites: a run of 128-pixel sprites
                // advances x by 132 from 2, so fifteen fit per shelf, the last at x 1850, because
                // the next at 1982 would end past 2048.
                if (x + image.Width + Padding > 2048) { x = Padding; y += row + 2 * Padding; row = 0; }
                // When the shelf would run past the page bottom, the filled canvas is cloned into
                // the atlas and cleared for the next page.
                if (y + image.Height + Padding > 2048)
                {
                    data.Pages.Add((Bitmap)page.Clone());
                    bakeGraphics.Clear(Color.Transparent);
                    x = Padding;
                    y = Padding;
                    row = 0;
                }
                Rectangle source = new(x, y, image.Width, image.Height);
                bakeGraphics.DrawImageUnscaled(image, x, y);
                // x and y belong to the active atlas page; the sprite records its page index
                // and page-local coordinates.
                Sprite sprite = new(data.Pages.Count, source);
                // Advance past the sprite and the padding on both sides of it.
                x += image.Width + 2 * Padding;
                row = Math.Max(row, image.Height);
                return sprite;
            }
        }
        catch
        {
            // Pages cloned so far are freed if baking throws or is cancelled.
            data.Dispose();
            throw;
        }
        finally
        {
            // The working canvas is never handed out; only its clones reach the atlas.
            page.Dispose();
        }
    }

    // Keep atlas rectangles a little clear of each other so linear filtering does not
    // sample a neighbouring sprite.
    private const int Padding = 2;

    /// <summary>
    /// A page index into the atlas plus the source rectangle in that page's pixels.
    /// </summary>
    private readonly struct Sprite(int page, Rectangle source)
    {
        public readonly int Page = page;
        public readonly Rectangle Source = source;
    }

    /// <summary>
    /// Carries the bake result from the worker to FinishPrepare; Dispose frees only the page
    /// bitmaps, since the sprite maps hold plain values.
    /// </summary>
    private sealed class BakedAtlas : IDisposable
    {
        public readonly List<Bitmap> Pages = [];
        public readonly Dictionary<(int, PassiveVisualState), Sprite> Nodes = [];
        public readonly Dictionary<(int, bool), Sprite> Edges = [];
        public Sprite Highlight, Solid, Background;

        public void Dispose()
        {
            foreach (Bitmap image in Pages) { image.Dispose(); }
            Pages.Clear();
        }
    }

    private void Upload(Bitmap image)
    {
        // Rows are copied byte for byte below with no channel reordering, so the texture receives
        // the bitmap's premultiplied bytes unchanged.
        RenderTexture texture = RenderingPipelineManager.CreateTexture(image.Size,
            RenderTextureFormat.A8R8G8B8, RenderTextureUsage.None, RenderTexturePool.Managed);
        try
        {
            using TextureLock locked = RenderingPipelineManager.LockTexture(texture, TextureLockMode.WriteOnly);
            BitmapData data = image.LockBits(new Rectangle(Point.Empty, image.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                byte[] row = new byte[image.Width * 4];
                // copy row by row since the texture pitch may differ from the bitmap stride
                for (int y=0;y<image.Height;y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y*data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, IntPtr.Add(locked.DataPointer,y*locked.Pitch), row.Length);
                }
            }
            finally
            {
                image.UnlockBits(data);
            }
        }
        catch
        {
            // If locking or copying fails, the texture is released here because it has not yet
            // been added to _pages.
            RenderingPipelineManager.ReleaseTexture(texture);
            throw;
        }
        // Added only after a successful copy, which keeps page indices aligned with bake order.
        _pages.Add(texture);
    }

    private void Draw(Sprite sprite, Rectangle destination, Color colour) =>
        RenderingPipelineManager.DrawTexture(_pages[sprite.Page], sprite.Source, destination, colour);

    public void DrawBackground(Rectangle destination, Rectangle clip)
    {
        if (!Ready || destination.Width <= 0 || destination.Height <= 0) { return; }
        Rectangle visible = Rectangle.Intersect(destination, clip);
        if (visible.Width <= 0 || visible.Height <= 0) { return; }
        // sx and sy map screen pixels to backdrop texels: a 4096-wide backdrop drawn 1024 wide
        // gives sx 4, so a visible area starting 100 pixels in starts at texel 400.
        float sx = _background.Source.Width / (float)destination.Width;
        float sy = _background.Source.Height / (float)destination.Height;
        int left = (int)((visible.Left - destination.Left) * sx);
        int top = (int)((visible.Top - destination.Top) * sy);
        // Right and bottom round up and stay at least one texel past left and top yet inside the
        // texture, so even a sliver samples something; no Source offset is added because the
        // backdrop sprite starts at its page origin.
        int right = Math.Min(_background.Source.Width,
            Math.Max(left + 1, (int)Math.Ceiling((visible.Right - destination.Left) * sx)));
        int bottom = Math.Min(_background.Source.Height,
            Math.Max(top + 1, (int)Math.Ceiling((visible.Bottom - destination.Top) * sy)));
        // Only the part of the background that falls inside the clip is sampled and drawn.
        RenderingPipelineManager.DrawTexture(_pages[_background.Page],
            Rectangle.FromLTRB(left, top, right, bottom), visible, Color.White);
    }

    /// <summary>
    /// Draws a line by stretching the single white texel into a rotated rectangle tinted with
    /// colour.
    /// </summary>
    public void DrawSegment(PointF a, PointF b, float width, Color colour)
    {
        if (!Ready) { return; }
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // Near-zero segments have no defined angle and are skipped.
        if (length < 0.01f) { return; }
        // Applied left to right: centre the texel vertically, stretch it to length by width (at
        // least 1), rotate to the segment angle, then move to a; (0,0) to (10,0) at width 4 covers
        // x 0 to 10 and y -2 to 2.
        System.Numerics.Matrix3x2 transform =
            System.Numerics.Matrix3x2.CreateTranslation(0, -0.5f) *
            System.Numerics.Matrix3x2.CreateScale(length, Math.Max(1, width)) *
            System.Numerics.Matrix3x2.CreateRotation(MathF.Atan2(dy, dx)) *
            System.Numerics.Matrix3x2.CreateTranslation(a.X, a.Y);
        RenderingPipelineManager.DrawTexture(_pages[_solid.Page], _solid.Source, transform,
            System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, colour);
    }

    public void DrawNodeClipped(int id, PassiveVisualState state,
        Rectangle destination, Rectangle clip, bool highlight)
    {
        // Unlike DrawNode, highlight here tints the sprite cyan instead of overlaying the ring.
        if (!Ready || !_nodes.TryGetValue((id, state), out Sprite sprite)) { return; }
        if ((Rectangle.Intersect(destination, clip) is var visible) && visible.Width > 0 && visible.Height > 0)
        {
            Blit(sprite);
        }
        void Blit(Sprite entry)
        {
            // Crop the baked sprite to the portion of the destination which is actually
            // visible. This keeps zoomed-out sprite work proportional to its area.
            float sx = entry.Source.Width / (float)destination.Width;
            float sy = entry.Source.Height / (float)destination.Height;
            // A 128-pixel sprite drawn at 64 with 16 pixels clipped on the left gives sx 2 and a
            // source left edge 32 texels in; offsets truncate towards zero.
            Rectangle source = Rectangle.FromLTRB(
                entry.Source.X + (int)((visible.Left - destination.Left) * sx),
                entry.Source.Y + (int)((visible.Top - destination.Top) * sy),
                entry.Source.X + (int)((visible.Right - destination.Left) * sx),
                entry.Source.Y + (int)((visible.Bottom - destination.Top) * sy));
            RenderingPipelineManager.DrawTexture(_pages[entry.Page], source, visible,
                highlight ? Color.Cyan : Color.White);
        }
    }

    /// <summary>
    /// Draws the whole sprite scaled to destination without clipping, then the ring over the same
    /// rectangle when highlighted.
    /// </summary>
    public void DrawNode(int id, PassiveVisualState state, Rectangle destination, bool highlight)
    {
        if (!Ready || !_nodes.TryGetValue((id, state), out Sprite sprite)) { return; }
        Draw(sprite, destination, Color.White);
        if (highlight) { Draw(_highlight, destination, Color.White); }
    }

    public void DrawReferenceDecoration(int index, Point centre, int size, int rotation, Rectangle clip)
    {
        if (!Ready || !_nodes.TryGetValue((-index, PassiveVisualState.Available), out Sprite sprite)) { return; }
        Rectangle frame = new(centre.X - size / 2, centre.Y - size / 2, size, size);
        // Unrotated decorations reuse the clipped path, which crops them to clip.
        if (rotation == 0) { DrawNodeClipped(-index, PassiveVisualState.Available, frame, clip, highlight: false); return; }
        // Conservative bound for a rotated square.
        int radius = (int)Math.Ceiling(size * 0.7072);
        // Rotated decorations are never cropped: they draw only when the whole bounding square
        // lies inside clip, so 0.7072, just above half of √2, gives radius 71 for size 100.
        if (!clip.Contains(new Rectangle(centre.X - radius, centre.Y - radius, radius * 2, radius * 2))) { return; }
        // rotation is in degrees and is converted to radians for CreateRotation.
        float angle = rotation * MathF.PI / 180f;
        // Rotate about the sprite's centre rather than its top-left corner.
        System.Numerics.Matrix3x2 transform =
            System.Numerics.Matrix3x2.CreateTranslation(-sprite.Source.Width / 2f, -sprite.Source.Height / 2f) *
            System.Numerics.Matrix3x2.CreateScale(size / (float)sprite.Source.Width) *
            System.Numerics.Matrix3x2.CreateRotation(angle) *
            System.Numerics.Matrix3x2.CreateTranslation(centre.X, centre.Y);
        RenderingPipelineManager.DrawTexture(_pages[sprite.Page], sprite.Source, transform,
            System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, Color.White);
    }

    public void DrawEdge(PassiveTreeGraphCache.Edge edge, Point origin, PassiveVisualState state, bool active)
    {
        if (!Ready) { return; }
        // Edge bounds are in tree space; adding origin moves them to screen space.
        Rectangle bounds = edge.Bounds;
        bounds.Offset(origin);
        // Active and selectable branches draw their contour sprite first; the others are
        // drawn in a muted grey.
        bool contour = active || state is PassiveVisualState.Available or PassiveVisualState.Pending;
        // Active edges take their child's family colour; other edges take the colour for their
        // state.
        Color colour = active ? PassiveTreePresentation.BranchColour(edge.Child.Family)
            : PassiveTreePresentation.Colour(state);
        if (contour) { Draw(_edges[(edge.ChildId, true)], bounds, colour); }
        // Edges without a contour use a fixed translucent grey instead of the state colour.
        Draw(_edges[(edge.ChildId, false)], bounds, contour ? colour : Color.FromArgb(150, 107, 108, 111));
    }

    /// <summary>
    /// Can be called any number of times, and Prepare calls it first, so the cache can be prepared
    /// again after disposal.
    /// </summary>
    public void Dispose()
    {
        _cancel?.Cancel();
        _cancel?.Dispose();
        _cancel = null;
        if (_build != null)
        {
            Task<BakedAtlas> build = _build;
            _build = null;
            // A cancelled background build may already own atlas pages. Dispose them as
            // soon as that background task settles.
            build.ContinueWith(task =>
            {
                // Reading Exception marks a fault as observed, so it is not raised later as an
                // unobserved task exception.
                if (task.Status == TaskStatus.RanToCompletion) { task.Result.Dispose(); }
                else if (task.IsFaulted) { _ = task.Exception; }
            }, TaskScheduler.Default);
        }
        Ready = false;
        // Uploaded textures are owned here and released, and the sprite maps are cleared so no
        // stale page index remains.
        foreach (RenderTexture texture in _pages) { RenderingPipelineManager.ReleaseTexture(texture); }
        _pages.Clear();
        _nodes.Clear();
        _edges.Clear();
    }
}
