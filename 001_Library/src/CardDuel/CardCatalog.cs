/*
 * Holds the fixed set of card definitions for the card duel as one static read-only list, built
 * once by the static initializer, and offers lookups over it. Public constants name the numeric
 * card IDs, while the list entries carry the stats, effect, trigger, duration and stacking
 * settings for each ID. GetAll hands out the shared list, GetById scans it for one ID, and
 * GetByType copies out the entries of one kind in list order. Nothing here changes after
 * initialisation, so the lookups can be called in any order.
 */
using System.Collections.Generic;

namespace Library.CardDuel
{
    /// <summary>
    /// IDs fall in blocks by thousand: 1xxx are monsters, 2xxx spells, 3xxx traps and 4xxx equips,
    /// with one exception, 2003, which is an Equip. The blocks are only a convention of the data,
    /// since no code here derives a card's type from its ID.
    /// </summary>
    public static class CardCatalog
    {
        /// <summary>
        /// Monster IDs run 1001 to 1021 without gaps, and each has a Monster entry whose attack and
        /// defense are the fourth and fifth constructor arguments. For example, Scarecrow has 900
        /// ATK and 1300 DEF.
        /// </summary>
        public const int ScarecrowId = 1001;
        public const int OmaWarriorId = 1002;
        /// <summary>
        /// The entry for this ID is named "BoneLord" and has 2900 ATK and 2200 DEF, the highest ATK
        /// among the monsters. Constant names are never used as display text; the Name comes from
        /// the list entry.
        /// </summary>
        public const int BoneFamiliarId = 1003;
        public const int ZumaGuardianId = 1004;
        public const int WoomaTaurusId = 1005;
        public const int OmaFighterId = 1006;
        public const int SkeletonId = 1007;
        public const int ZumaArcherId = 1008;
        public const int WoomaWarriorId = 1009;
        public const int EvilApeId = 1010;
        public const int RedBoarId = 1011;
        public const int BlackBoarId = 1012;
        /// <summary>
        /// Chicken has the lowest stats in the catalog: 200 ATK and 0 DEF.
        /// </summary>
        public const int ChickenId = 1013;
        public const int PigId = 1014;
        public const int CowId = 1015;
        public const int DeerId = 1016;
        public const int WolfId = 1017;
        public const int TigerSnakeId = 1018;
        public const int ForestYetiId = 1019;
        public const int ClawCatId = 1020;
        /// <summary>
        /// Shinsu has 1000 ATK and 2500 DEF, the highest DEF among the monsters.
        /// </summary>
        public const int ShinsuId = 1021;
        /// <summary>
        /// The entry for this ID is shown as "Healing Potion" and recovers 700 LP for the
        /// controller through effectParameter1 = 700.
        /// </summary>
        public const int HealingHerbId = 2001;
        public const int FireBallId = 2002;
        /// <summary>
        /// Although its ID is in the spell block, the entry is an Equip named "Elixir of
        /// Destruction". It gives +500 ATK, Additive, for 3 turns counted on the controller, and it
        /// stays on the field after applying.
        /// </summary>
        public const int PowerElixirId = 2003;
        public const int MassHealId = 2004;
        /// <summary>
        /// TrapOctagon is the only card whose duration counts the opponent's turns. It uses
        /// RefreshDuration with maxStacks 1 and effectParameter1 left at 0.
        /// </summary>
        public const int TrapOctagonId = 2005;
        public const int InterchangeId = 2006;
        /// <summary>
        /// No constant or entry uses 2007, so GetById(2007) returns null.
        /// </summary>
        public const int RedPoisonId = 2008;
        public const int RepulsionId = 2009;
        public const int ResurrectionId = 2010;
        public const int PurificationId = 2011;
        /// <summary>
        /// Beckon and Mass Beckon are written positionally. Their 1 and 3 are effectParameter1,
        /// which the descriptions give as the draw count.
        /// </summary>
        public const int BeckonId = 2012;
        /// <summary>
        /// Beckon, Mass Beckon and Purification come first in the list, so GetAll and
        /// GetByType(CardType.Spell) return them ahead of the 2001 to 2010 spells.
        /// </summary>
        public const int MassBeckonId = 2013;
        /// <summary>
        /// The entry for this ID is shown as "Miss". It is a Trap with trigger OnAttackDeclared
        /// that targets the attacking monster and goes to the Graveyard.
        /// </summary>
        public const int StoneWallId = 3001;
        /// <summary>
        /// Hidden Spike Pit and Weakening Curse pass no imageIndex, so both keep the default -1.
        /// Here effectParameter1 holds the same 1500 that the description quotes.
        /// </summary>
        public const int HiddenSpikePitId = 3002;
        public const int WeakeningCurseId = 3003;
        /// <summary>
        /// Neutralize triggers on OnOpponentMonsterAttackDeclared instead of OnAttackDeclared. It
        /// lasts WhileSourceOnField with Multiplicative stacking and remains on the field.
        /// </summary>
        public const int NeutralizeId = 3004;
        /// <summary>
        /// Guard uses the same DestroyAttackingMonster effect as Hidden Spike Pit, but its
        /// effectParameter1 is left at 0 rather than 1500.
        /// </summary>
        public const int GuardId = 3005;
        /// <summary>
        /// Iron Sword and Steel Shield last WhileSourceOnField with DurationTarget None, so their
        /// RemainingDuration starts at 0 rather than counting turns.
        /// </summary>
        public const int IronSwordId = 4001;
        public const int SteelShieldId = 4002;
        /// <summary>
        /// Magic Shield scales DEF by 50, is Multiplicative with maxStacks 1, and lasts 3
        /// controller turns.
        /// </summary>
        public const int MagicShieldId = 4003;
        /// <summary>
        /// Might sets both effect parameters to 50 and has durationValue 2, the only card in the
        /// catalog with a 2-turn duration.
        /// </summary>
        public const int MightId = 4004;
        /// <summary>
        /// Thrusting leaves stackMode at its default None and sets effectParameter1 to 1, while
        /// keeping maxStacks 1 and a 3-turn controller duration.
        /// </summary>
        public const int ThrustingId = 4005;
        /// <summary>
        /// Defiance has the same parameters, stacking and removal settings as Might, but its effect
        /// type is DefianceTradeoff and it lasts 3 turns.
        /// </summary>
        public const int DefianceId = 4006;

        /// <summary>
        /// The entries mix positional and named arguments. The positional order is id, name, type,
        /// attack, defense, effectType, effectParameter1, trigger, description, imageIndex,
        /// effectParameter2, activationStyle, targetType, durationType, so in Beckon 414 is the
        /// image index and the 0 after it is effectParameter2. Arguments that are left out take the
        /// CardDefinition defaults. AsReadOnly stops holders of the list from adding or removing
        /// entries.
        /// </summary>
        private static readonly IReadOnlyList<CardDefinition> Cards =
            new List<CardDefinition>
            {
                new CardDefinition(2012,"Beckon",CardType.Spell,0,0,CardEffectType.DrawCards,1,CardTrigger.None,
                    "Draw 1 card. Hand limit: 8.",414,0,CardActivationStyle.Manual,
                    CardTargetType.Controller,CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2013,"Mass Beckon",CardType.Spell,0,0,CardEffectType.DrawCards,3,CardTrigger.None,
                    "Draw up to 3 cards. Hand limit: 8.",421,0,CardActivationStyle.Manual,
                    CardTargetType.Controller,CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2011,"Purification",CardType.Spell,0,0,
                    CardEffectType.PurifyMonster,0,CardTrigger.None,
                    "Removes all negative effects from your monster, or all buffs from an enemy. Might is removed entirely.",393,0,
                    CardActivationStyle.Manual,CardTargetType.AnyMonster,CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(1001,"Scarecrow",CardType.Monster,900,1300,description:"A basic monster.",imageIndex:9),
                new CardDefinition(1002,"Oma Warrior",CardType.Monster,700,600,description:"A basic monster.",imageIndex:159),
                new CardDefinition(1003,"BoneLord",CardType.Monster,2900,2200,description:"A basic monster.",imageIndex:300),
                new CardDefinition(1004,"Zuma Guardian",CardType.Monster,2200,2000,description:"A basic monster.",imageIndex:23),
                new CardDefinition(1005,"WoomaTaurus",CardType.Monster,2800,2400,description:"A basic monster.",imageIndex:25),
                new CardDefinition(1006,"Oma Fighter",CardType.Monster,1100,900,description:"A basic monster.",imageIndex:166),
                new CardDefinition(1007,"Skeleton",CardType.Monster,1200,1000,description:"A basic monster.",imageIndex:187),
                new CardDefinition(1008,"Zuma Archer",CardType.Monster,1600,1100,description:"A basic monster.",imageIndex:173),
                new CardDefinition(1009,"Wooma Warrior",CardType.Monster,1900,1600,description:"A basic monster.",imageIndex:180),
                new CardDefinition(1010,"EvilApe",CardType.Monster,2400,1800,description:"A basic monster.",imageIndex:194),
                new CardDefinition(1011,"RedBoar",CardType.Monster,600,1300,description:"A basic monster.",imageIndex:201),
                new CardDefinition(1012,"BlackBoar",CardType.Monster,1300,600,description:"A basic monster.",imageIndex:208),
                new CardDefinition(1013,"Chicken",CardType.Monster,200,0,description:"A basic monster.",imageIndex:222),
                new CardDefinition(1014,"Pig",CardType.Monster,250,300,description:"A basic monster.",imageIndex:229),
                new CardDefinition(1015,"Cow",CardType.Monster,300,800,description:"A basic monster.",imageIndex:236),
                new CardDefinition(1016,"Deer",CardType.Monster,400,400,description:"A basic monster.",imageIndex:243),
                new CardDefinition(1017,"Wolf",CardType.Monster,700,200,description:"A basic monster.",imageIndex:250),
                new CardDefinition(1018,"TigerSnake",CardType.Monster,600,400,description:"A basic monster.",imageIndex:257),
                new CardDefinition(1019,"Forest Yeti",CardType.Monster,500,1200,description:"A basic monster.",imageIndex:342),
                new CardDefinition(1020,"Claw Cat",CardType.Monster,400,400,description:"A basic monster.",imageIndex:349),
                new CardDefinition(1021,"Shinsu",CardType.Monster,1000,2500,description:"A basic monster.",imageIndex:428),
                new CardDefinition(2001,"Healing Potion",CardType.Spell,
                    effectType:CardEffectType.RecoverController,effectParameter1:700,
                    description:"Recovers 700 LP.",imageIndex:356,
                    activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.Controller,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2002,"Fire Ball",CardType.Spell,
                    effectType:CardEffectType.DamageOpponent,effectParameter1:500,
                    description:"Inflicts 500 LP of damage to the opponent.",imageIndex:314,
                    activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.Opponent,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2003,"Elixir of Destruction",CardType.Equip,
                    effectType:CardEffectType.IncreaseEquippedMonsterAttack,effectParameter1:500,
                    description:"Equip: +500 ATK for 3 of your turns (this one counts), even without attacks. Then to Graveyard.",
                    imageIndex:307,activationStyle:CardActivationStyle.Passive,targetType:CardTargetType.EquippedMonster,
                    durationType:CardDurationType.Turns,durationValue:3,durationTarget:CardDurationTarget.Controller,
                    stackMode:CardStackMode.Additive,maxStacks:0,removeWhenSourceLeavesField:true,
                    removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(2004,"Mass Heal",CardType.Spell,
                    effectType:CardEffectType.RecoverController,effectParameter1:1000,
                    description:"Restore 1000 LP.",imageIndex:13,
                    activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.Controller,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2005,"TrapOctagon",CardType.Spell,
                    effectType:CardEffectType.PreventAttack,
                    description:"Your opponent cannot declare attacks during their next 3 turns.",
                    imageIndex:21,activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.Opponent,
                    durationType:CardDurationType.Turns,durationValue:3,durationTarget:CardDurationTarget.Opponent,
                    stackMode:CardStackMode.RefreshDuration,maxStacks:1,removeWhenSourceLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(2006,"Interchange",CardType.Spell,
                    effectType:CardEffectType.ExchangeMonsterControl,
                    description:"Choose 1 monster on each side and swap them. Equip cards stay in place and remain attached.",
                    imageIndex:215,activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.OwnAndOpponentMonster,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2008,"Red Poison",CardType.Spell,
                    effectType:CardEffectType.ScaleMonsterDefense,effectParameter1:50,
                    description:"Enemy monster: -50% DEF for 3 of your turns (this turn counts). Then to Graveyard.",
                    imageIndex:335,activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.OpponentMonster,
                    durationType:CardDurationType.Turns,durationValue:3,durationTarget:CardDurationTarget.Controller,
                    stackMode:CardStackMode.None,maxStacks:1,removeWhenSourceLeavesField:true,
                    removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(2009,"Repulsion",CardType.Spell,
                    effectType:CardEffectType.ReturnOpponentMonsterToHand,
                    description:"Return 1 enemy monster to its owner's hand. If full, its owner chooses a discard, as when drawing.",
                    imageIndex:370,activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.OpponentMonster,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(2010,"Resurrection",CardType.Spell,
                    effectType:CardEffectType.ResurrectOwnMonster,
                    description:"Revive 1 monster from your Graveyard in a free zone, face-up in Attack or Defense. No ATK limit. Previous effects are removed.",
                    imageIndex:385,activationStyle:CardActivationStyle.Manual,targetType:CardTargetType.OwnGraveyardMonster,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(3001,"Miss",CardType.Trap,effectType:CardEffectType.NegateAttack,
                    trigger:CardTrigger.OnAttackDeclared,description:"Negates an attack, then goes to the Graveyard.",
                    imageIndex:321,activationStyle:CardActivationStyle.Triggered,targetType:CardTargetType.AttackingMonster,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(3002,"Hidden Spike Pit",CardType.Trap,
                    effectType:CardEffectType.DestroyAttackingMonster,effectParameter1:1500,
                    trigger:CardTrigger.OnAttackDeclared,
                    description:"When an enemy monster with 1500 ATK or less declares an attack, destroy it, then go to the Graveyard.",
                    activationStyle:CardActivationStyle.Triggered,targetType:CardTargetType.AttackingMonster,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(3003,"Weakening Curse",CardType.Trap,
                    effectType:CardEffectType.ReduceAttackingMonsterAttack,effectParameter1:700,
                    trigger:CardTrigger.OnAttackDeclared,
                    description:"When an enemy monster declares an attack, reduce its ATK by 700 for that combat only.",
                    activationStyle:CardActivationStyle.Triggered,targetType:CardTargetType.AttackingMonster,
                    durationType:CardDurationType.Instant,destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(3004,"Neutralize",CardType.Trap,
                    effectType:CardEffectType.ScaleAttackingMonsterAttackForCurrentAttack,effectParameter1:50,
                    trigger:CardTrigger.OnOpponentMonsterAttackDeclared,
                    description:"When an opposing monster attacks, reduce its ATK to 50% while this Trap remains linked.",
                    imageIndex:19,activationStyle:CardActivationStyle.Triggered,targetType:CardTargetType.AttackingMonster,
                    durationType:CardDurationType.WhileSourceOnField,stackMode:CardStackMode.Multiplicative,
                    maxStacks:0,removeWhenSourceLeavesField:true,removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(3005,"Guard",CardType.Trap,
                    effectType:CardEffectType.DestroyAttackingMonster,
                    trigger:CardTrigger.OnOpponentMonsterAttackDeclared,
                    description:"When an enemy monster attacks, destroy it. Then send this card to the Graveyard.",
                    imageIndex:264,activationStyle:CardActivationStyle.Triggered,
                    targetType:CardTargetType.AttackingMonster,durationType:CardDurationType.Instant,
                    destinationAfterEffect:CardDestination.Graveyard),
                new CardDefinition(4001,"Iron Sword",CardType.Equip,
                    effectType:CardEffectType.IncreaseEquippedMonsterAttack,effectParameter1:500,
                    description:"Equip: +500 ATK",imageIndex:16,activationStyle:CardActivationStyle.Passive,
                    targetType:CardTargetType.EquippedMonster,durationType:CardDurationType.WhileSourceOnField,
                    durationTarget:CardDurationTarget.None,stackMode:CardStackMode.Additive,maxStacks:0,
                    removeWhenSourceLeavesField:true,removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(4002,"Steel Shield",CardType.Equip,
                    effectType:CardEffectType.IncreaseEquippedMonsterDefense,effectParameter1:400,
                    description:"Equip: +400 DEF",imageIndex:328,activationStyle:CardActivationStyle.Passive,
                    targetType:CardTargetType.EquippedMonster,durationType:CardDurationType.WhileSourceOnField,
                    durationTarget:CardDurationTarget.None,stackMode:CardStackMode.Additive,maxStacks:0,
                    removeWhenSourceLeavesField:true,removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(4003,"Magic Shield",CardType.Equip,
                    effectType:CardEffectType.ScaleEquippedMonsterDefense,effectParameter1:50,
                    description:"Equip: +50% DEF for 3 of your turns (this one counts). Does not stack. Then to Graveyard.",
                    imageIndex:363,activationStyle:CardActivationStyle.Passive,
                    targetType:CardTargetType.EquippedMonster,durationType:CardDurationType.Turns,
                    durationValue:3,durationTarget:CardDurationTarget.Controller,
                    stackMode:CardStackMode.Multiplicative,maxStacks:1,removeWhenSourceLeavesField:true,
                    removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(4004,"Might",CardType.Equip,
                    effectType:CardEffectType.MightTradeoff,
                    effectParameter1:50,effectParameter2:50,
                    description:"Equip: +50% ATK, -50% DEF for 2 of your turns (this one counts). Then to Graveyard.",
                    imageIndex:377,activationStyle:CardActivationStyle.Passive,
                    targetType:CardTargetType.EquippedMonster,durationType:CardDurationType.Turns,
                    durationValue:2,durationTarget:CardDurationTarget.Controller,
                    stackMode:CardStackMode.Multiplicative,maxStacks:1,removeWhenSourceLeavesField:true,
                    removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(4005,"Thrusting",CardType.Equip,
                    effectType:CardEffectType.PierceDefense,effectParameter1:1,
                    description:"Equip for 3 of your turns (this one counts, even without attacking). When attacking Defense, inflict excess ATK over DEF to your opponent. Then to Graveyard.",
                    imageIndex:400,activationStyle:CardActivationStyle.Passive,
                    targetType:CardTargetType.EquippedMonster,durationType:CardDurationType.Turns,
                    durationValue:3,durationTarget:CardDurationTarget.Controller,
                    maxStacks:1,removeWhenSourceLeavesField:true,removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField),
                new CardDefinition(4006,"Defiance",CardType.Equip,
                    effectType:CardEffectType.DefianceTradeoff,
                    effectParameter1:50,effectParameter2:50,
                    description:"Equip: +50% DEF, -50% ATK for 3 of your turns (this one counts). Then to Graveyard.",
                    imageIndex:407,activationStyle:CardActivationStyle.Passive,
                    targetType:CardTargetType.EquippedMonster,durationType:CardDurationType.Turns,
                    durationValue:3,durationTarget:CardDurationTarget.Controller,
                    stackMode:CardStackMode.Multiplicative,maxStacks:1,removeWhenSourceLeavesField:true,
                    removeWhenTargetLeavesField:true,
                    destinationAfterEffect:CardDestination.RemainOnField)
            }.AsReadOnly();

        /// <summary>
        /// Returns the same shared instance on every call, with all 44 entries in declaration order
        /// rather than ID order.
        /// </summary>
        public static IReadOnlyList<CardDefinition> GetAll()
        {
            return Cards;
        }

        /// <summary>
        /// Does a linear scan over the 44 entries and returns the first entry whose Id matches. An
        /// unknown ID such as 2007 gives null, so callers must check the result; if two entries
        /// ever shared an ID, only the earlier one would be found.
        /// </summary>
        public static CardDefinition GetById(int id)
        {
            for (int index = 0; index < Cards.Count; index++)
                if (Cards[index].Id == id)
                    return Cards[index];
            return null;
        }

        /// <summary>
        /// Builds a fresh list on each call and keeps catalog order. A type with no entries gives
        /// an empty list, never null. With the current data the counts are 21 Monster, 11 Spell, 5
        /// Trap and 7 Equip.
        /// </summary>
        public static IReadOnlyList<CardDefinition> GetByType(CardType type)
        {
            List<CardDefinition> result = new List<CardDefinition>();
            for (int index = 0; index < Cards.Count; index++)
                if (Cards[index].Type == type)
                    result.Add(Cards[index]);

            return result.AsReadOnly();
        }
    }
}
