/*
 * Applies an ability's secondary effect to every matching entity in the game: players, their
 * modifiers, hand, graveyard and library cards, path and power relics, and each team's creatures,
 * lane enchantments and lanes. ActivateHelper first walks each player whose relation the effect
 * flags allow, then each team's lanes around a source lane. Each candidate gets its own
 * sub-context and passes through TryActivateSecondaryEffect. That step checks the optional
 * condition, runs the effect, merges the result and copies the ValueStore back. The first error
 * string stops the walk.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ApplyAllEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyBeing;

        /// <summary>
        /// Applies the secondary effect to one player's assets around a given lane, choosing zones
        /// with the caller's flags. If ExcludeSelf makes the target player the excluded entity, the
        /// method returns null at once and no zone is touched. Unlike activateApplyAllPlayer, it
        /// has no Brand, Path or Power branch, and its lane window is computed from the player
        /// rather than a team.
        /// </summary>
        public static string ActivateApplyAllPlayerAssets(ref SActivationContext context, SPlayer targetPlayer, int lane, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> triggerTags, TargetFlagSet targetFlags, ref ActivationResult activationResult)
        {
            IID exclude = targetFlags.HasFlags(TargetFlag.ExcludeSelf) ? context.sactor.Iid : IID.Invalid;

            if (targetFlags.HasFlags(TargetFlag.Player))
            {
                if (exclude == targetPlayer.Iid)
                {
                    return null;
                }

                string error = activateApplyAllPlayer(ref context, targetPlayer, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Lane))
            {
                // The lane window runs from laneStart inclusive to laneEnd exclusive and is sized
                // by SecondaryTargetMaxRange. Passing false means no per-lane relation check is
                // made.
                SCardAbility.GetRange(targetPlayer, lane, ability.Data.effects[effectIndex].SecondaryTargetMaxRange, out int laneStart, out int laneEnd);
                string error = activateApplyAllLanesInRange(ref context, targetPlayer.Team, lane, laneStart, laneEnd, false, ability, effectIndex, secondaryEffect, triggerTags, targetFlags, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            // The hand, graveyard and library helpers filter with the effect's own
            // secondaryTargetFlags and tags. targetFlags here only decides whether each zone is
            // visited.
            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand | TargetFlag.Card))
            {
                string error = activateApplyAllCardsInHand(ref context, targetPlayer, exclude, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
            {
                string error = activateApplyAllCardsInGraveyard(ref context, targetPlayer, exclude, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary))
            {
                string error = activateApplyAllCardsInLibrary(ref context, targetPlayer, exclude, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            return null;
        }

        /// <summary>
        /// Visits one player's entities in a fixed order: the player, brand/modifier assets, hand,
        /// graveyard, library, path, then power. Each branch runs only when its flag is set, and
        /// the first error ends the walk.
        /// </summary>
        private static string activateApplyAllPlayer(ref SActivationContext context, SPlayer player, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> triggerTags, TargetFlagSet targetFlags, ref ActivationResult activationResult)
        {
            IID exclude = targetFlags.HasFlags(TargetFlag.ExcludeSelf) ? context.sactor.Iid : IID.Invalid;

            if (targetFlags.HasFlags(TargetFlag.Player))
            {
                // An excluded player ends the whole visit here, so none of the later zones are
                // processed.
                if (exclude == player.Iid)
                {
                    return null;
                }

                string error = activateApplyAllPlayer(ref context, player, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlag.Brand))
            {
                string error = activateApplyAllPlayerModifier(ref context, player, exclude, targetFlags, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand | TargetFlag.Card))
            {
                string error = activateApplyAllCardsInHand(ref context, player, exclude, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
            {
                string error = activateApplyAllCardsInGraveyard(ref context, player, exclude, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary))
            {
                string error = activateApplyAllCardsInLibrary(ref context, player, exclude, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            if (targetFlags.HasFlags(TargetFlag.Path))
            {
                // Returning here also skips the Power branch below.
                if (exclude == player.Iid)
                {
                    return null;
                }

                var path = player.Path;

                // A player without a path relic is skipped without an error.
                if (path != null)
                {
                    string error = activateApplyAllPathOrPower(ref context, path, ability, effectIndex, secondaryEffect, ref activationResult);

                    if (error != null)
                    {
                        return error;
                    }
                }
            }

            if (targetFlags.HasFlags(TargetFlag.Power))
            {
                if (exclude == player.Iid)
                {
                    return null;
                }

                var power = player.Power;

                if (power != null)
                {
                    string error = activateApplyAllPathOrPower(ref context, power, ability, effectIndex, secondaryEffect, ref activationResult);

                    if (error != null)
                    {
                        return error;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Decides whether a team's lanes can be hit, based on which of the team's players owns
        /// them. In four-player games, the lanes are walked if either player's relation passes
        /// targetFlags, and then each lane gets its own relation check. Otherwise the primary
        /// player's relation is stored on context and checked once.
        /// </summary>
        private static string activateApplyAllLanes(ref SActivationContext context, STeam team, int lane, SCardAbility ability, int effectIndex, bool secondaryEffect, TargetFlagSet targetFlags, HashSet<string> triggerTags, TargetFlagSet secondaryTargetFlags, ref ActivationResult activationResult)
        {
            if (context.sgame.IsFourPlayer)
            {
                SCardAbility.GetRange(team, lane, ability.Data.effects[effectIndex].SecondaryTargetMaxRange, out int laneStart, out int laneEnd);
                // The team's second player is taken to be at PrimaryPlayerIndex + 1.
                var r1 = context.sgame.GetRelation(team.PrimaryPlayerIndex, context.sactor);
                var r2 = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, context.sactor);
                
                if (targetFlags.CanTargetRelation(r1) || targetFlags.CanTargetRelation(r2))
                {
                    string error = activateApplyAllLanesInRange(ref context, team, lane, laneStart, laneEnd, true, ability, effectIndex, secondaryEffect, triggerTags, secondaryTargetFlags, ref activationResult);
                    
                    if (error != null)
                    {
                        return error;
                    }
                }
            }
            else
            {
                // Setting context.relation here matters, because the range walk copies it into
                // every sub-context it builds.
                context.relation = context.sgame.GetRelation(team.PrimaryPlayerIndex, context.sactor);

                if (targetFlags.CanTargetRelation(context.relation))
                {
                    SCardAbility.GetRange(team, lane, ability.Data.effects[effectIndex].SecondaryTargetMaxRange, out int laneStart, out int laneEnd);
                    return activateApplyAllLanesInRange(ref context, team, lane, laneStart, laneEnd, false, ability, effectIndex, secondaryEffect, triggerTags, secondaryTargetFlags, ref activationResult);
                }
            }

            return null;
        }

        /// <summary>
        /// Walks lanes laneStart through laneEnd - 1. For each lane it tries the creature, then the
        /// lane enchantment, then the lane entity, as far as targetFlags allow.
        /// </summary>
        private static string activateApplyAllLanesInRange(ref SActivationContext context, STeam team, int lane, int laneStart, int laneEnd, bool checkRelation, SCardAbility ability, int effectIndex, bool secondaryEffect, HashSet<string> triggerTags, TargetFlagSet targetFlags, ref ActivationResult activationResult)
        {
            bool excludeSelf = targetFlags.HasFlags(TargetFlag.ExcludeSelf);
            bool targetCreature = targetFlags.HasFlags(TargetFlag.Creature);
            bool targetLaneEnchantment = targetFlags.HasFlags(TargetFlag.LaneEnchantment);
            bool targetLane = targetFlags.HasFlags(TargetFlag.Lane);

            var tags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
            for (int i = laneStart; i < laneEnd; ++i)
            {
                // Lanes closer to the source lane than SecondaryTargetMinRange are skipped. With
                // min range 2 and lane 5, lanes 4, 5 and 6 satisfy |i - 5| < 2 and are passed
                // over. A min range of 0 skips nothing.
                if (ability.Data.effects[effectIndex].SecondaryTargetMinRange > 0 &&
                    XMath.Abs(i - lane) < ability.Data.effects[effectIndex].SecondaryTargetMinRange)
                {
                    continue;
                }

                if (targetCreature)
                {
                    SCreature target = team.GetCreatureFromLane(i);

                    if (target != null)
                    {
                        // Under ExcludeSelf, the creature is skipped if it is the actor, or if the
                        // actor is a lane enchantment in this lane and the creature belongs to the
                        // acting player. It is also skipped on a failed relation check or a tag
                        // mismatch. This continue leaves the whole lane, so its enchantment and
                        // lane entity are not tried.
                        if ((excludeSelf && (target == context.sactor ||
                                (context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment && i == context.sactor.Lane && target.GetPlayerIdx(context.sgame) == context.sgame.ActingPlayer))) ||
                            (checkRelation && !relationCheck(ref context, ability, effectIndex, targetFlags, team, i)) ||
                            !target.HasTags(tags))
                        {
                            continue;
                        }

                        // relationCheck has already written context.relation for this lane, so the
                        // sub-context carries it. srcLane is the actor's lane and dstLane is this
                        // lane's index.
                        var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, target, context.originalTargets, context.relation, context.sactor.Lane, i, context.originalSrcLane, context.originalLane, context.ValueStore);

                        subcontext.Ability = context.Ability;
                        string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                        if (error != null)
                        {
                            return error;
                        }
                    }
                }

                if (targetLaneEnchantment)
                {
                    SLaneEnchantment target = team.GetEnchantmentFromLane(i);

                    if (target != null && (!excludeSelf || target != context.sactor))
                    {
                        // As with creatures, a failed relation check continues the loop and skips
                        // this index's lane entity too.
                        if (checkRelation && !relationCheck(ref context, ability, effectIndex, targetFlags, team, i))
                        {
                            continue;
                        }

                        var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, target, context.originalTargets, context.relation, context.sactor.Lane, i, context.originalSrcLane, context.originalLane, context.ValueStore);
                        
                        subcontext.Ability = context.Ability;
                        string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                        if (error != null)
                        {
                            return error;
                        }
                    }
                }

                if (targetLane)
                {
                    if (!checkRelation || relationCheck(ref context, ability, effectIndex, targetFlags, team, i))
                    {
                        // The lane itself is targeted as the entity from GetLaneEntity, with no
                        // tag filter.
                        var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, team.GetLaneEntity(i), context.originalTargets, context.relation, context.sactor.Lane, i, context.originalSrcLane, context.originalLane, context.ValueStore);
                        subcontext.Ability = context.Ability;
                        string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                        if (error != null)
                        {
                            return error;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves which of the team's players owns a lane, writes that relation into
        /// context.relation, and reports whether targetFlags allows it.
        /// </summary>
        private static bool relationCheck(ref SActivationContext context, SCardAbility ability, int effectIndex, TargetFlagSet targetFlags, STeam team, int lane)
        {
            // Lane index 6 is treated as ranged, so the relations of both team players are
            // considered.
            bool isRanged = lane == 6;

            // Hack: A ranged ability can be opened with a spell, if an ability is applied from such a case we need to catch it here
            if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0 && context.sactor.Lane == 6)
            {
                isRanged = true;
            }

            if (isRanged)
            {
                var r1 = context.sgame.GetRelation(team.PrimaryPlayerIndex, context.sactor);
                var r2 = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, context.sactor);

                // If both relations pass, Owner wins when either one is Owner; otherwise r1 is
                // used. If only one passes, that one is used. If neither passes, context.relation
                // is left unchanged and false is returned.
                if (targetFlags.CanTargetRelation(r1))
                {
                    if (targetFlags.CanTargetRelation(r2))
                    {
                        if (r1 == Relation.Owner || r2 == Relation.Owner)
                        {
                            context.relation = Relation.Owner;
                        }
                        else
                        {
                            context.relation = r1;
                        }

                        return true;
                    }
                    else
                    {
                        context.relation = r1;
                        return true;
                    }
                }
                else if (targetFlags.CanTargetRelation(r2))
                {
                    context.relation = r2;
                    return true;
                }
            }
            else
            {
                // For example, lane 8 maps to PrimaryPlayerIndex + 1 and lane 3 maps to
                // PrimaryPlayerIndex.
                int playerIndex = team.PrimaryPlayerIndex + (lane > 6 ? 1 : 0); // If > 6 is playerIndex + 1
                context.relation = context.sgame.GetRelation(playerIndex, context.sactor);

                if (targetFlags.CanTargetRelation(context.relation))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Targets the player entity itself. Unlike the lane helpers, this sub-context takes no
        /// lane arguments.
        /// </summary>
        private static string activateApplyAllPlayer(ref SActivationContext context, SPlayer player, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, player, context.relation, context.ValueStore);
            subcontext.Ability = context.Ability;
            return TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
        }

        /// <summary>
        /// Walks every player-modifier slot and, within each slot, its SubEntity chain from the top
        /// layer down. The slot index i is passed as the sub-context's lane.
        /// </summary>
        private static string activateApplyAllPlayerModifier(ref SActivationContext context, SPlayer player, IID exclude, TargetFlagSet targetFlags, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            var tags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
            for (int i = 0; i < player.PlayerModifiers.Length; ++i)
            {
                // The chain ends at a null link, at a link without a card, or at a SubEntity that
                // is not an SPlayerModifier, since the as cast then gives null.
                for (var playerModifier = player.PlayerModifiers[i]; playerModifier != null && playerModifier.HasCard; playerModifier = playerModifier.SubEntity as SPlayerModifier)
                {
                    // shift assets are sometimes layered, and we want to ignore the lower layer here and only clobber the top-most shift asset.
                    // need to CHECK ISN'T FOR SELF as sometimes we enchant an asset to itself. The exclude check
                    // is done recursively as we descend the subentity chain.
                    if ((playerModifier.Iid == exclude) || !playerModifier.HasCard)
                    {
                        break;
                    }

                    if (playerModifier.HasTags(tags) && targetFlags.CanTargetType(TargetZone.InPlay, playerModifier.CardData.ActionTargetType))
                    {
                        var cardData = playerModifier.CardData;

                        // Even when CanTargetType passes, artifacts need the PlayerModifier flag
                        // and brands need the Brand flag. continue moves on to the next layer of
                        // the chain.
                        if (cardData.type == CardType.Artifact && !targetFlags.HasFlags(TargetFlag.PlayerModifier))
                            continue;
                        if (cardData.type == CardType.Brand && !targetFlags.HasFlags(TargetFlag.Brand))
                            continue;

                        SActivationContext subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, playerModifier, context.originalTargets, context.relation, context.sactor.Lane, i, context.originalSrcLane, context.originalLane, context.ValueStore);
                        subcontext.Ability = context.Ability;

                        string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                        if (error != null)
                        {
                            return error;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Applies to each hand card other than the excluded one whose tags match and whose type
        /// secondaryTargetFlags allows from the Hand zone. srcLane and dstLane are copied from the
        /// context unchanged.
        /// </summary>
        private static string activateApplyAllCardsInHand(ref SActivationContext context, SPlayer player, IID exclude, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            var tags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
            TargetFlagSet targetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;

            // Make a copy to avoid system exception: Collection was modified
            var cards = new List<SCard>(player.hand);

            foreach (var card in cards)
            {
                if (card.Iid == exclude)
                {
                    continue;
                }

                if (card.HasTags(tags) && targetFlags.CanTargetType(TargetZone.Hand, card.CardData.ActionTargetType))
                {
                    var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, card, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
                    subcontext.Ability = context.Ability;

                    string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                    if (error != null)
                    {
                        return error;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works like the hand walk, but for graveyard cards, with CanTargetType checked against
        /// the Graveyard zone.
        /// </summary>
        private static string activateApplyAllCardsInGraveyard(ref SActivationContext context, SPlayer player, IID exclude, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            var tags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
            TargetFlagSet targetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;

            // Make a copy to avoid system exception: Collection was modified
            var cards = new List<SCard>(player.Graveyard.Cards);

            foreach (var card in cards)
            {
                if (card.Iid == exclude)
                {
                    continue;
                }

                if (card.HasTags(tags) && targetFlags.CanTargetType(TargetZone.Graveyard, card.CardData.ActionTargetType))
                {
                    var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, card, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
                    subcontext.Ability = context.Ability;

                    string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                    if (error != null)
                    {
                        return error;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Library cards are filtered by index in a first pass and activated in a second. The type
        /// check here calls CanTargetType without a zone argument.
        /// </summary>
        private static string activateApplyAllCardsInLibrary(ref SActivationContext context, SPlayer player, IID exclude, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            var tags = ability.Data.effects[effectIndex].secondaryEffectTargetTags;
            TargetFlagSet targetFlags = ability.Data.effects[effectIndex].secondaryTargetFlags;

            // Make a copy to avoid system exception: Collection was modified
            var cards = new List<SLibCardEntity>();

            for (int i = 0; i < player.library.Count; ++i)
            {
                var card = player.library.GetLibCardEntity(i);
                if (card.Iid == exclude)
                {
                    continue;
                }

                if (card.HasTags(tags) && targetFlags.CanTargetType(card.CardData.ActionTargetType))
                {
                    cards.Add(card);
                }
            }

            foreach (var card in cards)
            {
                var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, card, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
                subcontext.Ability = context.Ability;

                string error = TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);

                if (error != null)
                {
                    return error;
                }
            }

            return null;
        }

        /// <summary>
        /// Shared by the Path and Power branches, with the relic as the target.
        /// </summary>
        private static string activateApplyAllPathOrPower(ref SActivationContext context, SRelic path, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            var subcontext = new SActivationContext(context.sgame, context.sactor, context.triggers, path, context.originalTargets, context.relation, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore);
            subcontext.Ability = context.Ability;
            return TryActivateSecondaryEffect(ref subcontext, ref context, ability, effectIndex, secondaryEffect, ref activationResult);
        }

        /// <summary>
        /// Runs the effect on one target when there is no secondary condition or the condition
        /// evaluates non-zero against the sub-context. On success, the sub-result type is merged
        /// into the running result and the ValueStore is copied back, so later targets see values
        /// written by earlier ones. A skipped target changes nothing and returns null.
        /// </summary>
        private static string TryActivateSecondaryEffect(ref SActivationContext subcontext, ref SActivationContext context, SCardAbility ability, int effectIndex, bool secondaryEffect, ref ActivationResult activationResult)
        {
            if (ability.Data.effects[effectIndex].SecondaryConditionEval == null ||
                    ability.Data.effects[effectIndex].SecondaryConditionEval.Evaluate(ref subcontext) != 0)
            {
                var subresult = SCardAbility.ActivateWithFx(ref subcontext, ability, effectIndex, secondaryEffect);
                if (subresult.Error != null)
                {
                    return subresult.Error;
                }
                MergeStealthActivationResult(ref activationResult, subresult.Type);
                context.ValueStore = subcontext.ValueStore;
            }

            return null;
        }

        /// <summary>
        /// Picks the lane that the lane window centers on, starting from context.dstLane. It uses
        /// the actor's lane when the flags target the activator lane, or when an Activate trigger
        /// fires on a creature actor. Otherwise it uses the target's lane when the flags target the
        /// target lane, the target has a type, and its lane is not negative.
        /// </summary>
        private static int getSourceLane(ref SActivationContext context, TargetFlagSet targetFlags)
        {
            int srcLane = context.dstLane;
            if (targetFlags.TargetsActivatorLane || (context.triggers.HasTrigger(Trigger.Activate) &&
                context.sactor.ActionTargetType == ActionTarget.Type.Creature))
            {
                srcLane = context.sactor.Lane;
            }
            else if (targetFlags.TargetsTargetLane && context.STarget.ActionTargetType != ActionTarget.Type.None && context.STarget.Lane >= 0)
            {
                srcLane = context.STarget.Lane;
            }

            return srcLane;
        }

        /// <summary>
        /// The entry point, which requires a configured secondary effect. Players are visited
        /// first, then team lanes, all on one copied sub-context whose ValueStore is copied back
        /// into context after each player and each team. effectTargetFlags choose which relations
        /// and lanes are reached; secondaryTargetFlags choose which entity kinds are hit within
        /// them.
        /// </summary>
        public static ActivationResult ActivateHelper(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];

            if (effectData.secondaryEffectType == CardEffect.Type.None ||
                effectData.SecondaryEffect == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate ApplyAllEffect: missing secondary effect");
            }

            TargetFlagSet targetFlags = effectData.effectTargetFlags;
            var subcontext = new SActivationContext(context);
            int srcLane = getSourceLane(ref subcontext, targetFlags);

            // Once a "success" result comes out, the result becomes sticky and will remain as such for the rest of the function
            var activationResult = new ActivationResult(ActivationResultType.NoTargets);
            InitializeActivationResultStealth(ref activationResult, context.sactor, ability);

            foreach (var player in context.sgame.players)
            {
                // The relation is written into the shared sub-context before the check, so the
                // player walk passes it to every target under this player.
                subcontext.relation = context.sgame.GetRelation(context.sactor, player);

                if (targetFlags.CanTargetRelation(subcontext.relation))
                {
                    string error = activateApplyAllPlayer(ref subcontext, player, ability, effectIndex, true, effectData.effectTargetTags, effectData.secondaryTargetFlags, ref activationResult);
                    
                    if (error != null)
                    {
                        // An error aborts with an Error result. Effects already applied to earlier
                        // targets are not undone here.
                        return new ActivationResult(ActivationResultType.Error, error);
                    }

                    context.ValueStore = subcontext.ValueStore;
                }
            }

            foreach (var team in context.sgame.teams)
            {
                // srcLane is computed once from the original context and serves as the center for
                // every team.
                string error = activateApplyAllLanes(ref subcontext, team, srcLane, ability, effectIndex, true, targetFlags, effectData.effectTargetTags, effectData.secondaryTargetFlags, ref activationResult);
                
                if (error != null)
                {
                    return new ActivationResult(ActivationResultType.Error, error);
                }

                context.ValueStore = subcontext.ValueStore;
            }

            return activationResult;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return ActivateHelper(ref context, ability, effectIndex);
        }
    }
}
