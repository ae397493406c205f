/*
 * Controls the icon and label of a UI history entry: SetIconOrText shows whichever of the two
 * values is given and hides each one that is null. The pointer handlers are empty, so hover and
 * click events reach this object but do nothing.
 */
using BrisaTec.Util;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class VisualHistoryCardBase : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler
	{
		public UnityEngine.UI.Image Icon;

		public UnityEngine.UI.Text Text;

		public void OnPointerEnter(PointerEventData eventData)
		{
		}

		public void OnPointerExit(PointerEventData eventData)
		{
		}

		public void OnPointerClick(PointerEventData eventData)
		{
		}

		public void SetIconOrText(Sprite icon, string text)
		{
			// With no sprite, or a failed Verify check on Icon, the icon object is hidden instead.
			if (icon!=null && XDebug.Verify(Icon!=null))
			{
				MonoBehaviourUtil.SetGameObjectActive(Icon, true);
				Icon.sprite=icon;
			}
			else
			{
				MonoBehaviourUtil.SetGameObjectActive(Icon, false);
			}
			if (text!=null && XDebug.Verify(Text!=null))
			{
				MonoBehaviourUtil.SetGameObjectActive(Text, true);
				Text.text=text;
			}
			else
			{
				MonoBehaviourUtil.SetGameObjectActive(Text, false);
			}
		}
	}
}
