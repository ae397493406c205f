/*
 * Card effect that wraps a secondary effect. It either hands the whole activation to
 * ApplyAllEffect's helper, or checks the secondary targeting and condition for the current target
 * and runs the secondary effect with its fx. A static helper widens an ability's trigger and
 * target flags so that enter-play abilities also respond to a change of controller. PostProcess
 * forwards post-processing to the secondary effect.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class GlobalEffect : CardEffect
    {
        /// <summary>
        /// Set at construction; when true, a non-global activation is delegated to ApplyAllEffect
        /// instead of acting on the single target.
        /// </summary>
        private bool globalEffect;

        public GlobalEffect(bool globalEffect)
        {
            this.globalEffect = globalEffect;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.Any;
            }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
            ActivationResult result = new ActivationResult(ActivationResultType.Success);
            // Delegation is skipped when the triggers are already global or include
            // AddRangedAbilities, so those cases fall through to the single-target handling below.
            if (globalEffect && !context.triggers.IsGlobal && !context.triggers.HasTrigger(Trigger.AddRangedAbilities))
            {
                return ApplyAllEffect.ActivateHelper(ref context, ability, effectIndex);
            }
            // With a None target nothing runs and the Success result created above is returned.
            if (context.STarget.ActionTargetType != ActionTarget.Type.None)
            {
                ISEntity target;
                // Uses the secondary target flags, tags and max range; failing the check returns
                // CantTarget.
                if (!ability.EffectCanTarget(context, effectIndex, true, effectData.secondaryTargetFlags, effectData.secondaryEffectTargetTags, effectData.SecondaryTargetMaxRange, out target))
                {
                    return new ActivationResult(ActivationResultType.CantTarget);
                }
                SActivationContext secondaryContext = new SActivationContext(context.sgame, context.sactor, context.triggers, context.STarget, context.ValueStore);
                // The secondary run works on a clone of the ability rather than on the instance
                // passed in.
                secondaryContext.Ability = ability.Clone();
                IEval<long> secondaryConditionEval = ability.Data.effects[effectIndex].SecondaryConditionEval;
                // A null condition counts as true; any nonzero value lets the secondary effect
                // run, while zero skips it and still returns Success.
                if (secondaryConditionEval == null || secondaryConditionEval.Evaluate(ref secondaryContext) != 0)
                {
                    result = SCardAbility.ActivateWithFx(ref secondaryContext, ability, effectIndex, true);
                    if (result.Error != null)
                    {
                        return result;
                    }
                    // Values written by the secondary run are copied back so later steps of this
                    // activation see them; on error they are not copied.
                    context.ValueStore = secondaryContext.ValueStore;
                }
            }
            return result;
        }

        public static void AddChangeControllerTriggerFlags(CardAbilityData abilityData)
        {
            // Each global relation trigger is paired with the relation target flag it must appear
            // with.
            STuple<Trigger, TargetFlag>[] relationTriggers = new STuple<Trigger, TargetFlag>[4]
            {
                STuple.Create(Trigger.OwnerGlobal, TargetFlag.Owner),
                STuple.Create(Trigger.AllyGlobal, TargetFlag.Ally),
                STuple.Create(Trigger.OpponentGlobal, TargetFlag.Opponent),
                STuple.Create(Trigger.OpponentAllyGlobal, TargetFlag.OpponentAlly)
            };
            TargetFlag[] entityFlags = new TargetFlag[2]
            {
                TargetFlag.Creature,
                TargetFlag.LaneEnchantment
            };
            // Global part: it needs EnterPlay, a relation trigger that is present, and global
            // target flags covering that relation plus Creature or LaneEnchantment. For example,
            // OwnerGlobal with Owner and Creature targets gains ChangeController, and both loops
            // stop once that flag is set.
            if (abilityData.globalTriggerFlags.HasTrigger(Trigger.EnterPlay))
            {
                for (int i = 0; i < relationTriggers.Length && !abilityData.globalTriggerFlags.HasTrigger(Trigger.ChangeController); i++)
                {
                    STuple<Trigger, TargetFlag> relationTrigger = relationTriggers[i];
                    if (!abilityData.globalTriggerFlags.HasTrigger(relationTrigger.Item1))
                    {
                        continue;
                    }
                    for (int j = 0; j < entityFlags.Length && !abilityData.globalTriggerFlags.HasTrigger(Trigger.ChangeController); j++)
                    {
                        TargetFlagSet targetFlagSet = new TargetFlagSet(relationTrigger.Item2, entityFlags[j]);
                        if ((abilityData.globalTargetFlags & targetFlagSet) == targetFlagSet)
                        {
                            abilityData.globalTriggerFlags |= Trigger.ChangeController;
                            abilityData.globalTriggerFlags |= relationTrigger.Item1;
                        }
                    }
                }
            }
            // Non-global part: only abilities that trigger on EnterPlay are widened.
            if (!abilityData.triggerFlags.HasTrigger(Trigger.EnterPlay))
            {
                return;
            }
            // The inner body sets ChangeController, which ends both loops, so it runs at most
            // once: it adds ChangeController and the Activator target flag and post-processes the
            // target flags again. If ChangeController is already set, nothing changes.
            for (int k = 0; k < relationTriggers.Length && !abilityData.triggerFlags.HasTrigger(Trigger.ChangeController); k++)
            {
                for (int l = 0; l < entityFlags.Length && !abilityData.triggerFlags.HasTrigger(Trigger.ChangeController); l++)
                {
                    abilityData.triggerFlags |= Trigger.ChangeController;
                    abilityData.targetFlags |= new TargetFlagSet(TargetFlag.Activator);
                    abilityData.targetFlags.PostProcess();
                }
            }
        }

        public override void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
        {
            base.PostProcess(cardData, abilityIndex, abilityData, effectIndex);
            // The secondary effect is post-processed with the same card, ability and effect index;
            // if it is missing, only a warning is logged.
            CardEffect adjunctAbility = abilityData.effects[effectIndex].SecondaryEffect;
            if (adjunctAbility != null)
            {
                adjunctAbility.PostProcess(cardData, abilityIndex, abilityData, effectIndex);
            }
            else
            {
                XDebug.LogWarning((abilityData.name + "[" + abilityData.guid + "] is missing \"effect[" + effectIndex + "] adjunct ability\""));
            }
        }
    }
}
