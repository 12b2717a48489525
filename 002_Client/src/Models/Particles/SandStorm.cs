/*
 * Builds a sand storm screen effect from five particle layers handed to the base ParticleEmitter:
 * one haze particle and four streams of dust and sand. Each stream spawns near the right edge of
 * the game view at a random height. It gets a leftward direction with slight vertical drift, a
 * random speed, scale and opacity, and a lifetime scaled to the view width plus a margin. The
 * layers differ in count, spawn rate, tint and size, ranging from a few large slow clouds to many
 * small fast grains. All textures come from the Interface library in CEnvir.LibraryList, which
 * must already be loaded when an instance is built.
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
    public sealed class SandStorm : ParticleEmitter
    {
        public SandStorm(Point location) : base(location)
        {
            ParticleTypes = new List<ParticleType>
            {
                new AmbientHazeParticle(),
                new DistantDustParticle(),
                new RollingDustParticle(),
                new FineSandParticle(),
                new CoarseSandParticle()
            };
        }

        private sealed class AmbientHazeParticle : ParticleType
        {
            public AmbientHazeParticle()
            {
                // MaxCount 1 allows only a single haze particle, and its twelve-hour lifetime
                // keeps it around as long as the emitter.
                MaxCount = 1;
                SpawnFrequency = TimeSpan.Zero;
                Textures = new List<int> { 550 };
                Color = Color.White;
                Library = CEnvir.LibraryList[LibraryFile.Interface];
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                // The haze is centred on Config.GameSize rather than on emitterLocation, so it
                // ignores where the storm is placed.
                return new Particle(Library, 550, 0.86F,
                    new Vector2(Config.GameSize.Width / 2F, Config.GameSize.Height / 2F),
                    direction16, Vector2.Zero, 0F, 0F, Color.White, 1F, 0F,
                    TimeSpan.FromHours(12), false, 0F, -1F, false, 10)
                {
                    SandHazeStyle = true
                };
            }
        }

        private sealed class DistantDustParticle : ParticleType
        {
            public DistantDustParticle()
            {
                // The slowest and largest layer: at most 10 particles, one every 400 ms, with the
                // lowest opacity range of the layers.
                MaxCount = 10;
                SpawnFrequency = TimeSpan.FromMilliseconds(400);
                Textures = new List<int> { 550 };
                Color = Color.FromArgb(255, 145, 126, 88);
                Library = CEnvir.LibraryList[LibraryFile.Interface];
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                // Speed falls in 0.75–1.6 and scale in 1.25–1.9; NextDouble returns values in
                // [0,1), so the upper ends are never quite reached.
                float speed = 0.75F + (float)random.NextDouble() * 0.85F;
                float scale = 1.25F + (float)random.NextDouble() * 0.65F;
                // X starts 0–34 pixels in from the right edge. Y spans from 70 pixels above the
                // view to 70 below it.
                Vector2 start = new Vector2(GameScene.Game.Size.Width - random.Next(0, 35), random.Next(-70, Math.Max(1, GameScene.Game.Size.Height + 70)));
                // Lifetime is travel / speed × 10 ms. With a 1024-pixel view and speed 1.0, that
                // is 2924 / 1.0 × 10 = 29240 ms, so slower clouds get proportionally longer lives.
                float travel = GameScene.Game.Size.Width + 1900F;

                return new Particle(Library, 550,
                    0.22F + (float)random.NextDouble() * 0.12F,
                    start, direction16,
                    new Vector2(-speed, -0.08F + (float)random.NextDouble() * 0.16F),
                    -0.025F + (float)random.NextDouble() * 0.05F, 0F, Color,
                    scale, 0F,
                    TimeSpan.FromMilliseconds(travel / speed * 10F),
                    true, 0.006F, -1F, false, 10)
                {
                    SandCloudStyle = true
                };
            }
        }

        private sealed class RollingDustParticle : ParticleType
        {
            public RollingDustParticle()
            {
                // Middle layer: up to 18 particles, one every 175 ms, roughly twice as fast as the
                // distant clouds at about half their scale.
                MaxCount = 18;
                SpawnFrequency = TimeSpan.FromMilliseconds(175);
                Textures = new List<int> { 550 };
                Color = Color.FromArgb(255, 164, 143, 98);
                Library = CEnvir.LibraryList[LibraryFile.Interface];
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                // Speed 1.6–3.4 and scale 0.62–1.2. The vertical component 0.06–0.34 is always
                // positive, unlike the distant layer's drift of −0.08 to 0.08.
                float speed = 1.6F + (float)random.NextDouble() * 1.8F;
                float scale = 0.62F + (float)random.NextDouble() * 0.58F;
                // These start up to 44 pixels in from the right edge, and Y may overshoot the view
                // by 35 pixels at the top or bottom.
                Vector2 start = new Vector2(GameScene.Game.Size.Width - random.Next(0, 45), random.Next(-35, Math.Max(1, GameScene.Game.Size.Height + 35)));
                // Example: with width 1024 and speed 2.0, lifetime is 2224 / 2 × 10 = 11120 ms.
                float travel = GameScene.Game.Size.Width + 1200F;

                return new Particle(Library, 550,
                    0.34F + (float)random.NextDouble() * 0.18F,
                    start, direction16,
                    new Vector2(-speed, 0.06F + (float)random.NextDouble() * 0.28F),
                    -0.04F + (float)random.NextDouble() * 0.08F, 0F, Color,
                    scale, 0F,
                    TimeSpan.FromMilliseconds(travel / speed * 10F),
                    true, 0.012F, -1F, false, 10)
                {
                    SandCloudStyle = true
                };
            }
        }

        private sealed class FineSandParticle : ParticleType
        {
            public FineSandParticle()
            {
                // Densest layer: up to 90 grains, one every 17 ms.
                MaxCount = 90;
                SpawnFrequency = TimeSpan.FromMilliseconds(17);
                Textures = new List<int> { 500 };
                Color = Color.FromArgb(255, 174, 153, 108);
                Library = CEnvir.LibraryList[LibraryFile.Interface];
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                // Speed 3.4–7.2 and scale 0.13–0.30, the fastest and smallest of the layers.
                float speed = 3.4F + (float)random.NextDouble() * 3.8F;
                float scale = 0.13F + (float)random.NextDouble() * 0.17F;
                // Grains start only within the visible height, unlike the cloud layers, which may
                // start up to 70 or 35 pixels beyond it.
                Vector2 start = new Vector2(GameScene.Game.Size.Width - random.Next(0, 20), random.Next(0, Math.Max(1, GameScene.Game.Size.Height)));
                Vector2 direction = new Vector2(-speed, 0.18F + (float)random.NextDouble() * 0.55F);
                // The margin is 520 pixels. For example, width 1024 and speed 5.0 give 1544 / 5 ×
                // 10 = 3088 ms.
                float travel = GameScene.Game.Size.Width + 520F;

                return new Particle(Library, 550,
                    0.19F + (float)random.NextDouble() * 0.14F,
                    start, direction16, direction, 0F, 0F,
                    Color, scale, 0F,
                    TimeSpan.FromMilliseconds(travel / speed * 10F),
                    true, 0.018F, -1F, false, 10)
                {
                    SandCloudStyle = true
                };
            }
        }

        private sealed class CoarseSandParticle : ParticleType
        {
            public CoarseSandParticle()
            {
                // This layer falls between the fine grains and the clouds: up to 30 particles, one
                // every 45 ms, with the darkest tint.
                MaxCount = 30;
                SpawnFrequency = TimeSpan.FromMilliseconds(45);
                Textures = new List<int> { 500 };
                Color = Color.FromArgb(255, 112, 98, 70);
                Library = CEnvir.LibraryList[LibraryFile.Interface];
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                // Speed 2.7–5.8 and scale 0.20–0.42.
                float speed = 2.7F + (float)random.NextDouble() * 3.1F;
                float scale = 0.2F + (float)random.NextDouble() * 0.22F;
                Vector2 start = new Vector2(GameScene.Game.Size.Width - random.Next(0, 25), random.Next(0, Math.Max(1, GameScene.Game.Size.Height)));
                Vector2 direction = new Vector2(-speed, 0.15F + (float)random.NextDouble() * 0.48F);
                // Example: with width 1024 and speed 4.0, lifetime is 1644 / 4 × 10 = 4110 ms.
                float travel = GameScene.Game.Size.Width + 620F;

                return new Particle(Library, 550,
                    0.23F + (float)random.NextDouble() * 0.16F,
                    start, direction16, direction, 0F, 0F,
                    Color, scale, 0F,
                    TimeSpan.FromMilliseconds(travel / speed * 10F),
                    true, 0.018F, -1F, false, 10)
                {
                    SandCloudStyle = true
                };
            }
        }
    }
}
