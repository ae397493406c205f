/*
 * Plain data holder for a tooltip's position, anchored height and scale, all set by the
 * constructor.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardTooltipPosition
	{
		public Vector2 tooltipPos;
		public float anchoredHeight;
		public float tooltipScale;


		public CardTooltipPosition (Vector2 pos, float height, float scale)
		{
			tooltipPos = pos;
			anchoredHeight = height;
			tooltipScale = scale;
		}
	}
}
