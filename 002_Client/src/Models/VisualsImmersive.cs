/*
 * Supplies time, colour and snow helpers for an immersive lighting layer. ImmersiveLightMath holds
 * pure functions that turn a day value from 0 to 1 into ambient colour and darkness, and that
 * produce position seeds, flame flicker and firefly motion. ImmersiveDaylight eases a day value
 * toward its target over real time. ImmersiveSnowMaps keeps one ImmersiveSnowState per map and
 * instance, and each state builds up snow coverage and records footprints from positions passed to
 * Walk. ImmersiveSpriteCatalog recognises light-emitting and tree sprites by file and image
 * number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using Library;
using Shared;
using Shared.Rendering;

namespace Client.Models
{
    // Stable TotalSeconds can exceed float precision and freeze shader motion.
    public static class ImmersiveLightMath
    {
        public static double Now
        {
            // Seconds from the Stopwatch counter, as a double.
            get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
        }

        public static long AnimationTick(double seconds)
        {
            // Thirty ticks per second, for example 2.5 s gives tick 75. The cast is unchecked, so
            // an out-of-range value does not throw.
            return unchecked((long)(seconds * 30D));
        }

        public static float ClampDay(float day)
        {
            // A NaN or infinite day counts as full daylight (1).
            if (!float.IsFinite(day)) return 1F;
            return Math.Clamp(day, 0F, 1F);
        }

        public static float Smooth(float x)
        {
            x = Math.Clamp(x, 0F, 1F);
            // Smoothstep: 0 and 1 map to themselves with zero slope. Example: 0.25 gives 0.0625 ×
            // 2.5 = 0.15625.
            return x * x * (3F - 2F * x);
        }

        public static Color Ambient(float day, LightSetting setting)
        {
            // The three fixed settings ignore day. Any other setting blends from (46, 57, 82) at
            // day 0 to white at day 1.
            if (setting == LightSetting.Day) return Color.White;
            if (setting == LightSetting.Night) return Color.FromArgb(25, 28, 36);
            if (setting == LightSetting.Evening) return Color.FromArgb(100, 96, 94);

            float t = Smooth(ClampDay(day));
            // Twilight peaks at t = 0.5 with value 0.27. It cuts blue by 27% and green by 9.72%,
            // warming the midpoint. Example, day 0.5: r is 150.5, which MathF.Round takes to 150;
            // g = 156 × 0.9028 ≈ 141; b = 168.5 × 0.73 ≈ 123.
            float twilight = 0.27F * MathF.Pow(MathF.Sin(MathF.PI * t), 2F);
            int r = (int)MathF.Round(46F + 209F * t);
            int g = (int)MathF.Round((57F + 198F * t) * (1F - twilight * 0.36F));
            int b = (int)MathF.Round((82F + 173F * t) * (1F - twilight));
            return Color.FromArgb(r, g, b);
        }

        public static float Darkness(float day, LightSetting setting)
        {
            switch (setting)
            {
                case LightSetting.Day:
                    return 0F;
                case LightSetting.Night:
                    return 1F;
                case LightSetting.Evening:
                    return 0.6F;
                default:
                    // Uses the same eased day as Ambient: 0 at day 1, 1 at day 0.
                    return 1F - Smooth(ClampDay(day));
            }
        }

        public static int Seed(int x, int y)
        {
            // The unsigned shifts (>>>) mix the high bits down without copying the sign. The final
            // mask clears the sign bit, so the seed ranges from 0 to int.MaxValue.
            int h = unchecked((x * 73856093) ^ (y * 19349663));
            h = unchecked((h ^ (h >>> 16)) * 0x7FEB352D);
            h = unchecked((h ^ (h >>> 15)) & 0x7FFFFFFF);
            return h;
        }

        public static float Flicker(double seconds, int seed)
        {
            // The phase comes from the low 16 bits of seed, so it runs from 0 to about 898
            // radians. The three amplitudes add up to 0.06, so the result stays between 0.94 and
            // 1.06.
            double phase = (seed & 0xFFFF) * 0.0137D;
            return 1F + (float)(
                0.035D * Math.Sin(seconds * 3.1D + phase) +
                0.018D * Math.Sin(seconds * 7.3D + phase * 1.7D) +
                0.007D * Math.Sin(seconds * 13.7D + phase * 0.3D));
        }

        public static Color FlameColour(Color original, float flicker)
        {
            // Only the original alpha is kept. The colour is (255, 184, 68) scaled by flicker, and
            // red clamps at 255 whenever flicker is above 1.
            return Color.FromArgb(original.A,
                Math.Clamp((int)(255F * flicker), 0, 255),
                Math.Clamp((int)(184F * flicker), 0, 255),
                Math.Clamp((int)(68F * flicker), 0, 255));
        }

        public static bool FirefliesAllowed(LightSetting light, Weather weather, float day)
        {
            // Requires LightSetting.Always, a day below 0.4, and none of the bits in mask 475 set
            // in weather.
            return light == LightSetting.Always &&
                ClampDay(day) < 0.4F &&
                ((int)weather & 475) == 0;
        }

        public static (PointF Offset, float Brightness) Firefly(double seconds, int seed, int insect, float day)
        {
            // insect shifts the phase by thirds of a turn and raises each insect 12 px more.
            // Offsets stay within ±42 horizontally and ±25 vertically around that lift.
            double phase = (seed % 997) * 0.17D + insect * Math.PI * 2D / 3D;
            PointF offset = new PointF(
                (float)(Math.Sin(seconds * 0.39D + phase) * 42D),
                (float)(Math.Sin(seconds * 0.57D + phase * 1.6D) * 25D) - insect * 12F);
            float pulse = Smooth((float)((Math.Sin(seconds * 1.25D + phase) + 0.45D) / 1.45D));
            // Brightness fades out from day 0.15 to day 0.4. Example: day 0.275 gives Smooth(0.5)
            // = 0.5 times the pulse.
            return (offset, pulse * Smooth((0.4F - ClampDay(day)) / 0.25F));
        }

        public static Color Mix(Color a, Color b, float t)
        {
            // t is clamped to 0–1. The result is always opaque, because the alpha of a and b is
            // not used.
            t = Math.Clamp(t, 0F, 1F);
            return Color.FromArgb(
                (int)MathF.Round(a.R + (b.R - a.R) * t),
                (int)MathF.Round(a.G + (b.G - a.G) * t),
                (int)MathF.Round(a.B + (b.B - a.B) * t));
        }
    }

    /// <summary>
    /// Eases Value exponentially toward each Update target. The first Update, or the first after
    /// Reset, jumps straight to the target.
    /// </summary>
    public sealed class ImmersiveDaylight
    {
        public float Value { get; private set; }
        private double lastTime;
        private bool initialized;

        public void Reset()
        {
            initialized = false;
        }

        public float Update(float target, double now)
        {
            target = ImmersiveLightMath.ClampDay(target);
            if (!initialized)
            {
                Value = target;
                initialized = true;
            }
            else
            {
                // A negative time step counts as 0, and a gap longer than 1 s counts as 1 s. With
                // the 1.2 s time constant, one full second closes 1 - e^(-0.833) ≈ 57% of the gap.
                double delta = Math.Clamp(now - lastTime, 0D, 1D);
                Value += (target - Value) * (float)(1D - Math.Exp(-delta / 1.2D));
                // Snaps to the target once within 0.00001, so Value reaches it exactly instead of
                // approaching it forever.
                if (Math.Abs(target - Value) < 0.00001F) Value = target;
            }
            lastTime = now;
            return Value;
        }
    }

    public sealed class ImmersiveSnowMaps
    {
        private readonly Dictionary<(int Map, int Instance), Entry> maps =
            new Dictionary<(int Map, int Instance), Entry>();
        private readonly ImmersiveSnowState empty = new ImmersiveSnowState();
        private Entry active;

        /// <summary>
        /// When disabled, or when now is not finite, every map is dropped and the shared empty
        /// state is reset and returned.
        /// </summary>
        public ImmersiveSnowState Visit(int map, int instance, bool enabled,
            bool outdoors, bool snowing, double now)
        {
            if (!enabled || !double.IsFinite(now))
            {
                maps.Clear();
                active = null;
                empty.Reset();
                return empty;
            }
            (int Map, int Instance) key = (map, instance);
            Entry entry;
            if (!maps.TryGetValue(key, out entry))
            {
                entry = new Entry { Outdoors = outdoors, Snowing = snowing };
                maps.Add(key, entry);
            }
            if (!ReferenceEquals(active, entry))
            {
                // Clients only update snow for the active map, so suspend the
                // retired map at its final coverage and travel cleanly.
                if (active != null)
                {
                    active.Advance(now);
                    active.State.ForgetWalkers();
                }
                entry.State.ForgetWalkers();
                active = entry;
            }
            // Advance first counts the time since this state's last update under its stored flags.
            // The second Update at the same now has zero delta and only applies the new flags, so
            // a visit with outdoors false resets the state.
            entry.Advance(now);
            entry.Outdoors = outdoors;
            entry.Snowing = snowing;
            entry.State.Update(true, outdoors, snowing, now);
            return entry.State;
        }

        private sealed class Entry
        {
            public bool Outdoors, Snowing;
            public readonly ImmersiveSnowState State = new ImmersiveSnowState();

            public void Advance(double now)
            {
                State.Update(true, Outdoors, Snowing, now);
            }
        }
    }

    /// <summary>
    /// One footprint: its world position, and its creation time on the same clock as Update's now.
    /// </summary>
    public readonly struct SnowTrack
    {
        public PointF World { get; }
        public double Created { get; }
        public SnowTrack(PointF world, double created)
        {
            World = world;
            Created = created;
        }
    }

    public sealed class ImmersiveSnowState
    {
        /// <summary>
        /// Coverage rises from 0 to 1 over 90 s of snowfall and falls back over 150 s without it.
        /// Footprints last 28 s, and at most 256 footprints and 48 walkers are kept.
        /// </summary>
        public const double SettleSeconds = 90D;
        public const double MeltSeconds = 150D;
        public const double TrackSeconds = 28D;
        public const int MaximumTracks = 256;
        public const int MaximumWalkers = 48;

        private readonly List<SnowTrack> tracks = new List<SnowTrack>();
        private readonly Dictionary<uint, Walker> walkers = new Dictionary<uint, Walker>();
        private readonly List<uint> expired = new List<uint>();
        /// <summary>
        /// NaN marks a state that has not been updated since creation or Reset.
        /// </summary>
        private double lastTime = double.NaN;
        private double coverage;
        private double cleanupTime;

        public float Coverage { get { return (float)coverage; } }
        public IReadOnlyList<SnowTrack> Tracks { get { return tracks; } }
        public int WalkerCount { get { return walkers.Count; } }

        public void Reset()
        {
            coverage = 0D;
            lastTime = double.NaN;
            cleanupTime = 0D;
            tracks.Clear();
            walkers.Clear();
            expired.Clear();
        }

        // Retained only while the camera visits this map, without exposing
        // already-spawned particles to a sudden retreat.
        public void ForgetWalkers()
        {
            walkers.Clear();
        }

        public void Update(bool enabled, bool outdoors, bool snowing, double now)
        {
            // Indoors, disabled or a non-finite time wipes coverage, tracks and walkers.
            if (!enabled || !outdoors || !double.IsFinite(now))
            {
                Reset();
                return;
            }
            if (double.IsNaN(lastTime)) lastTime = now;
            double delta = Math.Max(0D, now - lastTime);
            lastTime = now;
            // Example: half a second of snowfall adds 0.5 / 90 ≈ 0.0056 coverage.
            coverage = Math.Clamp(coverage + delta * (snowing ? 1D / SettleSeconds : -1D / MeltSeconds), 0D, 1D);

            // Iterating backwards keeps RemoveAt from shifting tracks that have not been checked
            // yet.
            for (int i = tracks.Count - 1; i >= 0; i--)
            {
                if (now - tracks[i].Created >= TrackSeconds) tracks.RemoveAt(i);
            }
            if (coverage == 0D)
            {
                tracks.Clear();
                walkers.Clear();
            }
            // Walker expiry runs at most once per second. Track ageing above runs on every call.
            if (now < cleanupTime) return;
            cleanupTime = now + 1D;
            expired.Clear();
            foreach (KeyValuePair<uint, Walker> pair in walkers)
            {
                // Network position packets are irregular; tolerate ordinary
                // latency while still expiring vanished or logged-out players.
                if (now - pair.Value.Seen > 2D) expired.Add(pair.Key);
            }
            for (int i = 0; i < expired.Count; i++) walkers.Remove(expired[i]);
        }

        public void Walk(uint id, PointF position, double now)
        {
            // Footprints start once coverage reaches 0.12. Non-finite positions or times are
            // ignored.
            if (coverage < 0.12D || !float.IsFinite(position.X) ||
                !float.IsFinite(position.Y) || !double.IsFinite(now)) return;
            Walker previous;
            // A new id, or one not seen for over 0.5 s, only records its position and leaves no
            // footprint. At 48 walkers new ids are dropped, while known ids still refresh.
            if (!walkers.TryGetValue(id, out previous) || now - previous.Seen > 0.5D)
            {
                if (walkers.Count < MaximumWalkers || walkers.ContainsKey(id))
                    walkers[id] = new Walker(position, now, false);
                return;
            }
            float dx = position.X - previous.Position.X;
            float dy = position.Y - previous.Position.Y;
            float distance = MathF.Sqrt(dx * dx + dy * dy);
            if (distance > 96F)
            {
                // Teleports/respawns are movement discontinuities, not steps.
                walkers[id] = new Walker(position, now, false);
                return;
            }
            // Under 19 units, only Seen is refreshed and the old position is kept, so small moves
            // add up until a step of 19 or more.
            if (distance < 19F)
            {
                previous.Seen = now;
                walkers[id] = previous;
                return;
            }
            // The foot is placed 3.2 units to one side of the direction of travel, alternating
            // sides each step. Example: moving by (20, 0) with RightFoot false gives side -3.2 and
            // a foot at (x, y - 3.2).
            float side = previous.RightFoot ? 3.2F : -3.2F;
            PointF foot = new PointF(position.X - dy / distance * side, position.Y + dx / distance * side);
            // Footprints are only left where local coverage exceeds 0.15. At 256 tracks the
            // oldest, at index 0, is dropped first.
            if (CoverageAt(foot, Coverage) > 0.15F)
            {
                if (tracks.Count == MaximumTracks) tracks.RemoveAt(0);
                tracks.Add(new SnowTrack(foot, now));
            }
            walkers[id] = new Walker(position, now, !previous.RightFoot);
        }

        public static float CoverageAt(PointF world, float coverage)
        {
            // Two value-noise octaves (scales 137 and 37) plus a per-unit hash, weighted 0.65,
            // 0.28 and 0.07, give a drift from 0 to 1.
            float drift = Noise(world.X / 137F, world.Y / 137F) * 0.65F +
                Noise(world.X / 37F, world.Y / 37F) * 0.28F +
                Hash((int)MathF.Floor(world.X), (int)MathF.Floor(world.Y)) * 0.07F;
            // Snow appears first where drift is lowest. Example: at coverage 0.5 a point is fully
            // covered where drift is at most about 0.502, and bare where drift is 0.585 or more.
            // At coverage 1 every point is covered, and below 0.2 the second factor thins
            // everything.
            return Math.Clamp((coverage * 1.25F - drift - 0.04F) * 12F, 0F, 1F) * Math.Clamp(coverage * 5F, 0F, 1F);
        }

        private static float Hash(int x, int y)
        {
            // Returns a value from 0 to 1 taken from the low 16 bits of the mixed hash.
            int h = unchecked(x * 374761393 + y * 668265263);
            h = unchecked((h ^ (h >>> 13)) * 1274126177);
            return ((uint)((h ^ (h >>> 16)) & 0xFFFF)) / 65535F;
        }

        private static float Noise(float x, float y)
        {
            // Value noise: the hashes at the four surrounding lattice corners are blended
            // bilinearly with smoothstep weights, so the result is continuous and stays between 0
            // and 1.
            int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3F - 2F * fx);
            fy = fy * fy * (3F - 2F * fy);
            float a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
            return (a + (b - a) * fx) * (1F - fy) + (c + (d - c) * fx) * fy;
        }

        /// <summary>
        /// Seen is the last time a position was reported. RightFoot chooses the side of the next
        /// footprint.
        /// </summary>
        private struct Walker
        {
            public PointF Position;
            public double Seen;
            public bool RightFoot;
            public Walker(PointF position, double seen, bool rightFoot)
            {
                Position = position;
                Seen = seen;
                RightFoot = rightFoot;
            }
        }
    }

    public static class ImmersiveSpriteCatalog
    {
        // Recognized client-relative light emitter coordinates.
        // Trees are recognised by IsTree and therefore have no entry here.
        public static bool TryGetEmitter(int file, int image, out Point offset,
            out float radius, out bool sparks)
        {
            // The defaults are radius 180 and no sparks. A recognised pair returns true with its
            // own values; any other pair returns false with an empty offset.
            offset = Point.Empty;
            radius = 180F;
            sparks = false;
            if (file == 11 && image == 0)
            {
                offset = new Point(23, -92);
                radius = 210F;
                sparks = true;
                return true;
            }
            if (file == 8 && image == 294)
            {
                offset = new Point(7, -7);
                radius = 115F;
                return true;
            }
            // Apart from the two pairs above, only file 4 has emitters.
            if (file != 4) return false;
            switch (image)
            {
                case 7751: offset = new Point(32, 23); sparks = true; break; // wood stove glow
                case 7786: offset = new Point(34, -20); sparks = true; break; // iron stove glow
                case 8676: offset = new Point(8, 20); radius = 160F; break; // airship engine
                case 9925: offset = new Point(28, 15); radius = 180F; break; // wagon lantern
                default: return false;
            }
            return true;
        }

        public static bool IsTree(int file, int image)
        {
            // A fixed list of fifteen images in file 10 and eight in file 11.
            return (file == 10 && (image == 2957 || image == 2960 || image == 3002 ||
                    image == 3154 || image == 3168 || image == 3909 || image == 3919 ||
                    image == 3966 || image == 3981 || image == 3989 || image == 3994 ||
                    image == 4014 || image == 4037 || image == 4050 || image == 4065)) ||
                (file == 11 && (image == 16 || image == 32 || image == 320 || image == 336 ||
                    image == 352 || image == 368 || image == 400 || image == 416));
        }
    }
}
