/*
 * Maps an element to the elemental Shinsu monster's image, library file, world scale and animation
 * frames, and finds the single catalogue monster that serves as its template. Elements outside
 * Fire through Dark collapse to Phantom, which maps to the generic Shinsu image. Only the
 * element-specific images count as custom, and Library and Frames throw for any other image. The
 * range checks rely on the declaration order of Element and MonsterImage.
 */
using Library.SystemModels;

namespace Library;

public static class ElementalShinsu
{
    public static Element Normalize(Element element) => element is >= Element.Fire and <= Element.Dark
        ? element : Element.Phantom;
    public static MonsterImage Image(Element element) => Normalize(element) switch
    {
        Element.Fire => MonsterImage.ShinsuFire,
        Element.Ice => MonsterImage.ShinsuIce,
        Element.Lightning => MonsterImage.ShinsuLightning,
        Element.Wind => MonsterImage.ShinsuWind,
        Element.Holy => MonsterImage.ShinsuHoly,
        Element.Dark => MonsterImage.ShinsuDark,
        _ => MonsterImage.Shinsu
    };
    /// <summary>
    /// This is an inclusive range over MonsterImage, so any value declared between ShinsuFire and
    /// ShinsuDark also counts as custom.
    /// </summary>
    public static bool IsCustom(MonsterImage image) => image is >= MonsterImage.ShinsuFire and <= MonsterImage.ShinsuDark;
    /// <summary>
    /// Non-custom images are drawn at full size.
    /// </summary>
    public static float WorldScale(MonsterImage image) => image switch
    {
        MonsterImage.ShinsuLightning => 0.6f,
        MonsterImage.ShinsuHoly => 0.75f,
        MonsterImage.ShinsuFire or MonsterImage.ShinsuIce or MonsterImage.ShinsuWind or MonsterImage.ShinsuDark => 0.65f,
        _ => 1f
    };
    public static LibraryFile Library(MonsterImage image) => image switch
    {
        MonsterImage.ShinsuFire => LibraryFile.ShinsuFire,
        MonsterImage.ShinsuIce => LibraryFile.ShinsuIce,
        MonsterImage.ShinsuLightning => LibraryFile.ShinsuLightning,
        MonsterImage.ShinsuWind => LibraryFile.ShinsuWind,
        MonsterImage.ShinsuHoly => LibraryFile.ShinsuHoly,
        MonsterImage.ShinsuDark => LibraryFile.ShinsuDark,
        _ => throw new ArgumentOutOfRangeException(nameof(image))
    };
    /// <summary>
    /// Requires the Shinsu flag, AI 53, the image for the normalized element and a matching stats
    /// affinity. Take(2) is enough to tell a unique match from an ambiguous one, so zero matches,
    /// or two or more, return null.
    /// </summary>
    public static MonsterInfo? FindTemplate(IEnumerable<MonsterInfo> catalog, Element element)
    {
        Element resolved = Normalize(element);
        MonsterInfo[] matches = catalog.Where(m => m.Flag == MonsterFlag.Shinsu && m.AI == 53 &&
            m.Image == Image(resolved) && m.Stats.GetAffinityElement() == resolved).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
    public static Dictionary<MirAnimation, Frame> Frames(MonsterImage image)
    {
        if (!IsCustom(image)) throw new ArgumentOutOfRangeException(nameof(image));
        // Ice and Wind use 6 Show frames and the other elements 10. Lightning overrides this to 2
        // and starts its effect run at 240 instead of 260.
        int walk = image is MonsterImage.ShinsuIce or MonsterImage.ShinsuWind ? 6 : 10;
        bool lightning = image == MonsterImage.ShinsuLightning;
        int effectStart = lightning ? 240 : 260, effectCount = lightning ? 2 : 10;
        if (lightning) walk = 2;
        // SitDown and Stance2 hold one frame at effectStart + walk - 1, the last frame of the Show
        // run: 269 for Fire, 265 for Ice or Wind, and 241 for Lightning. A new dictionary is built
        // on every call.
        return new Dictionary<MirAnimation, Frame>
        {
            [MirAnimation.Standing] = new(0, 6, 10, TimeSpan.FromMilliseconds(300)),
            [MirAnimation.Walking] = new(80, 8, 10, TimeSpan.FromMilliseconds(75)),
            [MirAnimation.Pushed] = new(80, 8, 10, TimeSpan.FromMilliseconds(40)) { StaticSpeed = true, Reversed = true },
            [MirAnimation.Attack1] = new(160, 8, 10, TimeSpan.FromMilliseconds(100)),
            [MirAnimation.Attack2] = new(160, 8, 10, TimeSpan.FromMilliseconds(100)),
            [MirAnimation.Attack3] = new(160, 8, 10, TimeSpan.FromMilliseconds(100)),
            [MirAnimation.Harvest] = new(240, 2, 2, TimeSpan.FromMilliseconds(100)),
            [MirAnimation.Show] = new(effectStart, walk, effectCount, TimeSpan.FromMilliseconds(lightning ? 300 : 100)),
            [MirAnimation.SitDown] = new(effectStart + walk - 1, 1, effectCount, TimeSpan.FromSeconds(1)),
            [MirAnimation.Stance2] = new(effectStart + walk - 1, 1, effectCount, TimeSpan.FromSeconds(1)),
            [MirAnimation.Stance] = new(0, 6, 10, TimeSpan.FromMilliseconds(300)),
            [MirAnimation.Revive] = new(0, 6, 10, TimeSpan.FromMilliseconds(300)),
            [MirAnimation.Skeleton] = new(0, 6, 10, TimeSpan.FromMilliseconds(300))
        };
    }
}
