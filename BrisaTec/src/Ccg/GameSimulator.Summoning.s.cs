/*
 * Applies four kinds of player action to the simulated game: activating a creature's ability,
 * summoning a creature from hand, casting a lane enchantment, and declaring an attack. It also
 * holds the data-side handling for a creature's death and an enchantment's destruction. Each Apply
 * method checks the action in a fixed order and returns an error string on the first failed check,
 * or null on success. It then pays costs, queues timed presentation entries, and fires ability
 * triggers. Each presentation callback captures ids and values copied at queue time and looks the
 * view objects up again when it runs. Summon and enchant each share one Common path between an
 * in-turn entry, which resolves the player from the action, and an out-of-turn entry, which
 * receives the player directly.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
		/// <summary>
		/// Handles building parameters for, and applying an ability activation from a CreatureAction
		/// </summary>
		/// <param name="sgame"></param>
		/// <param name="screature"></param>
		/// <param name="action"></param>
		private static string ApplyActivateCreatureAbilityAction(SGame sgame, SPlayer activatingPlayer, SCreature screature, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			// Validate the creature action

			// Find the ability index
			if (screature == null)
			{
				// A null creature is rejected before anything reads its abilities.
				return "invalid ActivateAbility action: invalid creature";
			}

			// action.value0 is used as an index into the array GetAbilities builds from the
			// creature's card data, so the same index must be used for lookup, the permission
			// check and the trigger.
			SCardAbility[] abilities = screature.Abilities.GetAbilities(screature.CardData);
			// value0 is unsigned, so one comparison against the length rejects every bad index.
			// With 3 abilities, 0 to 2 pass and 3 fails. Because the index is below an int length,
			// the int cast on the following lines cannot overflow.
			if (action.value0 >= (ulong)abilities.Length)
			{
				return "invalid ActivateAbility action: invalid ability index";
			}
			SCardAbility activatedAbility = abilities[action.value0];
			var abilityData = activatedAbility.Data;
			int abilityIndex = (int)action.value0;

			if (!screature.CanActivateAbility(sgame, activatingPlayer, abilities[action.value0], (int)action.value0, false))
			{
				return "invalid ActivateAbility action: creature cannot activate ability";
			}

			// Resolve targets
			ISEntity[] targets = GetEntitiesFromActionTargets(sgame, action.targets);
			// A null result, or a result whose length differs from the action's target count, is
			// treated as at least one target that could not be resolved.
			if (targets == null || targets.Length != action.targets.Length)
			{
				return "invalid ActivateAbility action: unable to resolve target";
			}

			//------------------------------------------------------------------------------------------
			// Trigger mechanics
			//------------------------------------------------------------------------------------------
			screature.TryRevealStealthAndPresent(sgame, presentation);
			if (presentation.IsActive)
			{
				// The wind-up animation runs for the UI attack wind-up time plus half a second.
				// For example, a 0.4 wind-up gives 0.9 seconds.
				float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackWindUpTime + 0.5f;
				presentation.DebugDesc = "ApplyActivateAbilityAction";

				// Only the id is captured, so the queued callback fetches the view Creature at
				// play time and does nothing if the creature no longer exists.
				IID creatureIid = screature.Iid;
				presentation.Block(activatingPlayer.Iid, PresentationChannel.ManaBar, 0f, 0.1f);
				presentation.Sequence(creatureIid, PresentationChannel.Position, 0f, animLength, () =>
				{
					var creature = GameController.Instance.GetObject<Creature>(creatureIid);
					if (creature != null)
					{
						creature.BeginActivateAbility(abilityData, targets, isLocalUIAction);
					}
				});

				// Advances presentation time past the wind-up so that entries queued by the
				// ability's triggers start after it.
				presentation.IncrementCurrentTime(animLength);
			}

			ACTargets acTargets;
			int targetLane;

			// targets cannot be null here because of the earlier check. An empty target list
			// becomes a single NullSEntity with target lane -1, and otherwise the first target's
			// lane stands for the whole group.
			if (targets != null && targets.Length > 0)
			{
				acTargets = new ACTargets(targets);
				targetLane = targets[0].Lane;
			}
			else
			{
				acTargets = new ACTargets(NullSEntity.Instance);
				targetLane = -1;
			}

			// The same target set fills both target slots, and the creature's lane and the target
			// lane are each passed twice.
			SActivationContext context = new SActivationContext(
				sgame,
				screature,
				Trigger.Activate,
				acTargets,
				acTargets,
				screature.Lane,
				targetLane,
				screature.Lane,
				targetLane);

			// The action's value store is copied before costs are paid and the ability is
			// triggered, because both receive this context.
			CopyActionValueStoreToContext(action, ref context);

			// The player's cost is paid before the creature's cost. Both results only go to
			// XDebug.Verify, and the method goes on whatever they return.
			XDebug.Verify(activatingPlayer.PayAbilityCost(sgame, screature, activatedAbility, ref context));
			XDebug.Verify(screature.PayAbilityCost(sgame, activatingPlayer, activatedAbility));
			// Leftover, zero health creatures are supposed to be dead on the next scheduler pop.  But since we're not allowing the next scheduler pop to fire function,
			// we'll handle this one inline.
			if (screature.CurHealth <= 0)
			{
				KillCreature(sgame, screature);
			}

			// The ability is triggered by the same index that was validated above.
			// removeAfterTrigger is read later to decide whether the ability is stripped from the
			// creature.
			string error = screature.scard.abilities.TriggerAbility(screature.CardData, context, abilityIndex, out bool removeAfterTrigger);
			if (error != null)
			{
				return "invalid ActivateAbility action: " + error;
			}

			//------------------------------------------------------------------------------------------
			// Play end animation
			//------------------------------------------------------------------------------------------
			if (presentation.IsActive && screature.IsAlive && screature.IsInPlay(sgame))
			{
				// The end animation is queued only while the creature is alive and in play after
				// the ability has resolved. Flags and a clone of the abilities are snapshotted
				// now, so the view receives the post-ability state.
				IID creatureIid = screature.Iid;
				float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackUnwindTime;
				var flags = screature.flags;
				var abilitiesClone = screature.Abilities.Clone();

				// A zero-length block on the card's Property channel, placed ahead of the position
				// sequence for the creature.
				presentation.Block(screature.scard.Iid, PresentationChannel.Property, 0f, 0f);
				presentation.Sequence(creatureIid, PresentationChannel.Position, 0f, animLength, () =>
				{
					var creature = GameController.Instance.GetObject<Creature>(creatureIid);
					if (creature != null)
					{
						creature.EndActivateAbility(animLength);
						creature.Flags = flags;
						creature.OverwriteAbilities(abilitiesClone);
						TutorialController.OnAbility(creature);
					}
				});
			}

			if (removeAfterTrigger)
			{
				// The ability is removed with the same context and with the Source recorded on the
				// activated ability.
				screature.RemoveAbility(ref context, abilityData, activatedAbility.Source);
			}

			// Reached only when activation succeeded, so a failed action leaves the soft end-turn
			// state alone.
			cancelSoftEndTurn(sgame, activatingPlayer, presentation);
			return null;
		}

		/// <summary>
		/// Handles Summoning creatures
		/// </summary>
		/// <param name="sgame"></param>
		private static string ApplySummonAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			// Get the player
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			// A null result from GetActingPlayerAndCheckTurn rejects the action before any shared
			// work runs.
			if (splayer == null)
			{
				return "invalid Summon action: invalid acting player";
			}

			return ApplySummonActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// Unlike ApplySummonAction, this entry does not resolve the player or check the turn from
		/// the action; the caller supplies the player. Both entries then share
		/// ApplySummonActionCommon.
		/// </summary>
		public static string ApplySummonOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (splayer == null)
			{
				return "invalid SummonOutOfTurn action: invalid acting player";
			}

			return ApplySummonActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// The checks run in this order: player, team, card, presence in hand, cost and creature
		/// type, lane control, then lane vacancy. After that the card leaves the hand, PreEnterPlay
		/// fires, the cost is paid, the animation is queued, PlayCard fires, and the creature is
		/// built by SummonCreature.
		/// </summary>
		private static string ApplySummonActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			// Get the player
			if (splayer == null)
			{
				return "invalid Summon action: invalid acting player";
			}

			// Get the team
			STeam steam = sgame.GetTeam(splayer.TeamIndex);
			if (steam == null)
			{
				return "invalid Summon action: invalid team";
			}

			// Resolve the card to summon
			SCard scard = GetTargetCard(splayer, action.actor, true);
			if (scard == null)
			{
				return "invalid Summon action: invalid card";
			}

			// The hand position is kept because it is passed to the PreEnterPlay context after the
			// card has already left the hand.
			int index = splayer.GetIndexInHand(scard);
			if (index < 0)
			{
				XDebug.Log("Error: invalid Summon action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
				return "invalid Summon action: card is not in hand";
			}

			// Check castability
			if (!splayer.CanPayCastingCost(scard) || scard.CardData.type != CardType.Creature)
			{
				return "invalid Summon action: cannot cast card";
			}

			// Get the target lane
			int? laneOrNone = GetTargetLaneIdx(splayer, action.Target);
			// GetTargetLaneIdx returns a nullable lane. A missing lane and a lane this player may
			// not control are both rejected with the same message.
			if (!laneOrNone.HasValue || !steam.CanControl(sgame, splayer.Index, laneOrNone.Value))
			{
				return "invalid Summon action: invalid target lane";
			}

			// Summoning never replaces a creature. Any occupant rejects the action, unlike lane
			// enchantments, which can clobber an existing one.
			if (steam.GetCreatureFromLane(laneOrNone.Value) != null)
			{
				return "invalid Summon action: target lane occupied";
			}
			int lane = laneOrNone.Value;

			// The card leaves the hand before PreEnterPlay triggers fire, so those triggers see it
			// out of the hand while the context still carries its former index.
			splayer.TryRemoveCardFromHand(scard);

			//------------------------------------------------------------------------------------------
			// Trigger mechanics
			//------------------------------------------------------------------------------------------
			string error = SAbilities.TriggerAbilities(new SActivationContext(
				sgame,
				scard,
				Trigger.PreEnterPlay,
				scard,
				index,
				lane));
			if (error != null)
			{
				return "invalid PreEnterPlay TriggerAbilities action: " + error;
			}

			scard.InitializeAbilityRevealForCreatureSummon(sgame);
			// This PlayCard context is used to pay the casting cost and is then triggered later,
			// after the presentation has been queued.
			SActivationContext context = new SActivationContext(sgame, scard, Trigger.PlayCard, splayer);
			splayer.PayCastingCost(sgame, scard, ref context);

			// The id is generated before any animation, so the summon's all-channel block and the
			// creature built later by SummonCreature share it.
			IID actorId = sgame.GenerateIID();
			if (presentation.IsActive)
			{
				//------------------------------------------------------------------------------------------
				// Play Post activation animation
				//------------------------------------------------------------------------------------------
				// The card moves up a bit then hovers while the card pops up on top of the screen
				presentation.DebugDesc = "ApplySummonAction";
				// Every value the callback needs is copied into locals now, so the view shows the
				// card as it is at this point and not as later simulation steps change it.
				int playerIndex = splayer.Index;
				IID cardIid = scard.Iid;
				var cardData = scard.CardData;
				int targetLane = laneOrNone.Value;
				int laneLine = scard.GetLaneLine();
				uint revealed = scard.revealed;
				uint revealedStealth = scard.revealedStealth;
				var abilities = scard.Abilities.Clone();
				// The reveal icon shows only for a stealth card whose stealth reveal flags already
				// include the opposing team.
				bool showRevealIcon = scard.HasStealth && SPlayer.IsRevealedToOpposingTeam(sgame, revealedStealth, playerIndex);

				GameDatabase.UIData uiData = GlobalSingleton<GameDatabase>.Instance.uiData;
				float pauseTime = uiData.CreatureSummonDisplayPauseTime;
				float summonToDisplayTarget = uiData.CreatureSummonToDisplayTargetTime;
				// Total time is travel to the display spot, plus the pause, plus travel to the
				// battle mat, plus the delay. For example, 0.3 + 0.5 + 0.4 + 0.2 gives 1.4
				// seconds.
				float totalAnimTime = summonToDisplayTarget + pauseTime + uiData.CreatureSummonToBattleMat + uiData.CreatureSummonDelay;

				// The local player's own summon uses the local timings and does not block the
				// focus card. A remote summon blocks the player's FocusCard channel from the
				// moment the card reaches the display spot until the pause ends.
				if (isLocalUIAction)
				{
					summonToDisplayTarget = uiData.CreatureSummonLocalToDisplayTargetTime;
					pauseTime = uiData.CreatureSummonLocalDisplayPauseTime;
					totalAnimTime = summonToDisplayTarget + pauseTime + uiData.CreatureSummonToBattleMat + uiData.CreatureSummonDelay;
				}
				else
				{
					presentation.Block(splayer.Iid, PresentationChannel.FocusCard, summonToDisplayTarget, pauseTime);
				}

				// The all-channel block on the new actor id spans the whole summon animation, so
				// anything addressed to the creature waits for it.
				presentation.Block(actorId, PresentationChannel.All, 0f, totalAnimTime);
				presentation.Sequence(scard.Iid, PresentationChannel.All, 0f, () =>
				{
					Player player = GameController.GetPlayer(playerIndex);
					Card card = GameController.Instance.GetObject<Card>(cardIid);
					if (XDebug.Verify(player != null && card != null))
					{
						card.PrepareToCastOrBurn();
						player.Hand.Remove(card);
						card.SetData(cardData);
						card.OverwriteAbilities(abilities);
						card.SetReveal(revealed, revealedStealth, showRevealIcon);
						card.Summon(player.GetLaneByIndex(targetLane), laneLine, isLocalUIAction);
					}
				});

				// Later entries, such as the creature release queued in SummonCreature, start
				// after the full card animation.
				presentation.SetCurrentTime(totalAnimTime);
			}
			else if(sgame.IsPopulateOnReload)
			{
				// With no active presentation during a reload, the card is recorded straight into
				// the InPlay tracked zone instead of being animated.
				GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
			}

			// PlayCard triggers fire only after the cost is paid and the card animation is queued.
			error = SAbilities.TriggerAbilities(context);
			if (error != null)
			{
				return "invalid TriggerAbilities action: " + error;
			}

			ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

			//------------------------------------------------------------------------------------------
			// Build resulting creature
			//------------------------------------------------------------------------------------------
			error = SummonCreature(sgame, actorId, scard, splayer, lane, presentation);
			if (error != null)
			{
				// Errors from SummonCreature are returned as they are, with no summon prefix
				// added.
				return error;
			}

			cancelSoftEndTurn(sgame, splayer, presentation);

			return null;
		}

		/// <summary>
		/// Builds and places a creature for a card. It checks the card type, the team and the lane
		/// range. It does not itself check that the lane is empty; ApplySummonActionCommon does
		/// that before calling it.
		/// </summary>
		public static string SummonCreature(SGame sgame, IID creatureIid, SCard scard, SPlayer splayer, int laneIdx, Presentation presentation)
		{
			// Is a creature?
			if (scard.CardData.type != CardType.Creature)
			{
				return "invalid creature scard";
			}
			// Get the team
			STeam steam = sgame.GetTeam(splayer.TeamIndex);
			if (steam == null)
			{
				return "invalid Summon action: invalid team";
			}

			// check for valid lane
			splayer.GetLaneIndexes(out int lowLaneIdx, out int highLaneIdx);
			// Both bounds are inclusive. With lanes 0 to 2, index 2 is accepted and index 3 is
			// rejected.
			if (laneIdx < lowLaneIdx || laneIdx > highLaneIdx)
			{
				return "invalid lane index";
			}

			// Summon the creature
			SCreature screature = new SCreature(sgame, creatureIid, scard, steam.TeamIndex);
			// The entering flag and the per-turn creation count are set before the creature is
			// added to its lane and before any trigger fires.
			screature.IsEnteringPlay = true;
			splayer.CreaturesCreatedThisTurnCount++;

			steam.AddCreatureToLane(screature, laneIdx);

			//------------------------------------------------------------------------------------------
			// Create and play the lane enter animation
			//------------------------------------------------------------------------------------------

			if (presentation.IsActive)
			{
				// Merges child presentation entries before the release sequence is queued.
				presentation.MergeChildren();

				int playerIndex = splayer.Index;
				IID cardIid = scard.Iid;
				int laneLine = screature.GetLaneLine();
				// Only the flag bits in PresentMask are passed to the view.
				SCreature.CreatureFlags flags = screature.flags & SCreature.CreatureFlags.PresentMask;
				Creature.PresentationFlag presentationFlags = screature.GetPresentationFlags(sgame);
				ushort standardActions = screature.StandardActions;
				ushort moveActions = screature.MoveActions;
				int attack = screature.Attack;
				int curHealth = screature.CurHealth;
				int maxHealth = screature.MaxHealth;

				TutorialController.OnSummonBegin();

				float fDuration = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureSummonRelease;
				// The release runs for CreatureSummonRelease seconds on the creature's id, after
				// the time the summon path has already advanced to.
				presentation.Sequence(creatureIid, PresentationChannel.All, 0f, fDuration, () =>
				{
					Player player = GameController.GetPlayer(playerIndex);
					Lane lane = player.GetLaneByIndex(laneIdx);
					Card card = GameController.Instance.GetObject<Card>(cardIid);

					if (XDebug.Verify(player != null) && XDebug.Verify(card != null) && XDebug.Verify(lane != null))
					{
						var creature = player.Summon(creatureIid, card, lane, laneLine, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth);
						if (XDebug.Verify(creature != null) && XDebug.Verify(creature.CardDataOrStealthCardData != null))
						{
							FxUtil.Play(creature.CardDataOrStealthCardData.AwakenFx, creature);
						}
						TutorialController.OnSummonEnd(player, creature);
					}
				});
			}

			//------------------------------------------------------------------------------------------
			// Trigger mechanics
			//------------------------------------------------------------------------------------------
			string error = SAbilities.TriggerAbilities(new SActivationContext(
				sgame,
				screature,
				new TriggerSet(Trigger.Summon, Trigger.EnterPlay),
				screature));

			// Summon and EnterPlay fire as one trigger set, with the creature as both source and
			// target.
			if (error != null)
			{
				return "invalid TriggerAbilities action: " + error;
			}
			// FinalizeEnterPlay is queued rather than run here, so it runs when the game's trigger
			// queue reaches it.
			sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));

			if (presentation.IsActive)
			{
				presentation.MergeChildren();
			}

			// The scenario Summon event fires last, after triggers and scheduling.
			ScenarioScript.FireEvent(GameScriptContext.Summon(sgame, scard, screature, presentation));

			return null;
		}



		//------------------------------------------------------------------------------------------
		// ApplyEnchantLaneAction
		//------------------------------------------------------------------------------------------
		/// <summary>
		/// Handles casting enchantments on lanes
		/// </summary>
		/// <param name="sgame"></param>
		private static string ApplyEnchantLaneAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			// Get the player
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			// A null result from GetActingPlayerAndCheckTurn rejects the action before any shared
			// work runs.
			if (splayer == null)
			{
				return "invalid enchant lane action: invalid acting player";
			}

			return ApplyEnchantLaneActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// This entry takes the player from the caller instead of from the action. Both entries
		/// share ApplyEnchantLaneActionCommon.
		/// </summary>
		public static string ApplyEnchantLaneOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (splayer == null)
			{
				return "invalid enchant lane action: invalid acting player";
			}
			return ApplyEnchantLaneActionCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// This follows the summon path, but requires a LaneEnchantment card and may replace an
		/// enchantment already in the lane under the clobber rules below.
		/// </summary>
		private static string ApplyEnchantLaneActionCommon(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			// Get the player
			if (splayer == null)
			{
				return "invalid enchant lane action: invalid acting player";
			}

			// Get the team
			STeam steam = sgame.GetTeam(splayer.TeamIndex);
			if (steam == null)
			{
				return "invalid enchant lane action: invalid team";
			}

			// Resolve the card to cast
			SCard scard = GetTargetCard(splayer, action.actor, true);
			if (scard == null)
			{
				return "invalid enchant lane action: invalid card";
			}

			if (splayer.GetIndexInHand(scard) < 0)
			{
				XDebug.Log("Error: invalid EnchantLane action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
				return "invalid EnchantLane action: card is not in hand";
			}

			// Check castability
			if (!splayer.CanPayCastingCost(scard) || scard.CardData.type != CardType.LaneEnchantment)
			{
				return "invalid enchant lane action: cannot cast card";
			}

			// Get the target lane
			int? laneOrNone = GetTargetLaneIdx(splayer, action.Target);
			if (!laneOrNone.HasValue || !steam.CanControl(sgame, splayer.Index, laneOrNone.Value))
			{
				return "invalid enchant lane action: invalid target lane";
			}

			// An occupied lane can be overwritten freely when the player has
			// AllowEnchantmentClobber. Otherwise the card's clobber tags must share at least one
			// tag with the existing enchantment's tags.
			SLaneEnchantment existingSLaneEnchantment = steam.GetEnchantmentFromLane(laneOrNone.Value);
			if (existingSLaneEnchantment != null)
			{
				if (!splayer.AllowEnchantmentClobber)	// Card effects shouldn't be able to cheat their way around clobbering taboos.
				{
					// AllowClobberTags to pass argument
					HashSet<String> cardAllowClobberTags = scard.AllowClobberTags;
					// A card with no clobber tag set can never replace an existing enchantment
					// unless the player flag allows it.
					if (cardAllowClobberTags == null)
					{
						return "invalid enchant lane action: target lane occupied";
					}

					// Get existing SLaneEnchantment tags.
					HashSet<String> existingSLaneEnchantmentTags = existingSLaneEnchantment.Tags;
					if (existingSLaneEnchantmentTags == null)
					{
						return "invalid enchant lane action: cannot clobber lane enchantment without tags";
					}

					// Compare the intersection of cardAllowClobberTags and existingSLaneEnchantmentTags.
					if (!cardAllowClobberTags.Overlaps(existingSLaneEnchantmentTags))
					{
						return "invalid enchant lane action: clobber tag mismatch";
					}
				}
			}

			// The card leaves the hand and is revealed to everyone before the cost is paid.
			splayer.TryRemoveCardFromHand(scard);
			scard.RevealAll(sgame);

			//------------------------------------------------------------------------------------------
			// Activate the Cast - Pay the cost
			//------------------------------------------------------------------------------------------
			SActivationContext context = new SActivationContext(sgame, scard, Trigger.PlayCard, splayer);
			splayer.PayCastingCost(sgame, scard, ref context);

			IID actorId = sgame.GenerateIID();
			if (presentation.IsActive)
			{
				//------------------------------------------------------------------------------------------
				// Card Cast / Burn Animation
				//------------------------------------------------------------------------------------------
				presentation.MergeChildren();
				presentation.DebugDesc = "ApplyEnchantLaneAction";
				int playerIndex = splayer.Index;
				IID cardIid = scard.Iid;
				var cardData = scard.CardData;
				int targetLane = laneOrNone.Value;
				uint revealed = scard.revealed;
				uint revealedStealth = scard.revealedStealth;

				// The animation runs 1.5 seconds, or 1 second for the local player's own action. A
				// remote cast also blocks the player's focus card from 0.6 seconds for 1.3
				// seconds.
				float duration = 1.5f;
				if (isLocalUIAction)
				{
					duration = 1f;
				}
				else
				{
					presentation.Block(splayer.Iid, PresentationChannel.FocusCard, 0.6f, 1.3f);
				}
				presentation.Block(actorId, PresentationChannel.All, 0f, duration);
				presentation.Sequence(scard.Iid, PresentationChannel.Position, 0f, duration,() =>
				{
					Player player = GameController.GetPlayer(playerIndex);
					Card card = GameController.Instance.GetObject<Card>(cardIid);

					if (XDebug.Verify(player != null && card != null))
					{
						card.PrepareToCastOrBurn();
						player.Hand.Remove(card);
						card.SetReveal(revealed, revealedStealth, false);
						card.SetData(cardData);
						card.Enchant(player.GetLaneByIndex(targetLane), duration, isLocalUIAction);
					}
				});

				// Moves presentation time to the end of the cast animation, so EnchantLane's
				// entries follow it.
				presentation.SetCurrentTime(duration);
			}
			else if (sgame.IsPopulateOnReload)
			{
				GameController.TrackCard(scard.owner, splayer.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.InPlay);
			}

			string error = SAbilities.TriggerAbilities(context);
			if (error != null)
			{
				// On a trigger failure the queued presentation is cancelled before the error is
				// returned.
				presentation.Cancel();
				return "invalid enchant lane action - TriggerAbilities(CastSpell): " + error;
			}

			// EnchantLane places the enchantment and fires its triggers. Its errors are reported
			// under the EnterPlay label.
			error = EnchantLane(sgame, actorId, scard, splayer, laneOrNone.Value);
			if (error != null)
			{
				presentation.Cancel();
				return "invalid enchant lane action - TriggerAbilities(EnterPlay): " + error;
			}

			// On this path the soft end-turn cancel runs before the scenario PlayCard event, the
			// reverse of the summon path.
			cancelSoftEndTurn(sgame, splayer, presentation);

			ScenarioScript.FireEvent(GameScriptContext.PlayCard(sgame, splayer, scard, presentation));

			return null;
		}

		/// <summary>
		/// Places a lane enchantment. Any enchantment already in the lane is destroyed through
		/// SimulateDestroyEnchantment first, so its LeavePlay and Death triggers fire before the
		/// new one exists.
		/// </summary>
		public static string EnchantLane(SGame sgame, IID enchantmentIid, SCard scard, SPlayer splayer, int laneIdx)
		{
			// check for valid lane
			splayer.GetLaneIndexes(out int lowLaneIdx, out int highLaneIdx);
			if (laneIdx < lowLaneIdx || laneIdx > highLaneIdx)
			{
				return "invalid lane index";
			}

			// Get the team
			STeam steam = sgame.GetTeam(splayer.TeamIndex);
			if (steam == null)
			{
				return "invalid enchant action: invalid team";
			}

			var existingSCreature = steam.GetCreatureFromLane(laneIdx);

			var existingSLaneEnchantment = steam.GetEnchantmentFromLane(laneIdx);
			if (existingSLaneEnchantment != null)
			{
				SimulateDestroyEnchantment(sgame, existingSLaneEnchantment);
			}

			// Generate the new lane enchantment.
			SLaneEnchantment slane = new SLaneEnchantment(sgame, enchantmentIid, scard, steam.TeamIndex);
			steam.AddEnchantmentToLane(slane, laneIdx);

			//------------------------------------------------------------------------------------------
			// Create and play the lane enter animation
			//------------------------------------------------------------------------------------------
			if (sgame.IsPresentation)
			{
				// This method builds its own Presentation instead of receiving one, and disposes
				// it at the end of the block.
				using (var presentation = new Presentation("GameSimulator.EnchantLane"))
				{
					// The replaced enchantment's id, cloned abilities and ephemeral flag are
					// captured for the fade-out callback.
					SAbilities existingSLaneEnchantmentAbilities = default;
					IID existingSEnchantmentIid = IID.Invalid;
					bool existingSLaneEnchantmentEphemeral = false;
					if (existingSLaneEnchantment != null)
					{
						existingSEnchantmentIid = existingSLaneEnchantment.Iid;
						existingSLaneEnchantmentAbilities = existingSLaneEnchantment.Abilities.Clone();
						existingSLaneEnchantmentEphemeral = existingSLaneEnchantment.IsEphemeral;
					}

					int playerIndex = splayer.Index;
					IID cardIid = scard.Iid;

					float fPause = GlobalSingleton<GameDatabase>.Instance.uiData.LaneEnchFadePeriod;
					presentation.Block(cardIid, PresentationChannel.Position, 0f, 0.1f);
					// The first entry lowers the old enchantment's sorting order by one, so the
					// new art draws above it, and then creates the new enchantment in the view.
					presentation.Sequence(enchantmentIid, 0f, fPause, () =>
					{
						if (existingSEnchantmentIid.IsValid)
						{
							var existingEnchantment = GameController.Instance.GetObject<LaneEnchantment>(existingSEnchantmentIid);
							if (existingEnchantment != null)
							{
								existingEnchantment.art.sortingOrder -= 1;
							}
						}

						Player player = GameController.GetPlayer(splayer.Index);
						Card card = GameController.Instance.GetObject<Card>(cardIid);
						Lane lane = player.GetLaneByIndex(laneIdx);

						if (XDebug.Verify(player != null) && XDebug.Verify(card != null) && XDebug.Verify(lane != null))
						{
							player.Enchant(enchantmentIid, card, lane);
						}
					});
					if (existingSEnchantmentIid.IsValid)
					{
						// Fade out
						presentation.Sequence(existingSEnchantmentIid, fPause, (fPause * 2f) + 0.1f, () =>
						{
							var existingEnchantment = GameController.Instance.GetObject<LaneEnchantment>(existingSEnchantmentIid);
							if (existingEnchantment != null)
							{
								// restore overwritten abilities
								existingEnchantment.OverwriteAbilities(existingSLaneEnchantmentAbilities);
								// An ephemeral old enchantment is tracked as Banished and removed
								// from the game. A normal one goes to the graveyard.
								if (existingSLaneEnchantmentEphemeral)
								{
									if (existingEnchantment.Card != null)
									{
										Card card = existingEnchantment.Card as Card;
										if (card != null)
										{
											GameController.TrackCard(card.OwnerIndex, card.OwnerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags,
												GameController.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
										}
									}

									existingEnchantment.RemoveFromGame();
								}
								else
								{
									existingEnchantment.SendToGraveyard();
								}
							}
						});
					}
				}
			}

			//------------------------------------------------------------------------------------------
			// Trigger mechanics
			//------------------------------------------------------------------------------------------
			string error = null;

			// Clobber fires only when an enchantment was replaced, with the new enchantment as
			// source and the old one as target, after the old one has already left play.
			if (existingSLaneEnchantment != null)
			{
				error = SAbilities.TriggerAbilities(new SActivationContext(
					sgame,
					slane,
					new TriggerSet(Trigger.Clobber),
					existingSLaneEnchantment));
				if (error != null)
				{
					return "invalid TriggerAbilities action: " + error;
				}
			}

			// The new enchantment's Summon and EnterPlay fire together, with it as both source and
			// target.
			error = SAbilities.TriggerAbilities(new SActivationContext(
				sgame,
				slane,
				new TriggerSet(Trigger.Summon, Trigger.EnterPlay),
				slane));
			if (error != null)
			{
				return "invalid TriggerAbilities action: " + error;
			}

			return null;
		}

		/// <summary>
		/// Handles Creature attacks
		/// </summary>
		/// <param name="sgame"></param>
		private static string ApplyAttackAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			presentation.DebugDesc = "ApplyAttackAction";

			// Get the player
			SPlayer splayer = GetActingPlayerAndCheckTurn(sgame, action);
			if (splayer == null)
			{
				return "invalid Attack action: invalid acting player";
			}

			// Resolve the attacker
			SCreature screature = GetTargetCreature(splayer, action.actor);
			if (screature == null)
			{
				return "invalid Attack action: invalid attacker";
			}

			if (!screature.CanAttack(sgame))
			{
				return "invalid Attack action: attacker cannot attack";
			}

			if (action.Target.type == ActionTarget.Type.Creature)
			{
				return ResolveAttack(sgame, splayer, screature, action.Target, presentation, isLocalUIAction);
			}
			else if (action.Target.type == ActionTarget.Type.Player)
			{
				return ResolveAttackPlayer(sgame, splayer, screature, action.Target, presentation);
			}

			return "invalid Attack action: invalid target type";
		}

		// This Method handles the data on the death of a creature.
		private static string killCreature(SGame sgame, SCreature screature, bool banish, out bool success)
		{
			success = false;
			if (screature.Destroyed || !screature.HasCard)
			{
				return null;
			}

			STeam steam = screature.Team;
			if (!steam.lanes.IsValidIdx(screature.lane))
			{
				return null;
			}
			success = true;

			// Explicit ephemeral tag takes priority, else check the effect flag and do banishment if the creature is ephemeral.
			banish |= screature.HasEffectFlag(CardEffectFlag.BanishOnKilled);
			bool bIsEphemeral = banish || screature.SCard.IsEphemeral;

			using (var presentation = Presentation.Build(sgame, "GameSimulator.killCreature"))
			{
				int playerIndex = screature.GetPlayerIdx(sgame);
				// Health is zeroed before the triggers fire, so death handlers see a creature with
				// no health.
				screature.TemporaryHealth = 0;
				screature.BaseHealth = 0;

				TriggerSet leaveOrDeath = new TriggerSet(Trigger.LeavePlay);
				if (!banish)
				{
					leaveOrDeath |= Trigger.Death; // don't trigger death when banished
				}

				string error = SAbilities.TriggerAbilities(new SActivationContext(
					sgame,
					screature,
					leaveOrDeath,
					screature));
				if (error != null)
				{
					return "invalid OnDeath action: " + error;
				}

				// The lane is read before the creature is removed from it, because that index is
				// needed afterwards to find the lane entity.
				int laneToRemoveFrom = screature.Lane;

				// Remove from lane
				steam.RemoveCreatureFromLane(screature);

				if (sgame.IsPresentation)
				{
					IID creatureIid = screature.Iid;

					IID laneIid = steam.GetLaneEntity(laneToRemoveFrom).Iid;
					presentation.Block(laneIid, PresentationChannel.Property, 0f, 0f);
					presentation.Block(screature.SCard.Iid, PresentationChannel.Position, 0f, 0f);
					// This zero-length sequence puts the view creature into its dying state, takes
					// it out of its lane again, and plays the death effect.
					presentation.Sequence(
						creatureIid,
						PresentationChannel.Property | PresentationChannel.Position,
						0f,
						0f,
						() =>
						{
							Creature creature = GameController.Instance.TryGetObject<Creature>(creatureIid);
							if (creature != null)
							{
								creature.SetState(Creature.State.Dying);
								creature.Controller.RemoveCreatureFromLane(creature); // Safeguard for if lanes are overwritten
								if (creature.CardData != null)
								{
									FxUtil.Play(creature.CardData.DeathFx, creature);
								}
							}
						});
				}

				// An ephemeral creature that is not banished still gets Death triggers, but it is
				// queued for FinalizeDeathRemoveFromPlay instead of FinalizeDeath.
				if (bIsEphemeral)
				{
					screature.IsMarkedForBanish = true;
					sgame.Schedule(TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
				}
				else
				{
					screature.IsMarkedForDeath = true;
					sgame.Schedule(TriggerQueueNode.Type.FinalizeDeath, new SActivationContext(sgame, screature, TriggerSet.None, NullSEntity.Instance));
				}

				ScenarioScript.FireEvent(GameScriptContext.Death(sgame, screature, presentation));

				// The owner is flagged only for a real death, not a banishment, and only when it
				// is not the owner's turn.
				if (!banish)
				{
					SPlayer owner = sgame.GetPlayer(playerIndex);
					if (!owner.IsCurrentTurn)
					{
						owner.HasCreaturedKilledDuringOpponentsTurn = true;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// The controller is looked up by index in sgame.players. The steps run in order: triggers
		/// fire, the enchantment leaves its lane, the card is banished or sent to the graveyard,
		/// and the enchantment entity is removed.
		/// </summary>
		private static string SimulateDestroyEnchantment(SGame sgame, SLaneEnchantment slaneEnchantment, bool banish = false)
        {
			var splayer = sgame.players[slaneEnchantment.GetPlayerIdx(sgame)];
			if (splayer == null)
			{
				return "destroyEnchantment null controller";
			}

			// Get the team
			var steam = sgame.GetTeam(splayer.TeamIndex);
			if (!steam.lanes.IsValidIdx(slaneEnchantment.lane))
			{
				return "destroyEnchantment lane invalid.";
			}

			TriggerSet leaveOrDeath = new TriggerSet(Trigger.LeavePlay);
			if (!banish)
			{
				leaveOrDeath |= Trigger.Death;
			}

			string error = SAbilities.TriggerAbilities(new SActivationContext(
				sgame,
				slaneEnchantment,
				leaveOrDeath,
				slaneEnchantment));
			if (error != null)
			{
				return "invalid OnDeath action: " + error;
			}

			// Remove from lane
			steam.RemoveEnchantmentFromLane(slaneEnchantment);

			// Take care of Card discard
			bool bIsEphemeral = banish || slaneEnchantment.IsEphemeral;
			// An ephemeral or banished enchantment's card entity is removed from the game.
			// Otherwise the card goes to its owner's graveyard, and the owner is not necessarily
			// the controller.
			if (bIsEphemeral)
			{
				sgame.RemoveEntity(slaneEnchantment.SCard.Iid);
			}
			else
			{
				sgame.GetPlayer(slaneEnchantment.OwnerIndex).SendCardToGraveyard(sgame, slaneEnchantment.SCard);
			}

			// The enchantment entity itself is removed in both cases.
			sgame.RemoveEntity(slaneEnchantment.Iid);

			// During a reload the card is tracked into the zone that matches the path taken:
			// Banished or Graveyard.
			if (sgame.IsPopulateOnReload)
			{
				SCard card = slaneEnchantment.SCard;
				if (card != null)
				{
					GameController.TrackCard(card.owner, card.owner, card.iid, card.cardguid, card.BurnState, card.Flags, sgame.AllPlayersRevealedFlags,
						bIsEphemeral ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Graveyard);
				}
			}
			return null;
        }
    }
}
