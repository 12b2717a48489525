/*
 * Builds a monster's ordered list of status entries, each carrying an icon index, a mark, hint
 * text and a library. Each set single-bit poison flag comes first, with an optional Spanish hint.
 * Each distinct buff follows in numeric order, marked "+" and hinted with its enum name. Entries
 * use the Tool library unless a case names another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Library;

namespace Client.Scenes.Views;

internal record MonsterStatusState(int Icon, string Mark, string Hint, LibraryFile Library = LibraryFile.Tool);

internal static class MonsterStatusStates
{
    /// <summary>
    /// Buffs not listed map to -1, and several buffs share one icon index.
    /// </summary>
    private static int BuffIcon(BuffType value) => value switch
    {
        BuffType.PotionResistance => 100, BuffType.TemptationOfFlesh => 161, BuffType.WonderDrug => 98, BuffType.UltimateEnhancer => 98, BuffType.ElementalBarrier => 74,
        BuffType.TemptationOfDemonPet => 160, BuffType.TemptationOfDemon => 160, BuffType.PetEnhancer => 142, BuffType.TemptationOfWolfPet => 221, BuffType.WonderDrugPill => 157,
        BuffType.RevivalInstinct => 90, BuffType.UnyieldingForce => 92, BuffType.ErosionOfHope => 91, BuffType.Concentration => 78, BuffType.CounterAttack => 98, BuffType.Might => 93,
        BuffType.Guidance => 90, BuffType.TemptationOfWolf => 160, BuffType.EssenceOfWater => 94, BuffType.AdamantineOfWind => 97, BuffType.AdamantineOfWater => 96, BuffType.PurificationOfBody => 98,
        BuffType.EssenceOfWind => 95, BuffType.SprintBlessing => 99, BuffType.PetBlessing => 141, BuffType.BoneFamiliarBlessing => 149, BuffType.FortuneBlessing => 166, BuffType.LightningBlessing => 165,
        BuffType.TightWorkBlessing => 167, BuffType.BestMixerBlessing => 168, BuffType.BackFromDeath => 182, BuffType.BloodlustBlessing => 200, BuffType.RingOfHeroBlessing => 202, BuffType.LifeStealBlessing => 204,
        BuffType.HungerBlessing => 203, BuffType.UndeadCrusherBlessing => 241,
        _ => -1
    };

    internal static List<MonsterStatusState> Build(PoisonType poison, IEnumerable<BuffType> buffs, bool spanish)
    {
        var states = new List<MonsterStatusState>();
        // Only power-of-two values pass, so zero and combined members are never added twice. The
        // order follows Enum.GetValues, which is ascending by value.
        foreach (var value in Enum.GetValues<PoisonType>())
            if ((int)value > 0 && ((int)value & ((int)value - 1)) == 0 && poison.HasFlag(value))
            {
                // Poisons without a Spanish case fall back to their enum name.
                var hint = spanish ? value switch { PoisonType.Green => "Veneno verde", PoisonType.Red => "Veneno rojo", PoisonType.Slow => "Ralentización", PoisonType.Stun => "Parálisis", PoisonType.Silenced => "Silencio", PoisonType.Fear => "Miedo", PoisonType.DelayedExplosion => "Quemadura", PoisonType.Bleeding => "Sangrado", _ => value.ToString() } : value.ToString();
                // Green and Red draw from GameInter with no mark. Bleeding uses icon 90 with "!",
                // and every other poison gets -1 with "!".
                states.Add(value switch { PoisonType.Green => new(134, "", hint, LibraryFile.GameInter), PoisonType.Red => new(133, "", hint, LibraryFile.GameInter), PoisonType.Bleeding => new(90, "!", hint), _ => new(-1, "!", hint) });
            }
        // Distinct drops repeated buffs, and sorting by numeric value keeps the order stable
        // whatever the input order.
        foreach (var buff in buffs.Distinct().OrderBy(x => (int)x))
        {
            int icon = BuffIcon(buff);
            // RevivalInstinct is skipped while Bleeding is set, because both would otherwise show
            // icon 90. Buff hints stay in English even when spanish is true.
            if (buff != BuffType.RevivalInstinct || !poison.HasFlag(PoisonType.Bleeding)) states.Add(new(icon, "+", buff.ToString()));
        }
        return states;
    }
}
