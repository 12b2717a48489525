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
    }
}
