/*
 * Holds serializable world scroll limits, scroll sensitivities and a starting area name, edited
 * through the Unity Inspector, with no behavior.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    [System.Serializable]
    public class WorldData
    {
        /// <summary>
        /// Speed limits and sensitivities each come as separate x and z values.
        /// </summary>
        [Tooltip("Max world scroll speed x")]
        public float MaxWorldScrollSpeedX = 20f;

        [Tooltip("Max world scroll speed z")]
        public float MaxWorldScrollSpeedZ = 15f;

        [Tooltip("World scroll sensitivity x")]
        public float WorldScrollSenstivityX = 12f;

        [Tooltip("World scroll sensitivity z")]
        public float WorldScrollSenstivityZ = 12f;

        [Tooltip("Starting area name")]
        public string StartArea = "Morrow Island";
    }
}
