/*
 * Holds the tuning and rule calculations for the AI 146 boss. Health sets a phase from 1 to 3, and
 * the phase drives attack, movement and special-gap timings, which skills are available, eruption
 * radius, zone count and randomized cooldowns. DemonLordSchedule keeps one due time per skill,
 * indexed by the DemonLordSkill value, and uses these rules to pick which ready skill fires and
 * when it comes back. FireCells builds the hellfire area as a flood-filled region with three 3x3
 * gaps cut out of it.
 */
using System.Drawing;

namespace Library;

public static class DemonLordRules
{
    public const int AI = 146;
    public const int RaidRadius = 18;
    public const int FireRadius = 6;
    public const int HellfireVisualPower = -146;
    public const int FireGraceMilliseconds = 1600;
    public const int FireDurationMilliseconds = 10000;
    public const int JudgementRecoveryMilliseconds = 0;
    public const int FlareFrame = 6500;
    public const int VortexFrame = 6564;
    public const int SlashFrame = 6570;
    public const int EruptionFrameMilliseconds = 240;
    public const int EruptionHitMilliseconds = 1700;
    public const int EruptionWaveMilliseconds = 2800;
    public const int RiftFrameMilliseconds = 300;
    public const int RiftHitMilliseconds = 3000;
    /// <summary>
    /// Health is clamped at zero and compared as a fraction of maximum, and a non-positive maximum
    /// yields phase 1. Example: 600 of 1000 is 0.6, which is at or below 0.65, so phase 2; 300 of
    /// 1000 is exactly 0.3, so phase 3.
    /// </summary>
    public static int Phase(long hp, long maximum) => maximum <= 0 ? 1
        : (double)Math.Max(0, hp) / maximum <= 0.3 ? 3
        : (double)Math.Max(0, hp) / maximum <= 0.65 ? 2 : 1;
    /// <summary>
    /// Phases 3 and above share the fastest timing, while phase 1 and any value below 2 fall to the
    /// default branch.
    /// </summary>
    public static int AttackMilliseconds(int phase) => phase switch { >= 3 => 620, 2 => 750, _ => 900 };
    public static int MoveMilliseconds(int phase) => phase switch { >= 3 => RiftFrameMilliseconds, 2 => 400, _ => 500 };
    public static int SpecialGapMilliseconds(int phase) => phase switch { >= 3 => 500, 2 => 800, _ => 1200 };
    public static int CastMilliseconds(DemonLordSkill skill) => skill switch
    {
        DemonLordSkill.Judgement => RiftHitMilliseconds,
        DemonLordSkill.Hellfire => 1200,
        _ => 600
    };

    /// <summary>
    /// ShadowRift unlocks at phase 2 and MeteorRain at phase 3, and every other skill is available
    /// in every phase.
    /// </summary>
    public static bool Available(DemonLordSkill skill, int phase) =>
        skill is not DemonLordSkill.ShadowRift and not DemonLordSkill.MeteorRain
        || (skill == DemonLordSkill.ShadowRift && phase >= 2)
        || (skill == DemonLordSkill.MeteorRain && phase >= 3);

    public static int EruptionRadius(int phase) => phase switch { >= 3 => 4, 2 => 3, _ => 2 };
    /// <summary>
    /// Phase is clamped to 1..3 first, so the result is always 2, 3 or 4.
    /// </summary>
    public static int ZoneCount(int phase) => Math.Clamp(phase, 1, 3) + 1;

    /// <summary>
    /// Draws from an inclusive whole-second range chosen by skill and clamped phase. A skill with
    /// no row throws ArgumentOutOfRangeException.
    /// </summary>
    public static int CooldownSeconds(DemonLordSkill skill, Random random, int phase = 1)
    {
        (int minimum, int maximum) = (skill, Math.Clamp(phase, 1, 3)) switch
        {
            (DemonLordSkill.Hellfire, 1) => (18, 24),
            (DemonLordSkill.Hellfire, 2) => (15, 20),
            (DemonLordSkill.Hellfire, _) => (12, 16),
            (DemonLordSkill.Beckon, 1) => (12, 18),
            (DemonLordSkill.Beckon, 2) => (9, 14),
            (DemonLordSkill.Beckon, _) => (7, 10),
            (DemonLordSkill.Purification, 1) => (12, 16),
            (DemonLordSkill.Purification, 2) => (10, 14),
            (DemonLordSkill.Purification, _) => (8, 12),
            (DemonLordSkill.Judgement, 1) => (60, 80),
            (DemonLordSkill.Judgement, 2) => (50, 65),
            (DemonLordSkill.Judgement, _) => (40, 55),
            (DemonLordSkill.Eruption, 1) => (8, 12),
            (DemonLordSkill.Eruption, 2) => (6, 10),
            (DemonLordSkill.Eruption, _) => (5, 8),
            (DemonLordSkill.ShadowRift, 2) => (10, 14),
            (DemonLordSkill.ShadowRift, _) => (7, 11),
            (DemonLordSkill.MeteorRain, _) => (9, 13),
            _ => throw new ArgumentOutOfRangeException(nameof(skill))
        };
        // Random.Next excludes its upper bound, hence the +1: Hellfire in phase 1 yields 18 to 24
        // seconds.
        return random.Next(minimum, maximum + 1);
    }

    public static bool Purgeable(BuffType type) => type is
        BuffType.Defiance or BuffType.Might or BuffType.ReflectDamage or BuffType.Invincibility or BuffType.Renounce
        or BuffType.MagicShield or BuffType.JudgementOfHeaven or BuffType.SuperiorMagicShield or BuffType.Heal
        or BuffType.Invisibility or BuffType.MagicResistance or BuffType.Resilience or BuffType.ElementalSuperiority
        or BuffType.BloodLust or BuffType.StrengthOfFaith or BuffType.CelestialLight or BuffType.Transparency
        or BuffType.LifeSteal or BuffType.Cloak or BuffType.GhostWalk or BuffType.DarkConversion or BuffType.Evasion
        or BuffType.RagingWind;

    public static Point[] FireCells(Point origin, Func<Point, bool> walkable, Random random, int phase = 1)
    {
        // The radius grows by one per phase: 6, 7 or 8.
        int radius = FireRadius + Math.Clamp(phase, 1, 3) - 1;
        var connected = new HashSet<Point>();
        var pending = new Queue<Point>();
        // An unwalkable origin yields no cells at all.
        if (!walkable(origin)) return [];
        connected.Add(origin);
        pending.Enqueue(origin);
        Point[] directions = [new(1, 0), new(-1, 0), new(0, 1), new(0, -1)];
        // Breadth-first flood fill over four-neighbour steps that keeps only walkable cells within
        // the Euclidean radius of the origin, so cells inside the circle but cut off by obstacles
        // are excluded.
        while (pending.Count > 0)
        {
            Point point = pending.Dequeue();
            foreach (Point direction in directions)
            {
                Point candidate = new(point.X + direction.X, point.Y + direction.Y);
                int dx = candidate.X - origin.X, dy = candidate.Y - origin.Y;
                if (dx * dx + dy * dy <= radius * radius && !connected.Contains(candidate) && walkable(candidate))
                {
                    connected.Add(candidate);
                    pending.Enqueue(candidate);
                }
            }
        }
        // Candidate centres lie at Functions.Distance 3 or 4 from the origin. The loop below is a
        // Fisher-Yates shuffle, so which centres are tried first depends on random.
        var centres = connected.Where(p => Functions.Distance(p, origin) is >= 3 and <= 4).ToList();
        for (int index = centres.Count - 1; index > 0; index--)
        {
            int swap = random.Next(index + 1);
            (centres[index], centres[swap]) = (centres[swap], centres[index]);
        }

        var covered = new HashSet<Point>();
        var chosen = new List<Point>();
        // Greedily accepts centres at least 4 apart whose whole 3x3 block lies inside the filled
        // area, and stops at three.
        foreach (Point centre in centres)
        {
            if (chosen.Any(c => Functions.Distance(c, centre) < 4)) continue;
            List<Point> block = [];
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    block.Add(new Point(centre.X + dx, centre.Y + dy));
            if (block.Any(q => !connected.Contains(q))) continue;
            chosen.Add(centre);
            covered.UnionWith(block);
            if (chosen.Count == 3) break;
        }
        // If three blocks cannot be placed, the whole result is empty. Otherwise the blocks are
        // removed and the remaining cells are returned sorted by Y, then X.
        if (chosen.Count < 3) return [];
        connected.ExceptWith(covered);
        return [.. connected.OrderBy(p => p.Y).ThenBy(p => p.X)];
    }
}

public sealed class DemonLordSchedule
{
    /// <summary>
    /// Holds one due time per skill, indexed by the integer value of DemonLordSkill, so that enum's
    /// values must run 0 to 6. Until Start runs, every entry is DateTime.MinValue and every
    /// available skill counts as ready.
    /// </summary>
    private readonly DateTime[] Due = new DateTime[7];
    /// <summary>
    /// Staggers the first casts: index 3 waits 22 to 30 seconds, index 2 waits 3 to 5, and the rest
    /// wait 2 to 7.
    /// </summary>
    public void Start(DateTime now, Random random)
    {
        for (int skill = 0; skill < Due.Length; skill++)
            Due[skill] = now.AddSeconds(skill == 3 ? random.Next(22, 31) : skill == 2 ? random.Next(3, 6) : random.Next(2, 8));
    }

    /// <summary>
    /// Among available skills whose due time has passed, picks the one waiting longest and breaks
    /// ties between equal due times at random. Returns null when nothing is ready.
    /// </summary>
    public DemonLordSkill? Choose(DateTime now, Random random, int phase = 1)
    {
        List<DemonLordSkill> ready = [];
        for (int skill = 0; skill < Due.Length; skill++) if (DemonLordRules.Available((DemonLordSkill)skill, phase) && now >= Due[skill]) ready.Add((DemonLordSkill)skill);
        if (ready.Count == 0) return null;
        DateTime oldest = ready.Min(s => Due[(int)s]);
        DemonLordSkill[] choices = [.. ready.Where(s => Due[(int)s] == oldest)];
        return choices[random.Next(choices.Length)];
    }

    /// <summary>
    /// Called after a cast to push that skill's due time out by a fresh cooldown for the current
    /// phase.
    /// </summary>
    public void Completed(DemonLordSkill skill, DateTime now, Random random, int phase = 1) =>
        Due[(int)skill] = now.AddSeconds(DemonLordRules.CooldownSeconds(skill, random, phase));

    /// <summary>
    /// On a phase change, pulls each available skill forward to 2 to 5 seconds from now, or a full
    /// cooldown for Judgement, but only when that is sooner than its current due time.
    /// </summary>
    public void Escalate(int phase, DateTime now, Random random)
    {
        for (int index = 0; index < Due.Length; index++)
        {
            var skill = (DemonLordSkill)index;
            if (!DemonLordRules.Available(skill, phase)) continue;
            DateTime due = now.AddSeconds(skill == DemonLordSkill.Judgement
                ? DemonLordRules.CooldownSeconds(skill, random, phase)
                : random.Next(2, 6));
            // A skill that was unavailable in the previous phase is always reset, so a newly
            // unlocked skill gets the short delay even when its stale due time from Start is
            // earlier.
            if (Due[index] > due || !DemonLordRules.Available(skill, phase - 1)) Due[index] = due;
        }
    }
}
