/*
 * A list row with an on/off state shown through Highlight. Hover shows HighlightColor, and leaving
 * restores ToggledColor when toggled or hides Highlight otherwise. The state changes only through
 * Toggled or Toggle, and clicks go to the list's OnClick like a plain row.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
	public class XScrollListToggleItem : XScrollListItem,
		IPointerEnterHandler,
		IPointerExitHandler,
		IPointerClickHandler,
		IPointerDownHandler,
		IPointerUpHandler
	{
		/* ---------------------------------------------
		 * Members
		 * ---------------------------------------------*/

		// declarations
		public Color HighlightColor;
		public Color ToggledColor;

		// state
		private bool toggled = false;

		// initialization
		public override void Init(XScrollList scrollList, string key, int value)
		{
			base.Init(scrollList, key, value);
			// Setting the property after base.Init clears the state and also reapplies the
			// highlight through the setter.
			Toggled = false;
		}

		// accessors
		public bool Toggled
		{
			get { return toggled; }
			set
			{
				toggled = value;
				// Toggling while the pointer is over the row replaces the hover colour until the
				// next enter.
				setHighlight(toggled, ToggledColor);
			}
		}

		// handle pointer event
		public override void OnPointerEnter(PointerEventData eventData)
		{
			setHighlight(true, HighlightColor);
		}
		public override void OnPointerExit(PointerEventData eventData)
		{
			setHighlight(toggled, ToggledColor);
		}
		public new void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
		}
		public new void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);
		}
		/// <summary>
		/// This class lists the pointer interfaces again, so the event system calls these new
		/// methods instead of the base ones.
		/// </summary>
		public new void OnPointerClick(PointerEventData eventData)
		{
			if (XDebug.Verify(ScrollList != null, XDebug.ParamArgs))
			{
				if (ScrollList.OnClick != null)
				{
					ScrollList.OnClick(this);
				}
			}
		}

		// toggled list item click
		public override bool Toggle()
		{
			Toggled = !Toggled;
			return Toggled;
		}

		// set highlight
		void setHighlight(bool on, Color color)
		{
			if (Highlight != null)
			{
				// Off clears the colour as well as hiding Highlight, so the next Show starts from
				// the colour given.
				if (!on)
				{
					Highlight.ImageColor = Color.clear;
					Highlight.Hide(false);
				}
				else
				{
					Highlight.ImageColor = color;
					Highlight.Show(false);
				}
			}
		}
	};
}
