/*
 * Records one effect in play: the card instance that produced it, who controls it, what it targets
 * and how long it lasts. The constructor snapshots the effect, value, duration and stacking
 * settings from the source card's definition, so later changes to the source do not alter the
 * effect. Afterwards only the source identity can change, through RebindSource. RemainingDuration
 * and AppliedTurnNumber stay settable so outside code can update them.
 */
using System;

namespace Library.CardDuel
{
    public sealed class CardDuelActiveEffect
    {
        public int RuntimeId { get; }
        /// <summary>
        /// ActiveEffectId, TargetInstanceId and ActivationTurnNumber are aliases that read and
        /// write the same underlying values as RuntimeId, TargetCardInstanceId and
        /// AppliedTurnNumber.
        /// </summary>
        public int ActiveEffectId => RuntimeId;
        public int SourceCardInstanceId { get; private set; }
        public int SourceCardDefinitionId { get; private set; }
        public CardDuelPlayer Controller { get; }
        public CardEffectType EffectType { get; }
        public CardTargetType TargetType { get; }
        /// <summary>
        /// TargetPlayer is nullable, so an effect can be created without a target player.
        /// </summary>
        public CardDuelPlayer? TargetPlayer { get; }
        public int TargetCardInstanceId { get; }
        public int TargetInstanceId => TargetCardInstanceId;
        public int EffectValue { get; }
        public int EffectValue2 { get; }
        public CardDurationType DurationType { get; }
        public int RemainingDuration { get; set; }
        public CardDurationTarget DurationTarget { get; }
        public CardStackMode StackMode { get; }
        public int MaxStacks { get; }
        public bool RemoveWhenSourceLeavesField { get; }
        public bool RemoveWhenTargetLeavesField { get; }
        public CardDestination DestinationAfterEffect { get; }
        public int AppliedTurnNumber { get; set; }
        public int ActivationTurnNumber
        {
            get => AppliedTurnNumber;
            set => AppliedTurnNumber = value;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null source before any property is set.
        /// </summary>
        public CardDuelActiveEffect(int runtimeId, CardInstance source,
            CardDuelPlayer controller, CardTargetType targetType,
            CardDuelPlayer? targetPlayer, int targetCardInstanceId,
            int appliedTurnNumber)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            RuntimeId = runtimeId;
            SourceCardInstanceId = source.InstanceId;
            SourceCardDefinitionId = source.Definition.Id;
            Controller = controller;
            EffectType = source.Definition.EffectType;
            TargetType = targetType;
            TargetPlayer = targetPlayer;
            TargetCardInstanceId = targetCardInstanceId;
            EffectValue = source.Definition.EffectValue;
            EffectValue2 = source.Definition.EffectValue2;
            DurationType = source.Definition.DurationType;
            // RemainingDuration starts at the definition's DurationValue only for Turns effects
            // and at 0 for every other duration type. For example, Might starts at 2 and Iron
            // Sword at 0.
            RemainingDuration = source.Definition.DurationType == CardDurationType.Turns ?
                source.Definition.DurationValue : 0;
            DurationTarget = source.Definition.DurationTarget;
            StackMode = source.Definition.StackMode;
            MaxStacks = source.Definition.MaxStacks;
            RemoveWhenSourceLeavesField = source.Definition.RemoveWhenSourceLeavesField;
            RemoveWhenTargetLeavesField = source.Definition.RemoveWhenTargetLeavesField;
            DestinationAfterEffect = source.Definition.DestinationAfterEffect;
            AppliedTurnNumber = appliedTurnNumber;
        }

        /// <summary>
        /// Replaces only the source instance and definition IDs. The copied effect values,
        /// controller, target and duration stay as they were, so rebinding to a card with another
        /// definition does not change what the effect does.
        /// </summary>
        public void RebindSource(CardInstance source)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            SourceCardInstanceId = source.InstanceId;
            SourceCardDefinitionId = source.Definition.Id;
        }
    }
}
