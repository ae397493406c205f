/*
 * Removes each targeted player modifier after GameSimulator validates it. CanTarget runs the
 * shared routine with perform false, which validates every target and passes perform false to the
 * stealth step without destroying anything. It accepts when no error results. Activate runs the
 * routine with perform true, destroying each modifier in turn.
 */
using System.Linq;

namespace BrisaTec.Ccg
{
    /// <summary>Removes a player modifier from its target</summary>
    class DestroyPlayerModifierEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.PlayerModifier;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling) =>
            InternalActivate(ref context, ability, effectIndex, false).Error == null;

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            // Stays NoTargets when the target list is empty; each processed target switches it to
            // Success.
            ActivationResult retVal = new ActivationResult(ActivationResultType.NoTargets);
            InitializeActivationResultStealth(ref retVal, context.sactor, ability);
            foreach (var cur in context.GetTargets())
            {
                // A non-modifier target, or a failed validation below, aborts with an error even
                // if earlier targets in the loop were already destroyed.
                if (cur.ActionTargetType != ActionTarget.Type.PlayerModifier)
                    return new ActivationResult(ActivationResultType.Error, "simulate DestroyPlayerModifier: invalid action target type");

                SPlayerModifier mod = cur as SPlayerModifier;

                // Validation runs in both modes, so CanTarget fails on the same check Activate
                // makes before destroying.
                string error = GameSimulator.ValidateDestroyPlayerModifier(context.sgame, mod);

                if (error != null)
                    return new ActivationResult(ActivationResultType.Error, "simulate DestroyPlayerModifier: " + error);

                CardEffect.TryRevealStealthAndPresent(ref retVal, context.sgame, context.sactor, cur, perform: perform);

                if (perform)
                    error = GameSimulator.DestroyPlayerModifier(context.sgame, mod);

                // With perform false, error is still null from validation here, so only a failed
                // destroy returns from this check.
                if (error != null)
                    return new ActivationResult(ActivationResultType.Error, error);

                retVal.NoTargets = false;
                retVal.Success = true;
            }
            return retVal;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) =>
            InternalActivate(ref context, ability, effectIndex, true);
    }
}
