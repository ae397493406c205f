/*
 * Destroys a targeted lane enchantment, refusing invulnerable ones unless the effect is in banish
 * mode. CanTarget accepts any lane enchantment when called for trigger scheduling and applies the
 * invulnerability check only otherwise. Activate repeats the type and flag checks, reveals
 * stealth, then destroys the enchantment through GameSimulator.
 */
namespace BrisaTec.Ccg
{
    public class DestroyLaneEnchantmentEffect : CardEffect
    {
        /// <summary>
        /// In banish mode the Invulnerable flag is ignored in both CanTarget and Activate.
        /// </summary>
        private readonly bool banish;

        public DestroyLaneEnchantmentEffect(bool _banish)
        {
            banish = _banish;
        }

        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.LaneEnchantment;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            if (context.STarget.ActionTargetType != ActionTarget.Type.LaneEnchantment)
                return false;

            SLaneEnchantment sEnchantment = context.STarget as SLaneEnchantment;
            if (sEnchantment == null)
                return false;

            // During trigger scheduling the invulnerability check is skipped, so a trigger can be
            // scheduled against an enchantment that Activate may later refuse with Invulnerable.
            if (evaluateForTriggerScheduling)
                return true;

            if (!banish && sEnchantment.HasEffectFlag(CardEffectFlag.Invulnerable))
                return false;

            return true;
        }


        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.STarget.ActionTargetType != ActionTarget.Type.LaneEnchantment)
            {
                // don't error if there are no targets.
                if (context.STarget.ActionTargetType == ActionTarget.Type.None)
                {
                    return new ActivationResult(ActivationResultType.CantTarget);
                }

                // Any other wrong target type is a real error.
                return new ActivationResult(ActivationResultType.Error, "simulate DestroyLaneEnchantmentEffect: invalid target type");
            }

            SLaneEnchantment sEnchantment = context.STarget as SLaneEnchantment;
            if (sEnchantment == null)
                return new ActivationResult(ActivationResultType.Error, $"simulate DestroyLaneEnchantmentEffect: invalid target");

            if (!banish && sEnchantment.HasEffectFlag(CardEffectFlag.Invulnerable))
                return new ActivationResult(ActivationResultType.Invulnerable);

            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

            string error = GameSimulator.DestroyEnchantment(context.sgame, sEnchantment, false);
            // A failed destroy records its error on the existing result instead of returning a new
            // one.
            if (error != null)
                result.SetError(error);

            return result;
        }
    }
}
