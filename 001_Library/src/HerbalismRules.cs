/*
 * Fixed herbalism rules: the nine harvestable plants with their required levels, and formulas for
 * damage, material yield and experience that clamp the level to 1..MaxLevel first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Library;

public static class HerbalismRules
{
    public const int MaxLevel = 100;
    public const int PlantAI = 145;

    public sealed record Plant(string Name, MonsterImage Image, int Source, int RequiredLevel, int Health, int Experience, int TestCount);

    public static IReadOnlyList<Plant> Plants { get; } = Array.AsReadOnly(
    [
        new Plant("Meadowleaf", MonsterImage.Meadowleaf, 500, 1, 6, 30, 12),
        new Plant("Goldenbloom", MonsterImage.Goldenbloom, 503, 10, 12, 60, 10),
        new Plant("Violet Blossom", MonsterImage.VioletBlossom, 501, 20, 18, 90, 8),
        new Plant("Emberflower", MonsterImage.Emberflower, 502, 30, 24, 120, 6),
        new Plant("Crimson Bloom", MonsterImage.CrimsonBloom, 504, 40, 30, 150, 5),
        new Plant("Shadowfern", MonsterImage.Shadowfern, 507, 50, 36, 180, 4),
        new Plant("Frost Lotus", MonsterImage.FrostLotus, 505, 60, 42, 210, 3),
        new Plant("Starbloom", MonsterImage.Starbloom, 506, 70, 48, 240, 2),
        new Plant("Spirit Mushroom", MonsterImage.SpiritMushroom, 508, 80, 54, 270, 1)
    ]);

    /// <summary>
    /// Treats any MonsterImage value from Meadowleaf to SpiritMushroom in enum order as a plant.
    /// </summary>
    public static bool IsPlant(MonsterImage image) => image >= MonsterImage.Meadowleaf && image <= MonsterImage.SpiritMushroom;
    /// <summary>
    /// Level 45 gives 1 + 4 = 5, and level 90 or above reaches the cap of 10.
    /// </summary>
    public static int Damage(int level) => 1 + Math.Min(9, Math.Clamp(level, 1, MaxLevel) / 10);
    /// <summary>
    /// Yield is zero for a required level outside 1..MaxLevel or a level below it. Otherwise it is
    /// one plus one per 20 levels above the requirement, capped at three: level 70 on a level-30
    /// plant gives 1 + 40 / 20 = 3.
    /// </summary>
    public static int MaterialCount(int level, int requiredLevel)
        => requiredLevel is < 1 or > MaxLevel || level < requiredLevel ? 0 : 1 + Math.Min(2, (Math.Clamp(level, 1, MaxLevel) - requiredLevel) / 20);
    public static long RequiredExperience(int level) => 100L + (Math.Clamp(level, 1, MaxLevel) - 1) * 50L;
}
