/*
 * Keeps two divider images tiling their texture sideways at its natural proportions by resetting
 * each one's UV width whenever this object's rect dimensions change.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class DeckEditorLayout : MonoBehaviour
	{
		public RawImage LeftCenterDivider;
		public RawImage RightCenterDivider;

		private void tileDivider(RawImage tileableDiv)
		{
			if (tileableDiv != null)
			{
				RectTransform dividerRectTransform = tileableDiv.GetComponent<RectTransform>();
				if (XDebug.Verify(dividerRectTransform != null))
				{
					float dividerHeight = dividerRectTransform.sizeDelta.y;
					float dividerWidth = dividerRectTransform.sizeDelta.x;
					// A 300 by 20 divider gets UV width 15, so the texture repeats 15 times;
					// heights below 1 use width 1 rather than dividing by a tiny height.
					tileableDiv.uvRect = new Rect(0, 0, dividerHeight >= 1 ? (dividerWidth / dividerHeight) : 1, 1);
				}
			}
		}

		public void OnRectTransformDimensionsChange()
		{
			tileDivider(LeftCenterDivider);
			tileDivider(RightCenterDivider);
		}
	}
}
