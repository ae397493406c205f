/*
 * Limits UI hit testing to a circle centered on the rect's pivot, with a radius of half the rect's
 * smaller side.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class CanvasRaycastFilterCircle : MonoBehaviour, ICanvasRaycastFilter
{
	private float radius;
	private RectTransform rectTransform;

	private void Awake()
	{
		rectTransform = GetComponent<RectTransform>();
	}

	private void OnEnable()
	{
		updateRadius();
	}

	private void OnRectTransformDimensionsChange()
	{
		// Skips the update until Awake has cached the RectTransform.
		if(rectTransform != null)
		{
			updateRadius();
		}
	}

	private void updateRadius()
	{
		if(XDebug.Verify(rectTransform != null))
		{
			// Example: an 80 by 60 rect gives a radius of 30.
			radius = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.5f;
		}
	}

	#region ICanvasRaycastFilter methods

	public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
	{
		Vector2 localPoint;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out localPoint);
		// The local point is measured from the pivot, so for an off-center pivot the circle is not
		// centered on the rect.
		return localPoint.magnitude <= radius;
	}

	#endregion
}
}
