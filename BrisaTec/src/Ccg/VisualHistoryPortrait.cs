/*
 * Adds a RawImage portrait to the history-card behaviour and restates the pointer interfaces the
 * base already implements.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class VisualHistoryPortrait : VisualHistoryCardBase, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler
	{
		public RawImage Portrait;
	}
}
