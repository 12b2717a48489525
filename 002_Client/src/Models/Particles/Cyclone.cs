/*
 * Runs a storm as four particle layers that share wind state kept on the emitter. Each Process
 * call recomputes GustMultiplier, CurrentVariation and ScreenWind from Config and the time since
 * creation. It then may add a Tornado emitter to the map's weather effects and runs the base
 * processing. The particle types read that state through their owner reference: one full-screen
 * haze, rain and debris that enter from the upwind edge, and turbulence orbiting the view centre.
 * The extreme flag raises counts, spawn rates, fall speed and tornado chance, and forces a tornado
 * attempt on startup.
 */
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace Client.Models.Particles
{
    public sealed class Cyclone : ParticleEmitter
    {
        /// <summary>
        /// These values stay at their defaults until the first Process, so ScreenWind starts as
        /// zero; GetUpwindSpawn allows for that.
        /// </summary>
        public Vector2 ScreenWind { get; private set; }
        public float GustMultiplier { get; private set; } = 1F;
        public float CurrentVariation { get; private set; }

        private readonly bool _extreme;
        private readonly DateTime _createdAt;
        /// <summary>
        /// _nextTornadoCheck limits how often spawning is tried, and _nextTornadoAllowed is the
        /// cooldown after a spawn. _gustSeed is a random phase so separate storms gust out of step.
        /// _initialTornadoPending skips the limit, the cooldown and the chance roll, but not the
        /// cap.
        /// </summary>
        private DateTime _nextTornadoCheck;
        private DateTime _nextTornadoAllowed;
        private readonly float _gustSeed;
        private bool _initialTornadoPending;

        public Cyclone(Point location, bool extreme = false) : base(location)
        {
            _extreme = extreme;
            _createdAt = CEnvir.Now;
            _nextTornadoCheck = CEnvir.Now.AddSeconds(4d);
            // A normal storm's first tornado waits 35% of the cooldown, but at least 3 s: a
            // cooldown of 60 gives 21 s.
            _nextTornadoAllowed = extreme ? CEnvir.Now :
                CEnvir.Now.AddSeconds(Math.Max(3, Config.TornadoCooldown * 0.35F));
            _gustSeed = (float)(CEnvir.Random.NextDouble() * Math.PI * 2D);
            _initialTornadoPending = extreme;

            int intensity = Math.Clamp(Config.WeatherIntensity, 1, 4);
            float lowDetail = Config.WeatherLowPerformance ? 0.48F : 1F;
            // With intensity 2 and rain 1 at full detail: (55 + 104) × 1 = 159, inside 16–420. Low
            // performance gives 159 × 0.48 = 76, and extreme gives 159 × 1.3 = 206.
            int rainCount = Math.Clamp((int)((55 + intensity * 52) *
                Math.Clamp(Config.RainIntensity, 0, 3) * lowDetail), 16, Config.WeatherLowPerformance ? 140 : 420);
            int debrisCount = Math.Clamp((int)((18 + intensity * 20) *
                Math.Clamp(Config.DustIntensity, 0, 3) * lowDetail), 8, Config.WeatherLowPerformance ? 65 : 210);
            int turbulenceCount = Math.Clamp((int)((25 + intensity * 24) * lowDetail),
                12, Config.WeatherLowPerformance ? 75 : 210);
            if (extreme)
            {
                rainCount = Math.Min(Config.WeatherLowPerformance ? 175 : 500, (int)(rainCount * 1.30F));
                debrisCount = Math.Min(Config.WeatherLowPerformance ? 82 : 250, (int)(debrisCount * 1.35F));
            }

            ParticleTypes = new List<ParticleType>
            {
                new AtmosphereParticle(this),
                new WindRainParticle(this, rainCount),
                new DebrisParticle(this, debrisCount),
                new TurbulenceParticle(this, turbulenceCount),
            };
        }

        /// <summary>
        /// The gust wave is the positive half of a sine with period GustFrequency, at least 1.5 s,
        /// so it sits at zero half the time. The turbulence sine is slower, about 7.6 s per cycle.
        /// </summary>
        public override void Process()
        {
            float elapsed = (float)(CEnvir.Now - _createdAt).TotalSeconds;
            float period = Math.Max(1.5F, Config.GustFrequency);
            float gustWave = Math.Max(0F, (float)Math.Sin(elapsed *
                (Math.PI * 2D / period) + _gustSeed));
            float gustTurbulence = (float)Math.Sin(elapsed * 0.83F + _gustSeed * 0.37F);
            float gustStrength = Math.Clamp(Config.GustStrength, 0F, 20F);
            // With the wave at its peak and strength 10: 1 + 1.2 + up to ±0.075, about 2.2, held
            // to 0.72–3.40.
            GustMultiplier = Math.Clamp(1F + gustWave * gustStrength * 0.12F +
                gustTurbulence * 0.075F, 0.72F, 3.40F);
            // Variation runs from 45% of the setting when calm to 100% at a gust peak.
            CurrentVariation = Math.Clamp(Config.WindVariation, 0F, 10F) * (0.45F + gustWave * 0.55F);

            // WindDirection in degrees is wobbled by the turbulence sine. Because screen y grows
            // downward, 90° blows toward the bottom.
            float direction = (float)Functions.DegreesToRadians(Config.WindDirection) +
                gustTurbulence * CurrentVariation * 0.035F;
            float strength = Math.Clamp(Config.WindStrength, 0F, 24F) * GustMultiplier * (_extreme ? 1.32F : 1F);
            // The magnitude is 72% of the gusted strength but never below 0.6: strength 10 at
            // multiplier 1 gives 7.2.
            ScreenWind = new Vector2((float)Math.Cos(direction), (float)Math.Sin(direction)) * Math.Max(0.6F, strength * 0.72F);

            TrySpawnTornado();
            base.Process();
        }

        /// <summary>
        /// Checks run in a set order: feature and map ready, then the check timer, then the
        /// cooldown, then the cap, then the chance roll. The tornado is placed 7 to 16 map units
        /// from the user at a random angle.
        /// </summary>
        private void TrySpawnTornado()
        {
            if (!Config.TornadoEnabled || GameScene.Game?.MapControl == null ||
                MapObject.User == null)
                return;
            if (!_initialTornadoPending && CEnvir.Now < _nextTornadoCheck)
                return;

            // The next check is rescheduled before the cooldown test, so a blocked attempt still
            // waits out the interval.
            _nextTornadoCheck = CEnvir.Now.AddSeconds(_extreme ? 3.5F : 5F);
            if (!_initialTornadoPending && CEnvir.Now < _nextTornadoAllowed)
                return;

            int maximum = Math.Clamp(Config.MaxTornadoes, 0, 8);
            // A cap of 0 clears the pending startup tornado, so it is not retried forever.
            if (maximum == 0)
            {
                _initialTornadoPending = false;
                return;
            }

            int existing = 0;
            foreach (ParticleEmitter emitter in GameScene.Game.MapControl.WeatherEffects)
            {
                if (emitter is Tornado)
                    existing++;
            }

            if (existing >= maximum)
            {
                // A natural event waits for capacity; a forced startup event retries shortly.
                _nextTornadoCheck = CEnvir.Now.AddSeconds(3d);
                return;
            }

            // Extreme multiplies the per-check percentage by 1.7, so 20 becomes 34. Values of
            // 100/1.7 or more always pass.
            float chance = Math.Clamp(Config.TornadoSpawnChance, 0F, 100F) * (_extreme ? 1.7F : 1F);
            if (!_initialTornadoPending &&
                CEnvir.Random.NextDouble() * 100D >= chance)
                return;

            Point user = MapObject.User.CurrentLocation;
            double angle = CEnvir.Random.NextDouble() * Math.PI * 2D;
            float distance = 7F + (float)CEnvir.Random.NextDouble() * 9F;
            float x = user.X + (float)Math.Cos(angle) * distance;
            float y = user.Y + (float)Math.Sin(angle) * distance;

            MapControl map = GameScene.Game.MapControl;
            // The position is kept one unit inside the map edges, and Math.Max keeps the range
            // valid on tiny maps.
            x = Math.Clamp(x, 1F, Math.Max(1F, map.Width - 2F));
            y = Math.Clamp(y, 1F, Math.Max(1F, map.Height - 2F));

            map.WeatherEffects.Add(new Tornado(new PointF(x, y), _extreme));
            _initialTornadoPending = false;
            _nextTornadoAllowed = CEnvir.Now.AddSeconds(Math.Max(5F, Config.TornadoCooldown));
        }

        /// <summary>
        /// With intensity 2 and fog 1: 0.12 + 0.08 + 0.10 = 0.30. At multiplier 1 it stays 0.30,
        /// and it rises slightly in gusts up to a cap of 0.62.
        /// </summary>
        private float GetHazeOpacity()
        {
            int intensity = Math.Clamp(Config.WeatherIntensity, 1, 4);
            float configuredFog = Math.Clamp(Config.FogIntensity, 0F, 2F);
            float haze = 0.12F + intensity * 0.04F + configuredFog * 0.10F;
            if (_extreme) haze += 0.075F;
            return Math.Clamp(haze * (0.88F + GustMultiplier * 0.12F), 0F, 0.62F);
        }

        /// <summary>
        /// Each call draws fresh randomness: 58–82% of the wind, plus a downward 6.35–10.8 across
        /// the intensity range, and 1.8 more when extreme.
        /// </summary>
        private Vector2 GetRainVelocity(System.Random random)
        {
            int intensity = Math.Clamp(Config.WeatherIntensity, 1, 4);
            Vector2 drift = ScreenWind * (0.58F + (float)random.NextDouble() * 0.24F);
            float downward = 5.2F + intensity * 1.15F + (float)random.NextDouble() * 2.2F;
            if (_extreme) downward += 1.8F;
            return drift + new Vector2(0F, downward);
        }

        /// <summary>
        /// The spawn goes on the edge the wind blows away from, along its dominant axis, pushed
        /// margin pixels off screen. The other coordinate is random with 30 px overhang. Wind (5,
        /// 1) spawns left of the view. A near-zero wind falls back to (-1, 0.3), which spawns on
        /// the right edge.
        /// </summary>
        private Vector2 GetUpwindSpawn(System.Random random, float margin)
        {
            int width = Math.Max(1, Config.GameSize.Width);
            int height = Math.Max(1, Config.GameSize.Height);
            Vector2 source = ScreenWind;
            if (source.LengthSquared() < 0.01F) source = new Vector2(-1F, 0.3F);
            source = Vector2.Normalize(source);

            if (Math.Abs(source.X) >= Math.Abs(source.Y))
                return new Vector2(source.X >= 0 ? -margin : width + margin, random.Next(-30, height + 31));

            float top = source.Y >= 0 ? -margin : height + margin;
            return new Vector2(random.Next(-30, width + 31), top);
        }

        /// <summary>
        /// Each particle rides an ellipse centred just below mid-view. Its radii are 28% of the
        /// width and 18% of the height, times the particle's 0.45–1.35 radius. Gusts speed the
        /// orbit by 0.8 + 0.7 × multiplier, sway it along the wind, and raise its opacity.
        /// </summary>
        private void UpdateTurbulenceParticle(Particle particle)
        {
            particle.TornadoOrbitAngle += particle.TornadoAngularSpeed * (0.8F + GustMultiplier * 0.7F);
            float time = particle.UpdateCount * 0.024F;
            float orbitX = Config.GameSize.Width * 0.28F * particle.TornadoRadius;
            float orbitY = Config.GameSize.Height * 0.18F * particle.TornadoRadius;
            Vector2 center = new Vector2(Config.GameSize.Width * 0.5F, Config.GameSize.Height * 0.52F);
            Vector2 sway = ScreenWind * (float)Math.Sin(time + particle.TornadoPhase) * 7;
            particle.Position = new Vector2(center.X + (float)Math.Cos(particle.TornadoOrbitAngle) * orbitX,
                center.Y + (float)Math.Sin(particle.TornadoOrbitAngle) * orbitY) + sway;
            particle.Angle = particle.TornadoOrbitAngle;
            particle.Opacity = particle.TornadoBaseOpacity * (0.65F + GustMultiplier * 0.23F);
        }

        /// <summary>
        /// One haze particle with a 12-hour life is re-centred each update, so it follows changes
        /// to GameSize. Its opacity tracks GetHazeOpacity.
        /// </summary>
        private sealed class AtmosphereParticle : ParticleType
        {
            private readonly Cyclone _owner;

            public AtmosphereParticle(Cyclone owner)
            {
                _owner = owner;

                MaxCount = 1;
                SpawnFrequency = TimeSpan.Zero;
                Textures = new List<int> { 550 };
                Library = CEnvir.LibraryList[LibraryFile.ProgUse];
                Color = System.Drawing.Color.White;
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                return new Particle(Library, 550, _owner.GetHazeOpacity(), new Vector2(Config.GameSize.Width / 2F, Config.GameSize.Height / 2F), direction16,
                    Vector2.Zero, 0, 0, System.Drawing.Color.White, 1F, 0, TimeSpan.FromHours(12), false, 0F, -1, false, 50)
                {
                    CycloneHazeStyle = true,
                };
            }

            public override void Updated(ParticleEmitter emitter, Particle particle)
            {
                particle.Position = new Vector2(Config.GameSize.Width / 2F, Config.GameSize.Height / 2F);
                particle.Opacity = _owner.GetHazeOpacity();
            }
        }

        private sealed class WindRainParticle : ParticleType
        {
            private readonly Cyclone _owner;

            public WindRainParticle(Cyclone owner, int count)
            {
                _owner = owner;
                MaxCount = count;
                SpawnFrequency = TimeSpan.FromMilliseconds(_owner._extreme ? 5 : 9);
                Textures = new List<int> { 509 };
                Library = CEnvir.LibraryList[LibraryFile.ProgUse];
                Color = System.Drawing.Color.FromArgb(255, 183, 201, 220);
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                Vector2 point = _owner.GetUpwindSpawn(random, 70F);
                Vector2 velocity = _owner.GetRainVelocity(random);
                float scale = 0.90F + (float)random.NextDouble() * 0.75F;
                float alpha = 0.58F + (float)random.NextDouble() * 0.37F;
                // The π/2 offset makes a straight-down velocity give angle 0.
                float turn = (float)Math.Atan2(velocity.Y, velocity.X) - (float)(Math.PI / 2D);
                // The lifetime lets a drop cross the larger view side plus 480 px. At 1024×768 and
                // speed 10: 1504 / 10 × 10 = 1504 ms. Math.Max prevents division by zero.
                float span = Math.Max(Config.GameSize.Width, Config.GameSize.Height) + 480F;
                float speed = Math.Max(1F, velocity.Length());
                TimeSpan duration = TimeSpan.FromMilliseconds(span / speed * 10F);

                return new Particle(Library, 509, alpha, point, direction16, velocity, turn,
                    0, Color, scale, 0, duration, true, 0.045F, -1, false, 10);
            }

            /// <summary>
            /// Velocity moves 8% per update toward a freshly drawn rain velocity, so drops bend
            /// with gusts gradually instead of snapping.
            /// </summary>
            public override void Updated(ParticleEmitter emitter, Particle particle)
            {
                Vector2 velocity = _owner.GetRainVelocity(random);
                particle.Velocity = Vector2.Lerp(particle.Velocity, velocity, 0.08F);
                particle.Angle = (float)Math.Atan2(particle.Velocity.Y, particle.Velocity.X) - (float)(Math.PI / 2D);
            }
        }

        private sealed class DebrisParticle : ParticleType
        {
            private readonly Cyclone _owner;

            public DebrisParticle(Cyclone owner, int count)
            {
                _owner = owner;
                MaxCount = count;
                SpawnFrequency = TimeSpan.FromMilliseconds(_owner._extreme ? 18 : 32);
                Textures = new List<int> { 550 };
                Library = CEnvir.LibraryList[LibraryFile.ProgUse];
                Color = System.Drawing.Color.FromArgb(255, 122, 111, 87);
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                Vector2 point = _owner.GetUpwindSpawn(random, 45F);
                float speedMultiplier = 0.42F + (float)random.NextDouble() * 0.75F;
                Vector2 velocity = _owner.ScreenWind * speedMultiplier;
                // A vertical jitter of ±0.55 spreads debris above and below the pure wind line.
                velocity.Y += -0.55F + (float)random.NextDouble() * 1.10F;

                float scale = 0.58F + (float)random.NextDouble() * 0.82F;
                float alpha = 0.40F + (float)random.NextDouble() * 0.36F;
                float span = Math.Max(Config.GameSize.Width, Config.GameSize.Height) + 360F;
                TimeSpan duration = TimeSpan.FromMilliseconds(span / Math.Max(1F, velocity.Length()) * 10F);

                return new Particle(Library, 550, alpha, point, direction16, velocity,
                    (float)Math.Atan2(velocity.Y, velocity.X), 0, Color, scale, 0, duration,
                    true, 0.026F, -1, false, 12)
                {
                    TornadoDebrisStyle = true,
                };
            }

            /// <summary>
            /// Larger debris is pushed harder, at 0.6 + 0.25 × scale of the wind, and bobs
            /// vertically by CurrentVariation. It eases toward that target at 5.5% per update.
            /// </summary>
            public override void Updated(ParticleEmitter emitter, Particle particle)
            {
                Vector2 target = _owner.ScreenWind * (0.6F + particle.Scale * 0.25F);
                target.Y += (float)Math.Sin(particle.UpdateCount * 0.15F + particle.Scale) * _owner.CurrentVariation;
                particle.Velocity = Vector2.Lerp(particle.Velocity, target, 0.055F);
                particle.Angle = (float)Math.Atan2(particle.Velocity.Y, particle.Velocity.X);
            }
        }

        /// <summary>
        /// The random spawn point is used only until the first update. UpdateTurbulenceParticle
        /// then places the particle on its orbit.
        /// </summary>
        private sealed class TurbulenceParticle : ParticleType
        {
            private readonly Cyclone _owner;

            public TurbulenceParticle(Cyclone owner, int count)
            {
                _owner = owner;
                MaxCount = count;
                SpawnFrequency = TimeSpan.FromMilliseconds(_owner._extreme ? 12 : 22);
                Textures = new List<int> { 550 };
                Library = CEnvir.LibraryList[LibraryFile.ProgUse];
                Color = System.Drawing.Color.FromArgb(255, 178, 190, 198);
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                float alpha = 0.24F + (float)random.NextDouble() * 0.28F;
                return new Particle(Library, 550, alpha,
                    new Vector2(random.Next(Math.Max(1, Config.GameSize.Width)), random.Next(Math.Max(1, Config.GameSize.Height))),
                    direction16, Vector2.Zero, 0, 0, Color, 0.50F + (float)random.NextDouble() * 0.65F,
                    0, TimeSpan.FromHours(12), false, 0F, -1, false, 16)
                {
                    TornadoParticleStyle = true,
                    TornadoOrbitAngle = (float)(random.NextDouble() * Math.PI * 2D),
                    TornadoRadius = 0.45F + (float)random.NextDouble() * 0.9F,
                    TornadoPhase = (float)(random.NextDouble() * Math.PI * 2D),
                    TornadoAngularSpeed = 0.004F + (float)random.NextDouble() * 0.009F,
                    TornadoBaseOpacity = alpha,
                };
            }

            public override void Updated(ParticleEmitter emitter, Particle particle)
            {
                _owner.UpdateTurbulenceParticle(particle);
            }
        }
    }
}
