/*
 * Tooltip contract: compute height for a width, set position and height, destroy.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
	public interface ICardTooltip {
		float CalculateHeight(float width);
		void SetPositionAndHeight(float ypos, float height);
		void Destroy();
	}
}
