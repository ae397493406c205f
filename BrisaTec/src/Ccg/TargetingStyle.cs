/*
 * Phases of choosing a target, with several alias names.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public enum TargetingStyle {
    Default = 0,
    Summon,
    SummonSecondPhase,
    SpellAbility,
    SpellAbilitySecondPhase,
    StandardAction,
    ActivateTargetedAbility,
    ActivateTargetedAbilityCancellable,
    /// <summary>
    /// Aliases share values with the members they name, so one switch cannot list both as cases.
    /// </summary>
    TRIGGERED = ActivateTargetedAbility,
    TRIGGEREDCAN = ActivateTargetedAbilityCancellable,
    Card = Summon,
    TwoStageCard = SummonSecondPhase,
    TwoStageSpellAbility = SpellAbilitySecondPhase,
}
}
