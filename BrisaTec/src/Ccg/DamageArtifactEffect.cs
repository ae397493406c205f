/*
 * Raises or lowers the durability of every player modifier an ability targets. The change is
 * lowered by the ability's evaluated amount, or raised when the effect is built as a heal.
 * CanTarget and Activate share one routine: CanTarget runs it with perform false and only checks
 * that it reports no error, while Activate runs it with perform true.
 */
namespace BrisaTec.Ccg
{
    /// <summary>
    /// Deals damage to a player's artifact.
    /// </summary>
    public class DamageArtifactEffect : CardEffect
    {
        /// <summary>
        /// Fixed at construction; it only decides the sign of the change.
        /// </summary>
        private bool isHeal;

        /// <param name="isHeal">If true, PlayerModifier.DurabilityModify() is given a positive durabilityCount,
        /// incrementing the artifact durability (heal) instead of decrementing it.</param>
        public DamageArtifactEffect(bool isHeal)
        {
            this.isHeal = isHeal;
        }

        public override TargetFlagSet ValidTargetFlags => new TargetFlagSet(TargetFlag.PlayerModifier);

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) =>
            InternalActivate(ref context, ability, effectIndex, false).Error == null;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) =>
            InternalActivate(ref context, ability, effectIndex, true);

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            int amount = ability.Values[effectIndex].EvaluateInteger(ref context);
            // Flipping the sign here makes the negation below produce a positive count for heals:
            // an evaluated 3 becomes -3 here and +3 as the count, while without isHeal the count
            // is -3.
            if (isHeal) amount *= -1;

            bool piercing = ability.Data.effectFlags.HasFlags(CardEffectFlag.Piercing) || context.sactor?.HasEffectFlag(CardEffectFlag.Piercing) == true;

            // Starts as NoTargets and becomes Success once any modifier accepts the change, so an
            // empty target list or targets that all refuse leave it NoTargets.
            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets);
            InitializeActivationResultStealth(ref result, context.sactor, ability.revealedStealth);
            foreach (var target in context.GetTargets())
            {
                // A single wrong target aborts the whole loop with an error, even if earlier
                // modifiers were already changed while performing.
                if (target is not SPlayerModifier pm)
                    return new ActivationResult(ActivationResultType.Error, "simulate DamageArtifactEffect: invalid player modifier");

                // DurabilityModify takes the count by ref, so a fresh copy per target makes each
                // one start from the same value.
                int count = -amount;
                if (pm.DurabilityModify(context.sgame, ref count, perform))
                {
                    result.NoTargets = false;
                    result.Success = true;
                }
            }

            return result;
        }
    }
}
