namespace Library.CardDuel
{
    public enum CardType
    {
        Monster,
        Spell,
        Trap,
        Equip,
    }

    public enum CardEffectType
    {
        None,
        DrawCards,
        PurifyMonster,
        RecoverController,
        DamageOpponent,
        IncreaseEquippedMonsterAttack,
        IncreaseEquippedMonsterDefense,
        PreventAttack,
        ExchangeMonsterControl,
        ScaleMonsterDefense,
        ReturnOpponentMonsterToHand,
        ResurrectOwnMonster,
        NegateAttack,
        DestroyAttackingMonster,
        ReduceAttackingMonsterAttack,
        ScaleAttackingMonsterAttackForCurrentAttack,
        ScaleEquippedMonsterDefense,
        MightTradeoff,
        PierceDefense,
        DefianceTradeoff,
    }

    public enum CardTrigger
    {
        None,
        OnAttackDeclared,
        OnOpponentMonsterAttackDeclared,
    }

    public enum CardActivationStyle
    {
        Manual,
        Passive,
        Triggered,
    }

    public enum CardTargetType
    {
        None,
        Controller,
        Opponent,
        AnyMonster,
        OpponentMonster,
        OwnAndOpponentMonster,
        OwnGraveyardMonster,
        AttackingMonster,
        EquippedMonster,
    }

    public enum CardDurationType
    {
        Instant,
        Turns,
        WhileSourceOnField,
    }

    public enum CardDurationTarget
    {
        None,
        Controller,
        Opponent,
    }

    public enum CardStackMode
    {
        None,
        Additive,
        Multiplicative,
        RefreshDuration,
    }

    public enum CardDestination
    {
        Graveyard,
        RemainOnField,
    }

    public enum CardZone
    {
        Deck,
        Hand,
        Monster,
        SpellTrap,
        Graveyard,
    }

    public enum CardPosition
    {
        Attack,
        Defense,
    }

    public enum CardDuelPlayer
    {
        Player,
        Opponent,
    }

    /// <summary>One card in a duel.</summary>
    public sealed class CardInstance
    {
        public int InstanceId { get; set; }
        public CardDefinition Definition { get; set; }
        public CardZone Zone { get; set; }
        public CardPosition Position { get; set; }
        public bool FaceDown { get; set; }
        public int SummonedTurn { get; set; }
        public bool PositionChangedThisTurn { get; set; }
        public bool HasAttackedThisTurn { get; set; }
    }

    /// <summary>What a client sees of one card slot.</summary>
    public sealed class CardDuelCardView
    {
        public bool IsPresent { get; set; }
        public bool IsHidden { get; set; }
        public int CardId { get; set; }
        public string Name { get; set; }
        public CardType CardType { get; set; }
        public int Attack { get; set; }
        public int Defense { get; set; }
        public CardPosition Position { get; set; }
        public bool FaceDown { get; set; }
        public bool HasAttackedThisTurn { get; set; }
        public bool CanChangePosition { get; set; }
    }
}
