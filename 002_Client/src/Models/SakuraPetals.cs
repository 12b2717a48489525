/*
 * Finds multi-piece trees in the map's cells and animates eleven falling petals over each, plus a
 * ground shadow. Load groups the pieces that Scan recognises by model and origin cell, keeps
 * nearly complete trees, gives each a petal set and a time phase, and indexes them by origin row.
 * Evaluate is a pure function of seconds since Load, so DrawRow can draw one row's petals at any
 * moment, while DrawGround draws shadows for every visible tree. NeedsRedraw and MarkRendered feed
 * refreshClock so that redraws follow a cadence while petals can be seen.
 */
using System.Drawing;
using System.Numerics;
using Client.Envir;
using Client.Scenes.Views;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Models;

/// <summary>
/// Eleven falling petals per cherry tree, drawn with a 512x128 ground shadow image
/// and 64x64 petal images.
/// </summary>
public sealed class SakuraPetals
{
    public const int GroundImage = 10744;
    public const int FirstPetalImage = 10745;
    /// <summary>
    /// Length in seconds of each petal's repeating cycle; a petal shows for its Duration plus 1.8
    /// seconds of it.
    /// </summary>
    public const double Period = 18;

    private const int ParticleCount = 11;
    /// <summary>
    /// Model 3 pieces come from two runs of twelve images in file 10, starting at these indexes.
    /// </summary>
    public const int LargeSharedTreeFirstImage = 3024;
    public const int LargePinkTreeFirstImage = 10761;
    private readonly List<Tree> trees = [];
    /// <summary>
    /// Trees keyed by the map row of their origin, so DrawRow finds one row's trees without
    /// scanning all of them.
    /// </summary>
    private readonly Dictionary<int, List<Tree>> rows = new();
    private readonly AmbientFrameClock refreshClock = new();
    private DateTime epoch;

    public int Count => trees.Count;

    public void Clear()
    {
        trees.Clear();
        rows.Clear();
        refreshClock.Reset();
    }

    private bool AnimationVisible(float originX, float originY, Size viewport) =>
        Config.DrawEffects && Config.DrawParticles && HasVisibleTrees(originX, originY, viewport);

    public bool NeedsRedraw(float originX, float originY, Size viewport, DateTime now)
    {
        bool active = AnimationVisible(originX, originY, viewport);
        // Petals animate only when effects and particles are on and a tree is on screen; otherwise
        // the clock gets a cadence of 1.
        long cadence = active ? AmbientDisplayCadence.GetInterval(now, CEnvir.Target) : 1;
        return refreshClock.NeedsRefresh(active, new PointF(originX, originY), viewport, now, cadence);
    }

    public void MarkRendered(float originX, float originY, Size viewport, DateTime now) =>
        refreshClock.MarkRendered(AnimationVisible(originX, originY, viewport), new PointF(originX, originY), viewport, now);

    /// <summary>
    /// Scans the map's middle and front layers for tree pieces and keeps
    /// every tree that is missing at most one of its pieces.
    /// </summary>
    public void Load(Cell[,] cells, DateTime now)
    {
        Clear();
        epoch = now;
        if (cells == null) return;

        var found = new Dictionary<(int Model, int X, int Y), Tree>();
        // This local rows shadows the field, which is why the field is written as this.rows below.
        int columns = cells.GetLength(0), rows = cells.GetLength(1);
        for (int x = 0; x < columns; x++)
            for (int y = 0; y < rows; y++)
            {
                Cell cell = cells[x, y];
                if (cell == null) continue;
                Scan(cell.MiddleFile, cell.MiddleImage - 1, x, y, found);
                Scan(cell.FrontFile, cell.FrontImage - 1, x, y, found);
            }

        foreach (Tree tree in found.Values)
        {
            // Piece counts per model, matching the column ranges in Scan: model 0 has 10, model 1
            // eleven, model 2 nine, model 3 twelve.
            int modelPieces = tree.Model == 0 ? 10 : tree.Model == 1 ? ParticleCount : tree.Model == 3 ? 12 : 9;
            // One missing piece is tolerated: a model 1 tree with 10 of 11 bits set is kept, and
            // one with 9 is dropped.
            if (System.Numerics.BitOperations.PopCount((uint)tree.Pieces) < modelPieces - 1) continue;
            tree.Petals = CreatePetals(tree);
            // All three hashed terms are non-negative, so the modulo yields 0 to 17999, a start
            // offset of 0 to 17.999 seconds that keeps neighbouring trees out of step.
            tree.Phase = ((tree.X * 73856093L) ^ (tree.Y * 19349663L) ^ (tree.Model * 83492791L)) % 18000 / 1000.0;
            trees.Add(tree);
            if (!this.rows.TryGetValue(tree.Y, out List<Tree> row))
                this.rows.Add(tree.Y, row = new List<Tree>());
            row.Add(tree);
        }
    }

    /// <summary>
    /// The seed restarts on every call, so all trees draw the same random sequence; their petals
    /// differ only through tree width, height and model.
    /// </summary>
    private static Petal[] CreatePetals(Tree tree)
    {
        // Deterministic motion from a fixed seed.
        uint seed = 15893;
        double Random()
        {
            // Linear congruential step that wraps modulo 2^32 through uint overflow; dividing by
            // 2^32 gives a value in [0, 1).
            seed = seed * 1664525 + 1013904223;
            return seed / 4294967296.0;
        }

        Petal[] petals = new Petal[ParticleCount];
        double scale = (tree.Width - 80) / 440.0;
        // End point relative to the tree, scaled to its dimensions.
        double ex = tree.Width * 0.5 + (tree.Model == 2 ? -18 : 0);
        double ey = tree.Model == 2 ? -136 : -152;
        if (tree.Model == 3)
        {
            ex = tree.Width * 0.45;
            ey = -164;
        }

        for (int i = 0; i < petals.Length; i++)
        {
            int side = i % 2 == 0 ? -1 : 1;
            // Random is called in the order these members are listed, so reordering them or adding
            // a call changes every later petal. Offset staggers start times by 18/11 (about 1.64
            // seconds) plus 0.3 to 0.7 seconds of jitter.
            petals[i] = new Petal
            {
                Side = side,
                Offset = i * Period / ParticleCount + 0.3 + Random() * 0.4,
                Sx = side < 0 ? 15 + Random() * 120 : tree.Width - 160 + Random() * 130,
                Sy = 32 - tree.Height + 90 + Random() * 210,
                Ex = ex + (side < 0 ? 555 + Random() * 65 - 760 : 920 + Random() * 50 - 760) * scale +
                    (tree.Model == 2 ? side < 0 ? -12 : -20 : side < 0 ? 100 : -130) * scale,
                Ey = ey + ((side < 0 ? 629 + Random() * 23 : 646 + Random() * 24) - 628) * scale,
                Duration = 6.7 + Random() * 2.6,
                Size = 7.2 + Random() * 2.0,
                Phase = Random() * Math.PI * 2,
                Frequency = 0.65 + Random() * 0.55,
                Amplitude = 7 + Random() * 7,
                Colour = i % 6,
            };
        }
        return petals;
    }

    /// <summary>
    /// Pure motion clock: eased flight with sinusoidal sway, cos fold and rotation,
    /// then a 1.8 s fade while holding at the end point.
    /// </summary>
    public static bool Evaluate(Tree tree, int particle, double seconds, out Sample sample)
    {
        Petal p = tree.Petals[particle];
        double time = seconds + tree.Phase;
        // Position within the current cycle, made non-negative afterwards because % keeps the sign
        // of a negative difference.
        double age = (time - p.Offset) % Period;
        if (age < 0) age += Period;
        double alive = p.Duration + 1.8;
        // Between the end of the fade and the next cycle the petal is hidden.
        if (age > alive)
        {
            sample = default;
            return false;
        }

        double progress = Math.Min(age / p.Duration, 1.0);
        // Smoothstep easing with zero speed at both ends; progress 0.25 gives about 0.156 and 0.5
        // gives 0.5.
        double eased = progress * progress * (3 - 2 * progress);
        double updraft = Math.Sin(time * 0.43 + p.Phase * 0.13) * 4;
        // The sway is multiplied by sin(pi * progress), so it is zero at both ends of the flight.
        double x = p.Sx + (p.Ex - p.Sx) * eased +
                   p.Amplitude * Math.Sin(age * p.Frequency * 2.7 + p.Phase) * Math.Sin(Math.PI * progress) +
                   updraft * progress;
        double y = p.Sy + (p.Ey - p.Sy) * (0.8 * progress + 0.2 * progress * progress) +
                   Math.Sin(age * p.Frequency * 1.4 + p.Phase) * 1.6 * Math.Sin(Math.PI * progress);
        // Fades in over the first 0.45 seconds and peaks at 0.98.
        double alpha = Math.Min(1, age / 0.45) * 0.98;
        double fold = 0.42 + 0.58 * Math.Abs(Math.Cos(age * 1.5 + p.Phase));
        double angle = p.Phase + 0.65 * Math.Sin(age * p.Frequency) + 0.12 * Math.Sin(age * 3 + p.Phase);

        if (age > p.Duration)
        {
            // Passive drift: keep the final position, fading out
            // over a further 1.8 seconds.
            double hold = age - p.Duration;
            // The updraft is taken at the moment the flight ended and the sway term is zero at
            // progress 1, so x continues from the flight's last position, then eases up to 2
            // pixels outward on the petal's side.
            x = p.Ex + Math.Sin((time - hold) * 0.43 + p.Phase * 0.13) * 4 + p.Side * 2 * (1 - Math.Exp(-hold * 4));
            y = p.Ey;
            fold = 0.32;
            angle = p.Phase;
            // With Duration 8 and age 9, hold is 1 and alpha becomes 0.98 times 0.8/1.8, about
            // 0.44.
            alpha *= Math.Max(0, 1 - hold / 1.8);
        }

        sample = new Sample(x, y, p.Size, fold, angle, alpha, FirstPetalImage + p.Colour);
        return true;
    }

    public readonly struct Sample(double x, double y, double size, double fold, double angle, double alpha, int image)
    {
        public readonly float X = (float)x, Y = (float)y, Size = (float)size, Fold = (float)fold;
        public readonly float Angle = (float)angle, Alpha = (float)alpha;
        public readonly int Image = image;
    }

    private static bool TryGetLibrary(out MirLibrary library)
    {
        library = null;
        // Checks the ground image and the last petal image (Colour 5) against their expected sizes
        // on every call.
        return CEnvir.LibraryList.TryGetValue(LibraryFile.Sakura, out library) && library != null &&
               library.GetSize(GroundImage) == new Size(512, 128) &&
               library.GetSize(GroundImage + 6) == new Size(64, 64);
    }

    public bool HasVisibleTrees(float originX, float originY, Size viewport)
    {
        foreach (Tree tree in trees)
            if (Visible(tree, originX, originY, viewport)) return true;
        return false;
    }

    private static bool Visible(Tree tree, float originX, float originY, Size viewport)
    {
        // A tree spans x to x+Width and y-Height to y+32 in screen pixels; the test adds 16 pixels
        // of horizontal margin.
        float x = originX + tree.X * MapControl.CellWidth, y = originY + tree.Y * MapControl.CellHeight;
        return x + tree.Width + 16 >= 0 && x - 16 < viewport.Width &&
               y + 32 >= 0 && y - tree.Height < viewport.Height;
    }

    public void DrawGround(float originX, float originY, Size viewport)
    {
        // Shadows do not check the effect settings that gate the petals.
        if (trees.Count == 0 || !TryGetLibrary(out MirLibrary library)) return;
        MirImage image = default;
        RenderTexture texture = default;
        Rectangle? source = null;
        if (!library.TryGetTexture(GroundImage, ImageType.Image, out image, out texture, out source)) return;
        TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
        RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
        try
        {
            foreach (Tree tree in trees)
            {
                if (!Visible(tree, originX, originY, viewport)) continue;
                float x = originX + tree.X * MapControl.CellWidth, y = originY + tree.Y * MapControl.CellHeight;
                float width = (tree.Model == 2 || tree.Model == 3 ? 440 : tree.Model == 1 ? 340 : 320) * 0.96f;
                float height = 96f;
                RectangleF destination = new(x + tree.Width * 0.45f - width * 0.5f,
                    y + (tree.Model == 2 ? -136 : tree.Model == 3 ? -164 : -140) - height * 0.5f, width, height);
                RenderingPipelineManager.DrawTexture(texture, source.Value, destination, Color.White);
            }
        }
        finally
        {
            RenderingPipelineManager.SetTextureFilter(filter);
        }
    }

    public void DrawRow(int y, float originX, float originY, Size viewport, DateTime now)
    {
        if (!Config.DrawEffects || !Config.DrawParticles ||
            !rows.TryGetValue(y, out List<Tree> row) || !TryGetLibrary(out MirLibrary library)) return;
        // Seconds since Load, which together with each tree's Phase drives every petal.
        double seconds = (now - epoch).TotalSeconds;
        TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
        RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
        MirImage image = default;
        RenderTexture texture = default;
        Rectangle? source = null;
        try
        {
            foreach (Tree tree in row)
            {
                if (!Visible(tree, originX, originY, viewport)) continue;
                for (int i = 0; i < ParticleCount; i++)
                {
                    if (!Evaluate(tree, i, seconds, out Sample sample) || sample.Alpha <= 0) continue;
                    float sx = originX + tree.X * MapControl.CellWidth + sample.X, sy = originY + tree.Y * MapControl.CellHeight + sample.Y;
                    // Skips petals whose centre is more than Size pixels outside the viewport,
                    // before the texture is fetched.
                    if (sx + sample.Size < 0 || sy + sample.Size < 0 || sx - sample.Size > viewport.Width ||
                        sy - sample.Size > viewport.Height ||
                        !library.TryGetTexture(sample.Image, ImageType.Image, out image, out texture, out source))
                        continue;
                    // Row-vector matrices apply left to right. The steps centre the 64x64 image on
                    // the origin, then scale so 52 pixels become Size (Size 8 gives about 0.154)
                    // with Fold squashing the height. They then rotate by Angle and move to the
                    // petal's screen point.
                    Matrix3x2 transform = Matrix3x2.CreateTranslation(-32, -32) *
                        Matrix3x2.CreateScale(sample.Size / 52, sample.Size * sample.Fold / 52) *
                        Matrix3x2.CreateRotation(sample.Angle) *
                        Matrix3x2.CreateTranslation(sx, sy);
                    RenderingPipelineManager.DrawTexture(texture, source, transform, Vector3.Zero, Vector3.Zero,
                        Color.FromArgb((int)(sample.Alpha * 255), 255, 255, 255));
                }
            }
        }
        finally
        {
            RenderingPipelineManager.SetTextureFilter(filter);
        }
    }

    /// <summary>
    /// Turns a cell's file and image index into a tree model and the piece's column, then records
    /// the piece on the tree whose origin lies that many cells to the left.
    /// </summary>
    private static void Scan(int file, int index, int x, int y, Dictionary<(int Model, int X, int Y), Tree> found)
    {
        int model, column;
        // Model 0 pieces come in groups of six images where only the first five count, and a group
        // maps to one column; image 2175 is column 2.
        if (file == 11 && index >= 2161 && index <= 2219 && (index - 2161) % 6 < 5)
        { model = 0; column = (index - 2161) / 6; }
        else if (file == 10 && index >= 5396 && index <= 5406)
        { model = 1; column = index - 5396; }
        else if (file == 10 && index >= 5409 && index <= 5417)
        { model = 2; column = index - 5409; }
        else if (file == 10 && ((index >= LargeSharedTreeFirstImage && index < 3036) ||
            (index >= LargePinkTreeFirstImage && index < 10773)))
        {
            model = 3;
            column = index >= LargePinkTreeFirstImage ? index - LargePinkTreeFirstImage : index - LargeSharedTreeFirstImage;
            // Some model 3 pieces sit above the tree's origin row; adding these row counts gives
            // every piece the same origin, so column 5 on row 10 registers at row 16.
            y += column switch
            {
                0 or 7 or 10 => 1,
                5 => 6,
                6 => 2,
                11 => 4,
                _ => 0
            };
        }
        else return;
        int originX = x - column;
        // A piece whose origin would fall left of the map is ignored.
        if (originX < 0) return;
        var key = (model, originX, y);
        if (!found.TryGetValue(key, out Tree tree))
        {
            tree = new Tree { X = originX, Y = y, Model = model,
                Width = model == 3 ? 576 : model == 1 ? 528 : model == 0 ? 480 : 432,
                Height = model == 3 ? 640 : model == 1 ? 512 : model == 0 ? 576 : 544 };
            found.Add(key, tree);
        }
        tree.Pieces |= 1 << column;
    }

    public sealed class Tree
    {
        /// <summary>
        /// X and Y are the origin cell; Width and Height are in screen pixels.
        /// </summary>
        public int X, Y, Model, Width, Height;
        internal int Pieces;
        internal double Phase;
        internal Petal[] Petals;
    }

    internal struct Petal
    {
        public double Offset, Sx, Sy, Ex, Ey, Duration, Size, Phase, Frequency, Amplitude;
        public int Side, Colour;
    }
}
