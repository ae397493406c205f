/*
 * Base for effects that grant one randomly chosen mutation to a target creature, picked by weight
 * from a table that subclasses fill. PostProcess creates the table once per effect instance and
 * then calls GenerateMutationTable. AddMutationToTable appends entries and needs that list to
 * exist first. Entries store running cumulative weights, so a single random number selects one
 * entry. grantRandomMutation draws up to ten times, skipping mutations excluded by group or
 * already present on the creature. It then either runs a transform effect directly on the creature
 * or adds a new granted ability to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public abstract class GrantRandomMutationEffect : CardEffect
    {
        /// <summary>
        /// One table entry. weight holds the cumulative weight up to and including this entry, not
        /// the entry's own weight.
        /// </summary>
        protected class MutationData
        {
            public bool exclusive;
            public int abilityGroup;
            public CardAbilityData abilityData;
            /// <summary>
            /// Fixed at four value slots; AddMutationToTable rejects longer value lists.
            /// </summary>
            public AbilityValue[] values = new AbilityValue[4];
            public SCardAbilityCost cost;
            public int weight;
            public SCardAbility.Flags AbilityFlags;

            public MutationData(bool exclusive, int abilityGroup, CardAbilityData abilityData, SCardAbility.Flags abilityFlags, int weight)
            {
                this.exclusive = exclusive;
                this.abilityGroup = abilityGroup;
                this.abilityData = abilityData;
                this.AbilityFlags = abilityFlags;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Created on the first PostProcess call. totalWeight is the sum of the weights of all
        /// successfully added entries.
        /// </summary>
        private List<MutationData> mutationsTable;
        private int totalWeight = 0;
        /// <summary>
        /// Number of draws grantRandomMutation makes before giving up with an error.
        /// </summary>
        private const int MaxTries = 10;

        protected abstract void GenerateMutationTable();

        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

        public override string ToString()
        {
            return "GrantRandomMutationEffect";
        }

        /// <summary>
        /// Only the first call builds the table; later calls for other cards or abilities reuse it.
        /// </summary>
        public override void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
        {
            if (mutationsTable == null)
            {
                mutationsTable = new List<MutationData>();
                GenerateMutationTable();
            }
        }

        /// <summary>
        /// Adding weights 5, 3 and 2 stores cumulative weights 5, 8 and 10 and leaves totalWeight
        /// at 10. An entry that fails a Verify is dropped without changing totalWeight.
        /// </summary>
        protected void AddMutationToTable(bool exclusive, int abilityGroup, string name, int weight, SCardAbility.Flags abilityFlags, params AbilityValue[] values)
        {
            var abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetByName(name);
            if (!XDebug.Verify(abilityData != null)) return;
            if (!XDebug.Verify(values.Length <= 4)) return;

            MutationData data = new MutationData(exclusive, abilityGroup, abilityData, abilityFlags, totalWeight + weight);
            // For transform abilities the single value is a card name. It is matched
            // case-insensitively against every card in the database, the first match wins, and its
            // GUID is stored as a long value.
            if (CardEffect.IsTransformEffect(abilityData.effects[0].effectType))
            {
                if (!XDebug.Verify(values.Length == 1)) return;
                // resolve name to guid
                CardData cardData = null;
                foreach (KeyValuePair<GUID, CardData> pair in MTSingleton<CardDatabase>.Instance.byguid)
                {
                    if (String.Compare(values[0].String, pair.Value.name, true) == 0)
                    {
                        cardData = pair.Value;
                        break;
                    }
                }
                if (!XDebug.Verify(cardData != null)) return;

                data.values[0] = new AbilityValue((long)cardData.guid.value);
            }
            else
            {
                // Other abilities copy their values in order; unused slots stay null.
                for (int i = 0; i < values.Length; i++)
                {
                    data.values[i] = values[i];
                }
            }

            mutationsTable.Add(data);
            totalWeight += weight;
        }

        /// <summary>
        /// The granted ability's flags combine the effect's secondary flags, the source ability's
        /// suppression flags and the mutation's own flags. When the actor grants to itself with
        /// ExpiresWhenSourceLeaves, all three expiry flags are removed.
        /// </summary>
        private SCardAbility setupGrantedAbility(SActivationContext context, SCardAbility ability, int effectIndex, MutationData data)
        {
            var flags = ability.Data.effects[effectIndex].secondaryAbilityFlags;
            flags |= ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed);
            flags |= data.AbilityFlags;
            if ((flags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0 && context.sactor.Iid == context.STarget.Iid)
                flags &= ~(SCardAbility.Flags.ExpiresAtEndOfTurn | SCardAbility.Flags.ExpiresNextTurn | SCardAbility.Flags.ExpiresWhenSourceLeaves);

            // The new ability takes the target card's reveal mask, or 0 when the target has no
            // card.
            uint targetRevealed = 0;
            if (context.STarget != null && context.STarget.HasCard)
                targetRevealed = context.STarget.SCard.revealed;

            SCardAbility newAbility = new SCardAbility(data.abilityData, ability.CardGuid, data.cost, flags, data.values, context.sactor.Iid, context.sgame.GenerateAbilityIid(flags, ability.Iid), targetRevealed);
            newAbility.SetExpiry(context.sgame, context.sactor.GetPlayerIdx(context.sgame), context.STarget.GetPlayerIdx(context.sgame));
            return newAbility;
        }

        /// <summary>
        /// A supplied exclusionGroups set is both read and updated: the chosen mutation's group is
        /// added, so later calls sharing the set skip it. Groups below zero are never excluded.
        /// </summary>
        protected ActivationResult grantRandomMutation(ref SActivationContext context, SCardAbility ability, int effectIndex, HashSet<int> exclusionGroups = null)
        {
            if (totalWeight <= 0) return new ActivationResult(ActivationResultType.Error, string.Format("simulate {0}: total weight was 0", this));

            var effect = ability.Data.effects[effectIndex];
            if (!XDebug.Verify(effect != null)) return new ActivationResult(ActivationResultType.Error, "grantRandomMutation() - null effect");

            for (int tries = 0; tries < MaxTries; tries++)
            {
                int pick = context.sgame.rng.GenerateInt(totalWeight);
                // The comparator returns 0 only when the draw equals an entry's cumulative weight,
                // -1 when it is below and +1 when above. An index past the end of the table is
                // treated as an error.
                int i = Algorithm.Pick(mutationsTable, pick, (key, data) => key < data.weight ? -1 : key <= data.weight ? 0 : +1);
                if (!XDebug.Verify(i < mutationsTable.Count)) return new ActivationResult(ActivationResultType.Error, string.Format("simulate {0}: invalid pick", this));

                var mutationData = mutationsTable[i];
                // An excluded group uses up one try and draws again.
                if (mutationData.abilityGroup >= 0 && exclusionGroups != null && exclusionGroups.Contains(mutationData.abilityGroup)) continue;

                // A wrong target type or class ends the call with an error rather than a redraw.
                if (context.STarget.ActionTargetType != ActionTarget.Type.Creature)
                    return new ActivationResult(ActivationResultType.Error, string.Format("simulate {0}: invalid target type", this));

                var screature = context.STarget as SCreature;
                if (screature == null)
                    return new ActivationResult(ActivationResultType.Error, string.Format("simulate {0}: invalid target creature", this));

                // Exclusive mutations are redrawn when the creature already has the mutation's
                // effect flags, or a nonzero cached value in its first effect's cache slot.
                if (mutationData.exclusive && mutationData.abilityData.effectFlags != CardEffectFlagSet.None && screature.HasEffectFlag(mutationData.abilityData.effectFlags)) continue;
                if (mutationData.exclusive && mutationData.abilityData.effects[0].Effect.HasEffectCache && screature.GetCachedValue(mutationData.abilityData.effects[0].Effect.CacheIndex) != 0) continue;

                if (mutationData.abilityGroup >= 0 && exclusionGroups != null)
                    exclusionGroups.Add(mutationData.abilityGroup);

                // Always built with perform true, since this method only runs as a real
                // activation.
                ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform: true);
                if (CardEffect.IsTransformEffect(mutationData.abilityData.effects[0].effectType))
                {
                    // Transform effects are effects of the granted ability, which needs to be activated with the context of the recipient, not the granter
                    SActivationContext grantedContext = new SActivationContext(context.sgame, context.sactor, Trigger.Activate, screature, null);
                    // The granted ability has no cost, no flags and the all-players reveal mask.
                    // Its ValueStore is copied back to the caller's context, and its stealth
                    // outcome is merged into the result.
                    SCardAbility grantedAbility = new SCardAbility(mutationData.abilityData, ability.CardGuid, null, SCardAbility.Flags.None, mutationData.values, context.sactor.Iid, context.sgame.GenerateAbilityIid(effect.secondaryAbilityFlags, ability.Iid), context.sgame.AllPlayersRevealedFlags);
                    ActivationResult grantedResult = mutationData.abilityData.effects[0].Effect.Activate0(ref grantedContext, grantedAbility, 0);
                    context.ValueStore = grantedContext.ValueStore;
                    CardEffect.MergeStealthActivationResult(ref result, grantedResult.Type);
                }
                else
                {
                    // Non-transform mutations remain on the creature as a new ability with an
                    // expiry set from the actor's and target's players.
                    SCardAbility newAbility = setupGrantedAbility(context, ability, effectIndex, mutationData);
                    screature.AddAbility(ref context, newAbility);
                }

                result.Success = true;
                return result;
            }

            // Reached only when all ten draws were skipped.
            return new ActivationResult(ActivationResultType.Error, string.Format("simulate {0}: ran out of tries", this));
        }
    }
}
