/*
 * Moves targeted creatures, lane enchantments, player modifiers and cards out of their current
 * zone and into their owner's hand or library. InternalActivate walks the context's targets and
 * sends each one to a per-type bounce method. That method validates the target, reveals stealth,
 * removes it from play or from hand or graveyard, then calls sendCardToDestination. One
 * ActivationResult is passed by ref through the whole chain, so flags from earlier targets carry
 * into later ones. The perform flag separates the dry run used by CanTarget from the real move,
 * which alone changes the game, queues presentation sequences and fires LeavePlay or AddCardToHand
 * triggers.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class BounceEffect : CardEffect
	{
		enum CardSource
		{
			None,
			Hand,
			Graveyard,
		}

		public enum Destination
		{
			ToOwnersHand,
			ShuffledIntoOwnersLibrary,
			ShuffledIntoOwnersLibraryNotTop,
			TopOfOwnersLibrary,
			BottomOfOwnersLibrary,
		}

		/// <summary>
		/// Where bounced cards go. It is fixed at construction and InternalActivate passes it for
		/// every target.
		/// </summary>
		readonly Destination destination;
		/// <summary>
		/// Passed to AddCardToTop as the position offset when the destination is
		/// TopOfOwnersLibrary; no other destination reads it.
		/// </summary>
		readonly int offset;

		public BounceEffect(Destination destination, int offset = 0)
		{
			this.destination = destination;
			this.offset = offset;
		}

		/// <summary>
		/// Creatures, lane enchantments and cards, with any relation to the acting player.
		/// </summary>
		public override TargetFlagSet ValidTargetFlags
		{
			get { return TargetFlagPreset.AnyRelation | new TargetFlagSet(new[] { TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.Card }); }
		}

		/// <summary>
		/// Runs the full activation with perform false, so nothing moves. A target is accepted
		/// unless an error is recorded, so Destroyed or CantTarget outcomes still count as
		/// targetable.
		/// </summary>
		public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			return InternalActivate(ref context, ability, effectIndex, false).Error == null;
		}

		/// <summary>
		/// Starts as NoTargets so that an empty target list, or targets that are only found
		/// destroyed, still report it; the send methods clear it on success. An unknown target type
		/// stops the loop at once, and earlier targets may already have been moved when perform is
		/// true.
		/// </summary>
		private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
		{
			ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
			InitializeActivationResultStealth(ref result, context.sactor, ability);

			foreach (ISEntity target in context.GetTargets())
			{
				switch (target.ActionTargetType)
				{
				case ActionTarget.Type.Creature:
					bounceCreature(ref context, target as SCreature, destination, ability, effectIndex, perform, ref result);
					break;

				case ActionTarget.Type.LaneEnchantment:
					bounceLaneEnchantment(ref context, target as SLaneEnchantment, destination, ability, effectIndex, perform, ref result);
					break;

				case ActionTarget.Type.PlayerModifier:
					bounceArtifact(ref context, target as SPlayerModifier, destination, ability, effectIndex, perform, ref result);
					break;

				case ActionTarget.Type.Card:
					bounceCard(ref context, target as SCard, destination, ability, effectIndex, perform, ref result);
					break;

				default:
					result.SetError("BounceEffect - unhandled target type");
					return result;
				}
            }

            return result;
        }

        /// <summary>
        /// Bounces one entity outside any ability, using a throwaway effect and a context with no
        /// triggers on the real path. The ability is null and the effect index is -1, so no
        /// secondary effect runs and the card source lookup falls back to hand, then graveyard.
        /// Returns null on success, otherwise the error text.
        /// </summary>
        public static string BounceCard(SGame sgame, SPlayer splayer, ISEntity target, Destination destination, int offset = 0)
		{
			var effect = new BounceEffect(destination, offset);
			var context = new SActivationContext(sgame, splayer, TriggerSet.None, target);
			return effect.InternalActivate(ref context, null, -1, true).Error;
		}

		/// <summary>
		/// Checks run in order. A failed cast or a missing card is an error, an already destroyed
		/// creature only sets Destroyed, and an ephemeral creature is killed rather than returned.
		/// </summary>
		private void bounceCreature(ref SActivationContext context, SCreature screature, Destination destination, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			if (screature == null)
			{
				result.SetError("BounceEffect - error casting creature");
				return;
			}

			SCard scard = screature.SCard;
			if (scard == null)
			{
				result.SetError("BounceEffect: creature missing scard");
				return;
			}

			if (screature.Destroyed)
			{
				if (context.sgame.IsPresentation)
					XDebug.Log("BounceEffect failed to activate on {0} because creature is destroyed ({1}).", screature, screature.Destroyed);

				result.Destroyed = true;
				return;
			}

			TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

			// An ephemeral creature is killed instead of bounced, and the result reports Destroyed
			// rather than Success.
			if (screature.IsEphemeral)
			{
				if (perform)
					GameSimulator.KillCreature(context.sgame, screature, true);
				result.Destroyed = true;
				return;
			}

			SPlayer sowner = context.sgame.players[scard.owner];
			SPlayer sordered = context.sgame.players[screature.GetPlayerIdx(context.sgame)];
			// The LeavePlay context is built before ReturnFromPlay but fired only after the card
			// has been sent to its destination.
			SActivationContext leavePlayContext = new SActivationContext(context.sgame, screature, Trigger.LeavePlay, screature);

			// In a dry run the && skips ReturnFromPlay, so nothing leaves play.
			if (perform && !screature.ReturnFromPlay(context))
			{
				result.SetError("bounceCreature failed to remove creature from play");
				return;
			}

			// Send the card somewhere
			sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);
			// A destination failure returns here, so LeavePlay triggers do not fire for this
			// creature.
			if (result.Error != null) return;

			// Trigger abilities
			if (perform)
				SAbilities.TriggerAbilities(leavePlayContext);
		}

		/// <summary>
		/// Follows the same flow as bounceCreature, plus a check that the controlling player exists
		/// and that the enchantment's lane index is valid for that player's team. An ephemeral
		/// enchantment is destroyed and reported as Success rather than Destroyed.
		/// </summary>
		private void bounceLaneEnchantment(ref SActivationContext context, SLaneEnchantment slaneEnchantment, Destination detistination, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			if ( slaneEnchantment == null )
			{
				result.SetError( "BounceEffect - error casting lane enchantment" );
				return;
			}

			SCard scard = slaneEnchantment.SCard;
			if ( scard == null )
			{
				result.SetError( "BounceEffect: lane enchantment missing scard" );
				return;
			}

			SPlayer sowner = context.sgame.GetPlayer( slaneEnchantment.GetPlayerIdx( context.sgame ) );
			if ( !XDebug.Verify( sowner != null ) || sowner.Team.lanes.IsValidIdx( slaneEnchantment.Lane ) == false )
			{
				result.SetError( "BounceEffect: invalid lane enchantment lane" );
				return;
			}

			TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget, null, perform );

			if ( slaneEnchantment.IsEphemeral )
			{
				if ( perform )
					GameSimulator.DestroyEnchantment( context.sgame, slaneEnchantment, true );
				result.Success = true;
				return;
			}

			SPlayer sordered = context.sgame.players[ slaneEnchantment.GetPlayerIdx( context.sgame ) ];
			SActivationContext leavePlayContext = new SActivationContext( context.sgame, slaneEnchantment, Trigger.LeavePlay, slaneEnchantment );

			// Remove the lane enchantment from the field...
			if ( perform && !slaneEnchantment.ReturnFromPlay( context ) )
			{
				result.SetError( "bounceLaneEnchantment failed to remove enchantment from play" );
				return;
			}

			// Send it to it's destination
			sendCardToDestination( ref context, scard, destination, ability, effectIndex, perform, ref result );

			// Trigger abilities
			if ( perform )
				SAbilities.TriggerAbilities( leavePlayContext );
		}

		/// <summary>
		/// Player modifiers follow the same flow. The slot check rejects a SlotIndex at or beyond
		/// the controller's PlayerModifiersMax, for example slot 3 with a max of 3. An ephemeral
		/// modifier is destroyed and counts as Success.
		/// </summary>
		private void bounceArtifact(ref SActivationContext context, SPlayerModifier sartifact, Destination detistination, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			if ( sartifact == null )
			{
				result.SetError( "BounceEffect - error casting player modifier" );
				return;
			}

			SCard scard = sartifact.SCard;
			if ( scard == null )
			{
				result.SetError( "BounceEffect: artifact missing scard" );
				return;
			}

			SPlayer sowner = context.sgame.GetPlayer( sartifact.GetPlayerIdx( context.sgame ) );
			if ( !XDebug.Verify( sowner != null ) || sartifact.SlotIndex >= sowner.PlayerModifiersMax )
			{
				result.SetError( "BounceEffect: invalid artifact slot" );
				return;
			}

			TryRevealStealthAndPresent( ref result, context.sgame, context.sactor, context.STarget, null, perform );

			if ( sartifact.IsEphemeral )
			{
				if ( perform )
					GameSimulator.DestroyPlayerModifier( context.sgame, sartifact, true, false );
				result.Success = true;
				return;
			}

			SPlayer sordered = context.sgame.players[ scard.owner ];
			SActivationContext leavePlayContext = new SActivationContext( context.sgame, sartifact, Trigger.LeavePlay, sartifact );

			// Remove the enchantment from the field...
			if ( perform && !sartifact.ReturnFromPlay( context ) )
			{
				result.SetError( "BounceEffect failed to remove artifact from play" );
				return;
			}

			// Send it to it's destination
			sendCardToDestination( ref context, scard, destination, ability, effectIndex, perform, ref result );

			// Trigger abilities
			if ( perform )
				SAbilities.TriggerAbilities( leavePlayContext );
		}

		/// <summary>
		/// Handles cards in hand or graveyard. Unlike the in-play types there is no stealth reveal
		/// here, because the remove helpers do it.
		/// </summary>
		private void bounceCard(ref SActivationContext context, SCard scard, Destination destination, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			if (scard == null)
			{
				result.SetError("BounceEffect - error casting card");
				return;
			}

			// Ephemerals are not bounced during the `CastSpell` trigger.
			if (context.triggers.HasAny(Trigger.CastSpell) && scard.BanishAfterUse)
			{
				// CantTarget is a flag, not an error, so CanTarget still accepts such a card.
				result.CantTarget = true;
				return;
			}

			// Remove the card from it's current place
			bool priorSuccess = result.Success;
			result.Success = false;
			removeCardFromSource(ref context, scard, ability, effectIndex, perform, ref result);
			if (!result.Success)
			{
				result.Success = priorSuccess;
				return;
			}

			// Send the card somewhere
			sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);
		}

		/// <summary>
		/// Leaves Success false on its early returns, which are a card already gone from the game's
		/// entities, an unbounceable card, a missing owner or a card absent from the required
		/// graveyard. bounceCard then skips the destination.
		/// </summary>
		private void removeCardFromSource(ref SActivationContext context, SCard scard, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			// Destroyed (e.g. removed by CloudGuardian's triggered ability when it died).
			if (context.sgame.GetEntity(scard.Iid) == null)
			{
				result.Destroyed = true;
				return;
			}

			if (!scard.CanBeBounced)
			{
				result.CantTarget = true;
				return;
			}

			var sowner = context.sgame.GetPlayer(scard.owner);
			if (sowner == null)
			{
				result.SetError("simulate BounceEffect: invalid card owner");
				return;
			}

			// Remove the card from it's source location
			if (ability != null && ability.Data != null && ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
			{
				if (!sowner.graveyard.Contains(scard))
				{
					result.SetError("simulate BounceEffect: card not in graveyard");
					return;
				}

				removeFromGraveyard(ref context, ref ability, scard, sowner, perform, ref result);
            }
            else
            {
                // Without a graveyard-targeting ability the hand is searched first. A card found
                // in neither zone is left where it is but is still reported as Success below.
                if (sowner.hand.Contains(scard))
				{
					removeFromHand(ref context, ref ability, scard, sowner, perform, ref result);
                }
                else if (sowner.graveyard.Contains(scard))
				{
					removeFromGraveyard(ref context, ref ability, scard, sowner, perform, ref result);
                }
            }

			result.Success = true;
		}

		/// <summary>
		/// Removes the card from the graveyard in the simulation at once. The visual card leaves
		/// the graveyard pile and is re-revealed later, when the queued sequence runs over
		/// DrawZoomStart seconds.
		/// </summary>
		private void removeFromGraveyard(ref SActivationContext context, ref SCardAbility ability, SCard scard, SPlayer sowner, bool perform, ref ActivationResult result)
		{
			TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

			if (perform)
			{
				sowner.graveyard.Remove(context.sgame, scard);

				if (context.sgame.IsPresentation)
				{
					// Capture necessary values for deferred lambda execution to avoid allocation when not presenting
					IID scardIid = scard.Iid;
					int ownerIndex = scard.owner;
					uint revealed = scard.revealed;
					uint revealedStealth = scard.revealedStealth;

					using (Presentation p = Presentation.Build(context.sgame, "BounceEffect.RemoveFromSource"))
					{
						float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;

						p.Sequence(scardIid, PresentationChannel.Position, 0, animLength, () =>
						{
							Player player = GameController.GetPlayer( ownerIndex );
							if ( XDebug.Verify( player != null ) )
							{
								Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( scardIid );
								if ( XDebug.Verify( card != null ) )
								{
									player.Graveyard.TryRemove( card );
									card.SetReveal( revealed, revealedStealth, true );
								}
							}
						} );
					}
				}
			}

			result.Success = true;
		}

		/// <summary>
		/// Hand counterpart of removeFromGraveyard. The visual card leaves the hand and SetReveal
		/// gets false as its third argument, where the graveyard path passes true.
		/// </summary>
		private void removeFromHand(ref SActivationContext context, ref SCardAbility ability, SCard scard, SPlayer sowner, bool perform, ref ActivationResult result)
		{
			TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

			if (perform)
			{
				sowner.TryRemoveCardFromHand(scard);

				if (context.sgame.IsPresentation)
				{
					// Capture necessary values for deferred lambda execution to avoid allocation when not presenting
					IID scardIid = scard.Iid;
					int ownerIndex = scard.owner;
					uint revealed = scard.revealed;
					uint revealedStealth = scard.revealedStealth;

					using (Presentation p = Presentation.Build(context.sgame, "BounceEffect.RemoveFromSource"))
					{
						float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;

						p.Sequence(scardIid, PresentationChannel.Position, 0, animLength, () =>
						{
							Player player = GameController.GetPlayer( ownerIndex );
							if ( XDebug.Verify( player != null ) )
							{
								Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( scardIid );
								if ( XDebug.Verify( card != null ) )
								{
									player.Hand.TryRemove( card );
									card.SetReveal( revealed, revealedStealth, false );
								}
							}
						} );
					}
				}
			}

			result.Success = true;
		}

		/// <summary>
		/// Routes the card by destination. The hand goes to sendToHand, and all four library
		/// placements share sendToLibrary, which chooses the placement itself.
		/// </summary>
		private void sendCardToDestination(ref SActivationContext context, SCard scard, Destination destination, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			if (scard == null)
			{
				result.SetError("BounceEffect.SendToDestination() scard was null");
				return;
			}

			switch (destination)
			{
			case Destination.ToOwnersHand:
				sendToHand(ref context, scard, ability, effectIndex, perform, ref result);
				break;

			case Destination.ShuffledIntoOwnersLibrary:
			case Destination.ShuffledIntoOwnersLibraryNotTop:
			case Destination.TopOfOwnersLibrary:
			case Destination.BottomOfOwnersLibrary:
				sendToLibrary(ref context, scard, destination, ability, effectIndex, perform, ref result);
				break;

			default:
				string error = string.Format("Unhandled bounce destination: {0}", destination);
				result.SetError(error);
				break;
			}
		}

		/// <summary>
		/// In a dry run only NoTargets and Success are updated, so the owner is not checked until
		/// perform is true.
		/// </summary>
		private void sendToHand(ref SActivationContext context, SCard scard, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			if (perform)
			{
				SPlayer sowner = context.sgame.GetPlayer(scard.owner);
				if (sowner == null)
				{
					result.SetError("BounceEffect.sendToHand() null owner");
					return;
				}

				// The card is destroyed if it's ephemeral, no need to remove it again.
				if (scard.IsEphemeral)
				{
					// An ephemeral card is dropped from the game's entities instead of joining the
					// hand.
					context.sgame.RemoveEntity(scard.Iid);
				}
				else
				{
					sowner.AddCardToHand(scard, -1);
				}

				// The queued animation also pulls the visual card from the graveyard pile. An
				// ephemeral card is banished there instead of being put in the hand.
				if (context.sgame.IsPresentation)
				{
					// Capture necessary values for deferred lambda execution to avoid allocation when not presenting
					IID scardIid = scard.Iid;
					int ownerIndex = scard.owner;
					uint revealed = scard.revealed;
					uint revealedStealth = scard.revealedStealth;
					bool isEphemeral = scard.IsEphemeral;

					using (Presentation p = Presentation.Build(context.sgame, "BounceEffect.sendToHand"))
					{
						float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.BoardToHandTime;

						p.Sequence(scardIid, PresentationChannel.Position, 0, animationLength, () =>
						{
							Player player = GameController.GetPlayer( ownerIndex );
							if ( XDebug.Verify( player != null ) )
							{
								Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( scardIid );
								if ( XDebug.Verify( card != null ) )
								{
									card.SetReveal( revealed, revealedStealth, true );

									player.Graveyard.TryRemove(card);

									if ( isEphemeral )
										card.BanishFromGame();
									else
										player.Hand.PutCardInHand( card, animationLength );
								}
							}
						});
					}
				}

				// Trigger events
				SActivationContext cardToHandContext = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, scard, context.ValueStore);
				// The ability's secondary effect runs against the card just added, in a fresh
				// AddCardToHand context that carries the caller's ValueStore. An error returns
				// before any trigger fires.
				if (ability != null && ability.Data != null)
				{
					ActivationResult effectResult = ApplySecondaryEffect(this, ref cardToHandContext, ability, effectIndex);
					if (effectResult.Error != null)
					{
						result.SetError(effectResult.Error);
						return;
					}

					MergeStealthActivationResult(ref result, effectResult.Type);
				}
				// Copied back so the caller's context, passed by ref, keeps whatever ValueStore
				// the secondary effect left.
				context.ValueStore = cardToHandContext.ValueStore;

				// Fires the card's own AddCardToHand abilities, with the card as actor and no
				// target.
				var hand = new SActivationContext(context.sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance);
				SAbilities.TriggerAbilities(hand);
			}

			// Cleared so that a run with at least one successful target no longer reports
			// NoTargets.
			result.NoTargets = false;
			result.Success = true;
		}

		// Source location removal code always removes cards right now,
		// but what if it stops? This doesn't double up on the deck if they are already
		// removed from the source location.
		private void sendToLibrary(ref SActivationContext context, SCard scard, Destination destination, SCardAbility ability, int effectIndex, bool perform, ref ActivationResult result)
		{
			// Unlike sendToHand, the owner is checked even in a dry run, so a missing owner makes
			// CanTarget fail.
			SPlayer sowner = context.sgame.GetPlayer(scard.owner);
			if (sowner == null)
			{
				result.SetError("BounceEffect.sendToLibrary() null owner");
				return;
			}

			if (perform)
			{
				// Not ephemeral and not in library, add it to library.
				// Ephemeral cards are not added to library meaning the game object was just destroyed.
				if (!scard.IsEphemeral)
				{
					// The offset field matters only for the top placement; both shuffled variants
					// draw on the game's rng.
					switch (destination)
					{
					case Destination.TopOfOwnersLibrary:
						sowner.library.AddCardToTop(scard, scard.revealed, offset);
						break;

					case Destination.BottomOfOwnersLibrary:
						sowner.library.AddCardToBottom(scard);
						break;

					case Destination.ShuffledIntoOwnersLibraryNotTop:
						sowner.library.AddCardShuffledNotTop(context.sgame.rng, scard);
						break;

					case Destination.ShuffledIntoOwnersLibrary:
						sowner.library.AddCardShuffled(context.sgame.rng, scard);
						break;
					}
				}

				// Always remove from the source location even if we
				// did not modify the library. There's no conditional path that doesn't
				// use this code at the end of the func.
				context.sgame.RemoveEntity(scard.Iid);

				// The visual card leaves hand and graveyard and animates into the library.
				// addcount is false for an ephemeral card, which is banished instead.
				if (context.sgame.IsPresentation)
				{
					// Capture necessary values for deferred lambda execution to avoid allocation when not presenting
					IID scardIid = scard.Iid;
					IID ownerIid = sowner.Iid;
					int ownerIndex = scard.owner;
					bool banish = scard.IsEphemeral;
					bool addcount = !banish;

					using (Presentation p = Presentation.Build(context.sgame, "BounceEffect.sendToLibrary"))
					{
						float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.BoardToLibraryTime;
						// +0.1 makes sure presentation nodes handle the first Animate end event.
						PresentationNode pnode = null;
						// pnode is declared first so the lambda can capture it. Each failure path
						// and any unknown destination marks it released directly; otherwise the
						// node is handed to the library animation.
						pnode = p.Sequence(scardIid, PresentationChannel.Position, 0, animationLength + 0.1f, false, () =>
						{
							Player player = GameController.GetPlayer( ownerIndex );
							if ( !XDebug.Verify( player != null ) )
							{
								pnode.released = true;
								return;
							}

							Card card = SceneSingleton<GameController>.Instance.TryGetObject<Card>( scardIid );
							if ( !XDebug.Verify( card != null ) )
							{
								pnode.released = true;
								return;
							}

							card.ShowTooltips( false, false );

							player.Hand.TryRemove( card );
							player.Graveyard.TryRemove( card );

							// Ephemeral cards may have copies shuffled to a library etc.
							// but should not be added to library if the original ephemeral card is destroyed.
							switch (destination)
							{
							case Destination.ShuffledIntoOwnersLibrary:
							case Destination.ShuffledIntoOwnersLibraryNotTop:
								player.Library.AnimateAddCardShuffled( card, animationLength, addcount, banish, pnode );
								break;

							case Destination.TopOfOwnersLibrary:
								player.Library.AnimateAddCardTop( card, animationLength, addcount, banish, pnode );
								break;

							case Destination.BottomOfOwnersLibrary:
								player.Library.AnimateAddCardBottom( card, animationLength, addcount, banish, pnode );
								break;

							default:
								pnode.released = true;
								break;
							}
						});

						// Only the plain shuffle queues the library shuffle animation;
						// ShuffledIntoOwnersLibraryNotTop does not.
						if (destination == Destination.ShuffledIntoOwnersLibrary)
						{
							float animLength = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryShuffleAnimLength;

							p.Sequence(ownerIid, PresentationChannel.Library, 0, animLength, () =>
							{
								Player player = GameController.GetPlayer( ownerIndex );
								if ( XDebug.Verify( player != null ) )
								{
									player.Library.AnimateShuffle( null );
								}
							});
						}

						Library.PresentKnownList(p, sowner, 0);
					}
				}
				else if (context.sgame.IsPopulateOnReload)
				{
					// When the game is not presenting but is repopulating on reload, the card is
					// recorded in the Library zone instead of being animated.
					GameController.TrackCard(scard.owner, sowner.Index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Library);
				}
			}

			result.NoTargets = false;
			result.Success = true;
		}

		/// <summary>
		/// Real run of the same path that CanTarget tests, with perform true.
		/// </summary>
		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			return InternalActivate(ref context, ability, effectIndex, true);
		}
	}
}
