/*
 * TargetFlag lists the terms of a targeting rule, Relation gives four relations plus Invalid, and
 * TargetZone gives the areas a target can be in.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg {
/// <summary>
/// Values run from 1 to 47 with no gaps and none is zero, so a default field holds no named flag.
/// </summary>
public enum TargetFlag {
    Owner = 1,
    Ally = 2,
    Opponent = 3,
    OpponentAlly = 4,
    Card = 5,
    Creature = 6,
    Lane = 7,
    LaneEnchantment = 8,
    Player = 9,
    Library = 10,
    Graveyard = 11,
    PlayerModifier = 12,
    PlayerModifierSlot = 13,
    Brand = 14,
    Path = 15,
    Power = 16,
    CreatureInGraveyard = 17,
    LaneEnchantmentInGraveyard = 18,
    SpellInGraveyard = 19,
    PlayerModifierInGraveyard = 20,
    CreatureInLibrary = 21,
    LaneEnchantmentInLibrary = 22,
    SpellInLibrary = 23,
    PlayerModifierInLibrary = 24,
    CreatureInHand = 25,
    LaneEnchantmentInHand = 26,
    SpellInHand = 27,
    PlayerModifierInHand = 28,
    InheritTarget = 29,
    EffectController = 30,
    Activator = 31,
    TargetController = 32,
    TargetOpposingController = 33,
    OpposingPlayer = 34,
    OccupyingCreature = 35,
    OccupyingLaneEnchantment = 36,
    TargetsAssets = 37,
    InGraveyard = 38,
    InLibrary = 39,
    SrcRange = 40,
    DstRange = 41,
    ActivatorLane = 42,
    TargetLane = 43,
    First = 44,
    Last = 45,
    ExcludeSelf = 46,
    AbilitySource = 47,
}

/// <summary>
/// Owner through OpponentAlly have the same numbers, 1 to 4, as in TargetFlag, so a cast between
/// the two keeps their meaning.
/// </summary>
public enum Relation {
    Invalid = 0,
    Owner = 1,
    Ally = 2,
    Opponent = 3,
    OpponentAlly = 4,
}

/// <summary>
/// InPlay is zero, so it is the default value.
/// </summary>
public enum TargetZone {
    InPlay = 0,
    Hand = 1,
    Graveyard = 2,
    Library = 3,
}
}
