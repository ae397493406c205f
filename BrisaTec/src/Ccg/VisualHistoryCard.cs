/*
 * Extends the history-card behaviour with a RawImage field for a textured card picture.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class VisualHistoryCard : VisualHistoryCardBase
	{
		public RawImage Image;
	}
}
