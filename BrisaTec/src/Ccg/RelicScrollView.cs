/*
 * Shows a scrollable list of relic cards, each an EditorPathCard inside an EditorPathCardGraphic
 * holder sized from the scroll viewport. Init empties the list and calls AddCard for each relic
 * GUID, and a size change resizes every holder and rescales its card. The view also acts as the
 * cards' container: it passes drags on to the ScrollRect and tracks the hovered card as the
 * selection. It zooms a card on click or wheel-up through the CardZoom modal state, whose clear
 * callback animates the card back and turns scrolling on again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{

public class RelicScrollView : BaseScrollView, IEditorCardContainer
{
  /// <summary>
  /// Holders are kept in add order; each holder's index and its card's info.index equal its
  /// position in this list.
  /// </summary>
  List<EditorPathCardGraphic> cardholders = new List<EditorPathCardGraphic>();

  public Transform ZoomTarget;

  /// <summary>
  /// The zoomed card, or null. Only one card can be zoomed at a time, and scrolling is off while it
  /// is set.
  /// </summary>
  private BaseEditorCard zoomedCard;

  private BaseEditorCard selectedCard;

  public override void Awake()
  {
    base.Awake();
  }

  public void Clear()
  {
    if (cardholders != null)
    {
      foreach (EditorPathCardGraphic card in cardholders)
      {
        // A foreach variable cannot be passed by ref, so the holder is copied to a local for
        // SafeDestroy.
        EditorPathCardGraphic cardRef = card;
        GameObjectUtil.SafeDestroy(ref cardRef);
      }
      cardholders.Clear();
    }
  }

  public void Init(IEnumerable<GUID> availableRelics, ICollection<GUID> ownedRelics)
  {
    // cleanup any existing card holders
    Clear();

    if (availableRelics != null)
    {
      foreach (GUID cardGuid in availableRelics)
      {
        // A null owned set marks every relic as owned; otherwise ownership is looked up per GUID.
        AddCard(cardGuid, ownedRelics == null || ownedRelics.Contains(cardGuid));
      }
    }
  }
  
  // Override OnRectTransformDimensionsChange() & update card sizes when source object size is updated
  protected void OnRectTransformDimensionsChange()
  {
    foreach (EditorPathCardGraphic holder in cardholders)
    {
      RectTransform holderRect = holder.GetComponent<RectTransform>();
      holderRect.sizeDelta = getCardSize(GameDatabase.Instance.uiData.PathCardAspectRatio);
      if (holder.SourceCard != null)
      {
        // The card's scale equals the holder's height, clamped at zero, so the card grows and
        // shrinks with the holder.
        float scale = Mathf.Max(0, holderRect.rect.height);
        holder.SourceCard.transform.localScale = new Vector3(scale, scale, scale);
      }
    }
  }

  private Vector2 getCardSize(float aspectRatio)
  {
    if (XDebug.Verify(ScrollRect != null))
    {
      float height = Mathf.Max(0, ScrollRect.viewport.rect.height);
      float width = Mathf.Max(0, ScrollRect.viewport.rect.width);
      // If using a vertical scroll rect
      return !ScrollRect.horizontal ? new Vector2(width, (width / Mathf.Max(0.01f, aspectRatio)))
                                    : new Vector2((height * aspectRatio), height);
    }

    return new Vector2(100, 100); // last ditch failsafe
  }

  public void AddCard(GUID cardGuid, bool owned)
  {
    if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null && Content != null)) { return; }
    if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCardGraphic != null && Content != null)) { return; }

    EditorPathCardGraphic holder = Instantiate(GameDatabase.Instance.prefabs.EditorPathCardGraphic, Content);
    RectTransform holderRect = holder.GetComponent<RectTransform>();
    holderRect.sizeDelta = getCardSize(GameDatabase.Instance.uiData.PathCardAspectRatio);
    holderRect.SetParent(Content, false);

    EditorPathCard card = Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, holderRect);
    if (!XDebug.Verify(card != null))
    {
      GameObjectUtil.SafeDestroy(ref holder);
      return;
    }
    float scale = Mathf.Max(0, holderRect.rect.height);
    card.container = this;
    card.SetState(BaseEditorCard.State.Idle);
    card.transform.localScale = new Vector3(scale, scale, scale);
    card.info = new EditorCardInfo(cardGuid, 1, owned, owned, false);
    // Both indices are read before the Add below, so the first card gets 0.
    card.info.index = cardholders.Count;
    card.Setup();
    card.DisableInteractableHighlight();
    holder.index = cardholders.Count;
    holder.SetEditorPathCard(card);
    cardholders.Add(holder);
  }

  public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
  {
    // A click that ends a drag has scrolled the list and does not zoom a card.
    if (eventData.dragging) { return; }

    TryZoom(card);
  }

  private void TryZoom(BaseEditorCard card)
  {
    if (zoomedCard == null && card.CanBeZoomed())
    {
      ScrollRect.StopMovement();
      ScrollRect.enabled = false;
      zoomedCard = card;
      Vector3 originalPosition = card.transform.position;
      Vector3 originalScale = card.transform.lossyScale;
      // The original world position and scale are captured so that the callback run when CardZoom
      // is cleared can animate the card back to them.
      ModalStates.Instance.Set(ModalState.CardZoom, card, () => { unzoom(card, originalPosition, originalScale); });
      card.SetActive(true);
      card.Zoom(ZoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed, null);
    }
  }

  private void unzoom(BaseEditorCard card, Vector3 pos, Vector3 sca)
  {
    card.Unzoom(pos, card.transform.rotation, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, (bool b) => { OnUnzoomed(card); });
  }

  public void OnUnzoomed(BaseEditorCard card)
  {
    // Undoes TryZoom: scrolling comes back and another card may be zoomed.
    ScrollRect.enabled = true;
    zoomedCard = null;
    card.SetActive(false);
  }

  public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
  {
    // Drag events on a card go to the ScrollRect, so dragging a card scrolls the list.
    ScrollRect.OnInitializePotentialDrag(eventData);
  }

  public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
  {
    ScrollRect.OnBeginDrag(eventData);
  }

  public void OnDrag(PointerEventData eventData, BaseEditorCard card)
  {
    ScrollRect.OnDrag(eventData);
  }

  public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
  {
    ScrollRect.OnEndDrag(eventData);
  }

  public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
  {
    Select(card);
  }

  public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
  {
    // Only the card being left clears the selection. A late exit from an earlier card, after a new
    // one was entered, keeps the new selection.
    if (selectedCard == card)
    {
      Select(null);
    }
  }

  /// <summary>
  /// Unselects the old card before selecting the new one. Passing null just clears the selection,
  /// and passing the current card does nothing.
  /// </summary>
  public void Select(BaseEditorCard card)
  {
    if (selectedCard != card)
    {
      if (selectedCard != null)
      {
        selectedCard.Unselect();
      }
      
      selectedCard = card;

      if (selectedCard != null)
      {
        selectedCard.Select();
      }
    }
  }

  private void OnGUI()
  {
    if (Event.current.type == EventType.ScrollWheel)
    {
      // Wheel-down ends a zoom by clearing CardZoom, which runs the unzoom callback. If the card
      // cannot be unzoomed and a gallery is open, the gallery is ended instead.
      if (Input.GetAxis("Mouse ScrollWheel") < 0)
      {
        if (zoomedCard != null)
        {
          if (zoomedCard.CanBeUnzoomed())
          {
            ModalStates.Instance.Clear(ModalState.CardZoom);
          }
          else if (ModalStates.Instance.IsActive(ModalState.Gallery))
          {
            SceneSingleton<GalleryController>.Instance.GalleryEnd();
          }
        }

      }
      else if (Input.GetAxis("Mouse ScrollWheel") > 0)
      {
        // Wheel-up zooms the hovered card.
        if (selectedCard != null)
        {
          TryZoom(selectedCard);
        }
      }
    }
  }

#region IEditorCardContainer
  /// <summary>
  /// The container interface is answered with fixed values: every card counts as fully in view, no
  /// card is being dragged, there is no previous, next or last selected card, and the canvas scale
  /// is 1.
  /// </summary>
  public BaseEditorCard SelectedCard { get { return selectedCard; } }
  public BaseEditorCard LastSelectedCard { get { return null; } }

  public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) { }
  public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) { }
  public bool IsFullyInView(BaseEditorCard card) { return true; }
  public bool IsDraggingCard { get { return false; } }
  public void ScrollToTarget(BaseEditorCard card, bool instant) { }
  public void SetLastSelectedCard(BaseEditorCard card) { }
  public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) { return null; }
  public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) { return null; }
  public float GetCanvasScaleFactor() { return 1f; }
  public ParticleSystem NewCardVfx { get { return null; } }
#endregion IEditorCardContainer
}
}
