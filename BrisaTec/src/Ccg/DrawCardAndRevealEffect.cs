/*
 * Makes the targeted player draw one card revealed, then, if the ability's effect has a secondary
 * effect, applies it to the drawn card under the AddCardToHand trigger. CanTarget and Activate
 * both call InternalActivate, and only its perform flag decides whether the draw and secondary
 * effect happen.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class DrawCardAndRevealEffect : CardEffect
	{
		/// <see cref="CardEffect.ValidTargetFlags"/>
		public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

		/// <see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/>
		public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling )
		{
			// With perform false, only the target checks and the stealth setup run, so this
			// succeeds whenever the target is a valid player.
			return InternalActivate( ref context, ability, effectIndex, false ).Error == null;
		}

		/// <see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/>
		private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
		{
			if( context.STarget.ActionTargetType != ActionTarget.Type.Player )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndRevealEffect: invalid target type" );

			SPlayer player = context.STarget as SPlayer;
			if( player == null )
				return new ActivationResult( ActivationResultType.Error, "simulate DrawCardAndRevealEffect: invalid target player" );

			CardAbilityData.EffectData effectData = ability.Data.effects[ effectIndex ];
			string vfxPath = effectData.secondaryEffectVfx2;

			// The stealth result is built before the draw, and perform controls whether it is
			// presented.
			ActivationResult activationResult = InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, perform );
			if( perform )
			{
				SCard card = player.DrawCardReveal( context.sgame, vfxPath, context.sactor.Iid );
				if( !(effectData.SecondaryEffect is NullEffect) )
				{
					SActivationContext secondaryContext = new SActivationContext( context.sgame, context.sactor,
						Trigger.AddCardToHand, card, context.ValueStore );
					// On error the result is returned at once: the card stays drawn and Success is
					// never set.
					ActivationResult secondaryActivationResult = ApplySecondaryEffect( this, ref secondaryContext, ability, effectIndex );
					if( secondaryActivationResult.Error != null )
						return secondaryActivationResult;
					// Copying the value store back through the ref context lets the caller see the
					// values the secondary effect wrote.
					context.ValueStore = secondaryContext.ValueStore;
				}
			}

			// Success is set on both paths, including the CanTarget path where nothing was drawn.
			activationResult.Success = true;
			return activationResult;
		}

		/// <see cref="CardEffect.Activate(ref SActivationContext, SCardAbility, int)"/>
		public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex )
		{
			return InternalActivate( ref context, ability, effectIndex, true );
		}
	}
}
