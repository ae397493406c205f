using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Row that forwards every pointer event to callbacks set by its owner, and opens player
	/// options on a context-button click.
	/// </summary>
	public class CommunityRelationEntry : XPanel, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
	{
		public DBID AccountId { get; set; }
		public Image Background;
		public Text Name;
		public Color NormalColor;
		public Color HighlightColor;
		public Action<PointerEventData> onPointerEnter { get; set; }
		public Action<PointerEventData> onPointerExit { get; set; }
		public Action<PointerEventData> onPointerDown { get; set; }
		public Action<PointerEventData> onPointerUp { get; set; }
		public Action<PointerEventData> onPointerClick { get; set; }

		public void SetData(ClientSocialRelation data)
		{
			AccountId = data.AccountId;

			if (XDebug.Verify(Name != null))
			{
				Name.text = data.Name ?? "";
			}

			setContextMenu();
		}

		protected void setTextColor(Color color)
		{
			if (XDebug.Verify(Name != null))
			{
				Name.color = color;
			}
		}

		/// <summary>
		/// Replaces any onPointerClick set before it, so call it after the owner wires its
		/// callbacks or their click handler is lost.
		/// </summary>
		protected void setContextMenu()
		{
			if (XDebug.Verify(Background != null))
			{
				Background.raycastTarget = true; // Ignore prefab setting.

				// Allow the user to click to view options.
				// Must be defined only here since onPointerClick is used elsewhere, but user could click a part of the child prefab that doesn't define.
				onPointerClick = data =>
				{
					onClick(Background.GetComponent<RectTransform>(), data);
				};
			}
		}

		private void onClick(RectTransform clickedTransform, PointerEventData data)
		{
			// Only the context button opens the options, and only while the main menu exists;
			// other clicks do nothing.
			if (InputNormalizer.IsContextButtonClicked(data) && MainMenu2.IsInstantiated)
			{
				if (XDebug.Verify(CommunityPanel.IsInstantiated))
				{
					CommunityPanel.Instance.OnClickPlayer(AccountId, clickedTransform, data);
				}
			}
		}
		public void OnPointerEnter(PointerEventData eventData)
		{
			// Callback provided by Rows.
			onPointerEnter?.Invoke(eventData);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// Callback provided by Rows.
			onPointerExit?.Invoke(eventData);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			// Callback provided by Rows.
			onPointerDown?.Invoke(eventData);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			// Callback provided by Rows.
			onPointerUp?.Invoke(eventData);
		}

		/// <summary>
		/// With no callback set the click is dropped, so until SetData runs the row does not react
		/// to clicks.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData)
		{
			// Callback provided by Rows.
			onPointerClick?.Invoke(eventData);
		}
	}

	public class CommunityPanelParams
	{
		public int Tab;
		public float ScrollPos;

		public CommunityPanelParams(int tab, float scrollPos)
		{
			this.Tab = tab;
			this.ScrollPos = scrollPos;
		}
	}
}
