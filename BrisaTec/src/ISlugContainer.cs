/*
 * Receives the drag and mouse events of its card slugs, each call naming the slug involved, and is
 * told which slug has focus. IsDragging and CanFocus expose its state to callers.
 */
using UnityEngine.EventSystems;
using BrisaTec.Ccg;

/// <summary>
/// Can provide containers of ISlug
/// </summary>
public interface ISlugContainer
{
    // Drag events
    void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug);
    /// <summary>
    /// Drag calls follow Unity's order: potential drag first, then begin, repeated drag, and end.
    /// </summary>
    void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug);
    void OnDrag(PointerEventData eventData, BaseCardSlug slug);
    void OnEndDrag(PointerEventData eventData, BaseCardSlug slug);
    // Mouse events
    void OnPointerClick(PointerEventData eventData, BaseCardSlug slug);
    void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug);
    void OnPointerExit(PointerEventData eventData, BaseCardSlug slug);

    void SetFocusSlug(BaseCardSlug slug);

    bool IsDragging { get; }
    bool CanFocus { get; }
}
