using UnityEngine;

namespace BrisaTec.Ccg {
/// <summary>
/// used to signal the result of a call to Threaten function(creature attack a lane) 
/// values below CanAttack are Can't Attack
/// values from CanAttack on are Can Attack
/// the order is also the priority order
/// </summary>
public enum ThreatenResult {
    // Can't Attack
    InvalidLane = 0,  // not a real lane
    /// <summary>
    /// Members are implicit and in priority order; any value at or above CanAttack allows an
    /// attack, so insert new denials before CanAttack.
    /// </summary>
    NotEnemy,     // opponent creatures only 
    DefendersCantAttack,   // attacker has defender (or similar) and can't attack
    AttackRestriction,    // opponent has modifiers that prevent attacking
    OutOfRange,   // opponent creature is too far to attack this turn
    Lurking,      // opponent is lurking and cant attack the player
    Defended,     // target is defended, although some creatures can still attack...
    MinionBlockingPlayer, // target is player, but minion is blocking

    // Can Attack
    CanAttack,
    CanAttackMinionViaAgile,          // agile - even if not otherwise valid, because target is too far in range
    CanAttackMinionViaTridentAttack,  // Gungnir - melee version
    CanAttackMinionWithDefender,      // Defender - even if not otherwise valid
    CanAttackMinion,  // basic, opponent creature is in range this turn
    CanAttackPlayer,  // standard, creature can attack lane
    CanAttackPlayerViaAgile,// agile - because lane is empty
    CanAttackPlayerViaTridentAttack,  // Gungnir - melee version
}
}
