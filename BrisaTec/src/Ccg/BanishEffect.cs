/*
 * Banishes each target in the context, with an optional ward rule for creatures. CanTarget and
 * Activate share one routine. CanTarget calls it with perform false as a dry run that only looks
 * for errors, while Activate calls it with perform true. The result starts as NoTargets and
 * becomes Success once any target is banished.
 */
namespace BrisaTec.Ccg
{
    public class BanishEffect : CardEffect
    {
        /// <summary>
        /// When set, a creature with the Warded flag is not banished; its ward is triggered
        /// instead.
        /// </summary>
        private bool respectWarded;

        public BanishEffect(bool respectWarded)
        {
            this.respectWarded = respectWarded;
        }

        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | new TargetFlagSet(TargetFlag.Creature, TargetFlag.Card, TargetFlag.LaneEnchantment, TargetFlag.PlayerModifier);

        /// <summary>
        /// A target is valid when the dry run reports no error. A run with no targets, or with only
        /// warded targets, still counts as targetable.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
        {
            var activationResult = internalActivate(ref context, ability, effectIndex, false);
            return activationResult.Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return internalActivate(ref context, ability, effectIndex, true);
        }

        private ActivationResult internalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            var result = new ActivationResult(ActivationResultType.NoTargets);
            InitializeActivationResultStealth(ref result, context.sactor, ability);

            foreach (var target in context.GetTargets())
            {
                // Called for every target, warded or not, before any banish attempt.
                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, target, null, perform);

                var creature = target as SCreature;
                
                if (creature != null)
                {
                    // Ward handling is checked even on the dry run, but the ward only triggers when
                    // performing, and a warded target does not clear NoTargets or set Success.
                    if (respectWarded && creature.HasEffectFlag(CardEffectFlag.Warded))
                    {
                        if (perform)
                        {
                            creature.WardEffect(context.sgame);
                        }
                        result.Warded = true;
                        continue;
                    }
                    else
                    {
                        // The first banish error stops the loop. In a performing run, targets
                        // banished earlier stay banished.
                        string error = GameSimulator.Banish(context.sgame, creature, perform);
                        if (error != null)
                        {
                            return new ActivationResult(ActivationResultType.Error, error);
                        }

                        result.NoTargets = false;
                        result.Success = true;
                        continue;
                    }
                }
                else
                {
                    // Targets that are not creatures are banished without a ward check.
                    string error = GameSimulator.Banish(context.sgame, target, perform);
                    if (error != null)
                    {
                        return new ActivationResult(ActivationResultType.Error, error);
                    }

                    result.NoTargets = false;
                    result.Success = true;
                    continue;
                }
            }

            return result;
        }
    }
}
