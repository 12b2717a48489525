/*
 * Named values used across the library: classes, items, stats, poisons, buffs, animations,
 * effects, grids and directions. Most are numbered implicitly from zero in declaration order, so
 * adding a member in the middle gives every later member a new number. Any number that was stored
 * or sent earlier would then mean a different member. Several enums are byte-backed, ItemEffect
 * uses explicit numbers, and PoisonType, UserItemFlags and RequiredClass are bit flags combined
 * with |. Some lists share an order: the elemental attack and resistance stats, and the Shinsu
 * images and library files, follow Element from Fire onward.
 */
namespace Library
{
    /// <summary>
    /// Byte-backed, so the values are Warrior 0 to Assassin 3. RequiredClass builds its bits from
    /// these numbers.
    /// </summary>
    public enum MirClass : byte
    {
        Warrior,
        Wizard,
        Taoist,
        Assassin,
    }

    public enum MirGender : byte
    {
        Male,
        Female,
    }

    public enum HorseType : byte
    {
        None,
        Brown,
        White,
        Red,
        Black,
    }

    /// <summary>
    /// Fire is 1 and Phantom 7. Stat.FireAttack + (element - Element.Fire) gives that element's
    /// attack stat: Dark (6) maps to 25 + 5 = 30, DarkAttack.
    /// </summary>
    public enum Element : byte
    {
        None,
        Fire,
        Ice,
        Lightning,
        Wind,
        Holy,
        Dark,
        Phantom,
    }

    /// <summary>
    /// Values run from Common 0 to Mythical 7 in this order, so Uncommon (3) is numbered above
    /// Elite (2).
    /// </summary>
    public enum Rarity : byte
    {
        Common,
        Superior,
        Elite,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythical,
    }

    public enum ItemType : byte
    {
        Nothing,
        Consumable,
        Weapon,
        Armour,
        Torch,
        Helmet,
        Necklace,
        Bracelet,
        Ring,
        Shoes,
        Poison,
        Amulet,
        Scroll,
        DarkStone,
        SocketGem,
        Gem,
        Ore,
        Herb,
        Book,
        Card,
        Flower,
        Shield,
        Emblem,
        HorseArmour,
        PurityStone,
    }

    /// <summary>Item effects the files name; the elixir effects are read by number (12, 14, 15, 104, 106, 107, 108).</summary>
    public enum ItemEffect
    {
        /// <summary>
        /// (ItemEffect)12 is still a valid value with no name. Enum.IsDefined returns false for it,
        /// and ToString gives "12".
        /// </summary>
        None = 0,
        Gold = 1,
        Damage = 13,
        AlchemyRecipeScroll = 200,
        GemRecipeScroll = 201,
    }

    public enum MonsterFlag
    {
        None,
        Shinsu,
    }

    /// <summary>
    /// The Shinsu elements run ShinsuFire 11 to ShinsuDark 16, in Element order from Fire (1) to
    /// Dark (6).
    /// </summary>
    public enum MonsterImage
    {
        None,
        Meadowleaf,
        Goldenbloom,
        VioletBlossom,
        Emberflower,
        CrimsonBloom,
        Shadowfern,
        FrostLotus,
        Starbloom,
        SpiritMushroom,
        Shinsu,
        ShinsuFire,
        ShinsuIce,
        ShinsuLightning,
        ShinsuWind,
        ShinsuHoly,
        ShinsuDark,
    }

    /// <summary>
    /// These numbers differ from MirAction's: Attack1 is 3 here and 2 there, so the two do not
    /// convert by casting.
    /// </summary>
    public enum MirAnimation
    {
        Standing,
        Walking,
        Pushed,
        Attack1,
        Attack2,
        Attack3,
        Harvest,
        Show,
        SitDown,
        Stance,
        Stance2,
        Revive,
        Skeleton,
    }

    public enum DemonLordSkill
    {
        Hellfire,
        Beckon,
        Purification,
        Judgement,
        Eruption,
        ShadowRift,
        MeteorRain,
        Malediction,
    }

    public enum PassiveNodeType
    {
        Start,
        Minor,
        Normal,
        Notable,
        Keystone,
        ScoreNode,
        Mastery,
    }

    public enum PassiveNodeFamily
    {
        Core,
        Defense,
        Elements,
        Offense,
        Utility,
        Vitality,
        Blood,
        Frost,
        Storm,
        Void,
    }

    public enum LibraryFile
    {
        None,
        BaseMagic,
        CardArt,
        CardDuel,
        Castle,
        Dialogue,
        Effect,
        ElfMonster61,
        GameInter,
        GameObjects,
        GameObjects3,
        Interface,
        Interface3,
        JobSystem1,
        Mon2_Effect,
        Mon3_Effect,
        Mon4_Effect1,
        Mon9_Effect1,
        MonMagicEx,
        NPCPart10,
        ObjectEffect,
        Prguide_UI,
        Prguse,
        Prguse3,
        ProfAdvGem,
        ProgUse,
        Sakura,
        ShinsuFire,
        ShinsuIce,
        ShinsuLightning,
        ShinsuWind,
        ShinsuHoly,
        ShinsuDark,
        ShujinkoMonster62,
        ShujinkoMonster62_2,
        ShujinkoMonster62_3,
        ShujinkoMonster62_4,
        ShujinkoMonster62_5,
        ShujinkoMonster62_6,
        ShujinkoMonster63,
        ShujinkoMonster63_2,
        ShujinkoMonster63_3,
        ShujinkoMonster63_4,
        Tool,
        UI,
    }

    /// <summary>What poisons an object carries; single-bit flags (MonsterStatusStates lists each).</summary>
    [Flags]
    public enum PoisonType
    {
        /// <summary>
        /// Each poison is its own bit, from 1 up to 1024, so poisons combine freely. Red | Stun is
        /// 2 | 8 = 10, and HasFlag(PoisonType.Stun) on that value is true.
        /// </summary>
        None = 0,
        Green = 1 << 0,
        Red = 1 << 1,
        Slow = 1 << 2,
        Stun = 1 << 3,
        Silenced = 1 << 4,
        Fear = 1 << 5,
        DelayedExplosion = 1 << 6,
        Bleeding = 1 << 7,
        Paralysis = 1 << 8,
        LRParalysis = 1 << 9,
        Frozen = 1 << 10,
    }

    /// <summary>
    /// After None the members are alphabetical, so a new buff placed by name gives every later buff
    /// a new number.
    /// </summary>
    public enum BuffType
    {
        None,
        AdamantineOfWater,
        AdamantineOfWind,
        BackFromDeath,
        BestMixerBlessing,
        BloodLust,
        BloodlustBlessing,
        BoneFamiliarBlessing,
        CelestialLight,
        Cloak,
        Concentration,
        CounterAttack,
        DarkConversion,
        Defiance,
        ElementalBarrier,
        ElementalSuperiority,
        ErosionOfHope,
        EssenceOfWater,
        EssenceOfWind,
        Evasion,
        FortuneBlessing,
        GhostWalk,
        Guidance,
        Heal,
        HungerBlessing,
        Invincibility,
        Invisibility,
        JudgementOfHeaven,
        LifeSteal,
        LifeStealBlessing,
        LightningBlessing,
        MagicResistance,
        MagicShield,
        Might,
        PetBlessing,
        PetEnhancer,
        PotionResistance,
        PurificationOfBody,
        RagingWind,
        ReflectDamage,
        Renounce,
        Resilience,
        RevivalInstinct,
        RingOfHeroBlessing,
        SprintBlessing,
        StrengthOfFaith,
        SuperiorMagicShield,
        TemptationOfDemon,
        TemptationOfDemonPet,
        TemptationOfFlesh,
        TemptationOfWolf,
        TemptationOfWolfPet,
        TightWorkBlessing,
        Transparency,
        UltimateEnhancer,
        UndeadCrusherBlessing,
        UnyieldingForce,
        WonderDrug,
        WonderDrugPill,
    }

    /// <summary>
    /// Each Max stat is its Min plus one (MinAC 5, MaxAC 6). The seven elemental attacks (25–31)
    /// and resistances (32–38) both follow Element order from Fire.
    /// </summary>
    public enum Stat
    {
        None,
        Health,
        Mana,
        HealthPercent,
        ManaPercent,
        MinAC,
        MaxAC,
        MinMR,
        MaxMR,
        MinDC,
        MaxDC,
        MinMC,
        MaxMC,
        MinSC,
        MaxSC,
        Accuracy,
        Agility,
        AttackSpeed,
        Luck,
        Light,
        Strength,
        Comfort,
        CriticalChance,
        CriticalDamage,
        LifeSteal,
        FireAttack,
        IceAttack,
        LightningAttack,
        WindAttack,
        HolyAttack,
        DarkAttack,
        PhantomAttack,
        FireResistance,
        IceResistance,
        LightningResistance,
        WindResistance,
        HolyResistance,
        DarkResistance,
        PhantomResistance,
        PhysicalResistance,
        PhysicalDefencePercent,
        MagicDefencePercent,
        DCPercent,
        MCPercent,
        SCPercent,
        ExperienceRate,
        GoldRate,
        DropRate,
        SkillRate,
        PickUpRadius,
        BagWeight,
        WearWeight,
        HandWeight,
        PetDCPercent,
        Duration,
        /// <summary>Teleport rings the user wears (AutoHuntDialog's map teleport needs one).</summary>
        SorceryRing,
    }

    public enum MagicType
    {
        None,
        PoisonDust,
    }

    /// <summary>
    /// The eight directions run clockwise from Up 0 to UpLeft 7. (d + 4) % 8 gives the opposite
    /// direction: Right 2 becomes Left 6.
    /// </summary>
    public enum MirDirection : byte
    {
        Up,
        UpRight,
        Right,
        DownRight,
        Down,
        DownLeft,
        Left,
        UpLeft,
    }

    /// <summary>
    /// Only standing, moving and three attacks, numbered 0 to 4.
    /// </summary>
    public enum MirAction : byte
    {
        Standing,
        Moving,
        Attack1,
        Attack2,
        Attack3,
    }

    public enum ObjectType : byte
    {
        None,
        Player,
        Item,
        NPC,
        Monster,
    }

    public enum MessageType
    {
        Normal,
        Shout,
        System,
        GameMaster,
        Group,
        WhisperIn,
        WhisperOut,
        Guild,
        Hint,
    }

    public enum GridType
    {
        None,
        Inventory,
        Equipment,
        Belt,
        BeltShortcut,
        Storage,
    }

    public enum EquipmentSlot
    {
        Weapon,
        Armour,
        Helmet,
        Torch,
        Necklace,
        BraceletL,
        BraceletR,
        RingL,
        RingR,
        Shoes,
        Poison,
        Amulet,
        Flower,
        HorseArmour,
        Emblem,
        Shield,
    }

    [Flags]
    public enum UserItemFlags
    {
        /// <summary>
        /// These are bits, so one item can carry several: Locked | Bound is 5.
        /// </summary>
        None = 0,
        Locked = 1,
        QuestItem = 2,
        Bound = 4,
    }

    /// <summary>Classes allowed to use an item: bit 1 &lt;&lt; (int)MirClass.</summary>
    [Flags]
    public enum RequiredClass : byte
    {
        /// <summary>
        /// Each class's bit is 1 &lt;&lt; (int)MirClass: Taoist (2) gives 4. All is 15, every
        /// class.
        /// </summary>
        None = 0,
        Warrior = 1,
        Wizard = 2,
        Taoist = 4,
        Assassin = 8,
        All = Warrior | Wizard | Taoist | Assassin,
    }

    public enum NPCDialogType
    {
        None,
        Sell,
        Repair,
        GemWorkshop,
        Alchemy,
    }

    /// <summary>How the server answered a brew (NPCAlchemyResult).</summary>
    public enum AlchemyCraftStatus
    {
        Success,
        AlreadyRunning,
        Refused,
        Cancelled,
    }

    /// <summary>Map and object effects the server sends (MapEffect, ObjectEffect). The three rings stay consecutive.</summary>
    public enum Effect
    {
        /// <summary>
        /// The rings are 1, 2 and 3 in order, from the smallest to the largest.
        /// </summary>
        None,
        DemonCounterRing,
        DemonCounterRingMedium,
        DemonCounterRingLarge,
        InfernalVolleyPrepare,
        AnnihilationCollapse,
        TriziqueMeteor,
        BulgareAnnihilation,
        DemonBellicose,
        DemonBalor,
        DemonPuissance,
        DemonCrescendo,
        DemonMalediction,
        DemonBulgareRing,
        DemonBulgareFaults,
    }

    /// <summary>The world's light stage (WorldLightClock.Evaluate).</summary>
    public enum LightSetting
    {
        /// <summary>
        /// Always is 5 and comes last, after the four fixed stages.
        /// </summary>
        Normal,
        Dawn,
        Day,
        Evening,
        Night,
        /// <summary>Follows the world clock's daylight at every hour (the client's ambient light, ImmersiveLightMath).</summary>
        Always,
    }
}
