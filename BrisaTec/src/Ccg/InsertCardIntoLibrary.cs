/*
 * Creates a new card from a card GUID read from the ability and inserts it into a targeted
 * player's library at the position set when the effect was built. Activate first checks the
 * target, the GUID and the card data, and returns an Error result before creating anything if one
 * of them fails. It then creates the card for the target player, reveals it to everyone, and
 * places it with one of four library insertion calls. In presentation mode, two presentations
 * follow: one builds the card's visual in the air and one animates it into the library. In
 * populate-on-reload mode, the card is instead tracked directly in the Library zone.
 */
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{	
	public class InsertCardIntoLibrary : CardEffect
	{
		/// <summary>
		/// Chooses where the card goes; the shuffled variants draw their position from the game's
		/// rng.
		/// </summary>
		public enum LibraryTargetT
		{
			Top,
			Bottom,
			Shuffled,
			ShuffledNotTop
		}
		
		private readonly LibraryTargetT libraryTarget;

		public InsertCardIntoLibrary(LibraryTargetT libraryTarget)
		{
			this.libraryTarget = libraryTarget;
		}

		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid target type");
			}

			SPlayer targetPlayer = context.STarget as SPlayer;
			if (targetPlayer == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid target player");
			}
			
			// effectIndex selects which of the ability's values holds the card GUID, so one
			// ability can carry values for several effects.
			GUID cardGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
			if (!cardGuid.IsValid)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid card guid");				
			}
			
			if (CardDatabase.Instance.GetCardData(cardGuid, "") == null)
			{
				return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: card data not found");
			}
			
			// Runs before the card is created; the returned result is kept and only marked Success
			// at the very end, so whatever it recorded reaches the caller.
			ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

			SCard card = new SCard(context.sgame, cardGuid, targetPlayer.Index, CardFlags.Generated, false, true);
			// The card is revealed to all players before insertion; the Top case also passes the
			// game's all-players revealed flags to the library.
			card.RevealAll(context.sgame);

			switch (libraryTarget)
			{
				case LibraryTargetT.Top:
					targetPlayer.library.AddCardToTop(card, context.sgame.AllPlayersRevealedFlags);
					break;
				
				case LibraryTargetT.Bottom:
					targetPlayer.library.AddCardToBottom(card);
					break;
				
				case LibraryTargetT.Shuffled:
					targetPlayer.library.AddCardShuffled(context.sgame.rng, card);
					break;

				case LibraryTargetT.ShuffledNotTop:
					targetPlayer.library.AddCardShuffledNotTop(context.sgame.rng, card);
					break;
				
				// Covers any value outside the four declared members; by this point the card has
				// already been constructed.
				default:
					return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: unhandled insertion scheme");
			}

			// Presentation and populate-on-reload are handled as exclusive branches: a presented
			// game builds visuals, a reloading one only records tracking data.
			if (context.sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(context.sgame, "InsertCardIntoLibrary"))
				{
					presentation.Block(targetPlayer.Iid, PresentationChannel.FocusCard, 0, 0);
					
					// CreateCardPresent calls this factory to build the visual; the card is drawn
					// in the air and its logical container set to the local player's Library, so
					// the later animation finds it there.
					targetPlayer.CreateCardPresent(context.sgame, card, presentation,
						(iid, cardguid, burnState, revealed, revealedStealth, flags) =>
						{
							Card newCard = targetPlayer.PresentDrawCardInAirIntoHand(iid, cardguid, burnState,
								revealed, revealedStealth, flags);

							if (XDebug.Verify(newCard != null))
							{
								Player localPlayer = GameController.GetPlayer(targetPlayer.Index);
								if (XDebug.Verify(localPlayer != null))
								{
									newCard.SetLogicalContainer(localPlayer.Library);
								}
							}

							return newCard;
						});
				}
			}
			else if (context.sgame.IsPopulateOnReload)
			{
				// Without animation, the card is tracked straight into the Library zone using the
				// simulated card's own burn state, flags and stealth.
				GameController.TrackCard(card.owner, targetPlayer.Index, card.Iid, card.CardGuid, card.BurnState,
					card.Flags, card.revealedStealth, CardTracker.TrackedZone.Library);
			}

			if (context.sgame.IsPresentation)
			{
				using (Presentation presentation = Presentation.Build(context.sgame, "InsertCardIntoLibrary"))
				{
					float animLength = 1.0f;
					PresentationNode pnode = null;
					// The deferred lambda captures these copied values rather than the SCard,
					// whose entity is removed at the end of Activate; at playback the visual is
					// looked up again by IID.
					IID libCardIid = card.Iid;
					int owner = card.owner;
					
					// Ephemeral cards animate as banished and do not add to the library count; for
					// example, a non-ephemeral card gives banish false and addcount true.
					bool banish = card.IsEphemeral;
					bool addcount = !banish;

					pnode = presentation.Sequence(targetPlayer.Iid, PresentationChannel.FocusCard, 0, animLength, false, () =>
					{
						Card libCard = GameController.Instance.TryGetObject<Card>(libCardIid);
						if (XDebug.Verify(libCard != null))
						{
							Player localPlayer = GameController.GetPlayer(targetPlayer.Index);
							if (XDebug.Verify(localPlayer != null))
							{
								// At playback, tracking uses the live game's all-players revealed
								// flags rather than the card's stealth flags used in the reload
								// branch.
								uint allPlayersRevealedFlags = GameController.Instance.SGame.AllPlayersRevealedFlags;
								GameController.TrackCard(owner, localPlayer.Index, libCard.Iid, libCard.CardGuid,
									libCard.BurnState, libCard.CardFlags, allPlayersRevealedFlags, CardTracker.TrackedZone.Library);

								// Picks the animation from the same insertion setting used in the
								// simulation above.
								switch (libraryTarget)
								{
									case LibraryTargetT.Top:
										localPlayer.Library.AnimateAddCardTop(libCard, animLength, addcount, banish, pnode);
										break;
				
									case LibraryTargetT.Bottom:
										localPlayer.Library.AnimateAddCardBottom(libCard, animLength, true, banish, pnode);
										break;
				
									case LibraryTargetT.Shuffled:
										localPlayer.Library.AnimateAddCardShuffled(libCard, animLength, addcount, banish, pnode);
										break;
								
									default:
										XDebug.LogWarning("Unhandled library target: {0}", libraryTarget);
										break;
								}
							}
						}
					});
				}
			}

			// Removes the card's entity by IID once it has been inserted and its presentation
			// queued.
			context.sgame.RemoveEntity(card.Iid);

			result.Success = true;
			return result;
		}
	}
}
