/*
 * Resolves a card effect that makes players discard from hand, using one of four methods picked at
 * construction: discard the targeted cards, discard random cards, or push a phase state so someone
 * picks the cards. CanTarget and Activate share InternalActivate, which runs the same checks and
 * only moves cards when its perform flag is set. For the choice methods, the pushed
 * DiscardEffectPhaseState is checked by ActivatePhaseState, shown as a card wheel by
 * PresentDiscardChoices, and resolved by ApplyDiscardEffectAction, which discards the picked cards
 * and pops the state. Every discard goes through discardCard, and presentDiscards replays the
 * moves on the client when the game is presenting.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class DiscardEffect : CardEffect
{
	/// <summary>
	/// Set once by the constructor; it picks which branch of InternalActivate runs.
	/// </summary>
	private DiscardEffectMethod Method;

	public DiscardEffect(DiscardEffectMethod discardMethod)
	{
		Method = discardMethod;
	}

	/// <summary>
	/// Allows card targets of any relation to the actor.
	/// </summary>
	public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Card; } }

	/// <summary>
	/// Runs the full activation with perform false, so the effect counts as targetable when that
	/// dry run reports no error.
	/// </summary>
	public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
	{
		return InternalActivate(ref context, ability, effectIndex, false).Error == null;
	}

	/// <summary>
	/// With perform false, only the validation steps run. No card moves and no phase state is
	/// pushed, which lets CanTarget reuse this path. Each branch returns on the first error it
	/// finds.
	/// </summary>
	private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
	{
		switch (Method)
		{
		case DiscardEffectMethod.Discard:
		{
			// Every target is checked for being in a hand before any card moves, so one bad target
			// stops the Discard branch with nothing discarded.
			string errorMsg = verifyTargetsInHand(ref context);
			if (errorMsg != null)
				return new ActivationResult(ActivationResultType.Error, errorMsg);

			// The map is built only when presenting; a null map turns addToDiscardList into a
			// no-op.
			var discardList = context.sgame.IsPresentation ? new Dictionary<int, List<STuple<IID, bool>>>() : null;

			foreach (var target in context.GetTargets())
			{
				SCard targetCard = target as SCard;
				if (targetCard == null)
					return new ActivationResult(ActivationResultType.Error, "DiscardEffect: invalid target");

				// The player is looked up from the card, so targets from several players' hands
				// are each removed from the right hand.
				SPlayer targetPlayer = context.sgame.GetPlayer(targetCard.GetPlayerIdx(context.sgame));
				if (targetPlayer == null)
					return new ActivationResult(ActivationResultType.Error, "DiscardEffect: invalid target player");

				if (perform)
				{
					// Discard the card.
					errorMsg = discardCard(context.sgame, targetPlayer, targetCard);
					if (errorMsg != null)
						return new ActivationResult(ActivationResultType.Error, errorMsg);

					addToDiscardList(discardList, targetPlayer, targetCard);
				}
			}

			// All discards across all players are shown in one presentation after the loop, not
			// one per card.
			if (perform && context.sgame.IsPresentation)
				presentDiscards(context.sgame, discardList);

			// Only the Discard branch breaks out of the switch; it reaches the success return at
			// the end of the method.
			break;
		}

		case DiscardEffectMethod.Random:
		{
			// Random takes the single player target from the context rather than iterating
			// GetTargets.
			SPlayer targetPlayer = context.STarget as SPlayer;
			if (targetPlayer == null)
				return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: invalid target player");

			// This stealth-reveal result becomes the branch's result, even when no card ends up
			// being discarded.
			ActivationResult rslt = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
			if (perform)
			{
				int discardCount = ability.Values[effectIndex].EvaluateInteger(ref context);

				var iids = context.sgame.IsPresentation ? new List<IID>() : null; // For presenting we need the IIDs since card could be ephemeral (and not in deck)

				// The loop stops at whichever comes first, the count or an empty hand: asking for
				// 3 with 2 cards in hand discards 2 and then stops.
				for (int p = 0; (targetPlayer.HandCount > 0) && (p < discardCount); p++)
				{
					// The random index is bounded by the current hand count, which is read again
					// on each pass as the hand shrinks.
					SCard cardToDiscard = targetPlayer.GetCardInHand(context.sgame.rng.GenerateInt(targetPlayer.HandCount));
					string error = discardCard(context.sgame, targetPlayer, cardToDiscard);
					if (error != null)
						return new ActivationResult(ActivationResultType.Error, error);

					if (iids != null)
						iids.Add(cardToDiscard.Iid);
				}

				if (context.sgame.IsPresentation)
					presentDiscards(context.sgame, targetPlayer, iids);
			}

			return rslt;
		}

		// The acting player picks while each target player gives up cards. Every target gets its
		// own phase state.
		case DiscardEffectMethod.DiscardeeChooses:
		{
			// With no targets, the result is NoTargets rather than an error.
			if (context.TargetCount == 0)
				return new ActivationResult(ActivationResultType.NoTargets);

			// Starts as success, and each target's result type is merged into it. The first target
			// that reports an error is returned as is.
			var rslt = new ActivationResult(ActivationResultType.Success);
			foreach (var target in context.GetTargets())
			{
				// The acting player picks while each target player gives up cards; the phase state
				// records the acting player as the chooser.
				ActivationResult localResult = DiscardPhaseState(ref context, ability, effectIndex, context.ActingPlayer, target as SPlayer, perform);
				if (localResult.Error != null)
					return localResult;
				MergeStealthActivationResult(ref rslt, localResult.Type);
			}

			return rslt;
		}

		// Each target player both chooses and discards, so the same player is passed as chooser
		// and target.
		case DiscardEffectMethod.DiscarderChooses:
		{
			if (context.TargetCount == 0)
				return new ActivationResult(ActivationResultType.NoTargets);

			var rslt = new ActivationResult(ActivationResultType.Success);
			foreach (var target in context.GetTargets())
			{
				SPlayer targetPlayer = target as SPlayer;
				ActivationResult localResult = DiscardPhaseState(ref context, ability, effectIndex, targetPlayer, targetPlayer, perform);
				if (localResult.Error != null)
					return localResult;
				MergeStealthActivationResult(ref rslt, localResult.Type);
			}

			return rslt;
		}

		default:
			XDebug.Verify(false, "Unhandled discard method: {0}", Method);
			// Unknown methods fail a debug check and return an error result.
			return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: not implemented");
		}

		return new ActivationResult(ActivationResultType.Success);
	}

	/// <summary>
	/// Checks both players and the game, works out how many cards will really be discarded, and
	/// pushes a phase state for the choice when there is at least one.
	/// </summary>
	private ActivationResult DiscardPhaseState(ref SActivationContext context, SCardAbility ability, int effectIndex, SPlayer actingPlayer, SPlayer targetSplayer, bool perform)
	{
		if (actingPlayer == null)
			return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: invalid acting splayer");
		if (targetSplayer == null)
			return new ActivationResult(ActivationResultType.Error, "simulate DiscardeeEffect: invalid target splayer");
		if ((context.sgame == null) || context.sgame.IsGameOver)
			return new ActivationResult(ActivationResultType.GameOver);

		// Stays NoTargets unless at least one card can be discarded.
		var result = new ActivationResult(ActivationResultType.NoTargets);
		InitializeActivationResultStealth(ref result, context.sactor, ability);

		int discardCount = ability.Values[effectIndex].EvaluateInteger(ref context);
		// The evaluated value is clamped to the target's hand: a value of 5 against a hand of 3
		// gives 3, and -1 gives 0, which leaves the result at NoTargets.
		discardCount = XMath.Clamp(discardCount, 0, targetSplayer.hand.Count);

		if (discardCount > 0)
		{
			TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);
			if (perform)
			{
				// The state stores both players, the card and ability GUIDs, and the clamped
				// count. ApplyDiscardEffectAction checks the later choice against these values.
				var discardPhaseState = new DiscardEffectPhaseState
				(
					context.sgame.GenerateIID(),
					actingPlayer,
					targetSplayer,
					ability.CardGuid,
					ability.Data.guid,
					discardCount
				);
				context.sgame.PushPhaseState(discardPhaseState);
			}

			result.NoTargets = false;
			result.Success   = true;
		}

		return result;
	}

	/// <summary>
	/// The real activation, with perform set so cards move and phase states are pushed.
	/// </summary>
	public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
	{
		return InternalActivate(ref context, ability, effectIndex, true);
	}

	/// <summary>
	/// Called while a pending DiscardEffectPhaseState is current. It returns an error string, or
	/// null when the phase was handled.
	/// </summary>
	public static string ActivatePhaseState(SGame sgame)
	{
		// The only time this function should be called is if we are supposed to discard
		// a card. Any other conditions should be avoided elsewhere.
		if (sgame.GamePhase != GamePhaseT.DiscardEffect)
			return "Expected game phase to be DiscardEffect";

		var discardState = sgame.CurrentPhaseState as DiscardEffectPhaseState;
		if (discardState == null)
			return "Null DiscardEffectGamePhase";

		if (!discardState.Pending)
			return "Expected DiscardEffectGamePhase to be pending";

		SPlayer actingPlayer = sgame.GetPlayer(discardState.actingPlayerIndex);
		// The IID is compared as well as the index, so a different player at the stored index
		// fails the check.
		if ((actingPlayer == null) || (actingPlayer.Iid != discardState.actingPlayerIID))
			return "Unable to get acting player";

		SPlayer targetPlayer = sgame.GetPlayer(discardState.targetPlayerIndex);
		if ((targetPlayer == null) || (targetPlayer.Iid != discardState.targetPlayerIID))
			return "Unable to get target player";

		if (discardState.count < 0)
			return "Expected count >= 0";

		// Pending is cleared before anything else happens, so a second call on the same state
		// fails the pending check.
		discardState.Pending = false;

		// An empty hand has nothing to choose from, so the phase is cancelled.
		if (targetPlayer.hand.Count <= 0)
		{
			// Nothing to discard. Cancel out.
			discardState.Cancel(sgame);
			return null;
		}

		if (sgame.IsPresentation)
		{
			using (Presentation presentation = Presentation.Build(sgame, "DiscardEffect.InternalActivate"))
			{
				discardState.Present(sgame, presentation, false);
			}
		}

		return null;
	}

	/// <summary>
	/// A copy of one card's state, taken while the presentation is built. The sequenced callback
	/// later reads these values instead of the live card.
	/// </summary>
	public class PresentationCardInfo
	{
		public IID				 Iid;
		public GUID				 Guid;
		public BurnState		 BurnState;
		public int			 PlayerIndex;
		public uint				 Revealed;
		public uint				 RevealedStealth;
		public CardFlags Flags;

		public PresentationCardInfo(IID iid, int playerIndex, GUID guid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
		{
			Iid				= iid;
			PlayerIndex		= playerIndex;
			Guid			= guid;
			BurnState		= burnState;
			Revealed		= revealed;
			RevealedStealth = revealedStealth;
			Flags			= flags;
		}
	}

	/// <summary>
	/// Shows the chooser a wheel of the target's hand once the cards have been revealed. In live
	/// games it wires the wheel's close to build the discard action.
	/// </summary>
	public static void PresentDiscardChoices(SGame sgame, Presentation presentation, DiscardEffectPhaseState phaseState, bool isReload)
	{
		if (!XDebug.Verify((presentation != null) && (phaseState != null)))
			return;

		// If the game is already over, don't start any new activity.
		if (sgame.IsGameOver)
			return;

		CardAbilityData abilityData = CardAbilityDatabase.Instance.GetCardAbilityData(phaseState.abilityGuid);
		if (!XDebug.Verify(abilityData != null))
			return;
		
		int effectIndex = -1;
		// The ability's DiscardEffect instance is needed so that the wheel's close handler can
		// call its onCardSelected.
		DiscardEffect effect = abilityData.FindEffectAndIndex<DiscardEffect>(out effectIndex);
		if (!XDebug.Verify((effectIndex >= 0) && (effect != null)))
			return;

		int actingPlayerIndex = phaseState.actingPlayerIndex;
		int targetPlayerIndex = phaseState.targetPlayerIndex;
		SPlayer actingSPlayer = sgame.GetPlayer(actingPlayerIndex);
		SPlayer targetSPlayer = sgame.GetPlayer(targetPlayerIndex);
		if (!XDebug.Verify((actingSPlayer != null) && (targetSPlayer != null)))
			return;

		// Min and max are equal, so the wheel asks for exactly this many cards. This matches the
		// count that ApplyDiscardEffectAction later requires.
		int minCount = Math.Min(phaseState.count, targetSPlayer.HandCount);
		int maxCount = minCount;

		if (presentation.IsActive)
		{
			// Sized to the whole hand, because every card in the hand is offered.
			var presentationCards = new PresentationCardInfo[targetSPlayer.hand.Count];
			float revealSec      = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;

			// Reveal all cards in the target player's hand to the acting player's team so the
			// acting player can see them while choosing.
			for (int i = 0; i < targetSPlayer.hand.Count; i++)
			{
				SCard card = targetSPlayer.hand[i];

				// Make sure the scard is revealed to the activaing player.
				card.RevealCardFaceAndStealthToTeam(sgame, phaseState.actingPlayerIndex);

				presentationCards[i] = new PresentationCardInfo(
					card.Iid,
					card.owner,
					card.CardGuid,
					card.BurnState,
					card.revealed,
					card.revealedStealth,
					card.Flags);
				// Each card is blocked for the reveal time, so other presentation on these cards
				// waits for the reveal.
				presentation.Block(card.Iid, PresentationChannel.All, 0, revealSec);
			}

			// The callback runs on the acting player's sequence after the reveal delay. It
			// captures player indices and looks up the client players when it runs.
			presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, 0, revealSec, () =>
				{
					Player actingPlayer = GameController.GetPlayer(actingPlayerIndex);
					if (!XDebug.Verify(actingPlayer != null))
						return;

					Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
					if (!XDebug.Verify(targetPlayer != null))
						return;

					List<Card> cards = new List<Card>();
					foreach (PresentationCardInfo info in presentationCards)
					{
						Card card = GameController.Instance.TryGetObject<Card>(info.Iid);
						if (!XDebug.Verify(card != null))
							continue;
						
						// Update the card information (revealed status, stealthy, etc)
						card.SetReveal(info.Revealed, info.RevealedStealth, SPlayer.IsRevealedToOpposingTeam(sgame, info.Revealed, card.PlayerIdx));
						// Inserting at the front reverses the hand order in the wheel's list.
						cards.Insert(0, card);
					}

					// A player choosing outside their own turn gets the out-of-turn decision time,
					// but only when a turn timer is active.
					if (!actingPlayer.IsCurrentTurn && GameController.Instance.IsTurnTimerActive())
						actingPlayer.SetDecisionTimer((float)GlobalSingleton<ClientController>.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);

					if (actingPlayer.IsUiVisible)
					{
						CardWheel wheel = GameController.Instance.CardWheel;
						wheel.Cancel();
						wheel.ClearValues();
						wheel.ControlFlags = CardWheelControlFlags.Ok;
						wheel.OverlayClickCancels = false;

						// Falls back to the generic title key. When an ability GUID is set, the
						// ability's WheelTitle is used, or a warning is logged if it has none.
						string titlePropKey = "PickDiscard";
						if (phaseState.abilityGuid != GUID.Invalid)
						{
							if (!string.IsNullOrEmpty(abilityData.WheelTitle))
								titlePropKey = abilityData.WheelTitle;
							else
								XDebug.LogWarning("{0}[{1}] is missing WheelTitle", abilityData.name, abilityData.guid);
						}

						wheel.SetInstructions(titlePropKey, phaseState.cardGuid, minCount, maxCount);

						// The count sets the targeting mode: 0 allows no targeting, 1 gives single
						// selection, and 2 or more let cards toggle on and off.
						if (maxCount == 0)
							wheel.TargetingMode = TargetingMode.None;
						else
						if (maxCount == 1)
							wheel.TargetingMode = TargetingMode.Single;
						else
							wheel.TargetingMode = TargetingMode.Toggle;

						wheel.ControllingPlayer = actingPlayer;

						// The validator and close handlers exist only in live games, so only there
						// does closing the wheel send a discard action.
						if (GameController.Instance.IsLive)
						{
							// Set a  up a validator for the max number of cards that can be selected.
							// Since this validator is used within callbacks, it doesn't get disposed
							// because control flow (with respect to GC) ends after Show call.
							var validator = new SelectionCountValidator(wheel, minCount, maxCount);

							// OK is enabled only while the validator reports a valid selection
							// count, and the wheel is told when that changes.
							wheel.IsOkayValid = () => { return validator.IsValid; };
							validator.IsValidChanged += (object sender, EventArgs args) =>
							{
								wheel.OnOkayValidatorChanged();
							};

							// Once the maximum is selected, further cards are refused with a
							// localized message.
							wheel.CanTarget = (Card card) =>
							{
								if (!validator.CanAdd)
									return Localization.Get("MaxCardsSelected");
								return null;
							};

							wheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) =>
							{
								effect.onCardSelected(wheel, actingPlayer, args);
							};

							// The validator is disposed in a close handler added after the
							// selection handler.
							wheel.OnClose += (object sender, CardWheel.SelectionEventArgs args) =>
							{
								validator.Dispose();
							};
						}

						// The predicate passed here returns false for every card.
						wheel.Show(CardWheelType.Divination, targetPlayer.Hand, cards, delegate(Card cc) { return false; }, true);
					}
				});
		}
	}

	/// <summary>
	/// Clears the wheel and turns its selected cards into action targets. It then performs a
	/// discard action as the chooser, which is later checked by ApplyDiscardEffectAction.
	/// </summary>
	private void onCardSelected(CardWheel cardWheel, Player player, CardWheel.SelectionEventArgs args)
	{
		cardWheel.RemoveAll(CardState.None, true, true);

		var targets = new List<ActionTarget>();
		foreach (Card card in cardWheel.SelectedCards)
		{
			targets.Add(card.BuildActionTarget());
		}

		GameAction action = GameAction.BuildDiscardEffect(player, targets.ToArray());
		GamePerformer.Instance.Perform(player, action);
	}

	/// <summary>
	/// Checks a discard action against the current phase state and moves the chosen cards only once
	/// every target passes. It then pops the phase state.
	/// </summary>
	public static string ApplyDiscardEffectAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
	{
		if (presentation.IsActive)
			presentation.DebugDesc = "ApplyDiscardEffect";

		// This call checks the turn as well as finding the actor.
		SPlayer actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
		if (actingPlayer == null)
			return "invalid DiscardEffect action: invalid acting player";

		if (action.targets == null || action.targets.Length == 0)
			return "invalid DiscardEffect action: missing card targets";

		if (sgame.GamePhase != GamePhaseT.DiscardEffect)
			return "invalid DiscardEffect action: invalid GamePhase. Expected GamePhaseT.DiscardEffect";

		DiscardEffectPhaseState discardPhaseState = sgame.CurrentPhaseState as DiscardEffectPhaseState;
		if (discardPhaseState == null)
			return "invalid DiscardEffect action: expected DiscardEffectGamePhase phase state";

		// Only the chooser stored in the phase state may resolve it.
		if (action.actor.iid != discardPhaseState.actingPlayerIID)
			return "invalid DivinationChoice action: actor doesn't match divination state";

		// The action must name exactly the stored count, or the whole hand when it holds fewer
		// cards, so a partial or padded selection is rejected before any card moves.
		SPlayer targetPlayer = sgame.GetPlayer(discardPhaseState.targetPlayerIndex);
		if (targetPlayer == null)
			return "invalid DiscardEffect action: invalid target player";
		// With a stored count of 3 and a hand of 2, exactly 2 targets are expected, so an action
		// naming 3 is rejected.
		int expectedCount = Math.Min(discardPhaseState.count, targetPlayer.HandCount);
		if (expectedCount != action.TargetCount)
			return string.Format("invalid DiscardEffect action: Expected discard {0}, but actually got {1}", expectedCount, action.TargetCount);

		// Now validate all the card targets in the action.
		List<SCard> discardCards = new List<SCard>();
		foreach (ActionTarget target in action.targets)
		{
			SCard targetCard = sgame.GetEntity<SCard>(target.iid);
			if (targetCard == null)
				return string.Format("invalid DiscardEffect action: failed to find scard with iid: {0}", target.iid);

			// Each card must belong to the target player and still be in a hand.
			if (targetCard.owner != discardPhaseState.targetPlayerIndex)
				return string.Format("invalid DiscardEffect action: {0} is not owned by target player: {1}", targetCard, discardPhaseState.targetPlayerIndex);

			string inHandError = verifyTargetInHand(sgame, targetCard);
			if (inHandError != null)
				return "invalid DiscardEffect action: " + inHandError;

			discardCards.Add(targetCard);
		}

		// Present the discard phase state before we pop it off the screen.
		if (presentation.IsActive)
			discardPhaseState.PresentPreEndPhaseState(presentation);

		foreach (SCard card in discardCards)
		{
			// The public DiscardCard is used here, so when presenting, each card gets its own
			// discard presentation.
			string error = DiscardCard(sgame, targetPlayer, card);
			if (error != null)
				return "invalid Discard action: " + error;
		}

		// Pop this phase back off the stack.
		sgame.PopPhaseState();
		return null;
	}

	private static string verifyTargetsInHand(ref SActivationContext context)
	{
		return verifyTargetsInHand(context.sgame, context.GetTargets());
	}

	private static string verifyTargetsInHand(SGame sgame, IEnumerable<ISEntity> targets)
	{
		foreach (var target in targets)
		{
			string errorMsg = verifyTargetInHand(sgame, target);
			if (errorMsg != null)
				return errorMsg;
		}
		return null;
	}

	/// <summary>
	/// The target must be a card, and that same instance must be in its player's hand. The hand is
	/// scanned by reference equality.
	/// </summary>
	private static string verifyTargetInHand(SGame sgame, ISEntity target)
	{
		if (target.ActionTargetType != ActionTarget.Type.Card)
			return "DiscardEffect: invalid target";

		SPlayer targetPlayer = sgame.GetPlayer(target.GetPlayerIdx(sgame));
		if (targetPlayer == null)
			return "DiscardEffect: invalid target player";

		bool found = false;
		foreach (SCard cardInHand in targetPlayer.hand)
		{
			if (cardInHand == target)
			{
				found = true;
				break;
			}
		}
		if (!found)
			return "DiscardEffect: invalid card";

		return null;
	}

	/// <summary>
	/// The card is removed from the hand and revealed to everyone, then Discard triggers fire while
	/// it is out of the hand. After that it is removed from the game if it is ephemeral, or sent to
	/// its owner's graveyard.
	/// </summary>
	private static string discardCard(SGame sgame, SPlayer splayer, SCard scard)
	{
		if ((splayer == null) || (scard == null))
			return "DiscardEffect: null player or card";

		splayer.TryRemoveCardFromHand(scard);
		scard.RevealAll(sgame);

		SAbilities.TriggerAbilities(new SActivationContext(sgame, splayer, Trigger.Discard, scard));

		// The graveyard belongs to the card's owner, which is looked up separately from the player
		// whose hand held it.
		SPlayer cardOwner = sgame.GetPlayer(scard.owner);
		if (cardOwner == null)
			return "simulate DiscardEffect: invalid card owner";

		if (scard.IsEphemeral)
			sgame.RemoveEntity(scard.Iid);
		else
			cardOwner.SendCardToGraveyard(sgame, scard);

		return null;
	}

	/// <summary>
	/// Shows one player's discards. Each card is taken from its owner's hand, revealed to all
	/// players, and added to the graveyard.
	/// </summary>
	private static void presentDiscards(SGame sgame, SPlayer splayer, List<IID> cardIids)
	{
		if (sgame.IsPresentation)
		{
			using (Presentation presentation = Presentation.Build(sgame, "DiscardEffect"))
			{
				// Waits for the longer of the graveyard-add and banish times plus 0.1 s: with 0.5
				// and 0.3 that gives 0.6 s.
				float graveyardSec = 0.1f + XMath.Max(
					GlobalSingleton<GameDatabase>.Instance.uiData.GraveyardAddTimeSec,
					GlobalSingleton<GameDatabase>.Instance.uiData.CardBanishTime);

				foreach (IID cardIid in cardIids)
				{
					presentation.Block(cardIid, PresentationChannel.All, 0, graveyardSec);
				}

				// Only the index is captured, and the client player is looked up when the sequence
				// runs.
				int playerIndex = splayer.Index;
				presentation.Sequence(splayer.Iid, PresentationChannel.Graveyard, 0, graveyardSec, () =>
				{
					Player player = GameController.GetPlayer(playerIndex);
					if (XDebug.Verify(player != null))
					{
						uint allPlayerRevealedFlags = sgame.AllPlayersRevealedFlags;
						foreach (IID cardIid in cardIids)
						{
							Card card = GameController.Instance.GetObject<Card>(cardIid);
							card.Owner.Hand.Remove(card);
							card.SetReveal(allPlayerRevealedFlags, allPlayerRevealedFlags, false);
							card.Owner.AddCardToGraveyard(card, false);
						}
						player.RefreshDisplay();
					}
				});
			}
		}
	}

	/// <summary>
	/// Shows discards grouped by player index. Each entry's flag picks banishing or the graveyard,
	/// and all moves happen in one sequence.
	/// </summary>
	private static void presentDiscards(SGame sgame, Dictionary<int, List<STuple<IID, bool>>> discardList)
	{
		if (sgame.IsPresentation)
		{
			using (Presentation presentation = Presentation.Build(sgame, "DiscardEffect"))
			{
				// This overload has no extra padding beyond the graveyard-add time.
				float graveyardSec = GlobalSingleton<GameDatabase>.Instance.uiData.GraveyardAddTimeSec;

				foreach (var kvp in discardList)
				{
					SPlayer splayer = sgame.GetPlayer(kvp.Key);
					// The player's graveyard channel and each card are blocked for the same
					// duration, so the moves line up.
					presentation.Block(splayer.Iid, PresentationChannel.Graveyard, 0, graveyardSec);

					foreach (STuple<IID, bool> cardInfo in kvp.Value)
					{
						presentation.Block(cardInfo.Item1, PresentationChannel.All, 0, graveyardSec);
					}
				}

				presentation.Sequence(IID.Invalid, 0f, graveyardSec, () =>
				{
					foreach (var kvp in discardList)
					{
						Player player = GameController.GetPlayer(kvp.Key);
						if (XDebug.Verify(player != null))
						{
							foreach (STuple<IID, bool>	cardInfo in kvp.Value)
							{
								Card card = GameController.Instance.GetObject<Card>(cardInfo.Item1);
								card.Owner.Hand.Remove(card);
								// The second tuple item is the card's ephemeral flag, recorded by
								// addToDiscardList.
								if (cardInfo.Item2)
									card.BanishFromGame();
								else
									card.Owner.AddCardToGraveyard(card, false);
							}
							player.RefreshDisplay();
						}
					}
				});
			}
		}
		else if (sgame.IsPopulateOnReload)
		{
			foreach (var kvp in discardList)
			{
				SPlayer player = sgame.GetPlayer(kvp.Key);
				if (player == null)
					continue;

				// Put the cards discarded in the graveyard or ephemeral.
				foreach (STuple<IID, bool> cardInfo in kvp.Value)
				{
					IID cardIid = cardInfo.Item1;
					SCard card = sgame.GetEntity<SCard>(cardIid);
					if (card == null)
						continue;

					GameController.TrackCard(
						card.owner,
						player.Index,
						cardIid,
						card.cardguid,
						card.BurnState,
						card.Flags,
						sgame.AllPlayersRevealedFlags,
						card.IsEphemeral
							? CardTracker.TrackedZone.Banished
							: CardTracker.TrackedZone.Graveyard);
				}
			}
		}
	}

	/// <summary>
	/// Groups card IIDs and ephemeral flags by the player's index, creating each player's list the
	/// first time it is needed.
	/// </summary>
	private static void addToDiscardList(Dictionary<int, List<STuple<IID, bool>>> discardList, SPlayer splayer, SCard scard)
	{
		if (discardList != null)
		{
			if (!discardList.ContainsKey(splayer.Index))
				discardList[splayer.Index] = new List<STuple<IID, bool>>();
			discardList[splayer.Index].Add(STuple.Create(scard.Iid, scard.IsEphemeral));
		}
	}

	/// <summary>
	/// A single discard followed by its own presentation. No presentation runs if the discard
	/// returns an error.
	/// </summary>
	public static string DiscardCard(SGame sgame, SPlayer splayer, SCard scard)
	{
		string error = discardCard(sgame, splayer, scard);
		if (error != null)
			return error;

		if (sgame.IsPresentation)
			presentDiscards(sgame, splayer, new List<IID>() { scard.Iid });

		return null;
	}

	/// <summary>
	/// Every card is discarded first, then all of them are shown in one presentation. An error
	/// returns at once, leaving earlier cards discarded and skipping the presentation.
	/// </summary>
	public static string DiscardCard(SGame sgame, SPlayer splayer, IEnumerable<SCard> scards)
	{
		foreach (SCard scard in scards)
		{
			string error = discardCard(sgame, splayer, scard);
			if (error != null)
				return error;
		}

		if (sgame.IsPresentation)
		{
			List<IID> iids = new List<IID>();
			foreach (SCard scard in scards)
			{
				iids.Add(scard.Iid);
			}
			presentDiscards(sgame, splayer, iids);
		}

		return null;
	}
}
}
