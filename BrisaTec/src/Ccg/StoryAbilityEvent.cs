/*
 * Serializable pair of a float time and the card ability tied to it.
 */
using UnityEngine;
using System;

namespace BrisaTec.Ccg {
[Serializable]
public struct StoryAbilityEvent {
    public float Time;
    public SCardAbility Ability;
}
}
