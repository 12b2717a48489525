namespace Library
{
    /// <summary>A set of stat values; zero entries are absent from Values.</summary>
    public sealed class Stats
    {
        public Dictionary<Stat, int> Values { get; set; } = new Dictionary<Stat, int>();

        public int this[Stat stat]
        {
            get => Values.TryGetValue(stat, out int value) ? value : 0;
            set
            {
                if (value == 0) Values.Remove(stat);
                else Values[stat] = value;
            }
        }

        /// <summary>Adds every value of <paramref name="stats"/>; with <paramref name="removeZero"/> a sum of zero drops the entry.</summary>
        public void Add(Stats stats, bool removeZero)
        {
            if (stats == null) return;
            foreach (KeyValuePair<Stat, int> pair in stats.Values)
            {
                int value = this[pair.Key] + pair.Value;
                if (value == 0 && !removeZero) Values[pair.Key] = 0;
                else this[pair.Key] = value;
            }
        }

        /// <summary>The element with the highest attack value; None when no element attack is set.</summary>
        public Element GetAffinityElement()
        {
            Element result = Element.None;
            int best = 0;
            for (Stat stat = Stat.FireAttack; stat <= Stat.PhantomAttack; stat++)
            {
                if (this[stat] <= best) continue;
                best = this[stat];
                result = (Element)((int)Element.Fire + (stat - Stat.FireAttack));
            }
            return result;
        }
    }

    /// <summary>How a stat reads: Maximum stats are percentages.</summary>
    public enum StatType
    {
        Default,
        Maximum,
    }

    /// <summary>How a stat is shown (its title, format and mode).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StatDescription : Attribute
    {
        public string Title { get; set; }
        public string Format { get; set; }
        public StatType Mode { get; set; }
    }

    /// <summary>The eight resistances (seven elements and physical); each point of one is 10%.</summary>
    public static class Resistance
    {
        public static readonly Stat[] LegacyStats =
        {
            Stat.FireResistance, Stat.IceResistance, Stat.LightningResistance, Stat.WindResistance,
            Stat.HolyResistance, Stat.DarkResistance, Stat.PhantomResistance, Stat.PhysicalResistance,
        };

        public static bool IsResistance(Stat stat) => Array.IndexOf(LegacyStats, stat) >= 0;

        public static int Percentage(Stats stats, Stat stat) => stats == null || !IsResistance(stat) ? 0 : stats[stat] * 10;
    }
}
