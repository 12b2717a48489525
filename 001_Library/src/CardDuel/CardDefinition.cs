/*
 * Immutable description of one kind of card: the constructor copies its arguments into get-only
 * properties, so a definition never changes after it is built. CardCatalog creates the instances,
 * and CardDuelActiveEffect reads the effect, duration and stacking fields through a card
 * instance's Definition when it snapshots an effect.
 */
using System;

namespace Library.CardDuel
{
    public sealed class CardDefinition
    {
        public int Id { get; }
        public string Name { get; }
        public CardType CardType { get; }
        /// <summary>
        /// Type and CardType return the same value; CardCatalog filters and compares on Type.
        /// </summary>
        public CardType Type => CardType;
        public int Attack { get; }
        public int Defense { get; }
        public string Description { get; }
        public int ImageIndex { get; }
        public CardEffectType EffectType { get; }
        public int EffectValue { get; }
        public int EffectValue2 { get; }
        /// <summary>
        /// EffectParameter1 and EffectParameter2 are read-only aliases of EffectValue and
        /// EffectValue2, named after the constructor parameters. Each pair always returns the same
        /// number.
        /// </summary>
        public int EffectParameter1 => EffectValue;
        public int EffectParameter2 => EffectValue2;
        public CardTrigger Trigger { get; }
        public CardActivationStyle ActivationStyle { get; }
        public CardTargetType TargetType { get; }
        public CardDurationType DurationType { get; }
        public int DurationValue { get; }
        public CardDurationTarget DurationTarget { get; }
        public CardStackMode StackMode { get; }
        public int MaxStacks { get; }
        public bool RemoveWhenSourceLeavesField { get; }
        public bool RemoveWhenTargetLeavesField { get; }
        public CardDestination DestinationAfterEffect { get; }

        /// <summary>
        /// Only id, name and type are required. The defaults give a card with zero stats and no
        /// effect that acts instantly, uses imageIndex -1 and goes to the Graveyard. No range
        /// checks are made, so negative stats or durations are stored as given.
        /// </summary>
        public CardDefinition(int id, string name, CardType type,
            int attack = 0, int defense = 0,
            CardEffectType effectType = CardEffectType.None,
            int effectParameter1 = 0,
            CardTrigger trigger = CardTrigger.None,
            string description = "",
            int imageIndex = -1,
            int effectParameter2 = 0,
            CardActivationStyle activationStyle = CardActivationStyle.Manual,
            CardTargetType targetType = CardTargetType.None,
            CardDurationType durationType = CardDurationType.Instant,
            int durationValue = 0,
            CardDurationTarget durationTarget = CardDurationTarget.None,
            CardStackMode stackMode = CardStackMode.None,
            int maxStacks = 0,
            bool removeWhenSourceLeavesField = false,
            bool removeWhenTargetLeavesField = false,
            CardDestination destinationAfterEffect = CardDestination.Graveyard)
        {
            Id = id;
            // A null name or description is turned into an empty string, so Name and Description
            // are never null.
            Name = name ?? string.Empty;
            CardType = type;
            Attack = attack;
            Defense = defense;
            Description = description ?? string.Empty;
            ImageIndex = imageIndex;
            EffectType = effectType;
            EffectValue = effectParameter1;
            EffectValue2 = effectParameter2;
            Trigger = trigger;
            ActivationStyle = activationStyle;
            TargetType = targetType;
            DurationType = durationType;
            DurationValue = durationValue;
            DurationTarget = durationTarget;
            StackMode = stackMode;
            MaxStacks = maxStacks;
            RemoveWhenSourceLeavesField = removeWhenSourceLeavesField;
            RemoveWhenTargetLeavesField = removeWhenTargetLeavesField;
            DestinationAfterEffect = destinationAfterEffect;
        }
    }
}
