
/*
 * Extends UITooltip with three inspector-assigned Text fields and adds no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Caldavo;

namespace BrisaTec.Ccg {
	public class DeckBuildTooltip : UITooltip {
		public Text DeckMinimumText = null;
		public Text EssenceValueText = null;
		public Text EssenceNeededText = null;
	}
}
