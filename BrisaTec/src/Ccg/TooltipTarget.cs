/*
 * Scene singleton exposing a tooltipParent transform and a tooltipTransform.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class TooltipTarget : SceneSingleton<TooltipTarget> {
		public Transform tooltipParent;
		public Transform tooltipTransform;
	}
}
