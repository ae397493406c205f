/*
 * Serializable struct pairing a float Radius with a float WedgeDegrees.
 */
using System;

namespace BrisaTec.Ccg {
	[Serializable]
	public struct CreatureActionMenuTargetPositioningData {
		public float Radius;
		public float WedgeDegrees;
	}
}
