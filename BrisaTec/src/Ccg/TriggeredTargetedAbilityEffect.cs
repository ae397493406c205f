/*
 * Resolves a card effect that fires a secondary ability of the acting entity against a target. On
 * simulation, Activate checks the game, player, actor and the secondary ability's condition, and
 * evaluates an optional loop-count value into a fresh value store. It then tries to infer a single
 * target: if it can, the ability is triggered at once; otherwise an
 * ActivateTargetedAbilityPhaseState carrying the store is pushed so the player can choose.
 * ActivatePhaseState opens that pending phase, cancels it when nothing can be targeted, and
 * presents reveals. The client then offers battle-mat targeting or a card wheel over hand,
 * graveyard or library, and sends the choice as a game action. ApplyAction validates that action,
 * resolves it through the shared activation routine and pops the phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using BrisaTec.Ccg;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The class declares no instance fields, so every activation's data travels through the
	/// activation context, the value store and the phase state rather than through the effect
	/// object.
	/// </summary>
	public class TriggeredTargetedAbilityEffect : CardEffect
	{
		/// <summary>
		/// These flags describe the effect itself. The targets of the secondary ability come from
		/// that ability's own target flags, which defaultActivateTriggeredTargetedAbility and the
		/// client targeting code read.
		/// </summary>
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

		/// <summary>
		/// Always runs the full path with perform set to true. The perform=false branch of
		/// InternalActivate stops after the condition check and reports Success without touching
		/// the game.
		/// </summary>
		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, perform: true );
		}

		/// <summary>
		/// Returns GameOver, Error, Fizzled or Success. Success means either the secondary ability
		/// already resolved on an inferred target, or a targeting phase was pushed and will finish
		/// later through ActivatePhaseState and ApplyAction.
		/// </summary>
		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			// A null game is treated like a finished one, so none of the later checks ever run
			// against a missing game.
			if( context.sgame == null || context.sgame.IsGameOver )
			{
				return new ActivationResult( ActivationResultType.GameOver );
			}

			var splayer = context.ActingPlayer;
			if( splayer == null )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid acting splayer" );
			}

			// The existing comment says the actor is the triggering card or its host; HasCard must
			// hold because the ability list is looked up through the actor's CardData.
			var sactor = context.sactor; // triggering card or card that triggering card is attached to
			if( sactor == null || !sactor.HasCard )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid actor" );
			}

			// Finds the actor's ability whose guid matches the effect's secondaryAbility. A
			// negative index means the guid was invalid or the lookup reported no match.
			int triggeredAbilityIndex = getTriggeredAbilityIndex( sactor, ability, effectIndex );
			if( triggeredAbilityIndex < 0 )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid triggered ability index" );
			}

			// The same list is fetched again inside defaultActivateTriggeredTargetedAbility with
			// the same index, so the actor's abilities must not change between these two lookups.
			var actorAbilities = sactor.Abilities.GetAbilities( sactor.CardData );
			var sTriggeredAbility = actorAbilities[triggeredAbilityIndex];
			if( !XDebug.Verify( sTriggeredAbility != null ) )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid triggered ability" );
			}

			// The condition is checked before the perform test, so a dry run fizzles in exactly
			// the same cases as a real activation.
			if( !CardAbilityData.EvaluateConditionEval( sTriggeredAbility.Data.activationConditionEval, ref context ) )
			{
				return new ActivationResult( ActivationResultType.Fizzled );
			}

			if( !perform )
			{
				return new ActivationResult( ActivationResultType.Success );
			}

			// The loop-count expression is read from the effect data's Values at effectIndex, and
			// from the ability's own Values at effectIndex when that yields nothing. For example,
			// with effectIndex 1 and an effect Values array of length 1, the bounds check fails
			// and ability.Values[1] is used.
			IEval<long> eLoopCount = null;
			var efxData = ability.Data.effects[effectIndex];
			if( efxData != null && efxData.Values != null )
			{
				if( effectIndex >= 0 && effectIndex < efxData.Values.Length )
				{
					eLoopCount = efxData.Values[effectIndex].EvalLong;
				}
			}

			if( eLoopCount == null )
			{
				eLoopCount = ability.Values[effectIndex].EvalLong;
			}

			// The store stays null when there is no loop-count expression. Later code checks it
			// for null before copying it into the phase state.
			IDictionary<string, object> valueStore = null;
			if( eLoopCount != null )
			{
				// The expression is evaluated against a context wrapping the new store. Its return
				// value is not used here, so only what the evaluation leaves in the store reaches
				// the targeting and activation calls.
				valueStore = EvalValueStore.Create();
				var loopCountContext = new SActivationContext( context, valueStore );
				eLoopCount.Evaluate( ref loopCountContext );
			}

			ActivationResult result;
			// True means the helper either resolved the ability on an inferred target or found no
			// targets at all, and its result is final. False means a player must choose, so a
			// targeting phase is pushed instead.
			if( defaultActivateTriggeredTargetedAbility( ref context, valueStore, splayer, sactor, triggeredAbilityIndex, out result ) )
			{
				return result;
			}

			// The phase state gets a freshly generated IID and keeps the acting player, the actor
			// and the triggered ability. ActivatePhaseState and ApplyAction later look all of
			// these up again.
			var regenPhaseState = new ActivateTargetedAbilityPhaseState(
				context.sgame.GenerateIID(),
				context.sgame,
				splayer,
				context.sactor,
				actorAbilities[triggeredAbilityIndex]
			);
			// Copies every evaluated value into the phase state's own store, so the filtering and
			// activation done later against phaseState.ValueStore see the same loop-count data.
			if( valueStore != null )
			{
				foreach( var pair in valueStore )
				{
					regenPhaseState.ValueStore.Add( pair.Key, pair.Value );
				}
			}
			// Success here only means the phase was queued. The secondary ability has not resolved
			// yet.
			context.sgame.PushPhaseState( regenPhaseState );

			return new ActivationResult( ActivationResultType.Success );
		}

		// Returns index of ability with guid on sactor.Abilities
		private static int getTriggeredAbilityIndex( ISEntity sactor, SCardAbility triggeringAbility, int effectIndex )
		{
			// Get guid of ability that should be triggered
			GUID triggeredAbilityGuid = triggeringAbility.Data.effects[effectIndex].secondaryAbility;
			// An invalid guid gives -1, which InternalActivate turns into an Error result.
			if( !XDebug.Verify( triggeredAbilityGuid != GUID.Invalid ) )
			{
				return -1;
			}
			return sactor.Abilities.GetFirstAbilityWithGuid( sactor.CardData, triggeredAbilityGuid );
		}

		/// <summary>
		/// Tries to pick the target without asking the player. It returns true when the result is
		/// final, either because the ability was activated on the single inferred target or because
		/// there were no targets (NoTargets). It returns false when the caller must push a
		/// targeting phase.
		/// </summary>
		private bool defaultActivateTriggeredTargetedAbility(
			ref SActivationContext context,
			IDictionary<string, object> valueStore,
			SPlayer actingSplayer,
			ISEntity sactor,
			int triggeredAbilityIndex,
			out ActivationResult result
		)
		{
			if( !XDebug.Verify( sactor.HasCard ) )
			{
				result = new ActivationResult( ActivationResultType.Error, "defaultActivateTriggeredTargetedAbility - actor missing card" );
				return false;
			}

			var actorAbilities = sactor.Abilities.GetAbilities( sactor.CardData );

			var sTriggeredAbility = actorAbilities[triggeredAbilityIndex];
			var triggeredAbilityData = sTriggeredAbility.Data;

			// Inferred target
			ISEntity stargetSingle = null;
			// The switch has only a default case. The if-chain order sets precedence: no flags
			// first, then controller, then opposing player, then activator, and only then real
			// enumeration of targets.
			switch( triggeredAbilityData.targetFlags )
			{
			default:
				// With no target flags, a non-declinable ability fires on NullSEntity with no real
				// target. A declinable one leaves the target null and falls through to the phase
				// so the player can decline.
				if( triggeredAbilityData.targetFlags == TargetFlagPreset.None )
				{
					if( !triggeredAbilityData.CanDeclineActivation )
					{
						stargetSingle = NullSEntity.Instance;
					}
				}
				else if(
					triggeredAbilityData.targetFlags.TargetsEffectController
					|| triggeredAbilityData.targetFlags == ( TargetFlagPreset.Owner | TargetFlag.Player )
					|| ( context.sgame.SinglularEnemy && triggeredAbilityData.targetFlags == ( TargetFlagPreset.Friendly | TargetFlag.Player ) )
				)
				{
					// Force activation on card controller
					if( !triggeredAbilityData.CanDeclineActivation )
					{
						// Reached when the flags target the effect controller, equal Owner|Player,
						// or in a single-enemy game equal Friendly|Player. In each case the acting
						// player is the only candidate. Declinable abilities still go to the
						// phase.
						stargetSingle = actingSplayer;
					}
				}
				else if(
					triggeredAbilityData.targetFlags.TargetsOpposingPlayer
					|| triggeredAbilityData.targetFlags == ( TargetFlagPreset.Opponent | TargetFlag.Player )
					|| ( context.sgame.SinglularEnemy && triggeredAbilityData.targetFlags == ( TargetFlagPreset.Enemy | TargetFlag.Player ) )
				)
				{
					// Force activation on opposing player
					if( !triggeredAbilityData.CanDeclineActivation )
					{
						// The mirror case for the opposing player: TargetsOpposingPlayer,
						// Opponent|Player, or Enemy|Player when there is a single enemy. The
						// target is the opposite of the acting player's index.
						stargetSingle = context.sgame.GetOppositePlayer( actingSplayer.Index );
					}
				}
				else if( triggeredAbilityData.targetFlags.TargetsActivator )
				{
					// Force activation on activator
					if( !triggeredAbilityData.CanDeclineActivation )
					{
						// A non-declinable ability that targets its activator fires on the actor
						// itself.
						stargetSingle = sactor;
					}
				}
				else
				{
					// Enumerates the real target list but stops at the second element. With
					// targets A and B, the first pass stores A and the second clears it and
					// breaks, so the phase is pushed. With one target, A stays. With a null or
					// empty list, NoTargets is returned as the final result.
					bool atLeastOneValid = false;
					var targets = context.sgame.GetTargets( actingSplayer, sactor, actorAbilities[triggeredAbilityIndex], triggeredAbilityIndex, valueStore );
					if( targets != null )
					{
						foreach( var stargCheck in targets )
						{
							if( stargetSingle != null )
							{
								// More than 1 valid target
								stargetSingle = null;
								break;
							}
							stargetSingle = stargCheck;
							atLeastOneValid = true;
						}
					}

					if( !atLeastOneValid )
					{
						result = new ActivationResult( ActivationResultType.NoTargets );
						return true;
					}

					// A lone target is dropped for declinable abilities so the phase still offers
					// the decline option.
					if( stargetSingle != null && triggeredAbilityData.CanDeclineActivation )
					{
						// Player should be able to decline activation even if there's only 1 valid target
						stargetSingle = null;
					}
				}
				break;
			}

			// From here a single target is known and the ability resolves immediately, without a
			// phase state.
			if( stargetSingle != null )
			{
				// For hand-card targets the chosen card is shown to the acting player's team
				// first. The verify expects the inferred target to be an SCard.
				if( triggeredAbilityData.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInHand ) )
				{
					var scardTarget = stargetSingle as SCard;
					if( XDebug.Verify( scardTarget != null ) )
					{
						// A negative owner index skips both the reveal and its presentation.
						int targetPlayerIndex = stargetSingle.GetPlayerIdx( context.sgame );
						if( targetPlayerIndex >= 0 )
						{
							var targetSplayType = context.sgame.GetPlayer( targetPlayerIndex );

							var contextTrigger = new SActivationContext( 
								context.sgame,
								actingSplayer,
								Trigger.TriggeredActivation,
								stargetSingle,
								valueStore
							);

							// The card is revealed only if the ability would actually trigger on
							// it, checked with a context whose single target is that card and
							// which carries the current value store.
							if( sTriggeredAbility.IsTriggeredOnTarget( contextTrigger ) )
							{
								scardTarget.RevealCardFaceAndStealthToTeam( context.sgame, actingSplayer.Index );
								if( context.sgame.IsPresentation )
								{
									using( var presentation = Presentation.Build( context.sgame, "TriggeredTargetedAbilityEffect.InternalActivate" ) )
									{
										// The IID and reveal flags are captured into locals now,
										// so the delegate applies the values from this step rather
										// than whatever the simulation holds when the sequence
										// plays.
										var cardId = scardTarget.Iid;
										var revealed = scardTarget.revealed;
										var revealedStealth = scardTarget.revealedStealth;
										presentation.Sequence(
											scardTarget.Iid,
											PresentationChannel.All,
											0.0f, GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime,
											delegate
											{
												var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( cardId );
												if( card != null )
												{
													card.SetReveal( revealed, revealedStealth, true );
													card.Owner.Hand.AdjustCardPositions( false );
												}

												// The target player's hand is adjusted too, because
												// the revealed card's owner and the target player
												// are looked up separately.
												var targetPlayer = GameController.GetPlayer( targetPlayerIndex );
												if( targetPlayer != null )
												{
													targetPlayer.Hand.AdjustCardPositions( false );
												}
											}
										);
									}
								}
							}
						}
					}
				}

				// Selection will be from a guaranteed legal range, so no action targeting needed
				string stargetResult = activateTriggeredTargetedAbility(
					context.sgame,
					null,
					actingSplayer,
					sactor,
					actorAbilities[triggeredAbilityIndex], triggeredAbilityIndex,
					new ISEntity[] { stargetSingle },
					valueStore
				);

				// Update value store
				context.ValueStore = valueStore;

				// A null phase state is passed to activateTriggeredTargetedAbility. Before this,
				// context.ValueStore was replaced by the local store, which may be null. A
				// returned error string gives Fizzled with that message, and null gives Success.
				result = new ActivationResult(
					( stargetResult != null ) ? ActivationResultType.Fizzled : ActivationResultType.Success,
					stargetResult
				);
				return true;
			}

			// The Success value here is only a placeholder. Returning false tells InternalActivate
			// to push the targeting phase.
			result = new ActivationResult( ActivationResultType.Success );
			return false; // Could not infer target
		}

		// returned error or null
		private static string activateTriggeredTargetedAbility(
			SGame sgame,
			ActivateTargetedAbilityPhaseState phaseState,
			SPlayer actingSplayer,
			ISEntity sactor,
			SCardAbility ability,
			int abilityIndex,
			ISEntity[] stargets,
			IDictionary<string, object> valueStore,
			bool isLocalUIAction = true
		)
		{
			// Every SCard target is revealed to the acting player's team, and its reveal flags are
			// snapshotted for PresentReveal. Players and NullSEntity targets fail the cast and are
			// skipped.
			var cardsToReveal = new List<PresentationContext>();
			if( stargets != null )
			{
				foreach( var stargCheck in stargets )
				{
					var scardCheck = stargCheck as SCard;
					if( scardCheck != null )
					{
						scardCheck.RevealCardFaceToTeam( sgame, actingSplayer.Index );
						cardsToReveal.Add( new PresentationContext( scardCheck.Iid, scardCheck.revealed, scardCheck.revealedStealth ) );
					}
				}
			}

			using( var presentation = Presentation.Build( sgame, "activateTriggeredTargetedAbilityCreature" ) )
			{
				// Reveal animation and cancelling the acting player's decision timer happen only
				// while presentation is active. A headless simulation does neither.
				if( presentation.IsActive )
				{
					// Animate card found
					PresentReveal( presentation, cardsToReveal );

					// Do this immediately - UI may be in a delayed state during this dirty presentation
					var playerController = GameController.GetPlayer( actingSplayer.Index );
					if( XDebug.Verify( playerController != null ) )
					{
						playerController.CancelDecisionTimer();
					}
				}

				// Runs before the trigger so the creature's wind-up is queued ahead of the
				// ability's own presentation. For creature actors it also advances the
				// presentation clock.
				beginActivateAbilityPresentation( phaseState, ability.Data, presentation, sactor, stargets, isLocalUIAction );

				// A target lane is set only for exactly one target. Two targets, or none, give -1.
				int targetLane = -1;
				if( stargets != null && stargets.Length == 1 )
				{
					targetLane = stargets[0].Lane;
				}
				var context = new SActivationContext( sgame, sactor, Trigger.TriggeredActivation, stargets, sactor.Lane, targetLane, valueStore );

				// Kill check - normally this would be done after manipulators are applied, but we need
				// to do it before uses are exhausted.
				if( sactor.ActionTargetType == ActionTarget.Type.Creature )
				{
					var screature = sactor as SCreature;
					// Only a creature actor at zero or less health is killed here, without
					// banishing. Card and player actors skip the check.
					if( screature != null && screature.CurHealth <= 0 )
					{
						GameSimulator.KillCreature( sgame, screature, banish: false );
					}
				}

				bool removeAbility;
				// TriggerAbility also reports whether the ability must be removed. On error the
				// method returns early, skipping both the end presentation and the removal.
				string error = sactor.Abilities.TriggerAbility( sactor.CardData, context, abilityIndex, out removeAbility );
				if( error != null )
				{
					return "invalid ActivateAbility action: " + error;
				}

				// End presentation is queued before any removal, so the ability clone it captures
				// is taken before RemoveAbility runs.
				endActivateAbilityPresentation( ability.Data, presentation, sactor, isLocalUIAction );
				if( removeAbility )
				{
					// Remove off of current card, not the copy that was on triggering card
					error = GameSimulator.RemoveAbility( ref context, ability.Data, ability.Source );
					// A removal error is returned as-is, without the prefix used for trigger
					// errors.
					if( error != null )
					{
						return error;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Only creature actors get an animation. Card actors and any other type fall through
		/// without queuing anything.
		/// </summary>
		private static void beginActivateAbilityPresentation(
			ActivateTargetedAbilityPhaseState phaseState,
			CardAbilityData abilityData,
			Presentation presentation,
			ISEntity sactor,
			IEnumerable<ISEntity> targets = null,
			bool isLocalUIAction = false
		)
		{
			if( presentation.IsActive )
			{
				switch( sactor.ActionTargetType )
				{
				default:
				case ActionTarget.Type.Card:
					break;
				case ActionTarget.Type.Creature:
				{
					var actorIid = sactor.Iid;
					// The wind-up time plus half a second. For example, a 0.3 second wind-up gives
					// 0.8 seconds for the sequence.
					float animLength =
						GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackWindUpTime
						+ 0.5f // sending arrow projectile needs a touch more time
					;
					// The delegate captures only the IID and looks up the visual creature when it
					// plays, doing nothing if the creature no longer exists.
					presentation.Sequence(
						actorIid,
						PresentationChannel.Position,
						0.0f, animLength,
						delegate
						{
							var creature = SceneSingleton<GameController>.Instance.GetObject<Creature>( actorIid );
							if( creature != null )
							{
								creature.BeginActivateAbility( abilityData, targets, isLocalUIAction );
							}
						}
					);

					// Kill presentation time so it doesn't delay targeting
					presentation.SetCurrentTime( animLength );
					break;
				}
				}
			}
		}

		/// <summary>
		/// Queues the creature's unwind and hand-off back to the visual abilities, or for other
		/// actors only the cleanup of temporary graveyard cards.
		/// </summary>
		private static void endActivateAbilityPresentation(
			CardAbilityData abilityData,
			Presentation presentation,
			ISEntity sactor,
			bool isLocalUIAction
		)
		{
			if( presentation.IsActive )
			{
				switch( sactor.ActionTargetType )
				{
				case ActionTarget.Type.Creature:
				{
					var creatureIid = sactor.Iid;

					// The unwind starts one second in only when the ability draws a targeting line
					// and the action came from the local UI. Otherwise it starts at zero.
					float startTime =
						( abilityData != null && abilityData.TargetingLine ) && isLocalUIAction
						? 1.0f
						: 0.0f;
					float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackUnwindTime;

					var regenAbilities = sactor.Abilities;
					// The clone is taken now, after TriggerAbility, so the visual creature
					// receives the post-trigger ability set even if the simulation changes again
					// before the sequence plays.
					var regenAbilitiesClone = regenAbilities.Clone();

					presentation.Block(
						sactor.SCard.Iid,
						PresentationChannel.Property,
						0.0f, 0.0f
					);
					presentation.Sequence(
						creatureIid,
						PresentationChannel.Position,
						startTime, animLength,
						delegate
						{
							var creature = SceneSingleton<GameController>.Instance.GetObject<Creature>( creatureIid );
							if( creature != null )
							{
								creature.EndActivateAbility( animLength );
								creature.OverwriteAbilities( regenAbilitiesClone );
							}

							// Forcequit destroyall wheel if the triggered ability was going to show it
							SceneSingleton<GameController>.Instance.DestroyTempGraveyardCards();
						}
					);
					break;
				}
				default:
				{
					// cleanup
					var turnIid = sactor.Iid;
					// Actors without a card skip the property block, but the cleanup sequence
					// still runs.
					if( sactor.HasCard )
					{
						presentation.Block(
							sactor.SCard.Iid,
							PresentationChannel.Property,
							0.0f, 0.0f
						);
					}
					presentation.Sequence(
						turnIid,
						PresentationChannel.Position,
						0.0f, 0.0f,
						delegate
						{
							SceneSingleton<GameController>.Instance.DestroyTempGraveyardCards();
						}
					);
					break;
				}
				}
			}
		}

		// Returns error or null
		public static string ActivatePhaseState( SGame sgame )
		{
			// Opens the phase pushed by InternalActivate. Returns an error string on any broken
			// precondition and null on success, including when the phase is cancelled.
			if( sgame.GamePhase != GamePhaseT.ActivateTargetedAbility )
			{
				return "Expected game phase to be ActivateTargetedAbility";
			}

			var phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
			if( phaseState == null )
			{
				return "Null ActivateTargetedAbilityPhaseState";
			}

			// Pending is cleared below, so a second call on the same phase state fails here
			// instead of presenting twice.
			if( !phaseState.Pending )
			{
				return "Expected ActivateTargetedAbilityPhaseState to be pending";
			}

			var actingPlayer = sgame.GetPlayer( phaseState.actingPlayerIndex );
			// The player's IID must also match, which stops a reused index from pointing at a
			// different player.
			if( actingPlayer == null || actingPlayer.Iid != phaseState.actingPlayerIID )
			{
				return "Unable to get acting player";
			}

			// Falls back to an untyped source built from the phase state when the actor entity is
			// gone, so trigger conditions can still be evaluated.
			var actor = getActor( sgame, phaseState );
			if( actor == null )
			{
				return "Unable to get actor";
			}

			var ability = phaseState.ability;
			// Cleared before the target check, so even a cancelled phase cannot be opened again.
			phaseState.Pending = false;

			// Ability may have fizzled
			if( !hasTargets( sgame, phaseState, actingPlayer, actor, ability ) )
			{
				// Nothing to present
				phaseState.Cancel( sgame );
				// No targets means the phase is cancelled silently. Null is returned because this
				// is not an error.
				return null;
			}

			List<PresentationContext> cardsToReveal = null;
			// For hand targeting, every card in the target player's hand that the ability could
			// hit is revealed to the acting team before the player chooses.
			if( ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInHand ) )
			{
				int targetPlayerIdx = getTargetPlayerIndex( sgame, actingPlayer.Index, ability.Data.targetFlags );
				// A negative index leaves cardsToReveal null, and PresentReveal ignores a null
				// list.
				if( targetPlayerIdx >= 0 )
				{
					var targetSplayer = sgame.GetPlayer( targetPlayerIdx );

					// One context is reused, and only its targets are replaced for each hand card.
					var context = new SActivationContext(
						sgame,
						actor,
						Trigger.TriggeredActivation,
						NullSEntity.Instance,
						phaseState.ValueStore
					);
					cardsToReveal = new List<PresentationContext>();

					foreach( var scard in targetSplayer.hand )
					{
						context.targets = new ACTargets( scard );
						if( ability.IsTriggeredOnTarget( context ) )
						{
							scard.RevealCardFaceAndStealthToTeam( sgame, actingPlayer.Index );
							cardsToReveal.Add( new PresentationContext( scard.Iid, scard.revealed, scard.revealedStealth ) );
						}
					}
				}
			}

			// Outside presentation mode only the reveal flags change. Nothing is presented.
			if( sgame.IsPresentation )
			{
				// Presentation sync
				using( var presentation = Presentation.Build( sgame, "TriggeredTargetedAbilityEffect.InternalActivate" ) )
				{
					PresentReveal( presentation, cardsToReveal );
					// Reveals are queued before the phase state presents its targeting, within the
					// same presentation.
					phaseState.Present( sgame, presentation );
				}
			} // not presentation - do nothing

			return null;
		}

		/// <summary>
		/// True as soon as GetTargets yields one element. The ability index passed is 0, not the
		/// actor's real index.
		/// </summary>
		private static bool hasTargets(
			SGame sgame,
			ActivateTargetedAbilityPhaseState phasteState,
			SPlayer actingSplayer,
			ISEntity sactor,
			SCardAbility ability
		)
		{
			var targets = sgame.GetTargets( actingSplayer, sactor, ability, 0, phasteState.ValueStore );
			if( targets != null )
			{
				foreach( var sTarget in targets )
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Blocks every revealed card for HandAdjustTime, then one unkeyed sequence applies the
		/// stored reveal flags and re-lays out the affected hands.
		/// </summary>
		private static void PresentReveal( Presentation presentation, List<PresentationContext> contexts )
		{
			if( presentation.IsActive && contexts != null && contexts.Count > 0 )
			{
				float revealLen = GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime;
				foreach( var context in contexts )
				{
					presentation.Block(
						context.Iid,
						PresentationChannel.All,
						0.0f, revealLen
					);
				}

				presentation.Sequence(
					IID.Invalid,
					PresentationChannel.All,
					0.0f, revealLen,
					delegate
					{
						// The set ensures each player's hand is adjusted once in the second loop,
						// however many of that player's cards were revealed.
						var playerControllersToAdjust = new HashSet<int>();
						foreach( var context in contexts )
						{
							var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( context.Iid );
							if( card != null )
							{
								card.SetReveal( context.Revealed, context.RevealedStealth, true );
								playerControllersToAdjust.Add( card.PlayerIdx );
								card?.Owner.Hand.AdjustCardPositions( false );
							}
						}
						foreach( var playerIdx in playerControllersToAdjust )
						{
							var pdata = GameController.GetPlayer( playerIdx );
							if( pdata != null )
							{
								pdata.Hand.AdjustCardPositions( false );
							}
						}
					}
				);
			}
		}

		/// <summary>
		/// Schedules the client targeting UI after a delay. The phase state is cloned so the
		/// delayed delegate works from this snapshot rather than from a live object that may
		/// change.
		/// </summary>
		public static void PresentTriggeredTargeting(
			SGame sgame,
			Presentation presentation,
			ActivateTargetedAbilityPhaseState phaseState,
			bool isReload = false
		)
		{
			if( !XDebug.Verify( phaseState.ability.Data != null ) )
			{
				return;
			}

			var capturedPhaseState = phaseState.Clone() as ActivateTargetedAbilityPhaseState;
			if( !XDebug.Verify( capturedPhaseState != null ) )
			{
				return;
			}

			// On a reload the delay is half a second. Otherwise it is the ability's own
			// TriggeredTargetingDelay.
			float targetingDelay = isReload ? 0.5f : phaseState.ability.Data.TriggeredTargetingDelay;
			var actingPlayer = sgame.GetPlayer( phaseState.actingPlayerIndex );

			// Block hand controller
			if( ( capturedPhaseState.ability.Data.targetFlags & TargetFlag.Card ).HasAnyFlags() )
			{
				// For card targets a reload waits 1.1 seconds instead. Either way, the blocks
				// below start at this delay.
				targetingDelay = isReload
					? 1.1f // avoids lots of tiny selectable wheel cards
					: phaseState.ability.Data.TriggeredTargetingDelay
				;

				// Unblock hand controller after the card wheel animates
				float cardWheelOUTTime = SceneSingleton<GameController>.Instance.CardWheel.AnimateInTime;
				// The acting player's focus-card channel is blocked from the delay for the card
				// wheel's animate-in time, so the hand cannot be used while the wheel appears.
				presentation.Block(
					phaseState.actingPlayerIID,
					PresentationChannel.FocusCard,
					targetingDelay, cardWheelOUTTime
				);

				// Permit cards in hand to continue their transition into the view of the controller, and block
				// interaction with the controller until that transition visually completes.
				foreach( var scard in actingPlayer.hand )
				{
					presentation.Block( scard.iid, PresentationChannel.Position, targetingDelay, cardWheelOUTTime );
				}
			}

			// The actor is blocked from time zero until targeting begins.
			presentation.Block( capturedPhaseState.actorIID, PresentationChannel.All, 0.0f, targetingDelay );

			// Start announce targeting
			presentation.Sequence(
				phaseState.actingPlayerIID,
				PresentationChannel.All,
				targetingDelay, 0.0f,
				delegate
				{
					// Checked when the delegate runs, because the game may have ended during the
					// delay.
					if( SceneSingleton<GameController>.Instance.SGame.GamePhase == GamePhaseT.GameOver )
					{
						return;
					}

					var player = GameController.GetPlayer( capturedPhaseState.actingPlayerIndex );

					// A null visual actor is replaced by a temporary card built from the phase
					// state.
					IEntity actor = SceneSingleton<GameController>.Instance.TryGetObject<Entity>( capturedPhaseState.actorIID ) as IEntity;
					if( actor == null )
					{
						// Card has no visuals - build an untyped source card for it
						actor = instantiateUntypedSource( capturedPhaseState, player );
					}

					if( !XDebug.Verify( actor != null ) )
					{
						return;
					}

					// The index comes from the visual actor's own ability list by guid, which is
					// what the eventual game action carries.
					int abilityIndex = actor.Abilities.GetFirstAbilityWithGuid( actor.CardData, capturedPhaseState.ability.Data.guid );
					if( !XDebug.Verify( abilityIndex >= 0 ) )
					{
						return;
					}

					// The branch order decides overlaps. Flags holding both Card and InGraveyard
					// open hand targeting, because that test comes first. Flags matching none of
					// the three card zones use battle-mat targeting.
					if( capturedPhaseState.ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInHand | TargetFlag.Card ) )
					{
						beginActivateAbilityTargetingCardInHand(
							capturedPhaseState, player, actor, abilityIndex
						);
					}
					else if( capturedPhaseState.ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard ) )
					{
						beginActivateAbilityTargetingCardInGraveyard(
							capturedPhaseState, player, actor, abilityIndex
						);
					}
					else if( capturedPhaseState.ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary ) )
					{
						beginActivateAbilityTargetingCardInLibrary(
							capturedPhaseState, player, actor, abilityIndex
						);
					}
					else
					{
						beginActivateAbilityTargetingBattleMat(
							capturedPhaseState, player, actor, abilityIndex
						);
					}

					// The decision timer is automatically started at this point if it's the player's turn. If an AI
					// caused this effect, the player needs a decision timer to control their time spent targeting
					if( !player.IsCurrentTurn && SceneSingleton<GameController>.Instance.IsTurnTimerActive() )
					{
						// When the player is not the current-turn player and the turn timer runs,
						// an out-of-turn decision timer is started from the setting's TimeSpan in
						// seconds.
						player.SetDecisionTimer(
							(float)GlobalSingleton<ClientController>.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds
						);
					}
				}
			);
		}

		/// <summary>
		/// Builds a visual card for an actor that has none: instantiated from the card database,
		/// initialised with the phase's IID and burn state, held as a temporary graveyard card, and
		/// given only the phase's ability.
		/// </summary>
		private static Card instantiateUntypedSource( ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer )
		{
			// Instantiate a new Card from the CardDatabase to act as the source for the ability
			var cardData = MTSingleton<CardDatabase>.Instance.GetCardData( phaseState.cardGuid, "" );
			if( !XDebug.Verify( cardData != null ) )
			{
				return null;
			}
			var actor = Card.Instantiate( cardData );

			// Initialize the untyped source card
			uint revealed = SPlayer.Reveal( 0, actingPlayer.Index, true );
			// Reveal flags start from an empty set with the acting player's flag added, and are
			// used for both face and stealth reveal.
			actor.Init( phaseState.actorIID, cardData, phaseState.burnState, actingPlayer.Index, CardFlags.None, revealed, revealed, false );

			// Add the untyped source card to the Graveyard so Cards wheel will present it correctly
			actingPlayer.Graveyard.AddTempCard( actor );

			// Enable only the relevant ability on the untyped source card
			var arg = default( AddOrRemoveAbilityContext );
			// Only the triggered ability is added, so the guid lookup in PresentTriggeredTargeting
			// finds it.
			actor.AddAbility( phaseState.ability, ref arg );

			return actor;
		}

		/// <summary>
		/// Starts free targeting on the battle mat. It returns early with no UI when the player's
		/// UI is hidden or the game is not live.
		/// </summary>
		private static void beginActivateAbilityTargetingBattleMat(
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor,
			int abilityIndex
		)
		{
			// Client checks
			if(
				!actingPlayer.IsUiVisible
				|| !GameRecorder.IsLive
			)
			{
				// No targeting if player's not eligible to perform an action OR if it's a recording
				return;
			}

			// The marquee id is -1 when the ability has no wheel title. onEnd passes it to
			// TryCancel.
			int marqueeId = showMarqueePrompt( phaseState );

			// The modal state is set here and cleared again in
			// onEndActivateAbilityTargetingBattleMat.
			ModalStates.Instance.Set( ModalState.TriggeredActivateTargeting );

			// Stop any dragging / full screening on the cards to minimize edge cases
			actingPlayer.Hand.CancelDragCard();

			// Reset castable highlights to defaults
			actingPlayer.Hand.UpdateCastableHighlights();

			// Enter targeting mode
			switch( actor.ActionTargetType )
			{
			// Card actors need no extra setup. Only the type is checked.
			case ActionTarget.Type.Card:
			{
				var card = actor as Card;
				if( !XDebug.Verify( card != null ) )
				{
					break;
				}
				break;
			}
			case ActionTarget.Type.Creature:
			{
				var creature = actor as Creature;
				if( !XDebug.Verify( creature != null ) )
				{
					break;
				}

				creature.BeginActivateAbilityTargeting();
				break;
			}
			}

			// Declinable abilities use the style that allows cancelling.
			var targetingType = phaseState.ability.Data.CanDeclineActivation
				? TargetingStyle.TRIGGEREDCAN
				: TargetingStyle.TRIGGERED
			;

			// The filter re-evaluates each hovered entity against the simulation. The end callback
			// sends the chosen target and tears targeting down. The phase IID travels in
			// TargetingParams.
			SceneSingleton<TargetingController>.Instance.StartTargeting(
				phaseState.actingPlayerIndex,
				actor,
				targetingType,
				delegate( IEntity entity ) // filter
				{
					return activeAbilityFiltering( phaseState, actor, entity );
				},
				delegate( TargetingController.TargetingEndParams args ) // onEnd
				{
					onEndActivateAbilityTargetingBattleMat( phaseState, actor, args.target, abilityIndex, marqueeId, args.isLocalUIAction );
				},
				onRefresh: null,
				onFailed: null,
				targetParams: new TargetingParams()
				{
					phaseStateIid = phaseState.Iid,
				}
			);
		}

		/// <summary>
		/// Shows the ability's WheelTitle, formatted with the localised card name and ability name,
		/// as a marquee of infinite duration. It stays until it is cancelled.
		/// </summary>
		private static int showMarqueePrompt( ActivateTargetedAbilityPhaseState phaseState )
		{
			int marqueeId = -1;
			// display the title text on the marquee as a prompt for the player
			if( phaseState.ability.Data.WheelTitle != null )
			{
				string cardNameLocKey = MTSingleton<CardDatabase>.Instance.GetCardData( phaseState.cardGuid, "" ).name;
				string cardName = Localization.Get( cardNameLocKey );
				string abilityName = Localization.TryGet( phaseState.ability.Data.name );
				string title = Localization.GetFormatted(
					phaseState.ability.Data.WheelTitle,
					cardName,
					abilityName
				);
				marqueeId = SceneSingleton<GameController>.Instance.Marquee.Display(
					title,
					TextAnchor.MiddleCenter,
					GlobalSingleton<GameDatabase>.Instance.uiData.MarqueeHintColor,
					float.PositiveInfinity,
					aboveOverlay: true,
					position: -1.0f, // Always immediately on demand
					Marquee.EntryBehavior.FadeIn,
					Marquee.ExitBehavior.FadeOut
				);
			}

			return marqueeId;
		}

		/// <summary>
		/// Also sets sgame.ActingPlayer as a side effect, so condition checks run from the acting
		/// player's side.
		/// </summary>
		private static bool activeAbilityFiltering( ActivateTargetedAbilityPhaseState phaseState, IEntity actor, IEntity target )
		{
			var sgame = SceneSingleton<GameController>.Instance.SGame;
			sgame.ActingPlayer = phaseState.actingPlayerIndex;
			var sactor = sgame.GetEntity( actor.Iid );
			// A null entity lookup is taken to mean the actor is a player.
			if( sactor == null )
			{
				// It's a player actor
				sactor = sgame.GetPlayer( phaseState.actingPlayerIndex );
			}

			var starget = sgame.GetEntity( target.Iid );
			if( starget == null )
			{
				// Unknown targets become NullSEntity so IsTriggeredOnTarget always receives an
				// entity.
				starget = NullSEntity.Instance;
			}

			return phaseState.ability.IsTriggeredOnTarget(
				new SActivationContext(
					sgame,
					sactor,
					Trigger.TriggeredActivation,
					starget,
					phaseState.ValueStore
				)
			);
		}

		/// <summary>
		/// Always clears the modal state and the marquee and ends targeting. The action is sent
		/// only when the selection came from the local UI.
		/// </summary>
		private static void onEndActivateAbilityTargetingBattleMat(
			ActivateTargetedAbilityPhaseState phaseState,
			IEntity actor,
			IEntity target,
			int abilityIndex,
			int marqueeId,
			bool isLocalUIAction
		)
		{
			ModalStates.Instance.Clear( ModalState.TriggeredActivateTargeting );
			SceneSingleton<GameController>.Instance.Marquee.TryCancel( ref marqueeId ); // typically closed by performAction
			var actingPlayer = GameController.GetPlayer( phaseState.actingPlayerIndex );
			if( isLocalUIAction )
			{
				performActivateAbility( phaseState, actor, target, abilityIndex );
			}
			endTargeting( actor );
		}

		private static void endTargeting( IEntity actor )
		{
			// Card actors that the controller no longer tracks are destroyed. A creature cancels
			// its own targeting. If the cast to Creature fails, the modal state is cleared and
			// castable highlights are refreshed for every player.
			switch( actor.ActionTargetType )
			{
			case ActionTarget.Type.Card:
				var card = actor as Card;
				if( card != null && !SceneSingleton<GameController>.Instance.TryGetObject<Card>( card.Iid ) )
				{
					// Card is no longer tracked by the game controller - destroy the stray game object
					UnityEngine.Object.Destroy( card.gameObject );
				}
				break;
			case ActionTarget.Type.Creature:
				var creature = actor as Creature;
				if( creature != null )
				{
					creature.CancelActivateAbilityTargeting( endHover: false );
				}
				else
				{
					ModalStates.Instance.Clear( ModalState.CreatureActivateAbilityTargeting );

					foreach( var player in SceneSingleton<GameController>.Instance.Players )
					{
						// The phase state hasn't been forfeited, so it will resume after the current effect
						// resolution, so ability might still be castable
						player.Hand.UpdateCastableHighlights();
					}
				}
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Returns the live entity, or an untyped source built by the phase state when the entity
		/// is gone.
		/// </summary>
		private static ISEntity getActor( SGame sgame, ActivateTargetedAbilityPhaseState phaseState )
		{
			var sactor = sgame.GetEntity( phaseState.actorIID );
			if( sactor == null )
			{
				// There's no entity to act with - build an untyped source so trigger conditions can be evaluated
				sactor = phaseState.BuildUntypedSource();
			}
			return sactor;
		}

		/// <summary>
		/// Returns -1 when the phase ability has no data. Otherwise it defers to the flag-based
		/// overload.
		/// </summary>
		private static int getTargetPlayerIndex( SGame sgame, ActivateTargetedAbilityPhaseState phaseState )
		{
			var ability = phaseState.ability.Data;
			if( !XDebug.Verify( ability != null ) )
			{
				return -1;
			}
			return getTargetPlayerIndex( sgame, phaseState.actingPlayerIndex, ability.targetFlags );
		}

		/// <summary>
		/// Checks in order: controller or Owner returns the acting player, opponent or Opponent
		/// returns the opposite player, and Ally or OpponentAlly apply only in four-player games.
		/// For example, Ally in a four-player game returns the acting player's ally, while in a
		/// two-player game it returns -1.
		/// </summary>
		private static int getTargetPlayerIndex( SGame sgame, int actingPlayerIndex, TargetFlagSet triggeredAbilityTargetFlags )
		{
			var relationFlag = triggeredAbilityTargetFlags & TargetFlagPreset.AnyRelation;
			if( triggeredAbilityTargetFlags.TargetsEffectController || relationFlag == TargetFlagPreset.Owner )
			{
				return actingPlayerIndex;
			}
			else if( triggeredAbilityTargetFlags.TargetsOpposingPlayer || relationFlag == TargetFlagPreset.Opponent )
			{
				return sgame.GetOppositePlayerIndex( actingPlayerIndex );
			}
			else if( sgame.IsFourPlayer )
			{
				if( relationFlag == TargetFlagPreset.Ally )
				{
					return sgame.GetAlliedPlayerIndex( actingPlayerIndex );
				}
				else if( relationFlag == TargetFlagPreset.OpponentAlly )
				{
					return sgame.GetAlliedPlayerIndex( sgame.GetOppositePlayerIndex( actingPlayerIndex ) );
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns false with both counts set to zero when there is no actor or the target index is
		/// negative. Otherwise the counts come from SAbilities for the triggered activation.
		/// </summary>
		public static bool GetTargetCounts( SGame sgame, ActivateTargetedAbilityPhaseState phaseState, int targetPlayerIndex, out int minCount, out int maxCount )
		{
			var actor = getActor( sgame, phaseState );
			if(
				XDebug.Verify( actor != null && !(targetPlayerIndex < 0) )
			)
			{
				var targetPlayer = sgame.GetPlayer( targetPlayerIndex );
				SAbilities.GetTargetCounts( sgame, actor, Trigger.TriggeredActivation, targetPlayer, out minCount, out maxCount );
				return true;
			}
			else
			{
				minCount = 0;
				maxCount = 0;
				return false;
			}

		}

		/// <summary>
		/// Keeps only the cards the ability triggers on, activating their game objects as it goes.
		/// Returns null when no actor can be resolved.
		/// </summary>
		private static List<Card> getCardTargets(
			ActivateTargetedAbilityPhaseState phaseState,
			IEnumerable<Card> cards
		)
		{
			var sgame = SceneSingleton<GameController>.Instance.SGame;
			var actor = getActor( sgame, phaseState );
			if( !XDebug.Verify( actor != null ) )
			{
				return null;
			}

			var cardTargets = new List<Card>();
			foreach( var scardTarget in cards )
			{
				var sentityTarget = sgame.GetEntity( scardTarget.Iid );
				var context = new SActivationContext(
					sgame,
					actor,
					Trigger.TriggeredActivation,
					sentityTarget,
					phaseState.ValueStore
				);
				if( phaseState.ability.IsTriggeredOnTarget( context ) )
				{
					scardTarget.SetActive( true );
					cardTargets.Add( scardTarget );
				}
			}

			return cardTargets;
		}


		private static void beginActivateAbilityTargetingCardWheel(
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor, int abilityIndex,
			Player targetPlayer,
			CardWheelType cardWheelType,
			ICardContainer source,
			IEnumerable<Card> candidates,
			CardState returnState
		)
		{
			// The whole wheel setup is skipped when the acting player's UI is disabled.
			if( actingPlayer.IsUiEnabled )
			{
				// Prevents a Null Transform error in Marquee.Display from trying to edit destroyed objects
				SGame sgame = SceneSingleton<GameController>.Instance.SGame;
				if( sgame.IsGameOver )
				{
					return;
				}

				int minCount, maxCount;
				// Counts are fetched for the target player, since hand and graveyard targets
				// belong to that player.
				if( !XDebug.Verify( GetTargetCounts( sgame, phaseState, targetPlayer.Index, out minCount, out maxCount ) ) )
				{
					return;
				}

				// The candidates come from filterCardCandidates as a lazy iterator, so that
				// filtering runs now, inside this enumeration, before getCardTargets applies its
				// own check.
				var candidatesCards = getCardTargets( phaseState, candidates );
				if( !XDebug.Verify( candidatesCards != null && candidatesCards.Count > 0 ) )
				{
					return;
				}

				var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
				if( !XDebug.Verify( cardWheel != null ) )
				{
					return;
				}

				ModalStates.Instance.Set( ModalState.TriggeredActivateTargeting );

				// The wheel is cancelled and cleared first so handlers and flags from an earlier
				// use do not leak in.
				cardWheel.Cancel();
				cardWheel.ClearValues();
				cardWheel.ControlFlags = CardWheelControlFlags.Ok; // manually adjusted after this
				if( phaseState.ability.Data.CanDeclineActivation )
				{
					// Declinable abilities get an extra localised NONE button. onCardsSelected
					// treats its close as an empty selection.
					cardWheel.ControlFlags |= CardWheelControlFlags.Custom0;
					var cardWheelCustom0 = cardWheel.Custom0Button;
					cardWheelCustom0.Text = Localization.Get( "NONE" );
				}
				cardWheel.OverlayClickCancels = false;
				// Single mode only when both counts are exactly 1. For example, min 0 and max 1
				// gives Mult.
				cardWheel.TargetingMode = minCount == 1 && maxCount == 1
					? TargetingMode.Single
					: TargetingMode.Mult
				;
				cardWheel.ControllingPlayer = actingPlayer;

				var cardWheelTitle = phaseState.ability.Data.WheelTitle;

				cardWheel.SetInstructions(
					cardWheelTitle,
					phaseState.ability.CardGuid, // DON'T load from effect!  It may be different from causing-effect
					minCount, maxCount
				);

				// If only subset of candidate cards has can-target highlights turned on, maxing them doesn't enable
				// cancel/deselect candidates, so player at least needs that
				var validator = new SelectionCountValidator( cardWheel, minCount, maxCount );
				// The OK button and CanTarget both read the validator, which enforces the min and
				// max counts. CanTarget returns null to allow a card, or the localised
				// MaxCardsSelected message.
				cardWheel.IsOkayValid = () => validator.IsValid;
				validator.IsValidChanged += delegate( object sender, EventArgs args )
				{
					cardWheel.OnOkayValidatorChanged();
				};
				cardWheel.CanTarget = card => validator.CanAdd ? null : Localization.Get( "MaxCardsSelected" );

				// Finally, consume action when specific cards are selected
				cardWheel.OnClose += delegate( object sender, CardWheel.SelectionEventArgs args )
				{
					// Both OnClose handlers run on close: this one sends the selection, and the
					// next one disposes the validator.
					onCardsSelected(
						cardWheel,
						phaseState, actingPlayer, actor, abilityIndex,
						minCount, maxCount,
						returnState,
						args
					);
				};

				// Refresh loses cached data, so easiest impl right now is just to manually clean up
				cardWheel.OnClose += delegate( object sender, CardWheel.SelectionEventArgs args )
				{
					validator.Dispose();
				};

				// Graveyard wheels label the left end as the top, and library wheels label the
				// right end.
				if( cardWheelType == CardWheelType.GraveyardTargeting )
				{
					cardWheel.SetLeftRightLabels( Localization.Get( "GraveyardTop" ), null );
				}
				else if( cardWheelType == CardWheelType.LibraryTargeting )
				{
					cardWheel.SetLeftRightLabels( null, Localization.Get( "LibraryTop" ) );
				}

				cardWheel.Show( cardWheelType, source, candidatesCards );
			}
		}

		/// <summary>
		/// Hand targeting on the player chosen by the ability's relation flags. Verifies first that
		/// the UI player matches the phase's acting player IID.
		/// </summary>
		private static void beginActivateAbilityTargetingCardInHand(
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor, int abilityIndex
		)
		{
			if( !XDebug.Verify( actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID ) )
			{
				return;
			}

			int targetPlayerIdx = getTargetPlayerIndex( SceneSingleton<GameController>.Instance.SGame, phaseState );
			if( !XDebug.Verify( targetPlayerIdx >= 0 ) )
			{
				return;
			}
			var targetPlayer = GameController.GetPlayer( targetPlayerIdx );

			// Lazy, so the filtering runs only when the wheel setup enumerates it.
			var candidates = filterCardCandidates( phaseState, targetPlayer.Hand.Cards );

			beginActivateAbilityTargetingCardWheel(
				phaseState, actingPlayer, actor, abilityIndex,
				targetPlayer, CardWheelType.HandTargeting, 
				targetPlayer.Hand, candidates,
				CardState.IdleInHand
			);
		}

		/// <summary>
		/// The same flow as hand targeting, over the target player's graveyard, with cards returned
		/// to the idle graveyard state.
		/// </summary>
		private static void beginActivateAbilityTargetingCardInGraveyard(
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor, int abilityIndex
		)
		{
			if( !XDebug.Verify( actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID ) )
			{
				return;
			}

			int targetPlayerIdx = getTargetPlayerIndex( SceneSingleton<GameController>.Instance.SGame, phaseState );
			if( !XDebug.Verify( targetPlayerIdx >= 0 ) )
			{
				return;
			}
			var targetPlayer = GameController.GetPlayer( targetPlayerIdx );

			var candidates = filterCardCandidates( phaseState, targetPlayer.Graveyard.Cards );

			beginActivateAbilityTargetingCardWheel(
				phaseState, actingPlayer, actor, abilityIndex,
				targetPlayer, CardWheelType.GraveyardTargeting,
				targetPlayer.Graveyard, candidates,
				CardState.IdleInGraveyard
			);
		}

		/// <summary>
		/// An iterator: ActingPlayer is set and the actor resolved only when enumeration starts,
		/// not when this method is called.
		/// </summary>
		private static IEnumerable<Card> filterCardCandidates(
			ActivateTargetedAbilityPhaseState phaseState,
			IEnumerable<Card> candidates
		)
		{
			// Sync player before targeting
			var game = SceneSingleton<GameController>.Instance.SGame;
			game.ActingPlayer = phaseState.actingPlayerIndex;

			var actorEntity = getActor( game, phaseState );
			foreach( var candidateCard in candidates )
			{
				var sentityTarget = game.GetEntity( candidateCard.Iid );
				var context = new SActivationContext(
					game,
					actorEntity,
					Trigger.TriggeredActivation,
					sentityTarget,
					phaseState.ValueStore
				);
				// Only candidates the ability would trigger on are yielded.
				if( phaseState.ability.IsTriggeredOnTarget( context ) )
				{
					yield return candidateCard;
				}
			}
		}

		/// <summary>
		/// Library cards have no visuals, so each entry with a valid IID and a target type the
		/// ability can hit is drawn as a temporary card outside the game. The card is mapped to the
		/// ActionTarget that names it in the library.
		/// </summary>
		private static void beginActivateAbilityTargetingCardInLibrary(
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor, int abilityIndex
		)
		{
			if( !XDebug.Verify( actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID ) )
			{
				return;
			}

			int targetPlayerIdx = getTargetPlayerIndex( SceneSingleton<GameController>.Instance.SGame, phaseState );
			if( !XDebug.Verify( targetPlayerIdx >= 0 ) )
			{
				return;
			}
			
			var targetPlayer = GameController.GetPlayer( targetPlayerIdx );
			var sTargetPlayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer( targetPlayerIdx );
			var candidatesCards = new List<Card>();
			var cardToLibCardActionTarget = new Dictionary<Card, ActionTarget>();
			for( int index = 0; index < sTargetPlayer.library.Count; index++ )
			{
				var sLibCard = sTargetPlayer.library[index];
				if(
					sLibCard.iid != IID.Invalid
					&& phaseState.ability.Data.targetFlags.CanTargetType( sLibCard.Data.ActionTargetType )
				)
				{
					// Reveal flags are the entry's own flags with the acting player added, so that
					// player sees the face on the wheel.
					uint sLibCardRevealFlags = SPlayer.Reveal( sLibCard.revealed, actingPlayer.Index, true );
					var candidateCard = targetPlayer.Library.DrawCard(
						sLibCard.iid,
						sLibCard.Guid,
						sLibCard.BurnState,
						sLibCardRevealFlags, sLibCardRevealFlags,
						sLibCard.Flags,
						addToGame: false
					);
					candidatesCards.Add( candidateCard );

					cardToLibCardActionTarget.Add(
						candidateCard,
						ActionTarget.BuildLibraryCard(
							sLibCard.iid,
							targetPlayer.Index,
							sLibCard.Guid
						)
					);
				}
			}

			// Abort if no independent valid library cards exist
			if( !XDebug.Verify( candidatesCards.Count > 0 ) )
			{
				// With zero candidates nothing was drawn, so there is nothing to put back.
				return;
			}

			if( actingPlayer.IsUiVisible )
			{
				int minCount, maxCount;
				if( !XDebug.Verify( GetTargetCounts( SceneSingleton<GameController>.Instance.SGame, phaseState, targetPlayerIdx, out minCount, out maxCount ) ) )
				{
					// If the counts cannot be read, the drawn cards are animated back to the
					// library top.
					returnLibraryCandidates( cardToLibCardActionTarget );
					return;
				}

				var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
				if( !XDebug.Verify( cardWheel != null ) )
				{
					return;
				}

				ModalStates.Instance.Set( ModalState.TriggeredActivateTargeting );

				cardWheel.Cancel();
				cardWheel.ClearValues();
				cardWheel.ControlFlags = CardWheelControlFlags.Ok; // manually adjusted after this
				if( phaseState.ability.Data.CanDeclineActivation )
				{
					cardWheel.ControlFlags |= CardWheelControlFlags.Custom0;
					var cardWheelCustom0 = cardWheel.Custom0Button;
					cardWheelCustom0.Text = Localization.Get( "NONE" );
				}
				cardWheel.OverlayClickCancels = false;
				cardWheel.TargetingMode = minCount == 1 && maxCount == 1
					? TargetingMode.Single
					: TargetingMode.Mult
				;
				cardWheel.ControllingPlayer = actingPlayer;

				var cardWheelTitle = phaseState.ability.Data.WheelTitle;

				cardWheel.SetInstructions(
					cardWheelTitle,
					phaseState.ability.CardGuid, // DON'T load from effect!  It may be different from causing-effect
					minCount, maxCount
				);

				// If only subset of candidate cards has can-target highlights turned on, maxing them doesn't enable cancel/deselect candidates,
				// so player at least needs that
				var validator = new SelectionCountValidator( cardWheel, minCount, maxCount );
				cardWheel.IsOkayValid = () => validator.IsValid;
				validator.IsValidChanged += delegate( object sender, EventArgs args )
				{
					cardWheel.OnOkayValidatorChanged();
				};
				cardWheel.CanTarget = card => validator.CanAdd ? null : Localization.Get( "MaxCardsSelected" );

				// Finally, consume action when specific cards are selected
				cardWheel.OnClose += delegate( object sender, CardWheel.SelectionEventArgs args )
				{
					// The map of temporary cards to library ActionTargets is handed to the close
					// handler, which turns selections back into library references.
					onLibraryCardsSelected( cardWheel,
						phaseState, actingPlayer, actor, abilityIndex,
						targetPlayer,
						minCount, maxCount,
						cardToLibCardActionTarget,
						args
					);
				};

				// Refresh loses cached data, so easiest impl right now is just to manually clean up
				cardWheel.OnClose += delegate( object sender, CardWheel.SelectionEventArgs args )
				{
					validator.Dispose();
				};

				cardWheel.SetLeftRightLabels( null, Localization.Get( "LibraryTop" ) );

				cardWheel.Show( CardWheelType.LibraryTargeting, targetPlayer.Library, candidatesCards );
			}
			else
			{
				// A hidden UI gets no wheel, and the temporary cards go straight back.
				returnLibraryCandidates( cardToLibCardActionTarget );
			}
		}

		/// <summary>
		/// Animates every temporary card in the map back onto the top of its owner's library over
		/// UnzoomTime.
		/// </summary>
		private static void returnLibraryCandidates( Dictionary<Card, ActionTarget> cardToLibCardActionTarget )
		{
			// Return the temporary library cards to the top of their library
			foreach( var tempLibraryCard in cardToLibCardActionTarget.Keys )
			{
				tempLibraryCard.Owner.Library.AnimateAddCardTop(
					tempLibraryCard,
					GlobalSingleton<GameDatabase>.Instance.uiData.UnzoomTime
				);
			}
		}

		/// <summary>
		/// A hard close returns all cards and sends no action. Ok sends the selected cards and
		/// returns the rest. Any other flags, such as the NONE button, return everything and send
		/// an empty target array.
		/// </summary>
		private static void onCardsSelected(
			CardWheel cardWheel,
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor, int abilityIndex,
			int minCount, int maxCount,
			CardState returnState,
			CardWheel.SelectionEventArgs args
		)
		{
			// Prepare to send the targets as an action
			var cardsBeingReturned = new List<Card>();
			if( ( args.SelectionControlFlags & CardWheelControlFlags.HardClose ) != 0 )
			{
				// Manually selected to end targeting without targeting
				cardsBeingReturned.AddRange( cardWheel.Cards );
				actingPlayer.CancelDecisionTimer();
				cardWheel.RemoveAll( returnState, returnSelected: true, returnRest: true );
			}
			else
			{
				var cardsAffected = new List<Card>();
				// Compared for exact equality, so a close carrying Ok together with other flags
				// counts as a decline.
				if( args.SelectionControlFlags == CardWheelControlFlags.Ok )
				{
					cardsAffected.AddRange( cardWheel.SelectedCards );

					foreach( var card in cardWheel.Cards )
					{
						if( !cardWheel.IsSelected( card ) )
						{
							cardsBeingReturned.Add( card );
						}
					}
				}
				else
				{
					// "(NONE)" / Custom0 selected
					cardsBeingReturned.AddRange( cardWheel.Cards );
				}
				// Only unselected cards return to their resting state here. Selected ones stay for
				// the action to move.
				cardWheel.RemoveAll( returnState, returnSelected: false, returnRest: true ); // soft must be false, otherwise cards in hand return to full screen size

				// An empty array reaches ApplyAction as a forfeit, which is rejected there unless
				// the ability can be declined.
				performActivateAbilityMulti( phaseState, actor, cardsAffected.ToActionTargetArray(), abilityIndex );
			}

			// For graveyard targeting, each returned card still held by the acting player's
			// graveyard is added to it again.
			if( phaseState.ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard ) )
			{
				// Return any remaining unselected graveyard cards to the graveyard
				foreach( var cardBeingReturned in cardsBeingReturned )
				{
					if( actingPlayer.Graveyard.Contains( cardBeingReturned ) )
					{
						actingPlayer.Graveyard.Add( cardBeingReturned );
					}
				}
			}

			ModalStates.Instance.Clear( ModalState.TriggeredActivateTargeting );
			endTargeting( actor );
		}

		/// <summary>
		/// Library selection: each selected wheel card is mapped back to its library ActionTarget
		/// and sent as one multi-target action.
		/// </summary>
		private static void onLibraryCardsSelected(
			CardWheel cardWheel,
			ActivateTargetedAbilityPhaseState phaseState,
			Player actingPlayer,
			IEntity actor, int abilityIndex,
			Player targetPlayer,
			int minCount, int maxCount,
			Dictionary<Card, ActionTarget> cardToActionTarget,
			CardWheel.SelectionEventArgs args
		)
		{
			ModalStates.Instance.Clear( ModalState.TriggeredActivateTargeting );

			// The map is stored on the target player so tryCleanupLibraryCardTargets can later
			// find and return the temporary cards.
			targetPlayer.LibraryCardTargets = cardToActionTarget;
			if( args.SelectionControlFlags == CardWheelControlFlags.Ok )
			{
				// Build action target array
				var actionTargets = new List<ActionTarget>();
				foreach( var selCard in cardWheel.SelectedCards )
				{
					XDebug.Verify( selCard.VisualContainer == cardWheel );
					ActionTarget candidateActionTarget;
					// A selected card with no mapping cancels the whole selection, and no action
					// is sent.
					if( XDebug.Verify( cardToActionTarget.TryGetValue( selCard, out candidateActionTarget ) ) )
					{
						actionTargets.Add( candidateActionTarget );
						// The card is detached from the wheel before the action is sent.
						selCard.SetVisualContainer( null, 0);
					}
					else
					{
						cancelLibraryTargeting( actor, targetPlayer );
						return;
					}
				}
				
				performActivateAbilityMulti( phaseState, actor, actionTargets.ToArray(), abilityIndex );

				// After the action is sent, every card still in the stored map is animated back
				// and the map is cleared.
				tryCleanupLibraryCardTargets( targetPlayer );
			}
			else
			{
				// Any close other than Ok returns the cards and ends targeting without an action.
				cancelLibraryTargeting( actor, targetPlayer );
			}
		}

		private static void cancelLibraryTargeting( IEntity actor, Player targetPlayer )
		{
			tryCleanupLibraryCardTargets( targetPlayer );
			endTargeting( actor );
		}

		/// <summary>
		/// Returns the cards first, then clears the field. A second call finds null and does
		/// nothing.
		/// </summary>
		private static void tryCleanupLibraryCardTargets( Player targetPlayer )
		{
			// Return any remaining temporary library cards to the top of their library
			if( targetPlayer.LibraryCardTargets != null )
			{
				returnLibraryCandidates( targetPlayer.LibraryCardTargets );
			}
			targetPlayer.LibraryCardTargets = null;
		}

		private static void performActivateAbility( ActivateTargetedAbilityPhaseState phaseState, IEntity actor, IEntity target, int abilityIndex )
		{
			// A null target is replaced by NullEntity so the action always carries an explicit
			// target.
			if( target == null )
			{
				target = NullEntity.Instance;
			}

			var actingPlayer = GameController.GetPlayer( phaseState.actingPlayerIndex );
			// A single-target triggered-ability action, performed for the acting player.
			var action = GameAction.BuildActivateTriggeredAbility( actor.BuildActionTarget(), target.BuildActionTarget(), abilityIndex );
			GamePerformer.Instance.Perform( actingPlayer, action );
		}

		private static void performActivateAbilityMulti( ActivateTargetedAbilityPhaseState phaseState, IEntity actor, ActionTarget[] targets, int abilityIndex )
		{
			var actingPlayer = GameController.GetPlayer( phaseState.actingPlayerIndex );
			// Same as above, but with an array of targets. It may be empty, which signals a
			// decline.
			var action = GameAction.BuildActivateTriggeredAbility( actor.BuildActionTarget(), targets, abilityIndex );
			GamePerformer.Instance.Perform( actingPlayer, action );
		}

		// Returns error or null
		public static string ApplyAction(
			SGame sgame,
			SPlayer splayer,
			ISEntity sactor, ISEntity[] stargets,
			int abilityIndex,
			bool isLocalUIAction
		)
		{
			// Each check returns a fixed error string and leaves the phase on the stack. Checks
			// run in order: game, phase type, phase state, player, actor, ability index.
			if( !XDebug.Verify( sgame != null ) )
			{
				return "TriggeredTargetedAbilityEffect.ApplyAction - null game";
			}

			if( !XDebug.Verify( sgame.GamePhase == GamePhaseT.ActivateTargetedAbility ) )
			{
				return "TriggeredTargetedAbilityEffect.ApplyAction - invalid phase state";
			}

			var phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
			if( !XDebug.Verify( phaseState != null ) )
			{
				return "TriggeredTargetedAbilityEffect.ApplyAction - null phase state";
			}

			if( !XDebug.Verify( splayer != null ) )
			{
				return "TriggeredTargetedAbilityEffect.ApplyAction - null player";
			}

			if( !XDebug.Verify( sactor != null ) )
			{
				return "TriggeredTargetedAbilityEffect.ApplyAction - null actor";
			}

			var abilities = sactor.Abilities.GetAbilities( sactor.CardData );
			// The index must be in range and point at an ability with the same guid as the phase's
			// ability, which rejects an action built against a changed ability list.
			if( !XDebug.Verify(
					abilities != null
					&& abilityIndex >= 0 && abilityIndex < abilities.Length
					&& abilities[abilityIndex].Data.guid == phaseState.ability.Data.guid
				)
			)
			{
				return "TriggeredTargetedAbilityEffect.ApplyAction - invalid ability";
			}

			// Verify forfeit choice
			if(
				(
					stargets == null || stargets.Length == 0 // v1 way of indicating forfeit when targeting
					|| stargets[0].ActionTargetType == ActionTarget.Type.None // v2 way of indicating forfeit (always processed)
				)
				&& !abilities[abilityIndex].Data.CanDeclineActivation
			)
			{
				// An accepted forfeit still reaches activateTriggeredTargetedAbility below, with
				// an empty target list or a first target of type None.
				return "TriggeredTargetedAbilityEffect.ApplyAction - ability cannot be declined";
			}

			if( sgame.IsPresentation )
			{
				// Presentation sync
				using( var presentation = Presentation.Build( sgame, "TriggeredTargetedAbilityEffect.ApplyAction" ) )
				{
					// The phase state's pre-end presentation is queued before the activation's own
					// presentation.
					phaseState.PresentPreEndPhaseState( presentation );
				}
			} // not presentation - do nothing

			// Unlike the inferred-target path, the phase state and the client's isLocalUIAction
			// are passed on here.
			string error = activateTriggeredTargetedAbility(
				sgame,
				phaseState,
				splayer, sactor,
				abilities[abilityIndex], abilityIndex,
				stargets,
				phaseState.ValueStore,
				isLocalUIAction
			);
			if( error != null )
			{
				return error;
			}

			// The phase is popped only after a successful activation. Errors leave it on the
			// stack.
			sgame.PopPhaseState();

			return null;
		}

		/// <summary>
		/// Passed to the targeting controller so the targeting session can be matched to its phase
		/// state by IID.
		/// </summary>
		public class TargetingParams
		{
			public IID phaseStateIid;
		}

		/// <summary>
		/// Holds a card's reveal flags as they were when it was revealed in the simulation, so a
		/// later presentation sequence applies those values.
		/// </summary>
		private class PresentationContext
		{
			public readonly IID Iid;
			public readonly uint Revealed;
			public readonly uint RevealedStealth;
			public PresentationContext( IID iid, uint revealed, uint revealedStealth )
			{
				Iid = iid;
				Revealed = revealed;
				RevealedStealth = revealedStealth;
			}
		}
	}
}
