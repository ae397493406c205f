using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	#region Types

	#region Classes

	#region Public

	public class EditorPathCardGraphic : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler,
		IPointerUpHandler, IPointerDownHandler {
		#region Nested Types, Enums, and Delegates

		/// <summary>
		/// Bit flags set per graphic to choose which arrows appear when selected; e.g. Left | Right
		/// (4 | 8 = 12) shows only the two side arrows.
		/// </summary>
		[Flags]
		public enum SelectionArrowDirectionFlags {
			Up = 1 << 0,
			Down = 1 << 1,
			Left = 1 << 2,
			Right = 1 << 3
		}

		#endregion

		#region Fields

		public Image InteractingHighlight;
		public Image SelectedHighlight;
		public GameObject SelectedHighlightArrowLeft;
		public GameObject SelectedHighlightArrowRight;
		public GameObject SelectedHighlightArrowUp;
		public GameObject SelectedHighlightArrowDown;
		public RawImage cardImage;
		public SelectionArrowDirectionFlags selectionArrowDirectionFlags;

		[NonSerialized]
		public EditorPathCard SourceCard;

		[NonSerialized]
		public int index;

		#endregion

		#region Properties

		/// <summary>
		/// Null when no source card was set or it has no container, and then every pointer handler
		/// below does nothing.
		/// </summary>
		public IEditorCardContainer Container => SourceCard != null ? SourceCard.container : null;

		public bool IsOwned => SourceCard != null && SourceCard.info.isOwned;

		#endregion

		#region Methods

		/// <summary>
		/// The card is deactivated at once and the render is deferred to end of frame, where the
		/// card is briefly activated, its text mesh rebuilt, rendered along this graphic's forward
		/// and up axes and deactivated again. The render size is the configured path-card size
		/// scaled by the card's world scale, so a card at scale 2 is framed at twice the base size.
		/// </summary>
		public void SetEditorPathCard(EditorPathCard pathCard) {
			SourceCard = pathCard;
			SourceCard.SetActive(false);
			this.DoAtEndOfFrame(() => {
				SourceCard.SetActive(true);
				SourceCard.RebuildTextMesh();
				if (XDebug.Verify(cardImage != null)) {
					const int renderWidth = 512;
					const int renderHeight = 512;

					var size = Vector3.Scale(GameDatabase.UiData.PathCardSize, SourceCard.transform.lossyScale);
					Texture2D thumbnail =
						ImposterRenderer.Instance.Render(SourceCard.gameObject, transform.forward, transform.up,
							size, renderWidth, renderHeight);
					cardImage.texture = thumbnail;
				}
				SourceCard.SetActive(false);
			});
		}

		public void SetFocus(bool value) {
			if (XDebug.Verify(InteractingHighlight != null)) {
				InteractingHighlight.gameObject.SetActive(value);
			}
		}

		/// <summary>
		/// Each arrow shows only when value is true and its flag is set, so deselecting hides them
		/// all; unassigned arrows are skipped, while the main highlight is required by Verify.
		/// </summary>
		public void Select(bool value) {
			if (XDebug.Verify(SelectedHighlight != null)) {
				SelectedHighlight.gameObject.SetActive(value);
			}
			if (SelectedHighlightArrowLeft != null) {
				SelectedHighlightArrowLeft.SetActive(
					(selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Left) != 0 && value);
			}
			if (SelectedHighlightArrowRight != null) {
				SelectedHighlightArrowRight.SetActive(
					(selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Right) != 0 && value);
			}
			if (SelectedHighlightArrowUp != null) {
				SelectedHighlightArrowUp.SetActive(
					(selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Up) != 0 && value);
			}
			if (SelectedHighlightArrowDown != null) {
				SelectedHighlightArrowDown.SetActive(
					(selectionArrowDirectionFlags & SelectionArrowDirectionFlags.Down) != 0 && value);
			}
		}

		#region IPointerClickHandler implementation

		/// <summary>
		/// The container receives the source card rather than this graphic, so it can act on the
		/// card this graphic stands for.
		/// </summary>
		public void OnPointerClick(PointerEventData eventData) {
			if (Container != null) {
				Container.OnPointerClick(eventData, SourceCard);
			}
		}

		#endregion

		#region IPointerEnterHandler implementation

		public void OnPointerEnter(PointerEventData eventData) {
			if (Container != null) {
				Container.OnPointerEnter(eventData, SourceCard);
			}
		}

		#endregion

		#region IPointerExitHandler implementation

		public void OnPointerExit(PointerEventData eventData) {
			if (Container != null) {
				Container.OnPointerExit(eventData, SourceCard);
			}
		}

		#endregion

		#region IPointerUpHandler implementation

		public void OnPointerUp(PointerEventData eventData) {
			if (Container != null) {
				Container.OnPointerUp(eventData, SourceCard);
			}
		}

		#endregion

		#region IPointerDownHandler implementation

		public void OnPointerDown(PointerEventData eventData) {
			if (Container != null) {
				Container.OnPointerDown(eventData, SourceCard);
			}
		}

		#endregion

		#endregion
	}

	#endregion

	#endregion

	#endregion
}
