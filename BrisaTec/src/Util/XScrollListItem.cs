/*
 * A list row that stores its owning XScrollList and an int Value and sets its label's text key in
 * Init. Highlight shows while the pointer is over the row, and a click hands the row to the list's
 * OnClick callback.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
	public class XScrollListItem : XPanel,
		IPointerEnterHandler,
		IPointerExitHandler,
		IPointerDownHandler,
		IPointerUpHandler,
		IPointerClickHandler
	{
		/* ---------------------------------------------
		 * Members
		 * ---------------------------------------------*/

		// declarations
		public XPanel Highlight;
		public XTextLabel Label;
		public int iX;
		public int iY;

		// accessors
		public XScrollList ScrollList { get; set; }
		public int Value { get; set; }

		/* ---------------------------------------------
		 * Overloads
		 * ---------------------------------------------*/

		// initialization
		public virtual void Init(XScrollList scrollList, string key, int value)
		{
			// XScrollList.AddItem calls Init right after it instantiates the row; until then
			// ScrollList is null.
			ScrollList = scrollList;
			Value = value;
			if (Label != null)
			{
				Label.SetKey(key);
			}
			if (Highlight != null)
			{
				// New rows start unhighlighted.
				Highlight.Hide(false);
			}
		}

		// PointerHandler
		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			if (Highlight != null)
			{
				Highlight.Show(false);
			}
		}
		public virtual void OnPointerExit(PointerEventData eventData)
		{
			if (Highlight != null)
			{
				Highlight.Hide(false);
			}
		}
		public void OnPointerDown(PointerEventData eventData)
		{
		}
		public void OnPointerUp(PointerEventData eventData)
		{
		}
		public void OnPointerClick(PointerEventData eventData)
		{
			// When Init was never called, the check fails and the click is ignored.
			if (XDebug.Verify(ScrollList != null, XDebug.ParamArgs))
			{
				if (ScrollList.OnClick != null)
				{
					ScrollList.OnClick(this);
				}
			}
		}
	};
}
