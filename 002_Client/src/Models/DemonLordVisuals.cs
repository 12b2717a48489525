/*
 * Draws the Demon Lord encounter on the client: an overlay for the boss's attack animation, plus
 * the visuals and sounds for its map and object effect packets. AuthoredAttackFrame turns time
 * elapsed in the current attack into an image index, and DrawAuthoredAttack blends that image over
 * the monster. Both TryShow overloads return whether they recognised the effect, so the caller can
 * handle other effects elsewhere. The ObjectEffect overload builds MapEffect packets and feeds
 * them back through the MapEffect overload to place effects around a target. GroundEffect is a
 * MirEffect that draws its image scaled about its visual centre.
 */
using System;
using System.Drawing;
using Client.Envir;
using Library;
using Library.Network.ServerPackets;
using Shared.Envir;

namespace Client.Models
{
    public static class DemonLordVisuals
    {
        /// <summary>
        /// Returns -1 unless the monster uses image 296, is alive, is in Attack1, Attack2 or
        /// Attack3 and has a current frame. Otherwise the index is 6500, plus a block of eight
        /// images per direction, plus a step from 0 to 7 spread across the animation's total
        /// duration.
        /// </summary>
        public static int AuthoredAttackFrame(MonsterObject monster)
        {
            if ((int)monster.Image != 296 || monster.Dead ||
                (monster.CurrentAction != MirAction.Attack1 &&
                 monster.CurrentAction != MirAction.Attack2 &&
                 monster.CurrentAction != MirAction.Attack3) ||
                monster.CurrentFrame == null) return -1;
            double elapsed = (CEnvir.Now - monster.FrameStart).TotalMilliseconds;
            // Math.Max keeps span at least 1 ms, so the division below cannot be by zero.
            double span = Math.Max(1D, monster.CurrentFrame.Sum);
            // A clock earlier than FrameStart, or time past the end of the animation, gives no
            // overlay.
            if (elapsed < 0 || elapsed >= span) return -1;
            // Example: direction 2, span 800 ms and 450 ms elapsed give 450 × 8 / 800 = 4.5,
            // truncated to 4, so the index is 6500 + 16 + 4 = 6520. Math.Min keeps the step at 7
            // or less.
            return 6500 +
                (int)monster.Direction * 8 +
                Math.Min(7,
                    (int)(elapsed * 8D / span));
        }

        public static void DrawAuthoredAttack(MonsterObject monster, int x, int y)
        {
            int frame = AuthoredAttackFrame(monster);
            if (frame < 0 || monster.BodyLibrary == null) return;
            // The overlay is drawn blended at 0.75 with a warm tint, on top of whatever the caller
            // has already drawn at (x, y).
            monster.BodyLibrary.DrawBlend(frame, x, y,
                Color.FromArgb(190, 170, 150), true, .75F, ImageType.Image, 0);
        }

        public static bool TryShow(MapEffect packet)
        {
            switch (packet.Effect)
            {
                case Effect.DemonCounterRing:
                case Effect.DemonCounterRingMedium:
                case Effect.DemonCounterRingLarge:
                    // tier is the effect's distance from DemonCounterRing plus one. Tiers 1, 2 and
                    // 3 scale the ring by 1, 1.35 and 1.7, and every ring is lifted by -64 before
                    // scaling.
                    int tier = (int)packet.Effect - (int)Effect.DemonCounterRing + 1;
                    GroundEffect ring = new GroundEffect(4000, 10, 240,
                        LibraryFile.GameObjects3, 1F + (tier - 1) * 0.35F, -64);
                    ring.MapTarget = packet.Location;
                    ring.Blend = true;
                    ring.DrawColour = Color.FromArgb(255, 230, 210);
                    DXSoundManager.Play(SoundIndex.MagicFireStorm);
                    return true;
                case Effect.InfernalVolleyPrepare:
                    MirEffect prepare = new MirEffect(700, 10,
                        TimeSpan.FromMilliseconds(300),
                        LibraryFile.Mon9_Effect1, 20, 50, Globals.DarkColour);
                    prepare.MapTarget = packet.Location;
                    prepare.Blend = true;
                    return true;
                case Effect.AnnihilationCollapse:
                    GroundEffect collapse = new GroundEffect(6564, 6, 100,
                        LibraryFile.GameObjects, 2F, 0);
                    collapse.MapTarget = packet.Location;
                    collapse.Blend = true;
                    MirEffect impact = new MirEffect(650, 6, TimeSpan.FromMilliseconds(100),
                        LibraryFile.Mon2_Effect, 30, 60, Globals.DarkColour);
                    impact.MapTarget = packet.Location;
                    impact.Blend = true;
                    impact.DrawColour = Color.FromArgb(190, 110, 235);
                    return true;
                case Effect.TriziqueMeteor:
                    // The meteor call gets an origin offset by (+6, -12) from the packet location,
                    // and the location itself as its second point.
                    Particles.MeteorShower.Launch(
                        new Point(packet.Location.X + 6, packet.Location.Y - 12),
                        packet.Location);
                    return true;
                case Effect.BulgareAnnihilation:
                    MirEffect finale = new MirEffect(6570, 6,
                        TimeSpan.FromMilliseconds(70),
                        LibraryFile.GameObjects, 10, 25, Globals.FireColour);
                    finale.MapTarget = packet.Location;
                    finale.Direction = packet.Direction;
                    finale.Skip = 6;
                    finale.Blend = true;
                    return true;
                default:
                    // Any other effect value from 29 to 35 returns true although nothing is
                    // created here. All remaining effects return false.
                    return (int)packet.Effect >= 29 &&
                        (int)packet.Effect <= 35;
            }
        }

        /// <summary>
        /// Effects made through Add go into the target's Effects list with Target set to it. Ring
        /// and collapse effects are instead placed on map cells around target.CurrentLocation.
        /// Returns false for any effect not listed.
        /// </summary>
        public static bool TryShow(ObjectEffect packet, MapObject target)
        {
            switch (packet.Effect)
            {
                case Effect.DemonBellicose:
                    Add(target, LibraryFile.GameObjects3, 4000, 10, 240,
                        30, 80, Globals.FireColour);
                    DXSoundManager.Play(SoundIndex.MagicFireStorm);
                    return true;
                case Effect.DemonBalor:
                    Add(target, LibraryFile.Mon4_Effect1, 100, 10, 70, 60, 60, Color.White);
                    DXSoundManager.Play(SoundIndex.PortalOpening);
                    return true;
                case Effect.DemonPuissance:
                    Add(target, LibraryFile.Mon3_Effect, 220, 10, 60, 20, 60, Color.White);
                    Add(target, LibraryFile.GameObjects, 6564, 6, 100, 20, 60, Globals.DarkColour);
                    DXSoundManager.Play(SoundIndex.Monster263);
                    return true;
                case Effect.DemonCrescendo:
                    Add(target, LibraryFile.Mon3_Effect, 230, 10, 100, 20, 50, Color.White);
                    DXSoundManager.Play(SoundIndex.Monster264);
                    return true;
                case Effect.DemonMalediction:
                    // The skill's cast time from DemonLordRules is divided by the 12 frames. For
                    // example, a 1200 ms cast passes 100 ms to MirEffect.
                    Add(target, LibraryFile.JobSystem1, 1430, 12,
                        (double)DemonLordRules.CastMilliseconds(DemonLordSkill.Malediction) / 12,
                        10, 35, Globals.LightningColour);
                    // i takes 0, 2, 4 and 6, so four arcs are placed two cells from the target
                    // along MirDirection values two apart.
                    for (int i = 0; i < 8; i += 2)
                    {
                        MirEffect arc = new MirEffect(650, 6,
                            TimeSpan.FromMilliseconds(180), LibraryFile.Mon2_Effect,
                            20, 70, Globals.LightningColour);
                        arc.Blend = true;
                        arc.MapTarget = Functions.Move(target.CurrentLocation,
                            (MirDirection)i, 2);
                    }
                    DXSoundManager.Play(SoundIndex.Monster193);
                    return true;
                case Effect.DemonBulgareRing:
                    Add(target, LibraryFile.GameObjects, 6564, 6, 150, 30, 80, Globals.DarkColour);
                    // Four AnnihilationCollapse effects, three cells out, go through the MapEffect
                    // overload, so they reuse that case's ground image and impact effect.
                    for (int i = 0; i < 8; i += 2)
                        TryShow(new MapEffect
                        {
                            Effect = Effect.AnnihilationCollapse,
                            Location = Functions.Move(target.CurrentLocation, (MirDirection)i,
                                3)
                        });
                    return true;
                case Effect.DemonBulgareFaults:
                    // Each medium ring goes through the MapEffect overload, which also plays
                    // MagicFireStorm, so the sound is started four times.
                    for (int i = 0; i < 8; i += 2)
                        TryShow(new MapEffect
                        {
                            Effect = Effect.DemonCounterRingMedium,
                            Location = Functions.Move(target.CurrentLocation, (MirDirection)i,
                                4)
                        });
                    Add(target, LibraryFile.Mon2_Effect, 650, 6, 150,
                        40, 80, Globals.LightningColour);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds one blended MirEffect bound to target and appends it to target.Effects.
        /// startLight and endLight are passed straight to the MirEffect constructor.
        /// </summary>
        private static void Add(MapObject target, LibraryFile library, int frame, int count,
            double milliseconds, int startLight, int endLight, Color colour)
        {
            target.Effects.Add(new MirEffect(frame, count,
                TimeSpan.FromMilliseconds(milliseconds), library,
                startLight, endLight, colour) { Target = target, Blend = true });
        }

        /// <summary>
        /// A map effect drawn with DrawBlendScaled at a fixed scale. Lift moves the image
        /// vertically in source pixels before scaling.
        /// </summary>
        private sealed class GroundEffect : MirEffect
        {
            private readonly float Scale;
            private readonly int Lift;

            /// <summary>
            /// The light range is fixed at 30 to 70 with the fire colour. Callers change DrawColour
            /// afterwards where they want a different tint.
            /// </summary>
            public GroundEffect(int index, int count, int ms, LibraryFile library,
                float scale, int lift)
                : base(index, count, TimeSpan.FromMilliseconds(ms), library, 30, 70,
                      global::Library.Globals.FireColour)
            {
                Scale = scale;
                Lift = lift;
            }

            public override void Draw()
            {
                // Draws nothing before StartTime or while no library is loaded.
                if (Library == null || CEnvir.Now < StartTime) return;
                Size size = Library.GetSize(DrawFrame);
                Point authored = Library.GetOffSet(DrawFrame);
                // Cell origin is map-cell + (24,16). Scale from the image's
                // visual centre, preserving its authored bottom/ground anchor.
                float tx = DrawX + 24F + (authored.X - 24) * Scale +
                    (Scale - 1F) * size.Width / 2F;
                // At Scale 1 both lines reduce to DrawX + authored.X and DrawY + authored.Y +
                // Lift, the unscaled placement. Example: Scale 1.7, width 200 and authored.X -40
                // give tx = DrawX + 24 - 108.8 + 70 = DrawX - 14.8.
                float ty = DrawY + 16F + (authored.Y + Lift - 16) * Scale +
                    (Scale - 1F) * size.Height / 2F;
                Library.DrawBlendScaled(DrawFrame, Scale, Scale, DrawColour, tx, ty,
                    0F, BlendRate, ImageType.Image, false, 0);
            }
        }
    }
}
