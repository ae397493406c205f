/*
 * Shows one clickable map node. Init parents and positions it, stores its NodeData and sets the
 * localized name label. Pointer events drive a three-level highlight on both the label and the
 * marker. Drags are passed to the scene's WorldPlane singleton, whose IsDragging flag stops hover,
 * click and release handling during a drag. A click that is not part of a drag hands nodeData to
 * WorldPlane.ExecuteNodeFunc.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class MapNode : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
	{
		public MeshRenderer				markerRenderer;
		public TypogenicText			nameLabel;

		[System.NonSerialized]
		public NodeData					nodeData					= null;

		bool							isPressed					= false;
		bool							isMouseOver					= false;

		public void Init(Transform parent, NodeData _nodeData, Vector3 pos)
		{
			transform.SetParent(parent);
			transform.localPosition		= pos;
			nodeData					= _nodeData;

			nameLabel.Text				= Localization.Get(nodeData.name);
		}

		/// <summary>
		/// Level 2 marks a press (bright green), 1 a hover (darker green), and any other value the
		/// resting look. Reading .material gives this renderer its own material instance, so only
		/// this node is recolored.
		/// </summary>
		void Highlight(int value)
		{
			if (value == 2)
			{
				nameLabel.ColorTopLeft = new Color32(0, 255, 0, 255);
				markerRenderer.material.color = new Color32(0, 255, 0, 255);
			}
			else if (value == 1)
			{
				nameLabel.ColorTopLeft = new Color32(0, 205, 0, 255);
				markerRenderer.material.color = new Color32(0, 205, 0, 255);
			}
			else
			{
				nameLabel.ColorTopLeft = new Color32(255, 255, 255, 255);
				markerRenderer.material.color = new Color32(208, 92, 0, 255);
			}
		}


		public void OnBeginDrag(PointerEventData eventData)
		{
			// Both flags are cleared because OnPointerUp returns early while WorldPlane is
			// dragging, so a press would otherwise stay set after the drag.
			isMouseOver				= false;
			isPressed				= false;
			Highlight(0);
			SceneSingleton<WorldPlane>.Instance.OnBeginDrag(eventData);
		}

		public void OnDrag(PointerEventData eventData)
		{
			SceneSingleton<WorldPlane>.Instance.OnDrag(eventData);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			SceneSingleton<WorldPlane>.Instance.OnEndDrag(eventData);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			// Hover is ignored during a drag, so nodes the pointer crosses while dragging stay
			// unlit.
			if (SceneSingleton<WorldPlane>.Instance.IsDragging)
				return;

			isMouseOver				= true;
			Highlight(1);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			isMouseOver				= false;
			// A pointer that leaves while still held down keeps the pressed highlight until
			// release.
			Highlight(isPressed ? 2 : 0);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (SceneSingleton<WorldPlane>.Instance.IsDragging)
				return;

			// The node is recolored before the action runs, so the highlight matches the pointer's
			// position at the moment of the click.
			Highlight(isMouseOver ? 1 : 0);
			SceneSingleton<WorldPlane>.Instance.ExecuteNodeFunc(nodeData);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			isPressed				= true;
			Highlight(2);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (SceneSingleton<WorldPlane>.Instance.IsDragging)
				return;

			isPressed				= false;
			Highlight(isMouseOver ? 1 : 0);
		}
	}
}
