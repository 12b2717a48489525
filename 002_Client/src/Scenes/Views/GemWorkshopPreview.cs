/*
 * Builds the text for a gem socketing preview: a hint giving the purity needed for the next rarity
 * tier, and a before/after list of stat bonuses between the gem in a socket and a candidate gem.
 * NextTierHint searches SocketRules for purity thresholds and caches them. Comparison totals each
 * item's stats through Bonus and labels them with Name, and SocketDetails shortens that list and
 * adds a note on losing the old gem.
 */
using Library;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Client.Scenes.Views
{
    public static class GemWorkshopPreview
    {
        /// <summary>
        /// Purity threshold of the tier after each rarity, keyed by the current rarity and filled
        /// lazily.
        /// </summary>
        private static readonly Dictionary<Rarity, int> Thresholds = new();

        public static string NextTierHint(Rarity rarity)
        {
            Rarity? next = SocketRules.GetNextRarity(rarity);
            if (!next.HasValue)
                return Client.Envir.GameText.T("Rareza máxima alcanzada");

            // Binary search for the smallest purity in 1000..100000 whose rarity rank reaches the
            // next tier's rank; this relies on rank never dropping as purity rises. If no purity
            // qualifies, low ends at 100000.
            if (!Thresholds.TryGetValue(rarity, out int value))
            {
                int low = 1000;
                int high = 100000;
                while (low < high)
                {
                    int candidate = low + (high - low) / 2;
                    int candidateRank = SocketRules.RarityRank(
                        SocketRules.GetRarityFromPurities(new[] { candidate })
                    );
                    if (candidateRank >= SocketRules.RarityRank(next.Value))
                        high = candidate;
                    else
                        low = candidate + 1;
                }
                // For example, if the next tier starts at 2500, the search settles on 2500 and
                // later calls skip it.
                Thresholds[rarity] = value = low;
            }

            // Purity is in thousandths, so 2500 shows as "2.5"; the invariant culture keeps the
            // point as the decimal separator.
            return Client.Envir.GameText.F(
                $"{Client.Envir.GameText.T(next.Value.ToString())} requiere pureza {((decimal)value / 1000m).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// Gives one "Name: old → new" line per stat that is nonzero on either item, ordered by
        /// Stat value; a null item counts as having no stats.
        /// </summary>
        public static string[] Comparison(ClientUserItem previous, ClientUserItem candidate)
        {
            Stats oldStats = Bonus(previous);
            Stats newStats = Bonus(candidate);
            
            List<string> lines = new();
            
            // Resistances are filtered out of the key union and taken from LegacyStats instead,
            // kept only when either side has a nonzero percentage.
            var statsList = oldStats.Values.Keys.Union(newStats.Values.Keys)
                .Where(s => !Resistance.IsResistance(s))
                .Concat(Resistance.LegacyStats.Where(s => Resistance.Percentage(oldStats, s) != 0 || Resistance.Percentage(newStats, s) != 0))
                .OrderBy(s => s)
                .ToList();

            foreach (Stat stat in statsList)
            {
                int oldValue = Resistance.IsResistance(stat) ? Resistance.Percentage(oldStats, stat) : oldStats[stat];
                int newValue = Resistance.IsResistance(stat) ? Resistance.Percentage(newStats, stat) : newStats[stat];
                
                // A non-resistance key can still be zero on both items, so it is skipped here.
                if (oldValue == 0 && newValue == 0) continue;
                
                FieldInfo field = typeof(Stat).GetField(stat.ToString());
                var desc = field?.GetCustomAttribute<StatDescription>();
                // Stats without a StatDescription get a percent sign only if they are resistances.
                bool isPct = Resistance.IsResistance(stat) || (desc is { Mode: StatType.Maximum }) || (desc?.Format?.Contains("%") ?? false);
                
                string suffix = isPct ? "%" : "";
                lines.Add(
                    Client.Envir.GameText.T(Name(stat, desc)) + ": " +
                    oldValue + suffix + " → " +
                    newValue + suffix);
            }

            // An empty result becomes one translated "no bonus" line, so callers always get at
            // least one entry.
            return lines.Count == 0
                ? new[] { Client.Envir.GameText.T("Sin bonus de estadísticas.") }
                : lines.ToArray();
        }

        /// <summary>
        /// Adds the item definition's stats and any per-item added stats to a new Stats; a null
        /// item or Info gives an empty one.
        /// </summary>
        private static Stats Bonus(ClientUserItem item)
        {
            Stats stats = new();
            if (item?.Info == null)
                return stats;
            stats.Add(item.Info.Stats, true);
            if (item.AddedStats != null)
                stats.Add(item.AddedStats, true);
            return stats;
        }

        public static string SocketDetails(ClientUserItem previous, ClientUserItem candidate)
        {
            string[] comparison = Comparison(previous, candidate);
            // Shows at most four lines; with six changes, four are listed, then a note that more
            // appear on confirmation. The last line depends on whether the socket was empty.
            return Client.Envir.GameText.T("Bonus: actual → nueva") + "\n" +
                   string.Join("\n", comparison.Take(4)) +
                   (comparison.Length > 4 ? "\n" + Client.Envir.GameText.T("Más cambios al confirmar.") : "") +
                   "\n" + Client.Envir.GameText.T(previous == null
                       ? "Hueco vacío: no pierdes gemas."
                       : "La gema anterior se destruirá.");
        }

        /// <summary>
        /// Core and elemental stats get fixed labels; others use the description title, else the
        /// enum name.
        /// </summary>
        private static string Name(Stat stat, StatDescription description)
        {
            return stat switch
            {
                Stat.MinDC => "DC mínimo",
                Stat.MaxDC => "DC máximo",
                Stat.MinMC => "MC mínimo",
                Stat.MaxMC => "MC máximo",
                Stat.MinSC => "SC mínimo",
                Stat.MaxSC => "SC máximo",
                Stat.MinAC => "AC mínimo",
                Stat.MaxAC => "AC máximo",
                Stat.MinMR => "MR mínimo",
                Stat.MaxMR => "MR máximo",
                Stat.Health => "HP",
                Stat.Mana => "MP",
                Stat.Accuracy => "Precisión",
                Stat.Agility => "Agilidad",
                Stat.CriticalChance => "Crítico",
                Stat.FireAttack => "ATT fuego",
                Stat.IceAttack => "ATT hielo",
                Stat.LightningAttack => "ATT rayo",
                Stat.WindAttack => "ATT viento",
                Stat.HolyAttack => "ATT sagrado",
                Stat.DarkAttack => "ATT oscuro",
                Stat.PhantomAttack => "ATT fantasma",
                Stat.FireResistance => "ADV fuego",
                Stat.IceResistance => "ADV hielo",
                Stat.LightningResistance => "ADV rayo",
                Stat.WindResistance => "ADV viento",
                Stat.HolyResistance => "ADV sagrado",
                Stat.DarkResistance => "ADV oscuro",
                Stat.PhantomResistance => "ADV fantasma",
                Stat.PhysicalResistance => "ADV físico",
                _ => description?.Title ?? stat.ToString(),
            };
        }
    }
}
