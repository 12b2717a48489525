/*
 * Fires one blended fire projectile from origin toward a map target and processes it at once. When
 * it completes, its callback creates a blended impact effect at the same target and plays the
 * explosion sound.
 */
using Client.Envir;
using Library;
using System;
using System.Drawing;
using System.Numerics;

namespace Client.Models.Particles
{
    public static class MeteorShower
    {
        public static void Launch(Point origin, Point target)
        {
            MirProjectile projectile = new MirProjectile(1300, 10, TimeSpan.FromMilliseconds(100), LibraryFile.BaseMagic, 50, 80, Globals.FireColour, origin, null)
            {
                MapTarget = target,
                Skip = 0,
                Explode = true,
                Blend = true,
                CompleteAction = () =>
                {
                    MirEffect impact = new MirEffect(1320, 8, TimeSpan.FromMilliseconds(100), LibraryFile.BaseMagic, 100, 100, Globals.NoneColour)
                    {
                        MapTarget = target,
                        Blend = true,
                    };
                    DXSoundManager.Play(SoundIndex.Explosion);
                },
            };
            projectile.Process();
        }
    }
}
