/*
 * Card effect that runs the effect's on-success evaluator against the activation context and,
 * during presentation, refreshes the action indicators of a targeted power. Both CanTarget and
 * Activate look for a non-null target whose type is not None. CanTarget rejects a missing target,
 * while Activate treats one as a no-target success instead of failing.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class EvaluateOnSuccessEvalEffect : CardEffect
    {
        public EvaluateOnSuccessEvalEffect()
        {
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.AnyRelation;
            }
        }

        /// <summary>
        /// Any relation is allowed by ValidTargetFlags, but a null target or one of type None is
        /// refused.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
        {
            if (context.STarget == null || context.STarget.ActionTargetType == ActionTarget.Type.None)
            {
                return false;
            }
            return true;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.STarget == null || context.STarget.ActionTargetType == ActionTarget.Type.None)
            {
                return new ActivationResult(ActivationResultType.NoTargets | ActivationResultType.Success);
            }
            if (ability.Data.effects[effectIndex].OnActivateSuccessEval != null)
            {
                // The evaluator receives the context by ref, so anything it writes into it is kept
                // for the rest of this activation and for the caller.
                ability.Data.effects[effectIndex].OnActivateSuccessEval.Evaluate(ref context);
            }
            if (context.sgame.IsPresentation && context.STarget.ActionTargetType == ActionTarget.Type.Power)
            {
                using (Presentation presentation = new Presentation("PowerfulRamen"))
                {
                    // The iid is copied into a local because the ref parameter context cannot be
                    // used inside the delegate, which runs later when the presentation sequence
                    // plays.
                    IID powerIid = context.STarget.Iid;
                    presentation.Sequence(powerIid, 0f, 0f, delegate
                    {
                        PowerObject powerObject = GameController.Instance.GetObject<PowerObject>(powerIid);
                        // If no view object exists for the iid, Verify fails and the indicator
                        // refresh is skipped.
                        if (XDebug.Verify(powerObject != null))
                        {
                            powerObject.UpdateActionIndicators();
                        }
                    });
                }
            }
            return new ActivationResult(ActivationResultType.Success);
        }
    }
}
