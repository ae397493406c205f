using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Card effect to display card wheel of up to a specified number of cards in hand to select to move to library
	/// (and draw the same amount of cards). All card effects that specify multiple targets use the
	/// ActionTargets array in SCardAbility directly, but this effect needs to replace the need to draw random cards
	/// from library, and let the user specify which cards from hand to move. The CardEffect code as is
	/// has no way of letting the user specify targets to revealed cards from hand.
	/// NOTE: Currently only support a count of 1.
	/// </summary>
	public class DrawCardAndShuffleEffect : CardEffect
	{
		/// <summary>If true then shuffle entire library after all shuffles executed.</summary>
		private bool ShuffleEntireLibraryAfter;

		/// <summary>If true then cards are not added on top of the library.</summary>
		private bool NotTop;

		/// <summary>
		/// notTop is not stored, so NotTop keeps its default of false.
		/// </summary>
		public DrawCardAndShuffleEffect( bool shuffleEntireLibraryAfter, bool notTop )
		{
			ShuffleEntireLibraryAfter = shuffleEntireLibraryAfter;
		}

		/// <see cref="CardEffect.ValidTargetFlags"/>
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

		/// <summary>
		/// Checks whether the effect can be activated on the target player without performing it.
		/// </summary>
		public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
		{
			ActivationResult activationResult = InternalActivate( ref context, ability, effectIndex, false );
			return activationResult.Error == null;
		}

		/// <summary>Presents the card wheel for the acting player to pick the hand cards to shuffle into the library.</summary>
		public static void PresentDrawAndShuffleChoices( Presentation presentation,
			SGame sgame, DrawCardAndShufflePhaseState phaseState, bool isReload )
		{
			if( !XDebug.Verify( presentation != null && phaseState != null ) )
			{ return; }

			// The wheel needs at least one pick and a range that is not inverted, for example min
			// 1 and max 1.
			if( !XDebug.Verify( phaseState.minCount > 0 && phaseState.maxCount >= phaseState.minCount ) )
			{ return; }

			if( presentation.IsActive == false )
			{ return; }

			SPlayer targetSPlayer = sgame.GetPlayer( phaseState.targetPlayerIndex );
			if( !XDebug.Verify( targetSPlayer != null ) )
			{ return; }

			// Don't bother to present the card wheel if the game is already over.
			if( sgame.IsGameOver )
				return;

			IID actingPlayerIid = phaseState.actingPlayerIID;
			IID targetPlayerIid = phaseState.targetPlayerIID;
			int minCount = phaseState.minCount;
			int maxCount = phaseState.maxCount;

			CardWheel cardWheel = GameController.Instance.CardWheel;
			float cardWheelInAnimTime = cardWheel.AnimateInTime;

			// Holds the acting player's focus channel and every hand card's position for the
			// wheel's in-animation, so no other animation moves them while it opens.
			presentation.Block( actingPlayerIid, PresentationChannel.FocusCard, 0, cardWheelInAnimTime );
			foreach( SCard hcard in targetSPlayer.hand )
			{
				presentation.Block( hcard.iid, PresentationChannel.Position, 0, cardWheelInAnimTime );
			}

			// On reload the sequence starts 1.1 seconds late; otherwise it starts at once.
			float startDelay = isReload ? 1.1f : 0;   /// Causes a short delay before drawing to match animation on timed removal
			presentation.Sequence( targetPlayerIid, PresentationChannel.FocusCard | PresentationChannel.Library, startDelay,
				cardWheelInAnimTime, delegate
				{
					Player actingPlayer = GameController.GetPlayer( phaseState.actingPlayerIndex );
					// The index and the IID are checked against each other, so a player slot whose
					// occupant changed is rejected rather than shown the wheel.
					if( !XDebug.Verify( actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID ) )
					{ return; }

					Player targetPlayer = GameController.GetPlayer( phaseState.targetPlayerIndex );
					if( !XDebug.Verify( targetPlayer != null && targetPlayer.Iid == phaseState.targetPlayerIID ) )
					{ return; }

					// Only the client that shows the acting player's UI opens the wheel; other
					// clients just run the sequence.
					if( actingPlayer.IsUiVisible )
					{
						// Present the reveal cards animation.
						cardWheel.Cancel();
						cardWheel.ClearValues();
						cardWheel.ControlFlags = CardWheelControlFlags.Ok;
						cardWheel.OverlayClickCancels = false;
						// Single targeting only when exactly one card must be picked; any other
						// minimum uses N.
						cardWheel.TargetingMode = minCount == 1 ? TargetingMode.Single : TargetingMode.Multitarget;
						cardWheel.ControllingPlayer = actingPlayer;
						string instructions = "PickShuffleIntoDeck";
						if( phaseState.abilityGuid != GUID.Invalid )
						{
							CardAbilityData abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData( phaseState.abilityGuid );
							if( XDebug.Verify( abilityData != null ) && !String.IsNullOrEmpty( abilityData.WheelTitle ) )
							{
								instructions = abilityData.WheelTitle;
							}
						}
						cardWheel.SetInstructions( instructions, phaseState.cardGuid, minCount, maxCount );

						SelectionCountValidator validator = new SelectionCountValidator( cardWheel, minCount, maxCount );
						cardWheel.IsOkayValid = delegate { return validator.IsValid; };
						validator.IsValidChanged += delegate { cardWheel.OnOkayValidatorChanged(); };

						cardWheel.OnClose += delegate ( object sender, CardWheel.SelectionEventArgs args )
						{
							OnCardsSelected( cardWheel, actingPlayer, targetPlayer, maxCount, args );
						};

						// The validator is disposed when the wheel closes, so its IsValidChanged
						// handler stops firing after close.
						cardWheel.OnClose += delegate { validator.Dispose(); };
						// The target player's hand is shown both as the cards and as the pickable
						// set.
						cardWheel.Show( CardWheelType.DrawCardAndShuffle, targetPlayer.Hand, targetPlayer.Hand, null, false );
					}
				}
			);
		}

		/// <summary>Common code for <see cref="Activate"/> and <see cref="CanTarget"/>.</summary>
		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			if( context.sgame == null || context.sgame.IsGameOver )
				return new ActivationResult( ActivationResultType.GameOver, null );

			SPlayer actingPlayer = context.ActingPlayer;
			if( actingPlayer == null )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid acting splayer" );

			if( context.STarget.ActionTargetType != ActionTarget.Type.Player )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid target type" );

			SPlayer targetPlayer = context.STarget as SPlayer;
			if( targetPlayer == null )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid target splayer" );

			int cardCount = ability.Values[ effectIndex ].EvaluateInteger( ref context );
			// A count of zero or less succeeds with no targets and pushes no phase state.
			if( cardCount <= 0 )
				return new ActivationResult( ActivationResultType.NoTargets | ActivationResultType.Success, null );

			// Only a count of exactly 1 is accepted; larger counts fail even the dry run.
			if( cardCount != 1 )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: multiple cards not supported" );
			
			ActivationResult activationResult = InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, perform );
			
			if( perform )
			{
				DrawCardAndShufflePhaseState phaseState = new DrawCardAndShufflePhaseState( context.sgame.GenerateIID(),
					actingPlayer, context.sactor.Iid, targetPlayer, ability.CardGuid, ability.Data.guid, effectIndex, cardCount, cardCount );
				// The draw and the wheel happen later, when the simulator activates this phase
				// state.
				context.sgame.PushPhaseState( phaseState );
			}

			return activationResult;
		}

		/// <summary>
		/// Callback from CardWheel when player picks cards. The picked cards are requested to be shuffled from hand into the library.
		/// </summary>
		private static void OnCardsSelected( CardWheel cardWheel, Player actingPlayer, Player targetPlayer, int targetCount, CardWheel.SelectionEventArgs args )
		{
			List<Card> selectedCards = new List<Card>();
			
			// If the wheel holds no more cards than the target count, every card is taken without
			// asking for a pick, even when the wheel was not closed with Ok.
			if( cardWheel.CardCount <= targetCount )
			{
				// Select all cards
				selectedCards.AddRange( cardWheel.Cards );
			}
			else if( args.SelectionControlFlags == CardWheelControlFlags.Ok )
			{
				// Select only selected cards
				selectedCards.AddRange( cardWheel.SelectedCards );
			}

			// Remove all cards from the wheel immediately, then request to move the selected ones to the library.
			cardWheel.RemoveAll( CardState.None, true, true );

			// With nothing selected no action is sent.
			if( selectedCards != null && selectedCards.Count > 0 )
			{
				GameAction action = GameAction.BuildShuffleHandCardsIntoLibrary( actingPlayer, selectedCards );
				GamePerformer.Instance.Perform( actingPlayer, action );
			}
		}

		///////////////////////////////////////////////////////////////////////////////////
		// ApplyShuffleHandCardsIntoLibraryAction
		///////////////////////////////////////////////////////////////////////////////////

		/// <summary>Effect callback from GameSimulator.SimulateAction.</summary>
		public static string ApplyShuffleHandCardsIntoLibraryAction( SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction )
		{
			// Irrespective of the server/client, check that the action can be performed.
			if( presentation.IsActive )
			{
				presentation.DebugDesc = "ApplyShuffleHandCardsIntoLibraryAction";
			}

			// The action is only valid while the shuffle phase sits on top of the phase stack.
			if( sgame.GamePhase != GamePhaseT.DrawCardAndShuffle )
				return "ShuffleHandCardsIntoLibrary action not allowed in GamePhase " + sgame.GamePhase + ".";

			DrawCardAndShufflePhaseState phaseState = sgame.CurrentPhaseState as DrawCardAndShufflePhaseState;
			if( phaseState == null )
				return "Failed to cast " + sgame.CurrentPhaseState + " as " + typeof( DrawCardAndShufflePhaseState ) + ".";

			ISEntity phaseStateActor = sgame.GetEntity( phaseState.actorIid );
			if( phaseStateActor == null )
				return "invalid ShuffleHandCardsIntoLibrary action: invalid phaseStateActor";

			SCardAbility[] abilities = phaseStateActor.Abilities.GetAbilities( phaseStateActor.CardData );
			if( abilities == null )
				return "invalid ShuffleHandCardsIntoLibrary action: failed to get abilities";

			int abilityIndex = phaseStateActor.Abilities.GetFirstAbilityWithGuid( phaseStateActor.CardData, phaseState.abilityGuid );
			if( abilityIndex < 0 || abilityIndex >= abilities.Length )
				return "invalid ShuffleHandCardsIntoLibrary action: failed to find ability";

			CardAbilityData.EffectData effectData = null;
			// The first matching shuffle effect on the ability decides which shuffle variant is
			// used.
			foreach( CardAbilityData.EffectData ed in abilities[ abilityIndex ].Data.effects )
			{
				if( ed.effectType == Type.DrawCardAndShuffle || ed.effectType == Type.DrawCardAndShuffleLibrary
					|| ed.effectType == Type.DrawCardAndShuffleNotTop )
				{
					effectData = ed;
					break;
				}
			}

			if( effectData == null)
				return "invalid ShuffleHandCardsIntoLibrary action: failed to find effect";

			if( sgame.GetEntity( action.actor.iid ) == null )
				return "invalid ShuffleHandCardsIntoLibrary action: invalid actor";

			SPlayer actingPlayer = GameSimulator.GetActingPlayerAndCheckTurn( sgame, action );
			if( actingPlayer == null )
				return "invalid ShuffleHandCardsIntoLibrary action: invalid acting player";

			if( action.targets == null || action.targets.Length < 1 )
				return "invalid ShuffleHandCardsIntoLibrary action: missing target";

			SPlayer targetPlayer = sgame.GetPlayer( action.targets[ 0 ].PlayerIdx );
			if( targetPlayer == null )
				return "invalid ShuffleHandCardsIntoLibrary action: null target player";

			// All targets must be cards of one player and must be found through that player.
			foreach( ActionTarget target in action.targets )
			{
				if( target.PlayerIdx != targetPlayer.Index )
					return "invalid ShuffleHandCardsIntoLibrary action: cards don't all have same owner";

				if( targetPlayer.GetCardFromIid( sgame, target.iid ) == null )
					return "invalid ShuffleHandCardsIntoLibrary action: failed to find card in owners hand";
			}

			// One entry per target card; the shuffle moves one card per target.
			int drawCardCount = action.targets.Length;

			float totalDelay = 0;
			float animLength = 0;
			float individualDelay = 0;
			
			if( presentation.IsActive )
			{
				// Clear the PreEndPhase presentations.
				phaseState.PresentPreEndPhaseState( presentation );

				animLength = GlobalSingleton<GameDatabase>.Instance.uiData.WheelToLibraryTime;
				individualDelay = GameController.Instance.CardWheel.AnimateBetweenCardDelay;
				// Each card starts one between-card delay after the previous one, so 3 cards with
				// a 0.1 delay and 0.5 travel time block the library for 0.8 seconds.
				totalDelay = individualDelay * drawCardCount + animLength;

				IID libraryOwnerIID = targetPlayer.Iid;
				int libraryOwnerPlayerIndex = targetPlayer.Index;
				presentation.Block( libraryOwnerIID, PresentationChannel.Library, 0.0f, totalDelay );
				// Clears the wheel on the presentation side too, since the server path never runs
				// the selection callback.
				presentation.Sequence( libraryOwnerIID, PresentationChannel.All, 0.0f, delegate
				{
					Player libraryOwner = GameController.GetPlayer( libraryOwnerPlayerIndex );
					if( XDebug.Verify( libraryOwner != null ) )
					{
						CardWheel cardWheel = GameController.Instance.CardWheel;
						if( cardWheel != null )
						{
							cardWheel.Cancel();
							cardWheel.RemoveAll( CardState.None, true, true );
						}
						libraryOwner.Hand.AdjustCardPositions();   /// Can fix an issue with animation timing on fades, although not 100% sure why
					}
				} );
			}
			
			for( int i=0; i<action.targets.Length; i++ )
			{
				ActionTarget target = action.targets[i];
				SCard card = targetPlayer.GetCardFromIid( sgame, target.iid );
				if( XDebug.Verify( card != null ) )
				{
					// The card leaves the hand before it is added to the library and its entity is
					// removed.
					targetPlayer.TryRemoveCardFromHand( card );

					// Only reset the revealed flag if more than one card is being shuffled.
					if( action.targets.Length > 1 )
						card.revealed = 0;

					if( effectData.effectType == Type.DrawCardAndShuffleNotTop )
					{
						targetPlayer.library.AddCardShuffledNotTop( sgame.rng, card );
					}
					else
					{
						targetPlayer.library.AddCardShuffled( sgame.rng, card );
					}

					sgame.RemoveEntity( card.Iid );
				}

				// Values are captured into locals so the delayed delegate does not read simulation
				// state that has changed since.
				if( presentation.IsActive )
				{
					int targetPlayerIdx = targetPlayer.Index;
					IID targetCardIid = target.iid;
					// Ephemeral cards are animated as banished and are not added to the visible
					// library count.
					bool banish = card.IsEphemeral;
					bool addcount = !banish;
					PresentationNode pnode = null;
					pnode = presentation.Sequence( targetCardIid, PresentationChannel.All, individualDelay * i, animLength, false, delegate
					{
						Player cardOwner = GameController.GetPlayer( targetPlayerIdx );
						if( XDebug.Verify( cardOwner != null ) )
						{
							Card targetCard = GameController.Instance.TryGetObject<Card>( targetCardIid );
							if( targetCard != null )
							{
								cardOwner.Hand.Remove( targetCard );
								cardOwner.Library.AnimateAddCardShuffled( targetCard, animLength, addcount, banish, pnode );
							}
						}
					} );
				}
				else if( sgame.IsPopulateOnReload )
				{
					GameController.TrackCard( card.owner, targetPlayer.Index, card.Iid, card.CardGuid, card.BurnState, card.Flags,
						card.revealedStealth, CardTracker.TrackedZone.Library );
				}
			}

			// The whole library is shuffled only after every card has been added.
			if( effectData.effectType == Type.DrawCardAndShuffleLibrary )
			{
				targetPlayer.library.Shuffle( sgame.rng );
			}

			Library.PresentKnownList( presentation, targetPlayer, (presentation.IsActive) ? totalDelay : 0 );
			// Popping the phase state ends the shuffle phase; the action fails on any earlier
			// error, and then the phase stays on the stack.
			sgame.PopPhaseState();

			return null;
		}

		/// <summary>Effect callback from GameSimulator.SimulateAction.</summary>
		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, true );
		}

		/// <summary>
		/// Called from <see cref="GameSimulator"/> when in the DrawCardAndShuffle phase. Draw card, and present handwheel if presentation
		/// is active.
		/// Currently this only supports a count of 1.
		/// </summary>
		public static string ActivatePhaseState( SGame sgame )
		{
			if( sgame.GamePhase != GamePhaseT.DrawCardAndShuffle )
				return "Expected game phase to be DrawCardAndShuffle";

			DrawCardAndShufflePhaseState phaseState = sgame.CurrentPhaseState as DrawCardAndShufflePhaseState;
			if( phaseState == null )
				return "Null DrawCardAndShufflePhaseState";

			// Pending is cleared before drawing, so the phase state draws only once.
			if( phaseState.Pending == false )
				return "Expected DrawCardAndShufflePhaseState to be pending";

			SPlayer actingPlayer = sgame.GetPlayer( phaseState.actingPlayerIndex );
			if( actingPlayer == null || actingPlayer.Iid != phaseState.actingPlayerIID )
				return "Unable to get acting player";

			SPlayer targetPlayer = sgame.GetPlayer( phaseState.targetPlayerIndex );
			if( targetPlayer == null || targetPlayer.Iid != phaseState.targetPlayerIID )
				return "Unable to get target player";

			// Only a fixed count is allowed here, since the draw uses minCount as the number of
			// cards.
			if( phaseState.minCount != phaseState.maxCount  || phaseState.minCount < 0 )
				return "Error in count";

			CardAbilityData abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData( phaseState.abilityGuid );
			if( abilityData == null )
				return "Invalid ability guid DrawCardAndShufflePhaseState";

			if( !abilityData.effects.IsValidIdx( phaseState.effectIndex ) )
				return "Invalid effect index DrawCardAndShufflePhaseState";

			CardAbilityData.EffectData effectData = abilityData.effects[ phaseState.effectIndex ];
			
			int inputDrawCount = phaseState.minCount;

			phaseState.Pending = false;

			targetPlayer.DrawCardsFromLibrary( sgame, inputDrawCount, effectData.secondaryEffectVfx2, phaseState.actorIid );

			// With an empty hand after the draw there is nothing to pick, so the phase is
			// cancelled instead of waiting for a selection.
			if( targetPlayer.hand.Count > 0 )
			{
				// complete the state after all actions have been applied and presentation has been updated.
				if( sgame.IsPresentation )
				{
					using( Presentation presentation = Presentation.Build( sgame, "DrawCardAndShuffleEffect.ActivatePhaseState" ) )
					{
						phaseState.Present( sgame, presentation, false );
					}
				}
			}
			else
			{
				// there are no cards in hand to shuffle - cancel wheel selection
				phaseState.Cancel( sgame );
			}

			return null;
		}
	}
}
