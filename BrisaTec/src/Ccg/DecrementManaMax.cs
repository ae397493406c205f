/*
 * Permanently lowers a targeted player's base maximum for one mana type. The mana type comes from
 * the ability's evaluated value, and the amount is fixed when the effect is constructed. CanTarget
 * reuses the same routine with perform false and accepts when no error comes back. Activate runs
 * it with perform true, which applies the decrement and, in presentation games, queues a mana bar
 * refresh.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    /// <summary>
    /// Permanently decrement the player's base maximum amount for a specified mana type.
    /// </summary>
    public class DecrementManaMax : CardEffect
    {
        private readonly int amount;

        public DecrementManaMax(int amount)
        {
            this.amount = amount;
        }

        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) =>
            InternalActivate(ref context, ability, effectIndex, false).Error == null;

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            if (context.STarget is not SPlayer player)
                return new ActivationResult(ActivationResultType.Error, "simulate DecrementManaMax: invalid player");

            long iType = ability.Values[effectIndex].EvaluateLong(ref context);
            // The evaluated value must be a valid ManaType index, at least 0 and below
            // ManaType.Count; anything outside that range is rejected before the cast.
            if (iType < 0 || iType >= (int)ManaType.Count)
                return new ActivationResult(ActivationResultType.Error, "simulate DecrementManaMax: Unknown mana type");

            ManaType type = (ManaType)iType;

            // Stealth reveal and presentation come before the decrement and receive perform, so a
            // CanTarget check passes through them in the same mode.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, perform: perform);

            if (perform)
                player.DecrementManaMax(type, amount);

            if (perform && context.sgame.IsPresentation)
            {
                using (Presentation presentation = new Presentation(nameof(DecrementManaMax)))
                {
                    int[] mana;
                    int[] manaTemporary;
                    int[] manaGems;
                    // The index and mana values are captured after the decrement, so the delayed
                    // callback shows the new totals instead of reading the player when it plays.
                    int playerIndex = player.Index;
                    player.CaptureMana(out manaGems, out mana, out manaTemporary);
                    presentation.Sequence(player.Iid, PresentationChannel.ManaBar, 0.0f, delegate
                    {
                        // The player object is looked up by the captured index when the sequence
                        // runs; Verify skips the update if none is found.
                        var playerObject = GameController.GetPlayer(playerIndex);
                        if (XDebug.Verify(playerObject != null)) playerObject.UpdateMana(ManaBarBase.RefreshCause.Destroy, mana, manaTemporary, manaGems);
                    });
                }
            }

            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) =>
            InternalActivate(ref context, ability, effectIndex, true);
    }
}
