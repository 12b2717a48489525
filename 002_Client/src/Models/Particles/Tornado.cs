/*
 * Simulates a moving tornado as a particle column whose particles the emitter places itself on
 * every update. The tornado keeps a world position in map cells. Each Process moves it along the
 * configured wind direction with a sine-based wander, clamps it inside the map and converts it to
 * screen pixels relative to the user's character. Its life fades in, holds and fades out through
 * LifeAlpha, which also scales the column's radius and height. Both particle layers, vortex and
 * debris, are spawned at the emitter location and repositioned on a tapered spiral by
 * UpdateVortexParticle. When it expires, or when the map or user is gone, it stops generating and
 * sets IsFinished.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;

namespace Client.Models.Particles
{
    /// <summary>
    /// Spinning dust tornado with a vortex layer and a debris layer,
    /// wandering across the map with the wind.
    /// </summary>
    public sealed class Tornado : ParticleEmitter
    {
        private readonly DateTime _createdAt;
        private readonly DateTime _expiresAt;
        private DateTime _lastProcess;
        /// <summary>
        /// A random phase of 0–2π, so separate tornadoes wander along different paths.
        /// </summary>
        private readonly float _wanderSeed;
        private readonly bool _extreme;
        /// <summary>
        /// Guards StopGeneration so that it is called at most once.
        /// </summary>
        private bool _generationStopped;

        public Vector2 WorldPosition { get; private set; }
        public float LifeAlpha { get; private set; }
        public float CurrentRadiusPixels { get; private set; }
        public float CurrentHeightPixels { get; private set; }
        public bool IsFinished { get; private set; }
        public bool IsOnScreen { get; private set; }

        /// <summary>
        /// The base location starts empty, and Process sets Location from WorldPosition on every
        /// call.
        /// </summary>
        public Tornado(PointF worldPosition, bool extreme = false) : base(Point.Empty)
        {
            _extreme = extreme;
            WorldPosition = new Vector2(worldPosition.X, worldPosition.Y);
            _createdAt = CEnvir.Now;
            _lastProcess = CEnvir.Now;

            // Duration is clamped to 8–300 seconds and made 20% longer when extreme; for example,
            // 60 s becomes 72 s.
            float durationSeconds = Math.Clamp(Config.TornadoDuration, 8F, 300F) * (extreme ? 1.20F : 1F);
            _expiresAt = _createdAt.AddSeconds(durationSeconds);
            _wanderSeed = (float)(CEnvir.Random.NextDouble() * Math.PI * 2D);

            // The total is clamped to 32–420, or 32–150 in low-performance mode. Extreme
            // multiplies it by 1.28, capped at 500 (or 170), so 300 becomes 384.
            int configuredCount = Math.Clamp(Config.TornadoParticleCount, 32, Config.WeatherLowPerformance ? 150 : 420);
            if (extreme) configuredCount = Math.Min(Config.WeatherLowPerformance ? 170 : 500, (int)(configuredCount * 1.28F));

            // One seventh of the particles are debris, with a minimum of 8. So 384 gives 54 debris
            // and 330 vortex particles, while 32 gives 8 and 24.
            int debrisCount = Math.Max(8, configuredCount / 7);
            int vortexCount = configuredCount - debrisCount;
            ParticleTypes = new List<ParticleType>
            {
                new VortexParticle(vortexCount, extreme),
                new DebrisParticle(debrisCount, extreme)
            };
        }

        public override void Process()
        {
            MapControl map = GameScene.Game?.MapControl;
            // Without a map or user there is nothing to project onto, so the tornado finishes at
            // once, but base processing still runs.
            if (map == null || MapObject.User == null) { IsFinished = true; StopOnce(); base.Process(); return; }

            DateTime now = CEnvir.Now;
            // Elapsed time is capped at 0.1 s, so a long stall does not make the tornado jump
            // across the map.
            float delta = (float)Math.Clamp((now - _lastProcess).TotalSeconds, 0D, 0.10D);
            _lastProcess = now;

            // The 0.001 floor rules out division by zero, although the clamped duration is already
            // at least 8 s.
            float total = Math.Max(0.001F, (float)(_expiresAt - _createdAt).TotalSeconds);
            float normalized = Math.Clamp((float)(now - _createdAt).TotalSeconds / total, 0F, 1F);
            // Fades in over the first 16% of life and out over the last 22%. At normalized 0.08
            // alpha is SmoothStep(0.5) = 0.5, and between 0.16 and 0.78 it is 1.
            if (normalized < 0.16F) LifeAlpha = SmoothStep(normalized / 0.16F);
            else if (normalized > 0.78F) LifeAlpha = 1F - SmoothStep((normalized - 0.78F) / 0.22F);
            else LifeAlpha = 1F;
            // On expiry alpha is forced to zero and spawning stops; UpdateVortexParticle then
            // marks the remaining particles for removal.
            if (now >= _expiresAt) { IsFinished = true; LifeAlpha = 0F; StopOnce(); }

            float age = (float)(now - _createdAt).TotalSeconds;
            // The heading is the wind direction plus two sine wobbles of up to ±0.42 and ±0.16
            // radians, so the path meanders around the wind.
            float direction = (float)Library.Functions.DegreesToRadians(Config.WindDirection)
                + (float)Math.Sin(age * 0.55F + _wanderSeed) * 0.42F
                + (float)Math.Sin(age * 1.37F + _wanderSeed * 0.31F) * 0.16F;
            // Speed is clamped to 0–5 map units per second and multiplied by delta, and is 15%
            // higher when extreme.
            float speed = Math.Clamp(Config.TornadoSpeed, 0F, 5F) * (_extreme ? 1.15F : 1F);
            WorldPosition += new Vector2((float)Math.Cos(direction), (float)Math.Sin(direction)) * speed * delta;
            // Keeps the centre at least one cell inside each map edge. Math.Max stops the clamp
            // range from inverting on maps narrower than three cells.
            WorldPosition = new Vector2(
                Math.Clamp(WorldPosition.X, 1F, Math.Max(1F, map.Width - 2F)),
                Math.Clamp(WorldPosition.Y, 1F, Math.Max(1F, map.Height - 2F)));

            Location = WorldToScreen(WorldPosition, map);
            float size = Math.Clamp(Config.TornadoSize, 0.35F, 3F) * (_extreme ? 1.35F : 1F);
            // Radius and height shrink to 35% at zero LifeAlpha and reach full size at 1, so the
            // column grows and shrinks along with the fade.
            CurrentRadiusPixels = Math.Clamp(Config.TornadoRadius, 32F, 260F) * size * (0.35F + LifeAlpha * 0.65F);
            CurrentHeightPixels = Math.Clamp(Config.TornadoHeight, 96F, 720F) * size * (0.35F + LifeAlpha * 0.65F);
            // The check allows two radii of slack sideways and the full column height above the
            // top, so a partly visible column still counts as on screen.
            IsOnScreen = Location.X > -CurrentRadiusPixels * 2F && Location.X < map.Size.Width + CurrentRadiusPixels * 2F
                      && Location.Y > -CurrentHeightPixels - 80F && Location.Y < map.Size.Height + 100F;

            // Base processing is skipped for active tornadoes that are off screen, although their
            // world position keeps moving.
            if (IsFinished || IsOnScreen) base.Process();
        }

        public override void Draw()
        {
            if (!IsOnScreen || LifeAlpha <= 0F) return;

            foreach (ParticleType type in ParticleTypes)
            {
                // Particles more than 100 pixels outside the game view, or more than 100 pixels
                // beyond the column top above it, are skipped instead of drawn.
                for (int i = type.Particles.Count - 1; i >= 0; i--)
                {
                    Particle particle = type.Particles[i];
                    if (particle.Position.X < -100F || particle.Position.X > Config.GameSize.Width + 100F
                        || particle.Position.Y < -CurrentHeightPixels - 100F || particle.Position.Y > Config.GameSize.Height + 100F)
                        continue;

                    particle.Draw();
                }
            }
        }

        /// <summary>
        /// Used by both layers. Each call advances the particle's orbit angle and height, and wraps
        /// the height back to the base once it passes 1. It then places the particle on a cone that
        /// narrows as it rises.
        /// </summary>
        private void UpdateVortexParticle(Particle particle)
        {
            if (IsFinished) { particle.Remove = true; return; }

            float force = Math.Clamp(Config.TornadoForce, 0.25F, 4F);
            particle.TornadoOrbitAngle += particle.TornadoAngularSpeed * Math.Clamp(Config.TornadoRotationSpeed, 0.1F, 5F) * force;
            particle.TornadoHeight += particle.TornadoVerticalSpeed * (0.80F + Math.Clamp(Config.WindStrength, 0F, 20F) * 0.055F) * (0.75F + force * 0.25F);
            // Height is a 0–1 fraction of the column, and wrapping recycles particles instead of
            // spawning new ones.
            if (particle.TornadoHeight > 1F) particle.TornadoHeight -= 1F;

            float height = particle.TornadoHeight;
            // The width factor runs from 1 at the base to 0.13 at the top. At height 0.5 it is
            // 0.13 + 0.87 × 0.5^0.72 ≈ 0.66.
            float width = 0.13F + 0.87F * (float)Math.Pow(1F - height, 0.72F);
            float baseRadius = CurrentRadiusPixels * width * particle.TornadoRadius;
            float variation = Math.Clamp(Config.WindVariation, 0F, 10F) * 2.2F;
            float waveX = (float)Math.Sin(particle.UpdateCount * 0.19F + particle.TornadoPhase) * variation;
            float waveY = (float)Math.Cos(particle.UpdateCount * 0.13F + particle.TornadoPhase * 1.7F) * variation * 0.45F;

            // The orbit's vertical component is scaled by 0.24, giving a flat ellipse, and the
            // particle is lifted by height × CurrentHeightPixels above the base.
            particle.Position = new Vector2(
                Location.X + (float)Math.Cos(particle.TornadoOrbitAngle) * baseRadius + waveX,
                Location.Y - height * CurrentHeightPixels + (float)Math.Sin(particle.TornadoOrbitAngle) * baseRadius * 0.24F + waveY);

            particle.Angle = particle.TornadoOrbitAngle + particle.TornadoPhase;
            // Lower particles are larger: before the size setting, scale runs from 1.24 at the
            // base to 0.36 at the top.
            particle.Scale = (0.36F + (1F - height) * 0.88F) * Math.Clamp(Config.TornadoSize, 0.35F, 3F) * (_extreme ? 1.12F : 1F);
            // Opacity pulses between 0.56 and 1 times the base opacity, and is then scaled by
            // LifeAlpha.
            particle.Opacity = particle.TornadoBaseOpacity * LifeAlpha * (0.78F + 0.22F * (float)Math.Sin(particle.TornadoPhase + particle.UpdateCount * 0.08F));
        }

        private void StopOnce()
        {
            if (_generationStopped) return;
            _generationStopped = true;
            StopGeneration();
        }

        private static Vector2 WorldToScreen(Vector2 world, MapControl map)
        {
            // Converts map cells to pixels relative to the user's cell, with fixed half-cell
            // horizontal and extra vertical offsets. The user's movement and shake offsets are
            // subtracted, so the point follows the map while the view scrolls.
            return new Vector2(
                (world.X - MapObject.User.CurrentLocation.X + MapControl.OffSetX) * MapControl.CellWidth + MapControl.PixelOffsetX + MapControl.CellWidth / 2F - MapObject.User.MovingOffSet.X - MapObject.User.ShakeScreenOffset.X,
                (world.Y - MapObject.User.CurrentLocation.Y + MapControl.OffSetY + 1F) * MapControl.CellHeight + MapControl.PixelOffsetY + MapControl.CellHeight - MapObject.User.MovingOffSet.Y - MapObject.User.ShakeScreenOffset.Y);
        }

        private static float SmoothStep(float value)
        {
            value = Math.Clamp(value, 0F, 1F);
            // Smoothstep: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends.
            return value * value * (3F - 2F * value);
        }

        private sealed class VortexParticle : ParticleType
        {
            private readonly bool _extreme;
            public VortexParticle(int count, bool extreme)
            {
                _extreme = extreme;
                // All particles share a twelve-hour lifetime, so in practice it is the tornado
                // finishing that removes them.
                MaxCount = count;
                SpawnFrequency = TimeSpan.Zero;
                Textures = new List<int> { 550 };
                Library = CEnvir.LibraryList[LibraryFile.Interface];
                Color = Color.White;
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                float height = (float)random.NextDouble();
                float alpha = 0.48F + (float)random.NextDouble() * 0.44F;
                int grey = random.Next(165, 240);
                // A grey with a cool tint: red is 14 below the grey, and blue is up to 12 above
                // it. For example, grey 200 gives (186, 200, 212).
                Color color = Color.FromArgb(255, Math.Max(110, grey - 14), grey, Math.Min(240, grey + 12));

                // Per particle: radius factor 0.68–1.36, angular speed 0.045–0.12 rad per update
                // (×1.32 when extreme) and vertical speed 0.0028–0.0083 of the column per update.
                return new Particle(Library, 550, alpha, emitterLocation, direction16, Vector2.Zero, 0F, 0F, color, 0.90F, 0F,
                    TimeSpan.FromHours(12), false, 0F, -1F, false, 16)
                {
                    TornadoParticleStyle = true,
                    TornadoOrbitAngle = (float)(random.NextDouble() * Math.PI * 2D),
                    TornadoRadius = 0.68F + (float)random.NextDouble() * 0.68F,
                    TornadoHeight = height,
                    TornadoAngularSpeed = (0.045F + (float)random.NextDouble() * 0.075F) * (_extreme ? 1.32F : 1F),
                    TornadoVerticalSpeed = 0.0028F + (float)random.NextDouble() * 0.0055F,
                    TornadoPhase = (float)(random.NextDouble() * Math.PI * 2D),
                    TornadoBaseOpacity = alpha
                };
            }

            public override void Updated(ParticleEmitter emitter, Particle particle)
            {
                if (emitter is Tornado tornado) tornado.UpdateVortexParticle(particle);
            }
        }

        private sealed class DebrisParticle : ParticleType
        {
            private readonly bool _extreme;
            public DebrisParticle(int count, bool extreme)
            {
                _extreme = extreme;
                MaxCount = count;
                SpawnFrequency = TimeSpan.Zero;
                Textures = new List<int> { 550 };
                Library = CEnvir.LibraryList[LibraryFile.Interface];
                Color = Color.FromArgb(255, 103, 86, 61);
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                float alpha = 0.62F + (float)random.NextDouble() * 0.34F;
                // About one debris piece in three gets the greenish colour and the rest are brown.
                // Debris starts in the lower 42% of the column with a wider radius and faster
                // spin.
                return new Particle(Library, 550, alpha, emitterLocation, direction16, Vector2.Zero, 0F, 0F,
                    random.Next(3) == 0 ? Color.FromArgb(255, 70, 85, 45) : Color.FromArgb(255, 116, 88, 58),
                    0.55F + (float)random.NextDouble() * 0.55F, 0F, TimeSpan.FromHours(12), false, 0F, -1F, false, 16)
                {
                    TornadoDebrisStyle = true,
                    TornadoOrbitAngle = (float)(random.NextDouble() * Math.PI * 2D),
                    TornadoRadius = 0.82F + (float)random.NextDouble() * 0.48F,
                    TornadoHeight = (float)random.NextDouble() * 0.42F,
                    TornadoAngularSpeed = (0.060F + (float)random.NextDouble() * 0.080F) * (_extreme ? 1.40F : 1F),
                    TornadoVerticalSpeed = 0.0020F + (float)random.NextDouble() * 0.0040F,
                    TornadoPhase = (float)(random.NextDouble() * Math.PI * 2D),
                    TornadoBaseOpacity = alpha
                };
            }

            public override void Updated(ParticleEmitter emitter, Particle particle)
            {
                // Debris reuses the vortex update, so it follows the same cone and wraps through
                // the full height.
                if (emitter is Tornado tornado) tornado.UpdateVortexParticle(particle);
            }
        }
    }
}
