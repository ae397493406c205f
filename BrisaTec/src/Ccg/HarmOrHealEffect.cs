/*
 * Applies damage or healing to players and creatures, using the same path for target checks
 * (perform false) and real activation. The instance's harmOrHeal mode chooses the operation:
 * negative harms, positive heals by an evaluated amount, and zero restores a creature to full
 * health. The static Activate walks each target and, for creatures, applies invulnerability, ward,
 * damage reduction, frailty, piercing and tag immunity. It records each outcome as flags on one
 * shared ActivationResult. When performing, it changes health, fires DealDamage and TakeDamage
 * ability triggers and scenario events, and kills creatures that are no longer alive.
 */
namespace BrisaTec.Ccg
{
    using System.Collections.Generic;
    using System.Linq;

    using BrisaTec.Util;

    public class HarmOrHealEffect : CardEffect
    {
        /// <summary>
        /// Mode selector: below 0 harms, above 0 heals, and 0 heals to full. The value 2 also turns
        /// off script events for player targets.
        /// </summary>
        private int harmOrHeal;
        /// <summary>
        /// When false, invulnerability and ward do not stop harm; it is also passed to ModifyHealth
        /// for players.
        /// </summary>
        private bool isDamage;

        public HarmOrHealEffect(int harmOrHeal, bool isDamage)
        {
            this.harmOrHeal = harmOrHeal;
            this.isDamage = isDamage;
        }

        public override TargetFlagSet ValidTargetFlags { get { return TargetFlagPreset.AnyBeing; } }

        private static bool IsHarm(int harmOrHeal) { return harmOrHeal < 0; }
        private static bool IsHeal(int harmOrHeal) { return harmOrHeal > 0; }
        private static bool IsHealAll(int harmOrHeal) { return harmOrHeal == 0; }
        private static bool IsHealOrHealAll(int harmOrHeal) { return IsHeal(harmOrHeal) || IsHealAll(harmOrHeal); }

        /// <summary>
        /// Only the value 2 returns false. It affects player targets only; creature damage fires
        /// script events regardless.
        /// </summary>
        private static bool TriggerScriptEvent(int harmOrHeal) { return harmOrHeal != 2; }

        /// <summary>
        /// Dry run of the same path; a target is valid when no error results.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return this.InternalActivate(ref context, ability, effectIndex, perform: false).Error == null;
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            // Heal-to-full skips evaluating the value, because the delta is computed per creature
            // later.
            int healthDelta = 0;
            if (this.harmOrHeal != 0)
            {
                healthDelta = ability.Values[effectIndex].EvaluateInteger(ref context);
            }

            // Piercing comes from the ability's flags or the actor's flags. It removes damage
            // reduction but still counts frailty.
            bool isPiercing = ability.Data.effectFlags.HasFlags(CardEffectFlag.Piercing) || (context.sactor != null && context.sactor.HasEffectFlag(CardEffectFlag.Piercing));
            return Activate(context.sgame, context.ActingPlayer, context.sactor, context.GetTargets().ToList<ISEntity>(), healthDelta, this.harmOrHeal, isPiercing, this.isDamage, ability.revealedStealth, perform);
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return this.InternalActivate(ref context, ability, effectIndex, perform: true);
        }

        /// <summary>
        /// An Error result returns at once and abandons the remaining targets; other outcomes
        /// accumulate on one result.
        /// </summary>
        public static ActivationResult Activate(SGame sgame, SPlayer activatingPlayer, ISEntity sactor, IEnumerable<ISEntity> stargets, int healthDelta, int harmOrHeal, bool piercing, bool isDamage, uint abilityRevealedStealth, bool perform)
        {
            // An empty target sequence is an error.
            if (!stargets.GetEnumerator().MoveNext())
                return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: no targets");

            // Harm negates the evaluated amount, so harm 3 becomes a delta of -3; negative deltas
            // mean damage from here on.
            if (IsHarm(harmOrHeal))
                healthDelta = -healthDelta;

            // Each target restarts from this delta, because the per-target clamps below overwrite
            // healthDelta.
            int originalHealthDelta = healthDelta;
            using (var pres = Presentation.Build(sgame, "HarmOrHealEffect"))
            {
                // Starts as NoTargets. Each target that is actually affected clears NoTargets and
                // sets Success, while skipped targets only set their own flag.
                ActivationResult originalResult = new ActivationResult(ActivationResultType.NoTargets, null);
                CardEffect.InitializeActivationResultStealth(ref originalResult, sactor, abilityRevealedStealth);

                foreach (var starget in stargets)
                {
                    healthDelta = originalHealthDelta;
                    // NullSEntity entries are skipped.
                    if (starget == NullSEntity.Instance) continue;
                    CardEffect.TryRevealStealthAndPresent(ref originalResult, sgame, sactor, starget, pres, perform);
                    if (starget.ActionTargetType == ActionTarget.Type.Player)
                    {
                        // Heal-to-full is creature-only, so a player target is an error.
                        if (IsHealAll(harmOrHeal)) return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: can't healAll player");
                        var sptarget = starget as SPlayer;
                        if (sptarget == null) return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: invalid target player");
                        if (perform)
                        {
                            bool triggerScriptEvent = TriggerScriptEvent(harmOrHeal);
                            // ModifyHealth takes the delta by ref and may change it. The adjusted
                            // value decides whether damage triggers fire and what amount they
                            // report.
                            int healthModify = healthDelta;
                            sptarget.ModifyHealth(sgame, sactor, ref healthModify, isDamage, triggerScriptEvent);
                            if (IsHarm(healthModify))
                            {
                                {
                                    IDictionary<string, object> valueStore = EvalValueStore.Create();
                                    // DealDamage fires on the actor targeting the player, and
                                    // TakeDamage on the player with no target. Both report the
                                    // damage as a positive number.
                                    valueStore.Add("DamageDealt", -healthModify);
                                    SAbilities.TriggerAbilities(new SActivationContext(sgame, sactor, Trigger.DealDamage, sptarget, valueStore));
                                }
                                {
                                    IDictionary<string, object> valueStore = EvalValueStore.Create();
                                    valueStore.Add("DamageTaken", -healthModify);
                                    SAbilities.TriggerAbilities(new SActivationContext(sgame, sptarget, Trigger.TakeDamage, NullSEntity.Instance, valueStore));
                                }

                                if (triggerScriptEvent)
                                {
                                    ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, starget, -healthModify, pres));
                                    ScenarioScript.FireEvent(GameScriptContext.DealDamage(sgame, activatingPlayer, starget, -healthModify, pres));
                                }
                            }
                        }
                        originalResult.NoTargets = false;
                        originalResult.Success = true;
                        continue;
                    }

                    if (starget.ActionTargetType == ActionTarget.Type.Creature)
                    {
                        var sctarget = starget as SCreature;
                        if (sctarget == null) return new ActivationResult(ActivationResultType.CantTarget, "simulate HarmOrHealEffect: invalid target creature");

                        // Creatures that are already dead are skipped and flagged Destroyed.
                        if (!sctarget.IsAlive)
                        {
                            originalResult.Destroyed = true;
                            continue;
                        }

                        // Harm reveals a stealthed target creature before the protection checks.
                        if (IsHarm(harmOrHeal) && perform)
                            sctarget.TryRevealStealthAndPresent(sgame, pres);

                        // invulnerable?
                        if (isDamage && IsHarm(harmOrHeal) && sctarget.HasEffectFlag(CardEffectFlag.Invulnerable))
                        {
                            originalResult.Invulnerable = true;
                            continue;
                        }

                        // Unhealable creatures set Zero. The can't-heal visual plays only for a
                        // positive delta; heal-to-full still has delta 0 at this point.
                        if (IsHealOrHealAll(harmOrHeal) && !sctarget.CanBeHealed)
                        {
                            if (healthDelta > 0)
                                sctarget.CantHealEffect(sgame);
                            originalResult.Zero = true;
                            continue;
                        }

                        // Damage absorbed by reduction or tag immunity; it is used only to decide
                        // whether the ThickSkinned effect plays.
                        int thickSkinned = 0;

                        if (IsHealAll(harmOrHeal))
                        {
                            // Missing health: MaxHealth 5 and CurHealth 2 give 3. It is never
                            // negative.
                            healthDelta = XMath.Max(0, sctarget.MaxHealth - sctarget.CurHealth);
                        }
                        else if (IsHarm(harmOrHeal))
                        {
                            if (!sctarget.IsAlive) continue;

                            if (isDamage && sctarget.HasEffectFlag(CardEffectFlag.Warded))
                            {
                                if (perform)
                                    sctarget.WardEffect(sgame);
                                originalResult.Warded = true;
                                continue;
                            }

                            // Example: 4 damage with reduction 1 gives thickSkinned 1 and delta
                            // -3; reduction 6 gives thickSkinned 4 and delta 0. Frailty 2 with no
                            // reduction makes the reduction -2, so the delta becomes -6.
                            int damageReduction = piercing ? 0 : sctarget.GetCachedValue(CardEffect.EffectCache.DamageReduction);
                            damageReduction -= sctarget.GetCachedValue(CardEffect.EffectCache.Frailty);
                            thickSkinned += XMath.Min(-healthDelta, damageReduction);
                            healthDelta = XMath.Min(0, healthDelta + thickSkinned); // clamp to no more than 0 (no healing)

                            if (healthDelta < 0)
                            {
                                var immunities = sctarget.DamageImmunityFromTags;
                                // If the creature's immunity tags overlap the actor card's tags,
                                // all remaining damage is absorbed.
                                if (immunities != null && sactor.HasCard && sactor.SCard.Tags != null && immunities.Overlaps(sactor.SCard.Tags))
                                {
                                    thickSkinned += -healthDelta;
                                    healthDelta = 0;
                                }
                            }
                        }
                        else
                        {
                            // A heal is clamped to [0, missing health]: healing 4 with 1 missing
                            // gives 1.
                            healthDelta = XMath.Clamp(healthDelta, 0, sctarget.MaxHealth - sctarget.CurHealth);
                        }

                        // A net change of zero sets Zero and fires no triggers.
                        if (healthDelta == 0)
                        {
                            originalResult.Zero = true;
                            continue;
                        }

                        if (perform)
                        {
                            if (healthDelta != 0)
                                sctarget.HealthModify(sgame, healthDelta);

                            if (IsHarm(harmOrHeal))
                            {
                                {
                                    // Same trigger pair as for players, each reporting the damage
                                    // as a positive number.
                                    IDictionary<string, object> valueStore = EvalValueStore.Create();
                                    valueStore.Add("DamageDealt", -healthDelta);
                                    SAbilities.TriggerAbilities(new SActivationContext(sgame, sactor, Trigger.DealDamage, sctarget, valueStore));
                                }
                                {
                                    IDictionary<string, object> valueStore = EvalValueStore.Create();
                                    valueStore.Add("DamageTaken", -healthDelta);
                                    SAbilities.TriggerAbilities(new SActivationContext(sgame, sctarget, Trigger.TakeDamage, NullSEntity.Instance, valueStore));
                                }

                                ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, starget, -healthDelta, pres));
                                ScenarioScript.FireEvent(GameScriptContext.DealDamage(sgame, activatingPlayer, starget, -healthDelta, pres));

                                // ThickSkinned plays only in presentation mode, and only if the
                                // creature survived and some damage was absorbed.
                                if (sctarget.IsAlive && thickSkinned > 0 && sgame.IsPresentation)
                                    sctarget.SequenceFx("ThickSkinned", GlobalSingleton<GameDatabase>.Instance.prefabs.ThickSkinnedFx, PresentationChannel.Property, 0);
                            }
                            if (healthDelta != 0)
                                sctarget.SequenceHealthUpdate(sgame, true);

                            if (!sctarget.IsAlive)
                            {
                                // The kill is sequenced after the configured death-removal delay,
                                // and a KillCreature error aborts the activation.
                                using (var pres2 = Presentation.Build(sgame, "HarmOrHealEffect - Kill"))
                                {
                                    float delaySec = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureDeathRemovalDelaySec;
                                    pres2.IncrementCurrentTime(delaySec);
                                    var err = GameSimulator.KillCreature(sgame, sctarget, banish: false);
                                    if (err != null) return new ActivationResult(ActivationResultType.Error, err);
                                }
                            }
                        }

                        originalResult.NoTargets = false;
                        originalResult.Success = true;
                        continue;
                    }

                    // A target that is neither a player nor a creature ends the activation with an
                    // error.
                    return new ActivationResult(ActivationResultType.Error, "simulate HarmOrHealEffect: invalid target type");
                }

                // Aggregate of all targets' outcome flags.
                return originalResult;
            }
        }
    }
}
