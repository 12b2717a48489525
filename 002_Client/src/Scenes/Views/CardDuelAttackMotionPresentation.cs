/*
 * Computes the lunge offset for an attacking card and decides which attack-motion records can be
 * animated. Offset moves along the line from origin toward target. It pulls back up to 4 px during
 * 0–100 ms, swings to 18 px forward by 200 ms, then eases back to rest at 400 ms. Valid accepts
 * ordinary attacks by a visible, face-up monster in zone 0–4 aimed at zone -1..4. ValidEffect
 * accepts effect destructions of one or two monsters, each of which must pass the burn checks.
 */
using System;
using System.Drawing;
using Library.CardDuel;

namespace Client.Scenes.Views;

internal static class CardDuelAttackMotionPresentation
{
        public const int DurationMilliseconds = 400;
        public const int WindupMilliseconds = 100;
        public const int StrikeMilliseconds = 200;
        public const double WindupPixels = 4d;
        public const double StrikePixels = 18d;

        public static bool Enabled { get; set; } = true;

        public static Point Offset(Point origin, Point target, double elapsed)
        {
            // Smoothstep: it maps 0..1 onto 0..1 with zero slope at both ends, so each phase
            // starts and stops gently.
            static double Smooth(double t) => t * t * (3d - 2d * t);

            // Outside the open interval 0..400 ms, or when elapsed is NaN, the card sits at rest.
            if (elapsed <= 0d || elapsed >= DurationMilliseconds || double.IsNaN(elapsed))
                return Point.Empty;

            double dx = (double)target.X - origin.X;
            double dy = (double)target.Y - origin.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // When origin and target are less than 1 px apart there is no usable direction, so the
            // division below is avoided.
            if (length < 1d)
                return Point.Empty;

            double distance;
            // Negative distance means away from the target. For example, at elapsed 150 the phase
            // t is 0.5 and smoothstep gives 0.5, so distance = -4 + 22 × 0.5 = 7. With dx = 30 and
            // dy = 40 (length 50), the result is (round 4.2, round 5.6) = (4, 6).
            if (elapsed < WindupMilliseconds)
                distance = -WindupPixels * Smooth(elapsed / WindupMilliseconds);
            else if (elapsed < StrikeMilliseconds)
                distance = -WindupPixels + (WindupPixels + StrikePixels) * Smooth((elapsed - WindupMilliseconds) / (StrikeMilliseconds - WindupMilliseconds));
            else
                distance = StrikePixels * (1d - Smooth((elapsed - StrikeMilliseconds) / (DurationMilliseconds - StrikeMilliseconds)));

            return new Point((int)Math.Round(dx / length * distance), (int)Math.Round(dy / length * distance));
        }

        public static bool Valid(CardDuelAttackMotionView motion)
        {
            return motion != null && motion.Id > 0 && !motion.IsEffectDestruction &&
                   (motion.AttackingPlayer == CardDuelPlayer.Player || motion.AttackingPlayer == CardDuelPlayer.Opponent) &&
                   motion.AttackerZone >= 0 && motion.AttackerZone < 5 &&
                   motion.TargetZone >= -1 && motion.TargetZone < 5 &&
                   motion.Attacker != null && motion.Attacker.IsPresent && !motion.Attacker.IsHidden &&
                   !motion.Attacker.FaceDown && motion.Attacker.InstanceId > 0 &&
                   motion.Attacker.CardType == CardType.Monster;
        }

        /// <summary>
        /// Effect destruction records are the opposite case to Valid. They need one or two
        /// destroyed monsters, and each must pass CardDuelBurnPresentation.Valid.
        /// </summary>
        public static bool ValidEffect(CardDuelAttackMotionView motion)
        {
            if (motion != null && motion.Id > 0 && motion.IsEffectDestruction && motion.DestroyedMonsters != null &&
                motion.DestroyedMonsters.Count > 0 && motion.DestroyedMonsters.Count <= 2)
                return motion.DestroyedMonsters.TrueForAll(CardDuelBurnPresentation.Valid);

            return false;
        }
}
