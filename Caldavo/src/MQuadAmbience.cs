using UnityEngine;

namespace Caldavo
{
	/// <summary>
	/// MQuadAmbience
	/// Used to create 4 ambience loops which will be individually spatialized around the listener
	/// </summary>
	[CreateAssetMenu(fileName = "MQuadAmbience", menuName = "Caldavo/MQuadAmbience", order = 10)]
    public class MQuadAmbience : MPlayable
    {
        /// <summary>
        /// Multiplier applied to the unit offsets below for the four ambience positions around the
        /// listener.
        /// </summary>
        public static float         OffsetFactor = 10f;
        /// <summary>
        /// The x and z signs give the four corners: front left, front right, rear left, rear right.
        /// </summary>
        public static Vector3[]     offsets = { 
                new Vector3(-1f, 0f, 1f),
                new Vector3(1f, 0f, 1f),
                new Vector3(-1f, 0f, -1f),
                new Vector3(1f, 0f, -1f)};
        public MPlayableItem        FL, FR, RL, RR;
    }
}
