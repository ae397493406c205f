/*
 * Kills a targeted creature unless a ward or invulnerability flag protects it; each protection
 * check can be switched off at construction. CanTarget filters by target type and the same two
 * flags. Activate repeats those checks and returns Destroyed for a creature already out of play or
 * dead. It then reveals stealth and kills the creature through GameSimulator. If the kill removed
 * the creature's spot, it also runs the effect's success evaluator.
 */
namespace BrisaTec.Ccg
{
    public class DestroyCreatureEffect : CardEffect
    {
        /// <summary>
        /// When false, the matching flag no longer shields a creature, in both CanTarget and
        /// Activate.
        /// </summary>
        private readonly bool respectWarded;
        private readonly bool respectImmortal;

        public DestroyCreatureEffect(bool respectWarded = true, bool respectImmortal = true)
        {
            this.respectWarded = respectWarded;
            this.respectImmortal = respectImmortal;
        }

        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation | TargetFlag.Creature;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool scheduleLogic)
        {
            // The declared type is checked before the cast, so a target reporting Creature that is
            // not an SCreature is still refused.
            if (context.STarget.ActionTargetType != ActionTarget.Type.Creature)
                return false;

            SCreature sCreature = context.STarget as SCreature;

            if (sCreature == null)
                return false;

            if (respectWarded && sCreature.HasEffectFlag(CardEffectFlag.Warded))
                return false;

            if (respectImmortal && sCreature.HasEffectFlag(CardEffectFlag.Invulnerable))
                return false;

            return true;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.STarget.ActionTargetType != ActionTarget.Type.Creature)
                return new ActivationResult(ActivationResultType.Error, "simulate DestroyCreatureEffect: invalid target type");

            SCreature sCreature = context.STarget as SCreature;

            if (sCreature == null)
                return new ActivationResult(ActivationResultType.Error, "simulate DestroyCreatureEffect: invalid target");

            // A creature already gone is reported as Destroyed rather than as an error, and
            // returns before KillCreature is called again.
            if (!sCreature.IsInPlay(context.sgame) || !sCreature.IsAlive)
                return new ActivationResult(ActivationResultType.Destroyed);

            if (respectWarded && sCreature.HasEffectFlag(CardEffectFlag.Warded))
                return new ActivationResult(ActivationResultType.Warded);

            if (respectImmortal && sCreature.HasEffectFlag(CardEffectFlag.Invulnerable))
                return new ActivationResult(ActivationResultType.Invulnerable);

            // This result is built before the kill; a later KillCreature error replaces it with a
            // fresh Error result.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, sCreature);

            bool spotRemoved;
            string error;

            // A separate presentation scope reveals the creature's own stealth before it dies.
            using (Presentation presentation = Presentation.Build(context.sgame, nameof(DestroyCreatureEffect) + "." + nameof(Activate)))
                sCreature.TryRevealStealthAndPresent(context.sgame, presentation);

            error = GameSimulator.KillCreature(context.sgame, sCreature, out spotRemoved);

            if (error != null)
                return new ActivationResult(ActivationResultType.Error, error);


            // The success evaluator runs only when KillCreature reports the spot was removed, and
            // it receives the same context by ref.
            if (spotRemoved && ability.Data.effects[effectIndex].OnActivateSuccessEval != null)
                ability.Data.effects[effectIndex].OnActivateSuccessEval.Evaluate(ref context);

            return result;
        }
    }
}
