/*
 * Keeps a blood-red rain falling across the game view, using two identical particle types that
 * each emit a drop every 13 ms with no count cap. Each drop starts at the top edge or the right
 * edge and drifts left while falling. Its lifetime is set from the vertical distance to a randomly
 * chosen impact height divided by its downward speed. When a drop's lifetime completes, Completed
 * turns the same particle into a stationary splash. Updated then advances the splash frame until
 * the splash removes itself after nine frames.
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
    public sealed class BloodRain : ParticleEmitter
    {
        public BloodRain(Point location) : base(location)
        {
            var drops = new BloodRainParticle();
            // Only the second type's first spawn is pushed 7 ms later, so the two 13 ms streams
            // are staggered rather than started together.
            var second = new BloodRainParticle { NextSpawn = CEnvir.Now.AddMilliseconds(7) };

            ParticleTypes = new List<ParticleType>
            {
                drops,
                second,
            };
        }

        private sealed class BloodRainParticle : ParticleType
        {
            public BloodRainParticle()
            {
                MaxCount = int.MaxValue;
                SpawnFrequency = TimeSpan.FromMilliseconds(13);
                Textures = new List<int> { 509 };
                Color = System.Drawing.Color.FromArgb(255, 105, 1, 6);
                Library = CEnvir.LibraryList[LibraryFile.ProgUse];
            }

            public override Particle CreateParticle(Vector2 emitterLocation, int direction16, float angle)
            {
                // The impact band keeps nearest below furthest even on small views: at height 150,
                // furthest is 90 and nearest 100, so nearest drops to 89 and the impact height is
                // 89 or 90.
                int furthestHeight = Math.Max(90, GameScene.Game.Size.Height - 70);
                int nearestHeight = Math.Max(100, GameScene.Game.Size.Height / 4);
                if (nearestHeight >= furthestHeight)
                    nearestHeight = Math.Max(20, furthestHeight - 1);

                int impactHeight = random.Next(nearestHeight, furthestHeight + 1);
                // 86 in 100 drops start on the top row at a random x. The rest start on the right
                // edge, at a y from 0 to 13 below the impact height.
                bool fromTop = random.Next(100) < 86;
                Vector2 topSource = new(random.Next(GameScene.Game.Size.Width), 1);
                Vector2 topRightSource = new(GameScene.Game.Size.Width,
                    random.Next(Math.Max(1, impactHeight - 12)));
                Vector2 point = fromTop ? topSource : topRightSource;

                // Three tiers: 0–41 small, 42–83 medium, 84–99 large (16%). Larger drops are more
                // opaque and have a longer length, which is also their downward speed.
                int size = random.Next(100);
                float scale, alpha, length;
                if (size < 42)
                {
                    scale = 0.55f + (float)random.NextDouble() * 0.19f;
                    alpha = 0.58f + (float)random.NextDouble() * 0.14f;
                    length = 4f + (float)random.NextDouble() * 0.8f;
                }
                else if (size < 84)
                {
                    scale = 0.75f + (float)random.NextDouble() * 0.24f;
                    alpha = 0.72f + (float)random.NextDouble() * 0.16f;
                    length = 4.7f + (float)random.NextDouble() * 0.9f;
                }
                else
                {
                    scale = 0.98f + (float)random.NextDouble() * 0.32f;
                    alpha = 0.84f + (float)random.NextDouble() * 0.14f;
                    length = 5.5f + (float)random.NextDouble() * 1.0f;
                }

                // X is a leftward drift of 0.7 to 1.35, and Y is the tier's length, so bigger
                // drops fall faster.
                Vector2 direction = new(-0.7f - (float)random.NextDouble() * 0.65f, length);
                // The lifetime is the distance over the speed times 10 ms, plus up to 23 ms of
                // jitter, held to 220–5000 ms. For an impact at 400 from y 1 with length 5: 399 /
                // 5 × 10 = 798 ms. The 20 floor covers right-edge drops that start close to their
                // impact height.
                float durationMs = Math.Clamp(Math.Max(20f, impactHeight - point.Y) / direction.Y * 10f +
                    random.Next(0, 24), 220, 5000);
                TimeSpan duration = TimeSpan.FromMilliseconds(
                    durationMs);

                return new Particle(Library, Textures[random.Next(Textures.Count)], alpha, point, direction16,
                    direction, 0.4F, 0, Color, scale, 0, duration, false, 0F, -1, false, 10)
                {
                    BloodDropStyle = true,
                    BloodDropWidth = 0.78F + (float)random.NextDouble() * 0.50F,
                    BloodDropLength = 0.82F + (float)random.NextDouble() * 0.42F,
                    BloodImpactHeight = impactHeight,
                };
            }

            public override void Updated(ParticleEmitter emitter, Particle updateParticle)
            {
                if (updateParticle.BloodSplashStyle)
                {
                    updateParticle.BloodSplashFrame++;
                    if (updateParticle.BloodSplashFrame >= 9)
                        updateParticle.Remove = true;
                }
            }

            /// <summary>
            /// The guard stops a finished splash from being turned into a new splash. A finished
            /// drop is reused in place: it is stopped, given 360 ms more life, and its first splash
            /// update comes 40 ms later. Remove is cleared so it stays alive.
            /// </summary>
            public override void Completed(ParticleEmitter emitter, Particle completeParticle)
            {
                if (!completeParticle.BloodSplashStyle)
                {
                    completeParticle.BloodDropStyle = false;
                    completeParticle.BloodSplashStyle = true;
                    completeParticle.BloodSplashFrame = 0;
                    completeParticle.Velocity = Vector2.Zero;
                    completeParticle.Expires = CEnvir.Now.AddMilliseconds(360);
                    completeParticle.NextUpdate = CEnvir.Now.AddMilliseconds(40);
                    completeParticle.Remove = false;
                }
            }
        }
    }
}
