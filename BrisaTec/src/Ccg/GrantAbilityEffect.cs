using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    // Grant ability may also modify attack and/or health
    public class GrantAbilityEffect : CardEffect
    {
        private bool freezeValues;

        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }

        public override string ToString()
        {
            return "GrantAbilityEffect";
        }

        public GrantAbilityEffect(bool freezeValues)
        {
            this.freezeValues = freezeValues;
        }

        /// <summary>
        /// Builds the ability a grant hands to its target: it merges suppression, removal, source
        /// and tag rules from the granting effect, then sets expiry, range and the cached condition
        /// result.
        /// </summary>
        SCardAbility setupGrantedAbility(SActivationContext context, SCardAbility ability, int effectIndex, CardAbilityData secondaryAbility)
        {
            ISEntity target = context.STarget;
            ISEntity granter = context.sactor;

            // setup secondary ability flags
            SCardAbility.Flags secondaryAbilityFlags = ability.Data.effects[effectIndex].secondaryAbilityFlags;

            // if creating a game object based ability and source is suppressed, copy that suppression to the ability
            if ((ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed)) != 0)
            {
                // A game-object ability source passes on only source suppression, so the granted
                // ability does not count as suppressed in its own right.
                if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
                {
                    secondaryAbilityFlags |= SCardAbility.Flags.SuppressedSourceAbility;
                }
                else
                {
                    secondaryAbilityFlags |= (ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility |
                                                                      SCardAbility.Flags.Suppressed));
                }
            }

            // removal flags don't apply to the player whose creature is granting a gameobject ability
            if ((secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0 && granter.Iid == target.Iid)
            {
                secondaryAbilityFlags = secondaryAbilityFlags
                    & ~(SCardAbility.Flags.ExpiresWhenSourceLeaves |
                        SCardAbility.Flags.ExpiresWhenSourceOutOfRange |
                        SCardAbility.Flags.ExpiresWhenSourceUnoccupied
                    );
            }

            IID source = granter.Iid; // default/typical case
            // An unsourced ability gets IID.Invalid as its source, so no source-based expiry can
            // find a source for it.
            if ((secondaryAbilityFlags & SCardAbility.Flags.Unsourced) != 0)
            {
                source = IID.Invalid;
            }

            // Stays null when neither tag list has entries, which SetTagRequirements receives as
            // "no requirement"; the two lists are unioned, so a tag repeated in both counts once.
            HashSet<string> targetTagRequirements = null;
            if (ability.Data.effects[effectIndex].effectTargetTags != null && ability.Data.effects[effectIndex].effectTargetTags.Count > 0)
            {
                XHashSet.GetOrCreate(ref targetTagRequirements).UnionWith(ability.Data.effects[effectIndex].effectTargetTags);
            }

            if (ability.Data.effects[effectIndex].secondaryEffectTargetTags != null && ability.Data.effects[effectIndex].secondaryEffectTargetTags.Count > 0)
            {
                XHashSet.GetOrCreate(ref targetTagRequirements).UnionWith(ability.Data.effects[effectIndex].secondaryEffectTargetTags);
            }

            // setup secondary ability values
            var values = ability.Data.effects[effectIndex].Values != null ? ability.Data.effects[effectIndex].Values : ability.Values;
            if (freezeValues)
            {
                // freeze the values that we are granting
                bool isConstant = true;
                // Each slot is built only from the evaluated result, so the frozen copy keeps no
                // link to the context that produced it.
                AbilityValue[] modifiedValues = new AbilityValue[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    // Only when every value is already constant does the original array stay; one
                    // non-constant value swaps in the whole frozen copy.
                    isConstant &= values[i].IsConstant;
                    // A slot with neither EvalLong nor EvalString stays default in the frozen
                    // copy, so freezing drops its String as well.
                    if (values[i].EvalLong != null)
                    {
                        long evaluatedValue = values[i].EvaluateLong(ref context);
                        modifiedValues[i].EvalLong = new EvalConstant<long>(evaluatedValue);
                        modifiedValues[i].String = evaluatedValue.ToString();
                    }
                    else if (values[i].EvalString != null)
                    {
                        string evaluatedValue = values[i].EvaluateString(ref context);
                        modifiedValues[i].EvalString = new EvalConstant<string>(evaluatedValue);
                        modifiedValues[i].String = evaluatedValue;
                    }
                }
                if (!isConstant)
                {
                    values = modifiedValues;
                }
            }

            // for all non-self granting auras, auto-setup removal conditions
            if (ability.Data.effects[effectIndex].secondaryEffectType != CardEffect.Type.GrantAbilityFreezeValues)
            {
                SCardAbility.Flags dataFlags = ability.Data.effects[effectIndex].secondaryAbilityFlags;
                TargetFlagSet relation = ability.Data.effects[effectIndex].secondaryTargetFlags;

                // Card-relation grants live on the card itself, so they get no relation-based
                // expiry flags.
                if ((dataFlags & SCardAbility.Flags.SourcedMask) != 0 &&
                    !relation.HasFlags(TargetFlag.Card))
                {
                    // auto-setup removal if not a cardsource ability (i.e. would be in the grantee's library)
                    if (relation.HasFlags(TargetFlag.Owner))
                    {
                        secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceNotOwner;
                    }

                    if (relation.HasFlags(TargetFlag.Ally))
                    {
                        secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceNotAlly;
                    }

                    if (relation.HasFlags(TargetFlag.Opponent))
                    {
                        // if the grantor can target the opponent, any ability we grant will stay with the grantor, and may be applied to a third player
                        // in theory, you could grant an ability that targets the granter's allies, or the granter themself.
                        // Neither of those fit any element of a normal targetting scheme, which only has a singular target flag.
                        // Therefore, it is assumed this will be provided to an ally, with the opponent targeting
                        XDebug.Verify(relation.HasFlags(TargetFlag.OpponentAlly));
                        
                        //  its too bad we won't be able to check ally-ness here though..
                        secondaryAbilityFlags |= SCardAbility.Flags.ExpiresWhenSourceNotEnemy;
                    }
                }
            }

            // Revealed to all players by default; only the stealth case below narrows it.
            uint revealedFlags = context.sgame.AllPlayersRevealedFlags;
            // A non-stealth ability on a stealthed target reveals only to those the granter's card
            // is already revealed to, so the grant does not expose the target further.
            if (!secondaryAbility.effectFlags.HasFlags(CardEffectFlag.Stealth) &&
                target.HasEffectFlag(CardEffectFlag.Stealth) &&
                granter.HasCard)
            {
                // granting non stealthing abilities to a stealthed entity reveals the ability
                revealedFlags = granter.SCard.revealed;
            }

            // The new IID is generated from the granting ability's IID and the final flags, so
            // flags must be settled before this line.
            var effect = new SCardAbility(
                secondaryAbility, ability.CardGuid, ability.Data.effects[effectIndex].secondaryCost,
                secondaryAbilityFlags, values, source, context.sgame.GenerateAbilityIid(secondaryAbilityFlags, ability.Iid), revealedFlags);
            // Expiry needs both player indices, since expiry rules can depend on whose turn it is
            // for granter or target.
            effect.SetExpiry(context.sgame,
                             granter.GetPlayerIdx(context.sgame),
                             target.GetPlayerIdx(context.sgame));

            effect.SetTagRequirements(targetTagRequirements);

            // setup while eval on the new ability from the one doing the granting (only current mechanism..)
            if (ability.Data.effects[effectIndex].SecondaryPersistWhileEval != null)
            {
                effect.PersistWhileEval = ability.Data.effects[effectIndex].SecondaryPersistWhileEval;
            }

            // Range is stored only when out-of-range expiry is set, since nothing else reads it.
            if ((secondaryAbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0)
            {
                effect.setRange(ability.Data.effects[effectIndex].SecondaryTargetMaxRange);
            }

            // if this ability has a condition eval, setup the cached condition result
            if (effect.Data.conditionEval != null)
            {
                // The condition is evaluated against the target, with the new ability in the
                // context, so the cached FailedConditionEval matches where the ability will live.
                SActivationContext spoofContext = new SActivationContext(context.sgame, context.STarget);
                spoofContext.Ability = effect;
                if (effect.Data.conditionEval.Evaluate(ref spoofContext) == 0)
                {
                    effect.setFlag(SCardAbility.Flags.FailedConditionEval);
                }
            }

            return effect;
        }

        /// <summary>
        /// Copies the triggering ability's flags, values, source, IID, expiry and range onto the
        /// secondary ability, so the triggered copy expires when the triggering ability does.
        /// </summary>
        public static SCardAbility SetupTriggeredAbility(SGame sgame, CardData carddata, SCardAbility triggeringAbility, int effectIndex)
        {
            CardAbilityData.EffectData data = triggeringAbility.Data.effects[effectIndex];

            CardAbilityData secondaryAbility = CardAbilityDatabase.Instance.GetCardAbilityData(data.secondaryAbility);
            SCardAbilityCost cost = data.secondaryCost;
            SCardAbility.Flags flags = triggeringAbility.AbilityFlags;
            AbilityValue[] values = triggeringAbility.Values;
            var effect = new SCardAbility(secondaryAbility, triggeringAbility.CardGuid, cost, flags, values, triggeringAbility.Source, triggeringAbility.Iid, sgame.AllPlayersRevealedFlags);
            effect.setExpiry(triggeringAbility.Expiry);
            effect.setRange(triggeringAbility.Range);

            return effect;
        }

        /// <summary>
        /// Returns true when the granted ability would expire at once, so Activate skips adding it
        /// while the rest of the effect still runs.
        /// </summary>
        bool isImmediatelyExpiringAbility(SPlayer controller, ISEntity target, ref SCardAbility ability, ISEntity abilitySource)
        {
            // added because abilities granted 'virally' aren't checking the region condition at activation, and this is the best place to do it..
            if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
            {
                // Unoccupied expiry needs a lane enchantment source whose lane holds a creature on
                // the controller's team; any other source expires at once.
                SLaneEnchantment eventSource = abilitySource as SLaneEnchantment;
                if (eventSource == null || controller.Team.GetCreatureFromLane(eventSource.Lane) == null)
                {
                    return true;
                }
            }

            // added because not-ReevaluateExpiry abilities are broken if they are granted after their expiry event, and are not immediately removed..
            if (ability.ExpiresWhenSourceLeaves)
            {
                if (abilitySource == null)
                {
                    return true;
                }
                // Lane and player sources are always counted as present; other types must still be
                // alive.
                switch (abilitySource.ActionTargetType)
                {
                    case ActionTarget.Type.Lane:
                        break;

                    case ActionTarget.Type.Player:
                        break;

                    case ActionTarget.Type.Creature:
                        SCreature creature = abilitySource as SCreature;
                        if (creature == null || !creature.IsAlive)
                        {
                            return true;
                        }
                        break;

                    case ActionTarget.Type.LaneEnchantment:
                        SLaneEnchantment laneEnchantment = abilitySource as SLaneEnchantment;
                        if (laneEnchantment == null || !laneEnchantment.IsAlive)
                        {
                            return true;
                        }
                        break;

                    case ActionTarget.Type.PlayerModifier:
                    case ActionTarget.Type.Brand:
                        SPlayerModifier playerModifier = abilitySource as SPlayerModifier;
                        if (playerModifier == null || !playerModifier.IsAlive)
                        {
                            return true;
                        }
                        break;
                }
            }

            // A target missing any required tag would lose the ability at once, so it is never
            // added.
            if (ability.TagRequirements != null && !target.HasTags(ability.TagRequirements))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each target type follows the same steps: build the ability, skip it if it would expire
        /// at once, reveal stealth, add it, then schedule any enter-play trigger aimed at the
        /// activator.
        /// </summary>
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            CardAbilityData secondaryAbility = GetSecondaryAbility(ability.Data, effectIndex);
            if (secondaryAbility == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid ability");
            }

            SPlayer controller = context.sgame.GetPlayer(context.sactor.GetPlayerIdx(context.sgame));

            ActivationResult result = new ActivationResult(ActivationResultType.Success);
            InitializeActivationResultStealth(ref result, context.sactor, ability);

            // Checked after the stealth setup, but returns a fresh result, so that setup is thrown
            // away.
            if (context.STarget == NullSEntity.Instance)
            {
                return new ActivationResult(ActivationResultType.NoTargets);
            }

            if (context.STarget.ActionTargetType == ActionTarget.Type.Creature)
            {
                // grant the ability
                SCreature creature = context.STarget as SCreature;
                if (creature == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target creature");
                }
                
                // setup the ability to be granted
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                // for primarily permanent source abilities like aura spells with a duration (so we have an expiry ability)
                // we want it to still run any logic even though its already expired, but not to actually add it
                if (!isImmediatelyExpiringAbility(controller, context.STarget, ref grantedAbility, context.sactor))
                {
                    if (!ability.DoesntBreakStealth)
                    {
                        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
                    }

                    creature.AddAbility(ref context, grantedAbility);
                    // if we grant an entering play ability that requires a creature target, schedule it immediately
                    //	we also expect the subeffects to be empty because we will not duplicate it's secondary effects
                    string error = scheduleActivationImmediateIfNeeded(context, creature, grantedAbility);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
                    }
                }
            }
            else if (context.STarget.ActionTargetType == ActionTarget.Type.LaneEnchantment)
            {
                // grant the ability
                SLaneEnchantment laneEnchantment = context.STarget as SLaneEnchantment;
                if (laneEnchantment == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target lane enchantment");
                }
                
                // setup the ability to be granted
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                // for primarily permanent source abilities like aura spells with a duration (so we have an expiry ability)
                // we want it to still run any logic even though its already expired, but not to actually add it
                if (!isImmediatelyExpiringAbility(controller, context.STarget, ref grantedAbility, context.sactor))
                {
                    if (!ability.DoesntBreakStealth)
                    {
                        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
                    }

                    laneEnchantment.AddAbility(ref context, grantedAbility);
                    // if we grant an entering play ability that requires a creature target, schedule it immediately
                    //	we also expect the subeffects to be empty because we will not duplicate it's secondary effects
                    string error = scheduleActivationImmediateIfNeeded(context, laneEnchantment, grantedAbility);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
                    }
                }
            }
            else if (context.STarget.ActionTargetType == ActionTarget.Type.Card)
            {
                // grant the ability
                SCard targetCard = context.STarget as SCard;
                if (targetCard == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target card");
                }

                // setup the ability to be granted
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                // for primarily permanent source abilities like aura spells with a duration (so we have an expiry ability)
                // we want it to still run any logic even though its already expired, but not to actually add it
                if (!isImmediatelyExpiringAbility(controller, context.STarget, ref grantedAbility, context.sactor))
                {
                    if (!ability.DoesntBreakStealth)
                    {
                        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
                    }

                    targetCard.AddAbility(grantedAbility, ref context);

                    // if we grant an entering play ability that requires a creature target, schedule it immediately
                    //	we also expect the subeffects to be empty because we will not duplicate it's secondary effects
                    string error = scheduleActivationImmediateIfNeeded(context, targetCard, grantedAbility);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
                    }
                }
            }
            else if (context.STarget.ActionTargetType == ActionTarget.Type.Player)
            {
                // grant the ability
                SPlayer playerTarget = context.STarget as SPlayer;
                if (playerTarget == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player");
                }

                // setup the ability to be granted
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                // for primarily permanent source abilities like aura spells with a duration (so we have an expiry ability)
                // we want it to still run any logic even though its already expired, but not to actually add it
                if (!isImmediatelyExpiringAbility(controller, context.STarget, ref grantedAbility, context.sactor))
                {
                    if (!ability.DoesntBreakStealth)
                    {
                        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
                    }

                    var grantContext = new AddOrRemoveAbilityContext(ref context, playerTarget);

                    playerTarget.AddAbility(grantedAbility, ref grantContext);

                    // if we grant an entering play ability that requires a creature target, schedule it immediately
                    //	we also expect the subeffects to be empty because we will not duplicate it's secondary effects
                    string error = scheduleActivationImmediateIfNeeded(context, playerTarget, grantedAbility);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
                    }
                }
            }
            else if (context.STarget.ActionTargetType == ActionTarget.Type.PlayerModifier)
            {
                // grant the ability
                SPlayerModifier playerModifierTarget = context.STarget as SPlayerModifier;
                if (playerModifierTarget == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player modifier");
                }

                // setup the ability to be granted
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                // for primarily permanent source abilities like aura spells with a duration (so we have an expiry ability)
                // we want it to still run any logic even though its already expired, but not to actually add it
                if (!isImmediatelyExpiringAbility(controller, context.STarget, ref grantedAbility, context.sactor))
                {
                    if (!ability.DoesntBreakStealth)
                    {
                        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
                    }

                    var grantContext = new AddOrRemoveAbilityContext(ref context, playerModifierTarget);

                    playerModifierTarget.AddAbility(grantedAbility, ref grantContext);

                    // if we grant an entering play ability that requires a creature target, schedule it immediately
                    //	we also expect the subeffects to be empty because we will not duplicate it's secondary effects
                    string error = scheduleActivationImmediateIfNeeded(context, playerModifierTarget, grantedAbility);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
                    }
                }
            }
            else if (context.STarget.ActionTargetType == ActionTarget.Type.Path ||
                     context.STarget.ActionTargetType == ActionTarget.Type.Power)
            {
                // grant the ability
                SRelic playerModifierTarget = context.STarget as SRelic;
                if (playerModifierTarget == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target path and power");
                }

                // setup the ability to be granted
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                // for primarily permanent source abilities like aura spells with a duration (so we have an expiry ability)
                // we want it to still run any logic even though its already expired, but not to actually add it
                if (!isImmediatelyExpiringAbility(controller, context.STarget, ref grantedAbility, context.sactor))
                {
                    if (!ability.DoesntBreakStealth)
                    {
                        TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget);
                    }

                    var grantContext = new AddOrRemoveAbilityContext(ref context, playerModifierTarget);

                    playerModifierTarget.AddAbility(grantedAbility, ref grantContext);

                    // if we grant an entering play ability that requires a creature target, schedule it immediately
                    //	we also expect the subeffects to be empty because we will not duplicate it's secondary effects
                    string error = scheduleActivationImmediateIfNeeded(context, playerModifierTarget, grantedAbility);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, string.Format("simulate GrantAbilityEffect: immediate activation error: {0}", error));
                    }
                }
            }
            else if (context.STarget.ActionTargetType == ActionTarget.Type.LibraryCard)
            {
                // unlike the other cases, recurring abilities might get granted to card abilities in the library (probably only from card activation)
                SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, secondaryAbility);

                SPlayer targetPlayer = context.sgame.GetPlayer(context.STarget.GetPlayerIdx(context.sgame));
                if (targetPlayer == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target player");
                }
                if (targetPlayer.library == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: null library");
                }

                SLibCardEntity entity = context.STarget as SLibCardEntity;
                if (entity == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: null libcard");
                }

                var grantContext = new AddOrRemoveAbilityContext(ref context, entity);

                entity.AddAbility(grantedAbility, ref grantContext);
                targetPlayer.library.Remember(entity);
            }
            else
            {
                return new ActivationResult(ActivationResultType.Error, "simulate GrantAbilityEffect: invalid target type");
            }

            return result;
        }

        /// <summary>
        /// An enter-play ability that targets its activator would miss its trigger when granted to
        /// something already in play, so it runs now with the grantee as both activator and target.
        /// </summary>
        private string scheduleActivationImmediateIfNeeded(SActivationContext context, ISEntity grantee, SCardAbility grantedAbility)
        {
            if (grantedAbility.IsTriggered(Trigger.EnterPlay) && grantedAbility.Data.targetFlags.HasFlags(TargetFlag.Activator))
            {
                string error = context.sgame.ExecuteOrScheduleTriggeredActivation(
                    new SActivationContext(context.sgame, grantee, triggers:Trigger.EnterPlay, starget:grantee),
                    grantedAbility);

                return error;
            }
            return null;
        }

        private CardAbilityData GetSecondaryAbility(CardAbilityData abilityData, int effectIndex)
        {
            if (effectIndex < 0 || effectIndex >= abilityData.effects.Length)
            {
                XDebug.LogWarning("Invalid effect index: {0} for ability: {1} effects.Length: {2}", effectIndex, abilityData, abilityData.effects.Length);
                return null;
            }

            // With no secondary ability set, the attack and health modifier is used, which matches
            // the class note that a grant may change attack or health.
            return abilityData.effects[effectIndex].SecondaryAbility ?? CardAbilityDatabase.Instance.AttackHealthModifier;
        }

        public override void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
        {
            base.PostProcess(cardData, abilityIndex, abilityData, effectIndex);
            CardAbilityData secondaryAbility = GetSecondaryAbility(abilityData, effectIndex);
            if (XDebug.Verify(secondaryAbility != null, "{0}.effect[{1}] GrantAbility has a null secondary ability", cardData.Abilities[abilityIndex], effectIndex))
            {
                // process sub effects of grant ability (at least needed for randomTarget)
                for (int i = 0; i < secondaryAbility.effects.Length; i++)
		        {
                    secondaryAbility.effects[i].Effect.PostProcess(cardData, abilityIndex, secondaryAbility, i);
                }
            }
        }
    }
}
