namespace BrisaTec.Ccg
{
    /// <summary>
    /// Utility card effect to use with the damage immunity.
    /// Just fakes the activation and leaves it up to the damage immunity code to do the work.
    /// </summary>
    public class DamageImmunityFromTags : CardEffect
    {
        /// <summary>
        /// Takes no targets; the activation only has to succeed so the damage immunity logic can
        /// act on the tags.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.None;

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex) => new ActivationResult(ActivationResultType.Success);

    }
}
