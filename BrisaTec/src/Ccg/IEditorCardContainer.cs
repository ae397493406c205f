/*
 * Editor card container: selection state, scrolling, neighbour lookup, canvas scale and a new-card
 * particle system, plus pointer and drag callbacks forwarded per card.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
	public interface IEditorCardContainer {
		BaseEditorCard SelectedCard { get; }
		BaseEditorCard LastSelectedCard { get; }

		void Select(BaseEditorCard card);

		/// <summary>
		/// Each callback mirrors a Unity EventSystems handler but also receives the card the event
		/// concerns.
		/// </summary>
		void OnPointerEnter(PointerEventData eventData, BaseEditorCard card);
		void OnPointerExit(PointerEventData eventData, BaseEditorCard card);
		void OnPointerClick(PointerEventData eventData, BaseEditorCard card);
		void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card);
		void OnBeginDrag(PointerEventData eventData, BaseEditorCard card);
		void OnDrag(PointerEventData eventData, BaseEditorCard card);
		void OnEndDrag(PointerEventData eventData, BaseEditorCard card);
		void OnPointerDown(PointerEventData eventData, BaseEditorCard card);
		void OnPointerUp(PointerEventData eventData, BaseEditorCard card);

		void OnUnzoomed(BaseEditorCard card);
		bool IsFullyInView(BaseEditorCard card);
		bool IsDraggingCard { get; }
		void ScrollToTarget(BaseEditorCard card, bool instant);
		void SetLastSelectedCard(BaseEditorCard card);

		/// <summary>
		/// Neighbour lookup in either direction; row and wrap flags select how stepping proceeds.
		/// </summary>
		BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap);
		BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap);

		float GetCanvasScaleFactor();

		ParticleSystem NewCardVfx { get; }
	}
}
