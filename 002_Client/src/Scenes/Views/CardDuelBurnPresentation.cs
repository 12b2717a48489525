/*
 * Math for the card burn: progress over 600 ms, a noisy remaining height for each column, and CPU
 * rasterization of ARGB flame pixels. All randomness comes from an integer hash of coordinates and
 * seed, smoothed into value noise. The same card size, seed and elapsed time therefore always
 * produce the same pixels. RemainingHeight drives both the column clipping and the flame
 * placement, so the flames always sit on the burn edge.
 */
using System;
using System.Drawing;
using Library.CardDuel;

namespace Client.Scenes.Views;

internal static class CardDuelBurnPresentation
{
        public const int DurationMilliseconds = 600;
        public const int StripWidth = 1;
        public const int FireMarginX = 4;
        public const int FireMarginTop = 40;

        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// For example, a 104x136 card gives 112x176: 4 px on each side and 40 px above.
        /// </summary>
        public static Size FireSize(Size card)
        {
            return new Size(card.Width + FireMarginX * 2, card.Height + FireMarginTop);
        }

        /// <summary>
        /// These are the same visibility and zone checks used for attackers, applied to a destroyed
        /// monster.
        /// </summary>
        public static bool Valid(CardDuelBattleDestructionView destruction)
        {
            return destruction != null &&
                   (destruction.Controller == CardDuelPlayer.Player || destruction.Controller == CardDuelPlayer.Opponent) &&
                   destruction.ZoneIndex >= 0 && destruction.ZoneIndex < 5 &&
                   destruction.Card != null && destruction.Card.IsPresent && !destruction.Card.IsHidden &&
                   !destruction.Card.FaceDown && destruction.Card.InstanceId > 0 &&
                   destruction.Card.CardType == CardType.Monster;
        }

        public static double Progress(double elapsed)
        {
            // NaN is treated as finished.
            if (double.IsNaN(elapsed)) return 1d;

            return Math.Clamp(elapsed / DurationMilliseconds, 0d, 1d);
        }

        public static int RemainingHeight(int height, int x, double progress, int seed)
        {
            // At either end the height is exact, with no noise offset.
            if (progress <= 0d) return height;
            if (progress >= 1d) return 0;

            // The edge offset is about ±3.5 px of coarse noise plus ±1.5 px of finer noise, so
            // roughly ±5 px in all.
            double edge = (Noise(x * 0.13, 0d, seed) - 0.5) * 7d + (Noise(x * 0.43, 0d, seed + 31) - 0.5) * 3d;
            // The sin factor is 0 at the start and end and 1 at the midpoint. For a height of 136
            // at progress 0.5, the base is 68 and the edge adds up to ±5, giving about 63..73.
            return Math.Clamp((int)Math.Round(height * (1d - progress) + Math.Sin(progress * Math.PI) * edge), 0, height);
        }

        private static double Hash(int x, int y, int seed)
        {
            // Coordinates and seed are mixed with large multipliers and xor-shifts, where >>> is
            // an unsigned shift. The low 16 bits, scaled by 1/65535, give a value in 0..1.
            int h = x * 374761393 + y * 668265263 + seed * 1274126177;
            h = (h ^ (h >>> 13)) * 1274126177;
            return ((h ^ (h >>> 16)) & 65535) / 65535d;
        }

        private static double Noise(double x, double y, int seed)
        {
            // Value noise: the four integer corners around (x, y) are blended bilinearly with
            // smoothstep weights, so the result stays within 0..1.
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            double fx = x - x0;
            double fy = y - y0;
            fx = fx * fx * (3d - 2d * fx);
            fy = fy * fy * (3d - 2d * fy);

            double topLeft = Hash(x0, y0, seed);
            double topRight = Hash(x0 + 1, y0, seed);
            double bottomLeft = Hash(x0, y0 + 1, seed);
            double bottomRight = Hash(x0 + 1, y0 + 1, seed);

            return (topLeft + (topRight - topLeft) * fx) * (1d - fy) + (bottomLeft + (bottomRight - bottomLeft) * fx) * fy;
        }

        public static void RasterizeFire(Size size, double elapsed, int seed, int[] pixels)
        {
            Size fireSize = FireSize(size);
            if (pixels.Length != fireSize.Width * fireSize.Height)
                throw new ArgumentException("Wrong fire buffer size", nameof(pixels));

            // The buffer is cleared on every call, so pixels not written below stay transparent.
            Array.Clear(pixels, 0, pixels.Length);

            double progress = Progress(elapsed);
            if (progress <= 0d || progress >= 1d) return;

            // The fire fades in over the first 35 ms and out over the last 75 ms. For example,
            // elapsed 10 gives 0.29 and elapsed 560 gives 40 / 75 = 0.53.
            double fade = Math.Min(1d, Math.Min(elapsed / 35d, (DurationMilliseconds - elapsed) / 75d));
            double time = elapsed * 0.008;

            for (int x = 0; x < size.Width; x++)
            {
                int edge = RemainingHeight(size.Height, x, progress, seed);
                if (edge <= 0) continue;

                double columnIntensity = 0.55 + 0.45 * Noise(x * 0.19, time * 0.65, seed + 13);

                // Thirty-six rows are drawn upward from the burn edge. Since the edge is at least
                // 1, y can fall to -35, and the 40-px top margin keeps the index inside the
                // buffer.
                for (int row = 0; row < 36; row++)
                {
                    int y = edge - 1 - row;
                    double sway = (Noise(x * 0.09, row * 0.075 - time, seed + 17) - 0.5) * (3d + row * 0.22);
                    double turbulence = 0.58 * Noise((x + sway) * 0.18, row * 0.1 - time * 1.7, seed + 7)
                                        + 0.29 * Noise((x + sway) * 0.37, row * 0.2 - time * 2.8, seed + 29)
                                        + 0.13 * Noise(x * 0.83, row * 0.38 - time * 3.5, seed + 43);
                    // Rise grows with height, so flames thin out, cool and fade toward the top.
                    double rise = row / 34d;
                    double flame = Math.Clamp((turbulence - 0.26 - rise * 0.39) * 3.8, 0d, 1d) * (1d - rise) * columnIntensity;
                    // Embers glow only in the lowest four rows above the edge.
                    double ember = Math.Max(0d, 1d - row / 4d) * (0.3 + 0.7 * turbulence);
                    double heat = Math.Clamp(flame * 0.9 + ember * 0.6, 0d, 1d);
                    double alpha = Math.Clamp(flame * 1.65 + ember * 0.4, 0d, 0.93) * fade;

                    // Red is fixed at 255 while green (32..231) and blue (3..140) grow with heat,
                    // so the colour runs from deep red to pale yellow.
                    int green = (int)(32d + 199d * Math.Pow(heat, 1.35));
                    int blue = (int)(3d + 137d * Math.Pow(heat, 4d));
                    int colour = Color.FromArgb((int)(alpha * 255d), 255, green, blue).ToArgb();

                    // Nearly transparent pixels are skipped, except in the three rows nearest the
                    // edge. Those rows get a dark char colour whose alpha peaks at 120 when fully
                    // faded in, which draws a scorched line.
                    if (alpha < 0.025)
                    {
                        if (row > 2) continue;

                        colour = Color.FromArgb((int)(120d * fade), 27, 13, 8).ToArgb();
                    }

                    pixels[(y + FireMarginTop) * fireSize.Width + x + FireMarginX] = colour;
                }
            }

            // Seven sparks, each in a hashed column. Each one cycles over 155–250 ms with its own
            // phase, climbs up to 27 px from 5 px above the edge, drifts about ±2 px, and fades as
            // it rises.
            for (int spark = 0; spark < 7; spark++)
            {
                int x = (int)(Hash(spark, 0, seed) * (size.Width - 1));
                double lifetime = (elapsed / (155d + 95d * Hash(spark, 2, seed)) + Hash(spark, 1, seed)) % 1d;
                int y = RemainingHeight(size.Height, x, progress, seed) - 5 - (int)(lifetime * 27d);
                int drift = (int)((Noise(spark, lifetime * 3d, seed) - 0.5) * 5d);

                pixels[(y + FireMarginTop) * fireSize.Width + x + drift + FireMarginX] =
                    Color.FromArgb((int)(175d * fade * (1d - lifetime)), 255, 155, 39).ToArgb();
            }
        }
}
