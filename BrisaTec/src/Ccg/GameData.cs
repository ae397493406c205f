/*
 * Holds tunable game settings as plain serializable fields, so Unity can save them and show each
 * tooltip in the Inspector; it has no logic of its own.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public class GameData
    {
        [Tooltip("Automatic Regeneration")]
        public int AutomaticRegeneration;

        [Tooltip("Default starting hand size for testing")]
        public int DefaultHandSize = 7;

        [Tooltip("Default starting health for testing")]
        public int DefaultStartingHealth = 30;

        [Tooltip("Maximum mana gems for testing")]
        public int MaxManaGems = 10;

        [Tooltip("Default Turn timer (seconds)")]
        public int DefaultTurnTime = 60;

        /// <summary>
        /// Starts as four zero entries, and saved data can replace it with an array of another
        /// length.
        /// </summary>
        [Tooltip("Max counts in deck by rarity")]
        public uint[] MaxCountInDeckByRarity = new uint[4];
    }
}
