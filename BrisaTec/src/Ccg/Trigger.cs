/*
 * Trigger events, numbered by position from zero.
 */
namespace BrisaTec.Ccg {
/// <summary>
/// trigger events fired on cards/players when something happens that changes state
/// </summary>
public enum Trigger {
    /// <summary>
    /// Inserting a member renumbers every trigger after it.
    /// </summary>
    CastSpell,
    CastItem,
    Activate,
    PreEnterPlay,
    EnterPlay,
    LeavePlay,
    Death,
    BeginPlayPhase,
    BeginOpponentPlayPhase,
    EndPlayPhase,
    EndOpponentPlayPhase,
    WinMatch,
    PreCombatAttack,
    PreCombatDefend,
    DealDamage,
    DealCombatDamageToPlayer,
    DealCombatDamageToCreature,
    TakeCombatDamage,
    TakeDamage,
    PostCombatAttack,
    PostCombatDefend,
    CombatKill,
    TransformBefore,
    TransformAfter,
    Move,
    Burn,
    Summon,
    Occupied,
    HealthGained,
    HealthLost,
    Draw,
    PlayCard,
    AddCardToHand,
    Discard,
    ChangeController,
    UsePower,
    Clobber,
    Unsilenced,
    TriggeredActivation,
    BreakStealth,
    AddCardToGraveyard,
    PropertyChanged,
    ExpireUnoccupiedAbilities,
    AddRangedAbilities,
    OwnerGlobal,
    AllyGlobal,
    OpponentGlobal,
    OpponentAllyGlobal,
    ExcludeSelf,
    /// <summary>
    /// Value 49, the count of triggers before it, so it stays one past the last real trigger.
    /// </summary>
    Last,
}
}
