using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Effect that triggers the target player to draw a card with specific tag from its library.
	/// </summary>
	public class DrawCardWithTagsEffect : CardEffect
	{
		/// <summary><see cref="CardEffect.ValidTargetFlags"/></summary>
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

		/// <summary><see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/></summary>
		public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
		{
			// Uses the full search so the dry run matches the real one, including where hidden
			// cards stop the search.
			ActivationResult activationResult = InternalActivate( ref context, ability, effectIndex, false );
			return activationResult.Error == null;
		}

		/// <summary>Common Activate and CanTarget implementation. CanTarget has to use this for situations
		/// where the stealth for a card remains different for the simulation vs. For the server. This allows
		/// it to check the true logic.</summary>
		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			// Check the context inputs.
			if( context.STarget.ActionTargetType != ActionTarget.Type.Player )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardWithTagEffect: invalid target type" );

			SPlayer targetPlayer = context.STarget as SPlayer;
			if( targetPlayer == null )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardWithTagEffect: invalid target player" );

			if( String.IsNullOrEmpty( ability.Values[ effectIndex ].String ) )
			{
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardWithTagEffect: no tags specified" );
			}
			// Tags are separated by '|'; a card matches if it has any one of them.
			HashSet<string> TagSet = new HashSet<string>( ability.Values[ effectIndex ].String.Split( '|' ) );

			// Check whether the target will reveal its stealth when drawing.
			ActivationResult activationResult = new ActivationResult( ActivationResultType.NoTargets, null );
			InitializeActivationResultStealth( ref activationResult, context.sactor, ability );

			// Search for the top card with any one of the tags.  The top card is at the end of the list
			int topCardIndex = -1;
			// Searches from the top of the library, which is the end of the list.
			for( int cardIndex = targetPlayer.library.Count - 1; cardIndex >= 0; cardIndex-- )
			{
				SLibCard libCard = targetPlayer.library[ cardIndex ];

				// A card with an invalid GUID is hidden from this game. With presentation active,
				// or in an omniscient game, it is skipped; a non-omniscient simulation treats it
				// as the match, because it cannot prove otherwise.
				if( libCard.Guid == GUID.Invalid )
				{
					if( context.sgame.IsPresentation || !context.sgame.IsNonOmniscient )
					{
						continue;
					}

					topCardIndex = cardIndex;
					break;
				}

				CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData( libCard.Guid, "DrawCardWithTagEffect.InternalActivate" );
				if( cardData != null && TagSet.Overlaps( cardData.TagCache ) )
				{
					topCardIndex = cardIndex;
					break;
				}
				else
				{
					// Each card passed over in the search may reveal stealth.
					TryRevealStealthAndPresent( ref activationResult, context.sgame, context.sactor, NullSEntity.Instance, null, perform );
				}
			}

			if( topCardIndex < 0 )
			{
				// No cards with those tags
				activationResult.NoTargets = true;
			}
			else
			{
				// Present the targeted cards.
				if( perform )
				{
					string VFXPath = ability.Data.effects[ effectIndex ].secondaryEffectVfx2;
					// Draws exactly the found card, not the top of the library.
					targetPlayer.DrawCardAtIndex( context.sgame, topCardIndex, VFXPath, context.sactor.Iid );
				}

				activationResult.NoTargets = false;
				activationResult.Success = true;
			}

			return activationResult;
		}

		/// <summary><see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/></summary>
		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, true );
		}
	}
}
