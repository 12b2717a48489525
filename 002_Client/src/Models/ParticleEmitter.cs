using Client.Envir;
using Shared.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;

namespace Client.Models
{
    /// <summary>
    /// A screen-space particle system (weather): each <see cref="ParticleType"/> spawns its particles
    /// at its SpawnFrequency up to MaxCount until <see cref="StopGeneration"/>; particles step every
    /// update interval and end when they expire (the type's Completed may keep them alive).
    /// </summary>
    public class ParticleEmitter
    {
        public Vector2 Location { get; set; }
        public List<ParticleType> ParticleTypes { get; set; } = new List<ParticleType>();
        public bool Generating { get; private set; } = true;
        /// <summary>
        /// False once every type's list is empty.
        /// </summary>
        public bool HasParticles => ParticleTypes.Any(x => x.Particles.Count > 0);

        public ParticleEmitter(Point location)
        {
            Location = new Vector2(location.X, location.Y);
        }

        public void StopGeneration() => Generating = false;

        public virtual void Process()
        {
            DateTime now = CEnvir.Now;
            foreach (ParticleType type in ParticleTypes)
            {
                // A spawn backlog (first frame, a stalled frame) is dropped rather than caught up.
                if (now - type.NextSpawn > TimeSpan.FromMilliseconds(250)) type.NextSpawn = now;
                // Several particles may spawn in one update when SpawnFrequency is shorter than
                // the update gap. A zero SpawnFrequency fills up to MaxCount at once. After
                // StopGeneration no new particles appear and existing ones live out their time.
                while (Generating && type.Particles.Count < type.MaxCount && now >= type.NextSpawn)
                {
                    // The direction is 0 to 15 and the angle is 0 to 2π radians.
                    type.Particles.Add(type.CreateParticle(Location, CEnvir.Random.Next(16), (float)(CEnvir.Random.NextDouble() * Math.PI * 2D)));
                    type.NextSpawn += type.SpawnFrequency;
                }

                // Walking backwards lets RemoveAt drop a particle without skipping the one after
                // it.
                for (int i = type.Particles.Count - 1; i >= 0; i--)
                {
                    Particle particle = type.Particles[i];
                    // As with spawning, a backlog of more than 250 ms is dropped, so a stall does
                    // not fire a burst of steps.
                    if (now - particle.NextUpdate > TimeSpan.FromMilliseconds(250)) particle.NextUpdate = now;
                    // One step per UpdateInterval keeps speed tied to time rather than frame rate.
                    // The loop stops as soon as Update flags Remove, such as past MaxDistance.
                    while (!particle.Remove && now >= particle.NextUpdate)
                    {
                        particle.Update();
                        type.Updated(this, particle);
                        particle.NextUpdate += particle.UpdateInterval;
                    }
                    // Completed runs only on expiry, not on a MaxDistance removal. Remove is read
                    // again after it, so Completed can clear Remove and move Expires to keep the
                    // particle.
                    if (!particle.Remove && now >= particle.Expires)
                    {
                        particle.Remove = true;
                        type.Completed(this, particle);
                    }
                    if (particle.Remove) type.Particles.RemoveAt(i);
                }
            }
        }

        public virtual void Draw()
        {
            foreach (ParticleType type in ParticleTypes)
                foreach (Particle particle in type.Particles)
                    particle.Draw();
        }
    }

    /// <summary>One kind of particle of an emitter: how many, how often, and how each is made and changes.</summary>
    public abstract class ParticleType
    {
        /// <summary>
        /// Each type has its own generator, seeded from the shared one.
        /// </summary>
        protected readonly Random random = new Random(CEnvir.Random.Next());

        public int MaxCount { get; set; }
        public TimeSpan SpawnFrequency { get; set; }
        public DateTime NextSpawn { get; set; }
        public List<int> Textures { get; set; } = new List<int>();
        public Color Color { get; set; }
        public MirLibrary Library { get; set; }
        public List<Particle> Particles { get; } = new List<Particle>();

        public abstract Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle);
        public virtual void Updated(ParticleEmitter emitter, Particle particle) { }
        public virtual void Completed(ParticleEmitter emitter, Particle particle) { }
    }

    /// <summary>
    /// One particle in screen pixels; Velocity is pixels per update. No particle art ships, so Draw
    /// paints each style with plain shapes through the renderer.
    /// </summary>
    public sealed class Particle
    {
        public MirLibrary Library { get; }
        public int Index { get; }
        public float Opacity { get; set; }
        public Vector2 Position { get; set; }
        public int Direction16 { get; }
        public Vector2 Velocity { get; set; }
        public float Angle { get; set; }
        public float Spin { get; set; }
        public Color Colour { get; set; }
        public float Scale { get; set; }
        public float Growth { get; set; }
        /// <summary>With Fade, opacity rises by FadeRate per update after spawning and falls the same way before expiring.</summary>
        public bool Fade { get; }
        public float FadeRate { get; }
        /// <summary>Pixels the particle may travel from its start; -1 = no limit.</summary>
        public float MaxDistance { get; }
        public bool Blend { get; }
        public TimeSpan UpdateInterval { get; }

        public DateTime Expires { get; set; }
        public DateTime NextUpdate { get; set; }
        public bool Remove { get; set; }
        public int UpdateCount { get; private set; }
        private readonly Vector2 Start;

        public bool BloodDropStyle, BloodSplashStyle, SandHazeStyle, SandCloudStyle, CycloneHazeStyle, TornadoParticleStyle, TornadoDebrisStyle;
        public float BloodDropWidth, BloodDropLength;
        public int BloodImpactHeight, BloodSplashFrame;
        public float TornadoOrbitAngle, TornadoRadius, TornadoHeight, TornadoAngularSpeed, TornadoVerticalSpeed, TornadoPhase, TornadoBaseOpacity;

        public Particle(MirLibrary library, int index, float opacity, Vector2 position, int direction16, Vector2 velocity, float angle, float spin,
            Color colour, float scale, float growth, TimeSpan life, bool fade, float fadeRate, float maxDistance, bool blend, int updateMilliseconds)
        {
            Library = library;
            Index = index;
            Opacity = opacity;
            Position = Start = position;
            Direction16 = direction16;
            Velocity = velocity;
            Angle = angle;
            Spin = spin;
            Colour = colour;
            Scale = scale;
            Growth = growth;
            Fade = fade;
            FadeRate = fadeRate;
            MaxDistance = maxDistance;
            Blend = blend;
            // The interval is at least 1 ms, so the catch-up loop in the emitter always advances.
            UpdateInterval = TimeSpan.FromMilliseconds(Math.Max(1, updateMilliseconds));
            Expires = CEnvir.Now + life;
            // The first step comes one interval after spawning, not at once.
            NextUpdate = CEnvir.Now + UpdateInterval;
        }

        public void Update()
        {
            Position += Velocity;
            Angle += Spin;
            // Scale never goes below 0, even with negative Growth.
            Scale = Math.Max(0F, Scale + Growth);
            UpdateCount++;
            // The distance is a straight line from the spawn point. A negative MaxDistance never
            // removes the particle.
            if (MaxDistance >= 0 && Vector2.Distance(Start, Position) > MaxDistance) Remove = true;
        }

        private float Alpha
        {
            get
            {
                float alpha = Opacity;
                if (Fade && FadeRate > 0)
                {
                    double left = (Expires - CEnvir.Now).TotalMilliseconds / UpdateInterval.TotalMilliseconds;
                    // Example, FadeRate 0.1: alpha is 0.1 before the first step and reaches 1
                    // after nine steps. With five intervals of life left it is 0.5. Opacity caps
                    // both.
                    alpha = Math.Min(alpha, Math.Min((UpdateCount + 1) * FadeRate, (float)Math.Max(0D, left) * FadeRate));
                }
                return Math.Max(0F, Math.Min(1F, alpha));
            }
        }

        private Color Tint(Color colour, float alpha) => Color.FromArgb((int)(255 * alpha), colour);

        public void Draw()
        {
            float alpha = Alpha;
            // Nearly invisible particles cost no draw call.
            if (alpha <= 0.01F) return;
            Size screen = Config.GameSize;
            float x = Position.X, y = Position.Y;

            // The first set style flag wins. The two haze styles tint the whole screen, not the
            // particle's spot.
            if (SandHazeStyle)
                RenderingPipelineManager.FillRectangle(new Rectangle(Point.Empty, screen), Tint(Color.FromArgb(176, 146, 98), alpha * 0.32F));
            else if (CycloneHazeStyle)
                RenderingPipelineManager.FillRectangle(new Rectangle(Point.Empty, screen), Tint(Color.FromArgb(96, 108, 120), alpha * 0.55F));
            else if (BloodSplashStyle)
            {
                // A ring that widens and fades over its nine frames.
                float width = (6F + BloodSplashFrame * 2.2F) * Scale;
                // Example: frame 0 is 6 px wide at 90% of alpha, and frame 9 is 25.8 px wide at
                // 10%.
                RenderingPipelineManager.FillEllipse(new RectangleF(x - width / 2, y - width / 4, width, width / 2), Tint(Colour, alpha * (1F - BloodSplashFrame / 10F)));
            }
            else if (BloodDropStyle)
                Streak(Vector2.Normalize(Velocity) * BloodDropLength * 14F * Scale, Math.Max(1F, BloodDropWidth * 2F * Scale), Tint(Colour, alpha));
            else if (SandCloudStyle || TornadoParticleStyle)
            {
                // Tornado and turbulence puffs stay small so hundreds of them draw a funnel, not one cloud.
                float size = (SandCloudStyle ? 64F : 26F) * Scale;
                RenderingPipelineManager.FillEllipse(new RectangleF(x - size / 2, y - size / 3, size, size * 2 / 3), Tint(Colour, alpha * (SandCloudStyle ? 0.8F : 0.5F)));
            }
            else if (TornadoDebrisStyle)
            {
                float size = Math.Max(2F, 7F * Scale);
                RenderingPipelineManager.FillRectangle(Rectangle.Round(new RectangleF(x - size / 2, y - size / 2, size, size * 0.6F)), Tint(Colour, alpha));
            }
            else
                // Rain: a streak along the particle's angle (0 = falling straight down).
                Streak(new Vector2(-(float)Math.Sin(Angle), (float)Math.Cos(Angle)) * 16F * Scale, Math.Max(1F, Scale), Tint(Colour, alpha));
        }

        private void Streak(Vector2 length, float width, Color colour)
        {
            // The previous line width is restored, so other line drawing keeps its own width.
            float old = RenderingPipelineManager.GetLineWidth();
            RenderingPipelineManager.SetLineWidth(width);
            // The line ends at Position, so the streak's tail is behind the head.
            RenderingPipelineManager.DrawLine(new[] { new LinePoint(Position.X - length.X, Position.Y - length.Y), new LinePoint(Position.X, Position.Y) }, colour);
            RenderingPipelineManager.SetLineWidth(old);
        }
    }
}
