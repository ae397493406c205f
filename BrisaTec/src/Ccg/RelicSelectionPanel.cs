/*
 * Runs a modal panel for choosing one path card and one power card as the deck's player modifiers.
 * InstantiateAndShow creates the panel hidden under the deck editor's parent. Start then sets up
 * both scrolls and buttons, registers the RelicSelection modal state with Hide as its close
 * callback, and shows the panel. OK and Cancel both close it by clearing that state; OK first
 * passes both selections to the deck editor when they differ from the deck. Zooming a card stops
 * both scrolls and shows an overlay until CardZoom is cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{

public class RelicSelectionPanel : XPanel
{
  public RelicSelectionScroll PathsScroll;
  public RelicSelectionScroll PowersScroll;

  public GameObject ZoomOverlay;
  public Transform ZoomTarget;

  public ProxyButton OkButton;
  public ProxyButton CancelButton;

  public Margin DefaultScrollViewMargin;
  public Vector2 DefaultCardCell;

  public ParticleSystem NewCardVfx;

  public MObject SelectSound;
  public MObject PressSound;
  public MObject ReleaseSound;
  public MObject HoverSound;

  private BaseEditorCard zoomedCard;

  private DeckEditorUi DeckEditor;

  /// <summary>
  /// These pass-through properties read from the owning deck editor and return null, or false,
  /// while none is set.
  /// </summary>
  public HashSet<GUID> Relics { get { return DeckEditor != null ? DeckEditor.Relics : null; } }

  public Deck Deck { get { return DeckEditor != null ? DeckEditor.Deck : null; } }

  public CardFilters Filter { get { return DeckEditor != null ? DeckEditor.CollectionUi.Filters : null; } }

  public bool AllowPhantom { get { return DeckEditor != null ? DeckEditor.AllowOverInclude : false; } }

  public static RelicSelectionPanel InstantiateAndShow(DeckEditorUi deckEditorUi, bool immediate = false)
  {
    if (!XDebug.Verify(deckEditorUi != null 
                    && deckEditorUi.RelicSelectionPanelPrefab != null 
                    && deckEditorUi.LoadInParent != null)) { return null; }

    RelicSelectionPanel instance = Instantiate(deckEditorUi.RelicSelectionPanelPrefab, deckEditorUi.LoadInParent);
    if (!XDebug.Verify(instance != null)) { return null; }

    // Set before Start runs, so the properties above have a source once the panel initializes.
    instance.DeckEditor = deckEditorUi;

    // The panel starts hidden but active; Start, which Unity runs before its first frame, shows
    // it.
    instance.Hide(true);
    instance.gameObject.SetActive(true);

    return instance;
  }

  private void init()
  {
    if (XDebug.Verify(PathsScroll != null))
    {
      PathsScroll.Init(this, CardType.Path);
      PathsScroll.PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Left;
    }

    if (XDebug.Verify(PowersScroll != null))
    {
      PowersScroll.Init(this, CardType.Power);
      PowersScroll.PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Right;
    }

    ProxyButton.VerifySetButtonClickHandler(OkButton, clickOk);
    ProxyButton.VerifySetButtonClickHandler(CancelButton, clickCancel);
  }

  protected override void Start()
  {
    init();

    // Registration is skipped if RelicSelection is already active. Clearing the state later calls
    // Hide.
    if (!ModalStates.Instance.IsActive(ModalState.RelicSelection))
    {
      ModalStates.Instance.Set(ModalState.RelicSelection, this, () => { Hide(); });
    }

    if (ZoomOverlay != null) { ZoomOverlay.SetActive(false); }

    Show();
  }

  public override void Show(bool immediate = false)
  {
    base.Show(immediate);

    if (XDebug.Verify(PathsScroll != null)) { PathsScroll.RefreshSelection(); }
    if (XDebug.Verify(PowersScroll != null)) { PowersScroll.RefreshSelection(); }
  }

  public override void Hide(bool immediate = false)
  {
    base.Hide(immediate);
  }

  private void hide()
  {
    // Closing goes through the modal state: clearing RelicSelection runs the callback set in
    // Start, which hides the panel.
    ModalStates.Instance.Clear(ModalState.RelicSelection);
  }

  private void clickOk()
  {
    // OK needs a card selected in both lists. Otherwise the failed check is reported and the panel
    // just closes.
    bool somethingSelected = PathsScroll.SelectedCard != null && PowersScroll.SelectedCard != null;

    if (XDebug.Verify(somethingSelected))
    {
      bool deckNotNull = Deck != null;

      if (XDebug.Verify(deckNotNull))
      {
        if (Deck.PathPlayerModifier != PathsScroll.SelectedCard.Guid
         || Deck.PowerPlayerModifier != PowersScroll.SelectedCard.Guid)
        {
          // The list holds the path card first, then the power card. Modifiers are written only
          // when either one differs from the deck.
          DeckEditor.SetPlayerModifiers(new List<GUID>() {PathsScroll.SelectedCard.Guid, PowersScroll.SelectedCard.Guid});
        }
      }
    }

    hide();
  }

  private void clickCancel()
  {
    hide();
  }

  public void Zoom(BaseEditorCard baseCard)
  {
    if (baseCard.CanBeZoomed())
    {
      // Both lists stop scrolling while a card is zoomed; onUnzoomed turns them back on.
      PathsScroll.DisableScrolling();
      PowersScroll.DisableScrolling();
      if (ZoomOverlay != null) { ZoomOverlay.SetActive(true); }
      zoomedCard = baseCard;
      Vector3 originalPosition = baseCard.transform.position;
      Vector3 originalScale = baseCard.transform.lossyScale;
      ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => { unzoom(baseCard, originalPosition, originalScale); });
      baseCard.SetActive(true);
      baseCard.Zoom(ZoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed, null);
    }
  }

  public void OnClickZoomOverlay()
  {
    if (zoomedCard != null && zoomedCard.CanBeUnzoomed())
    {
      ModalStates.Instance.Clear(ModalState.CardZoom);
    }
    else if (ModalStates.Instance.IsActive(ModalState.Gallery))
    {
      SceneSingleton<GalleryController>.Instance.GalleryEnd();
    }
  }

  private void unzoom(BaseEditorCard card, Vector3 pos, Vector3 sca)
  {
    card.Unzoom(pos, transform.rotation, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, (bool b) => { onUnzoomed(card); });
  }

  private void onUnzoomed(BaseEditorCard card)
  {
    // The card's own container is told first so it can reset its zoom state. This panel then hides
    // the overlay and re-checks which card is under the pointer in each list.
    card.container.OnUnzoomed(card);
    card.SetActive(false);
    zoomedCard = null;
    if (ZoomOverlay != null) { ZoomOverlay.SetActive(false); }
    PathsScroll.EnableScrolling();
    PathsScroll.RefreshCardUnderPointer();
    PowersScroll.EnableScrolling();
    PowersScroll.RefreshCardUnderPointer();
  }

  private void OnGUI()
  {
    if (Event.current.type == EventType.ScrollWheel)
    {
      // Wheel-down acts like a click on the zoom overlay; this panel does not zoom on wheel-up.
      if (Input.GetAxis("Mouse ScrollWheel") < 0)
      {
        if (zoomedCard != null && zoomedCard.CanBeUnzoomed())
        {
          ModalStates.Instance.Clear(ModalState.CardZoom);
        }
        else if (ModalStates.Instance.IsActive(ModalState.Gallery))
        {
          SceneSingleton<GalleryController>.Instance.GalleryEnd();
        }
      }
    }
  }
}
}
