/*
 * Bit values for what a crucible node offers, with combined members built by ORing single bits.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public enum CrucibleNodeFunctionality {
        Battle = 0x1,
        Event = 0x2,
        Challenge = 0x4,
    
        BattleEvent = Battle | Event,
        BattleChallenge = Battle | Challenge,
        EventChallenge = Event | Challenge,
        /// <summary>
        /// Value 7, all three bits set.
        /// </summary>
        BattleEventOrChallenge = Battle | Event | Challenge,
    }
}
