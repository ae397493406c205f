/*
 * An effect with no valid targets whose activation does nothing and always reports Success.
 */
namespace BrisaTec.Ccg
{
    public class AllowClobberTags : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.None;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return new ActivationResult(ActivationResultType.Success);
        }
    }
}
