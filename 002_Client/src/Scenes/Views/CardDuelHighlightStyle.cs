/*
 * Holds the styling rules for duel highlights: which role wins when several flags are set, the
 * colour for each role, and the stroke widths, alphas and corner-bracket shapes the painter draws.
 * Animated roles share one cosine pulse with a 1600 ms period, taken from a millisecond clock, so
 * callers that pass the same tick get the same phase.
 */
using System;
using System.Collections.Generic;

namespace Client.Scenes.Views
{
    internal static class CardDuelHighlightStyle
    {
        public const double PeriodMs = 1600;
        /// <summary>
        /// Flags are checked in a fixed priority order, so a card that is both selected and hovered
        /// resolves to Selected. A disabled or invalid card always gives None.
        /// </summary>
        public static CardDuelHighlight Resolve(bool enabled, bool invalid, bool attacker,
            bool target, bool selected, bool available, bool hovered, bool effect = false) =>
            !enabled || invalid ? CardDuelHighlight.None
                : attacker ? CardDuelHighlight.Attacker
                : target ? CardDuelHighlight.Target
                : selected ? CardDuelHighlight.Selected
                : available ? CardDuelHighlight.Available
                : hovered ? CardDuelHighlight.Hover
                : effect ? CardDuelHighlight.Effect
                : CardDuelHighlight.None;

        public static bool Animated(CardDuelHighlight role) =>
            role is CardDuelHighlight.Attacker or CardDuelHighlight.Target
                or CardDuelHighlight.Effect;

        /// <summary>
        /// Maps time to the range 0 to 1: 0 ms gives 0, 800 ms gives 0.5 - 0.5 * cos(pi) = 1, and
        /// 1600 ms wraps back to 0.
        /// </summary>
        public static float Pulse(double milliseconds) =>
            (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * (milliseconds % PeriodMs) / PeriodMs));

        /// <summary>
        /// Animated roles swing between 0.1 and 0.5, Hover stays at 0.1, and every other role gets
        /// 0.
        /// </summary>
        public static float Light(CardDuelHighlight role, double milliseconds) =>
            Animated(role) ? 0.1f + 0.4f * Pulse(milliseconds)
                : role == CardDuelHighlight.Hover ? 0.1f : 0;

        public static System.Drawing.Color Tint(CardDuelHighlight role) => role switch
        {
            CardDuelHighlight.Attacker => System.Drawing.Color.FromArgb(255, 153, 66),
            CardDuelHighlight.Available => System.Drawing.Color.FromArgb(75, 230, 150),
            CardDuelHighlight.Target => System.Drawing.Color.FromArgb(255, 223, 133),
            _ => System.Drawing.Color.FromArgb(226, 189, 112)
        };

        /// <summary>
        /// None yields no strokes at all. Other roles yield strokes from outer to inner, widest and
        /// faintest first. At peak pulse the animated alphas reach 75, 165 and 255, so they stay
        /// inside the 0 to 255 range.
        /// </summary>
        public static IEnumerable<(float Width, int Alpha)> Strokes(CardDuelHighlight role,
            double milliseconds)
        {
            if (role == CardDuelHighlight.None)
                yield break;
            if (Animated(role))
            {
                float pulse = Pulse(milliseconds);
                yield return (6, 45 + (int)(30 * pulse));
                yield return (4, 110 + (int)(55 * pulse));
                yield return (2, 220 + (int)(35 * pulse));
                yield break;
            }
            yield return (5, 26);
            yield return (2, 106);
            yield return (1, 195);
        }

        public static IEnumerable<System.Drawing.Point[]> Corners(System.Drawing.Size size,
            bool emphasized = false)
        {
            const int inset = 3;
            // Arm length for a 128 by 128 area: emphasized gives min(30, 32) = 30, and otherwise
            // it is min(24, 18) = 18.
            int length = emphasized
                ? Math.Min(30, Math.Min(size.Width, size.Height) / 4)
                : Math.Min(24, Math.Min(size.Width, size.Height) / 7);
            const int bevel = 3;
            foreach (bool right in new[] { false, true })
                foreach (bool bottom in new[] { false, true })
                {
                    int x = right ? size.Width - inset : inset;
                    int y = bottom ? size.Height - inset : inset;
                    int xStep = right ? -1 : 1;
                    int yStep = bottom ? -1 : 1;
                    // Each bracket runs from the end of its horizontal arm, through a 3-pixel
                    // bevel, to the end of its vertical arm. The steps point inward from a corner
                    // inset 3 pixels from the edges.
                    yield return new[]
                    {
                        new System.Drawing.Point(x + xStep * length, y),
                        new System.Drawing.Point(x + xStep * bevel, y),
                        new System.Drawing.Point(x, y + yStep * bevel),
                        new System.Drawing.Point(x, y + yStep * length)
                    };
                }
        }
    }
}
