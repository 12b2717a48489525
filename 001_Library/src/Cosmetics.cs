namespace Library.Cosmetics
{
    /// <summary>The parts of a player's look a cosmetic can replace.</summary>
    public enum CosmeticType
    {
        Weapon,
        Costume,
        Helmet,
        Wings,
    }

    /// <summary>What the client sends about cosmetics (C.CosmeticCommand).</summary>
    public enum CosmeticCommandAction
    {
        RequestState,
        Equip,
        Clear,
        SetHidden,
    }

    /// <summary>An effect drawn over a player's armour; wings are shown through it.</summary>
    public enum ExteriorEffect
    {
        None,
        AngelWings,
        DemonWings,
        FairyWings,
        PhoenixWings,
    }

    /// <summary>A cosmetic the player has unlocked (the wardrobe): its part, its item, whether it is worn and whether that part is hidden.</summary>
    public sealed class ClientCosmeticUnlock
    {
        public CosmeticType Type { get; set; }
        public int ItemInfoIndex { get; set; }
        public bool Equipped { get; set; }
        public bool Hidden { get; set; }
    }

    /// <summary>Wing items still carry the old wing shape numbers; these are the ones that have an armour effect to show them.</summary>
    public static class LegacyWingCompatibility
    {
        private static readonly Dictionary<int, ExteriorEffect> Effects = new Dictionary<int, ExteriorEffect>
        {
            [1] = ExteriorEffect.AngelWings,
            [2] = ExteriorEffect.DemonWings,
            [3] = ExteriorEffect.FairyWings,
            [4] = ExteriorEffect.PhoenixWings,
        };

        public static bool TryGetExteriorEffect(int shape, out ExteriorEffect effect) => Effects.TryGetValue(shape, out effect);
    }
}
