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

    public enum CardDuelPhase
    {
        Main,
        Finished,
    }

    /// <summary>How a duel challenge stands; the challenged client closes its prompt on the refusals.</summary>
    public enum CardDuelChallengeState
    {
        None,
        Pending,
        Accepted,
        Declined,
        Expired,
        AlreadyActive,
        NotOnline,
        TargetUnavailable,
    }

    /// <summary>What to do with a card drawn into a full hand (or a monster returned to it).</summary>
    public enum CardDuelPendingDrawChoice
    {
        Replace,
        Discard,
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
        public int InstanceId { get; set; }
        public string Name { get; set; }
        public CardType CardType { get; set; }
        public int Attack { get; set; }
        public int Defense { get; set; }
        public CardPosition Position { get; set; }
        public bool FaceDown { get; set; }
        public bool HasAttackedThisTurn { get; set; }
        public bool CanChangePosition { get; set; }
        public bool IsRedPoisoned { get; set; }
        public bool HasMight { get; set; }
        public bool HasDefiance { get; set; }
        public bool HasMagicShield { get; set; }
        /// <summary>A running effect is linked to this card (an equip, a field spell, a linked trap).</summary>
        public bool HasPersistentEffect { get; set; }
        /// <summary>For an equip on the field: the monster it is linked to (0 = none).</summary>
        public int EquippedToInstanceId { get; set; }
        public CardDestination DestinationAfterEffect { get; set; }
    }

    /// <summary>One monster destroyed by a battle (or an effect), for the burn animation.</summary>
    public sealed class CardDuelBattleDestructionView
    {
        public CardDuelPlayer Controller { get; set; }
        public int ZoneIndex { get; set; }
        public CardDuelCardView Card { get; set; }
    }

    /// <summary>One resolved attack as the viewer sees it; TargetZone -1 is a direct attack.</summary>
    public sealed class CardDuelAttackMotionView
    {
        public int Id { get; set; }
        public bool IsEffectDestruction { get; set; }
        public CardDuelPlayer AttackingPlayer { get; set; }
        public int AttackerZone { get; set; }
        public int TargetZone { get; set; }
        public CardDuelCardView Attacker { get; set; }
        public List<CardDuelBattleDestructionView> DestroyedMonsters { get; set; } = new List<CardDuelBattleDestructionView>();
        public bool HasLifePoints { get; set; }
        public int AttackerLifePointsBefore { get; set; }
        public int AttackerLifePointsAfter { get; set; }
        public int DefenderLifePointsBefore { get; set; }
        public int DefenderLifePointsAfter { get; set; }
    }

    /// <summary>A trap revealed in answer to an attack.</summary>
    public sealed class CardDuelTrapActivationView
    {
        public string MatchId { get; set; }
        public CardDuelCardView Card { get; set; }
        public CardDuelPlayer Controller { get; set; }
        public int ZoneIndex { get; set; }
    }

    /// <summary>
    /// A duel as one side sees it: Player is the viewer, Opponent the other side. Zone lists hold 5
    /// entries (an absent slot has IsPresent false); the opponent's hand and face-down cards are hidden.
    /// Deadlines are UTC.
    /// </summary>
    public sealed class CardDuelStateView
    {
        public string MatchId { get; set; }
        public bool IsPvp { get; set; }
        public string PlayerName { get; set; }
        public string OpponentName { get; set; }
        public int PlayerLifePoints { get; set; }
        public int OpponentLifePoints { get; set; }

        public bool PlayerTurn { get; set; }
        public CardDuelPlayer CurrentTurn { get; set; }
        public int TurnNumber { get; set; }
        public CardDuelPhase Phase { get; set; }
        public bool IsFinished { get; set; }
        public bool HasWinner { get; set; }
        public CardDuelPlayer Winner { get; set; }

        public int PlayerDeckCount { get; set; }
        public int OpponentDeckCount { get; set; }
        public List<CardDuelCardView> PlayerGraveyard { get; set; } = new List<CardDuelCardView>();
        public List<CardDuelCardView> OpponentGraveyard { get; set; } = new List<CardDuelCardView>();
        public CardDuelCardView PlayerGraveyardDisplayCard { get; set; }
        public CardDuelCardView OpponentGraveyardDisplayCard { get; set; }

        public List<CardDuelCardView> PlayerMonsterZones { get; set; } = new List<CardDuelCardView>();
        public List<CardDuelCardView> PlayerSpellTrapZones { get; set; } = new List<CardDuelCardView>();
        public List<CardDuelCardView> OpponentMonsterZones { get; set; } = new List<CardDuelCardView>();
        public List<CardDuelCardView> OpponentSpellTrapZones { get; set; } = new List<CardDuelCardView>();
        public List<CardDuelCardView> PlayerHand { get; set; } = new List<CardDuelCardView>();

        public CardDuelCardView PendingDrawCard { get; set; }
        public bool HasPendingDraw { get; set; }
        public bool PendingReturnToHand { get; set; }
        public DateTime PendingReturnDeadlineUtc { get; set; }

        public bool HasPendingAttack { get; set; }
        public int PendingAttackId { get; set; }
        public CardDuelPlayer PendingAttackDefender { get; set; }
        public int PendingAttackAttackerInstanceId { get; set; }
        public int PendingAttackTargetMonsterInstanceId { get; set; }
        public bool PendingAttackIsDirect { get; set; }
        public List<int> PendingAttackValidTrapInstanceIds { get; set; } = new List<int>();
        public bool HasPendingAttackDeadline { get; set; }
        public DateTime PendingAttackDeadlineUtc { get; set; }

        public bool HasTurnDeadline { get; set; }
        public DateTime TurnDeadlineUtc { get; set; }
        public bool PlayerCanAttackThisTurn { get; set; }
        public bool PlayerCanPlayMonsterFromHandThisTurn { get; set; }
        public bool PlayerCanPlaySupportFromHandThisTurn { get; set; }

        public List<CardDuelAttackMotionView> RecentAttackMotions { get; set; } = new List<CardDuelAttackMotionView>();
    }

    /// <summary>One catalogue card in the album: copies stored, copies in the bag, and what may move.</summary>
    public sealed class CardAlbumEntry
    {
        public int CardId { get; set; }
        public long AlbumCount { get; set; }
        public long InventoryCount { get; set; }
        public long DepositableCount { get; set; }
        public long WithdrawableCount { get; set; }
        public bool Discovered { get; set; }
    }

    /// <summary>The album transfer shape: an open session, its revision and one entry per card.</summary>
    public sealed class CardAlbumView
    {
        public string SessionId { get; set; }
        public int Revision { get; set; }
        public List<CardAlbumEntry> Entries { get; set; } = new List<CardAlbumEntry>();
    }
}
