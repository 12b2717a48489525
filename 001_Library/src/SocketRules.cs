using System.Linq;
using Library.SystemModels;

namespace Library
{
    /// <summary>Rules of gems and dark stones: a gem's family is its name before " (".</summary>
    public static class SocketRules
    {
        public static bool IsActive(ItemInfo? info) =>
            info?.ItemType == ItemType.SocketGem && !string.IsNullOrWhiteSpace(FamilyName(info));

        public static string FamilyName(ItemInfo? info)
        {
            if (info?.ItemName == null || (info.ItemType != ItemType.SocketGem && info.ItemType != ItemType.DarkStone)) return string.Empty;
            int end = info.ItemName.IndexOf(" (", StringComparison.Ordinal);
            return (end < 0 ? info.ItemName : info.ItemName.Substring(0, end)).Trim();
        }

        /// <summary>The rarity a craft reaches from the mean of its raw purities (thousandths of a percent).</summary>
        public static Rarity GetRarityFromPurities(int[] purities)
        {
            double mean = purities == null || purities.Length == 0 ? 0 : purities.Average() / 1000D;
            return mean switch
            {
                >= 95 => Rarity.Mythical,
                >= 85 => Rarity.Legendary,
                >= 70 => Rarity.Epic,
                >= 50 => Rarity.Rare,
                >= 30 => Rarity.Uncommon,
                _ => Rarity.Common,
            };
        }

        /// <summary>The gem tiers from lowest to highest; rarities outside it (Superior, Elite) are no gem tier.</summary>
        private static readonly Rarity[] Tiers = { Rarity.Common, Rarity.Uncommon, Rarity.Rare, Rarity.Epic, Rarity.Legendary, Rarity.Mythical };

        /// <summary>A gem's place in the tier order, -1 for a rarity that is no gem tier.</summary>
        public static int RarityRank(Rarity rarity) => Array.IndexOf(Tiers, rarity);

        /// <summary>The tier three gems of <paramref name="rarity"/> combine into; null at the top tier.</summary>
        public static Rarity? GetNextRarity(Rarity rarity)
        {
            int rank = RarityRank(rarity);
            return rank < 0 || rank + 1 >= Tiers.Length ? null : Tiers[rank + 1];
        }

        /// <summary>A gem that sits in an open socket (weapon shape 1, armour shape 2); shape 0 gems open a closed socket instead.</summary>
        public static bool IsInsertGem(ItemInfo? info) => IsActive(info) && info!.Shape != 0;

        /// <summary>The one gem of the same family and shape one tier higher, or null.</summary>
        public static ItemInfo? FindNextTier(ItemInfo? info, IEnumerable<ItemInfo>? catalog)
        {
            Rarity? next = IsActive(info) ? GetNextRarity(info!.Rarity) : null;
            if (next == null || catalog == null) return null;
            ItemInfo[] found = catalog.Where(x => IsActive(x) && x.Shape == info!.Shape && x.Rarity == next &&
                string.Equals(FamilyName(x), FamilyName(info), StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            return found.Length == 1 ? found[0] : null;
        }

        private static bool HasAny(ItemInfo info, Stat first, Stat last) =>
            info.Stats != null && info.Stats.Values.Any(x => x.Key >= first && x.Key <= last && x.Value != 0);

        /// <summary>An item holds no two gems of one family, and at most one elemental attack (ATT) gem and one resistance (ADV) gem.</summary>
        public static bool ConflictsForInsertion(ItemInfo? existing, ItemInfo? candidate) =>
            IsInsertGem(existing) && IsInsertGem(candidate) &&
            (string.Equals(FamilyName(existing), FamilyName(candidate), StringComparison.OrdinalIgnoreCase) ||
             (HasAny(existing!, Stat.FireAttack, Stat.PhantomAttack) && HasAny(candidate!, Stat.FireAttack, Stat.PhantomAttack)) ||
             (HasAny(existing!, Stat.FireResistance, Stat.PhantomResistance) && HasAny(candidate!, Stat.FireResistance, Stat.PhantomResistance)));

        public static string InsertionConflictMessage(ItemInfo? existing, ItemInfo? candidate)
        {
            if (!ConflictsForInsertion(existing, candidate)) return string.Empty;
            if (string.Equals(FamilyName(existing), FamilyName(candidate), StringComparison.OrdinalIgnoreCase))
                return $"Este objeto ya lleva una gema de la familia {FamilyName(existing)}.";
            return HasAny(existing!, Stat.FireAttack, Stat.PhantomAttack) && HasAny(candidate!, Stat.FireAttack, Stat.PhantomAttack)
                ? $"Solo una gema de ATT por objeto: ya lleva {existing!.ItemName}."
                : $"Solo una gema de ADV por objeto: ya lleva {existing!.ItemName}.";
        }
    }

    /// <summary>Ids for the workshop's requests, so each result finds the operation that asked for it.</summary>
    public static class SocketOperationSequence
    {
        private static long _last;

        public static long Next() => System.Threading.Interlocked.Increment(ref _last);
    }
}
