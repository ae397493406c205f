/*
 * Creates a new generated card from a GUID taken from the ability's value and puts it into a
 * target player's hand. It also plays the creation and draw presentations when the game is
 * presenting. Any validation failure returns an Error before game state changes. After that, the
 * card is added, an optional secondary effect runs with the new card as its target, and then the
 * card's own AddCardToHand abilities fire. The result returned is the one from the stealth/reveal
 * step, with any trigger error folded into it.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AddCardToHandEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // Two checks are needed: the type tag must say Player, and the cast below must still
            // yield an SPlayer; either failing is an error.
            if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid target type");
            }

            var target = context.STarget as SPlayer;

            if (target == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid target player");
            }

            // The card to create comes from the effect value at effectIndex, evaluated against the
            // current context, so it can depend on runtime state.
            GUID guid = ability.Values[effectIndex].EvaluateGuid(ref context);

            if (!guid.IsValid)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: invalid card guid");
            }

            CardData data = CardDatabase.Instance.GetCardData(guid);

            if (data == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate AddCardToHandEffect: card data not found");
            }

            // This runs before the card exists. Its result is what the method returns at the end,
            // unless the secondary effect fails first.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);

            var card = new SCard(context.sgame, guid, target.Index, CardFlags.Generated);

            card.RevealAll(context.sgame);
            // Burnable card data gives Available; anything else gives Unburnable.
            card.BurnState = data.IsBurnable ? BurnState.Available : BurnState.Unburnable;

            target.AddCardToHand(card);

            // Creation VFX
            string vfx = ability.Data.effects[effectIndex].secondaryEffectVfx2;

            if (context.sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(context.sgame, "AddCardToHandEffect"))
                {
                    presentation.Block(target.Iid, PresentationChannel.FocusCard);
                    target.CreateCardPresent(context.sgame, card, presentation, target.PresentDrawCardInAirIntoHand, vfx, context.sactor.Iid);
                }
            }

            // Secondary Effect
            if (!(ability.Data.effects[effectIndex].SecondaryEffect is NullEffect))
            {
                // The new card becomes the secondary effect's target under the AddCardToHand
                // trigger. The sub-context shares the ValueStore, and whatever it writes is copied
                // back into context below.
                var subcontext = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, card, context.ValueStore);
                ActivationResult secondaryResult = ApplySecondaryEffect(this, ref subcontext, ability, effectIndex);
                
                // A secondary failure returns at once, but the card has already been added to the
                // hand and stays there.
                if (secondaryResult.Error != null)
                {
                    return secondaryResult;
                }

                context.ValueStore = subcontext.ValueStore;
            }

            // Card Draw
            if (context.sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(context.sgame, "AddCardToHandEffect"))
                {
                    presentation.Block(target.Iid, PresentationChannel.FocusCard, 0f, 1f); // Wait for focus card to complete before the card draw
                    
                    if (XDebug.Verify(card != null, default(ParamGuard)))
                    {
                        target.DrawCardPresent(context.sgame, card, presentation);
                    }
                }
            }

            // The new card is the actor here, so its own abilities keyed on AddCardToHand fire
            // with no target. An error does not abort; it is recorded on result and the card
            // remains in hand.
            string error = SAbilities.TriggerAbilities(new SActivationContext(
                context.sgame,
                card,
                Trigger.AddCardToHand,
                NullSEntity.Instance,
                null));

            if (error != null)
            {
                result.SetError(error);
            }

            return result;
        }
    }
}
