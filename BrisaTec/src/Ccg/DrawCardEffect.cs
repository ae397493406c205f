using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Effect that triggers the target player to draw a card.
	/// </summary>
	public class DrawCardEffect : CardEffect
	{
		/// <summary><see cref="CardEffect.ValidTargetFlags"/></summary>
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

		/// <summary><see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/></summary>
		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			// Check the context inputs.
			if( context.STarget.ActionTargetType != ActionTarget.Type.Player )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardEffect: invalid target type" );

			SPlayer targetPlayer = context.STarget as SPlayer;
			if( targetPlayer == null )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardEffect: invalid target player" );
			
			// The evaluated count is passed straight to the draw; an empty library may yield fewer
			// or no cards.
			int drawCount = ability.Values[ effectIndex ].EvaluateInteger( ref context );

			CardAbilityData.EffectData effectData = ability.Data.effects[ effectIndex ];
			string vfxPath = effectData.secondaryEffectVfx2;

			// Check whether the target will reveal its stealth when drawing.
			ActivationResult activationResult = InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, true );

			List<SCard> drawCards = targetPlayer.DrawCardsFromLibrary( context.sgame, drawCount, vfxPath, context.sactor.Iid );

			if( drawCards != null && drawCards.Count > 0 )
			{
				// Optionally, apply a secondary effect to each of the cards entering the hand.
				if( ! (effectData.SecondaryEffect is NullEffect) )
				{
					// The secondary effect runs once per drawn card; the first error stops the
					// rest and returns that result.
					foreach( SCard card in drawCards )
					{
						SActivationContext secondaryContext = new SActivationContext( context.sgame, context.sactor,
							Trigger.AddCardToHand, card, context.ValueStore );

						ActivationResult secondaryActivationResult = ApplySecondaryEffect( this, ref secondaryContext, ability, effectIndex );
						if( secondaryActivationResult.Error != null )
							return secondaryActivationResult;

						// The value store is passed forward so each card's secondary effect sees
						// what the previous one stored.
						context.ValueStore = secondaryContext.ValueStore;
					}
				}
			}

			return activationResult;
		}
	}
}
