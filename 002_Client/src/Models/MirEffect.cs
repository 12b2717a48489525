using Client.Envir;
using Client.Scenes;
using Library;
using Shared.Envir;
using Shared.Rendering;
using System;
using System.Drawing;

namespace Client.Models
{
    /// <summary>
    /// An animation of FrameCount images from StartIndex (Skip more per Direction) of a library, one
    /// every FrameDelay, with a light from StartLight to EndLight in LightColour. Setting MapTarget
    /// places it on that map cell (the map then runs it); an effect with a Target is added to the
    /// target's Effects. No effect art ships, so Draw shows the effect's light where it plays.
    /// </summary>
    public class MirEffect
    {
        public int StartIndex { get; }
        public int FrameCount { get; }
        public TimeSpan FrameDelay { get; }
        public LibraryFile LibraryFile { get; }
        public MirLibrary Library { get; }
        public int StartLight { get; }
        public int EndLight { get; }
        public Color LightColour { get; }

        public DateTime StartTime { get; set; }
        public MapObject Target { get; set; }
        public MirDirection Direction { get; set; }
        public int Skip { get; set; }
        public bool Blend { get; set; }
        public float BlendRate { get; set; } = 1F;
        public bool Loop { get; set; }
        public Color DrawColour { get; set; } = Color.White;
        public Action CompleteAction { get; set; }
        /// <summary>When it draws (the map draws its effects over its objects) and how far from its cell's corner.</summary>
        public DrawType DrawType { get; set; } = DrawType.Final;
        public Point AdditionalOffSet { get; set; }

        public int FrameIndex { get; protected set; }
        public int DrawFrame => StartIndex + FrameIndex + (int)Direction * Skip;
        /// <summary>Screen position of the top-left corner of the effect's cell (set by the map each frame).</summary>
        public float DrawX { get; set; }
        public float DrawY { get; set; }
        public bool Finished { get; private set; }

        private Point _mapTarget;
        public Point MapTarget
        {
            get => _mapTarget;
            set
            {
                _mapTarget = value;
                if (Target == null && GameScene.Game?.MapControl is { } map && !map.Effects.Contains(this)) map.Effects.Add(this);
            }
        }

        /// <summary>The cell the effect is on (fractional while a projectile flies).</summary>
        public virtual PointF Cell => Target != null ? Target.CurrentLocation : MapTarget;

        public MirEffect(int startIndex, int frameCount, TimeSpan frameDelay, LibraryFile file, int startLight = 0, int endLight = 0, Color lightColour = default)
        {
            StartIndex = startIndex;
            FrameCount = Math.Max(1, frameCount);
            FrameDelay = frameDelay;
            LibraryFile = file;
            CEnvir.LibraryList.TryGetValue(file, out MirLibrary library);
            Library = library;
            StartLight = startLight;
            EndLight = endLight;
            LightColour = lightColour;
            StartTime = CEnvir.Now;
        }

        /// <summary>Part of the animation played, 0 to 1.</summary>
        protected float Progress => (float)Math.Max(0D, Math.Min(1D, (CEnvir.Now - StartTime).TotalMilliseconds / Math.Max(1D, FrameCount * FrameDelay.TotalMilliseconds)));

        public virtual void Process()
        {
            if (Finished || CEnvir.Now < StartTime) return;
            int frame = (int)((CEnvir.Now - StartTime).TotalMilliseconds / Math.Max(1D, FrameDelay.TotalMilliseconds));
            if (frame >= FrameCount && !Loop)
            {
                Complete();
                return;
            }
            FrameIndex = frame % FrameCount;
        }

        /// <summary>Ends the effect: off the map and the target, then CompleteAction.</summary>
        public void Complete()
        {
            if (Finished) return;
            Finished = true;
            GameScene.Game?.MapControl.Effects.Remove(this);
            Target?.Effects.Remove(this);
            CompleteAction?.Invoke();
        }

        public virtual void Draw()
        {
            if (Finished || CEnvir.Now < StartTime) return;
            if (Library != null)
            {
                if (Blend) Library.DrawBlend(DrawFrame, DrawX, DrawY, DrawColour, true, BlendRate, ImageType.Image);
                else Library.Draw(DrawFrame, DrawX, DrawY, DrawColour, true, 1F, ImageType.Image);
            }
            // The light: it grows from StartLight to EndLight pixels across the cell and fades out.
            float radius = StartLight + (EndLight - StartLight) * Progress;
            if (radius <= 0) return;
            Color light = LightColour.IsEmpty ? DrawColour : LightColour;
            float cx = DrawX + MapControlCentre.X, cy = DrawY + MapControlCentre.Y;
            RenderingPipelineManager.FillEllipse(new RectangleF(cx - radius, cy - radius / 2, radius * 2, radius), Color.FromArgb((int)(150 * (1F - Progress * 0.6F)), light));
            RenderingPipelineManager.FillEllipse(new RectangleF(cx - radius / 3, cy - radius / 6, radius * 2 / 3, radius / 3), Color.FromArgb((int)(200 * (1F - Progress * 0.6F)), DrawColour));
        }

        private static readonly PointF MapControlCentre = new PointF(Scenes.Views.MapControl.CellWidth / 2F, Scenes.Views.MapControl.CellHeight / 2F);
    }

    /// <summary>
    /// An effect flying from a cell (or its source object) to MapTarget, one cell per 40 ms; on
    /// arrival it completes when Explode is set, else it plays out its frames there.
    /// </summary>
    public class MirProjectile : MirEffect
    {
        public Point Origin { get; }
        public MapObject Source { get; }
        public bool Explode { get; set; }
        private PointF _cell;

        public MirProjectile(int startIndex, int frameCount, TimeSpan frameDelay, LibraryFile file, int startLight, int endLight, Color lightColour, Point origin, MapObject source)
            : base(startIndex, frameCount, frameDelay, file, startLight, endLight, lightColour)
        {
            Source = source;
            Origin = source?.CurrentLocation ?? origin;
            _cell = Origin;
            Loop = true;
        }

        public override PointF Cell => _cell;

        private TimeSpan TravelTime => TimeSpan.FromMilliseconds(Math.Max(1, Functions.Distance(Origin, MapTarget)) * 40);

        public override void Process()
        {
            if (Finished) return;
            double travelled = Math.Min(1D, (CEnvir.Now - StartTime).TotalMilliseconds / TravelTime.TotalMilliseconds);
            _cell = new PointF((float)(Origin.X + (MapTarget.X - Origin.X) * travelled), (float)(Origin.Y + (MapTarget.Y - Origin.Y) * travelled));
            if (travelled >= 1D && Explode)
            {
                Complete();
                return;
            }
            if (travelled >= 1D) Loop = false;
            base.Process();
        }
    }

    /// <summary>When an effect draws: Final = over the map and its objects.</summary>
    public enum DrawType
    {
        Final,
    }
}
