/*
 * Shows the cards of the deck being edited in a scrollable panel, as full cards or as slugs, along
 * with a deck-count label and its tooltip. The deck list is rebuilt through the base class's async
 * filter with every filter flag set, so getEditorCardInfo alone decides which cards appear and
 * how. Pointer and drag events from cards and slugs arrive here and are mostly passed on to
 * DeckEditor. If DeckEditor declines a drag, the drag scrolls the list instead, and
 * routeDragsToScrollRect records that until the drag ends. init runs lazily from Start, Show and
 * Enable, so these can be called in any order. UpdateCardCount caches deck, phantom and essence
 * totals in fields that the tooltip reads later.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using static BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Implements the editor card container and slug container interfaces, so its cards and slugs
    /// send their pointer and drag callbacks back into this panel.
    /// </summary>
    public class DeckEditorDeckUi : CardScrollUi,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IBeginDragHandler,
        IEndDragHandler,
        IEditorCardContainer,
        ISlugContainer
    {
        public DeckEditorUi DeckEditor;
        public RectTransform FilterPanel;
        public GameObject Panel;
        public TextMeshProUGUI NameLabel;
        public Text DeckCount;
        public UITooltip DeckCountTooltip;
        public Vector2 DeckCountTooltipBias;
        public Button ScrollPrevButton;
        public Button ScrollNextButton;
        /// <summary>
        /// Distance in content-local units from either end of the scroll range within which the
        /// matching page button is turned off.
        /// </summary>
        public float ScrollButtonFadeThreshold = 10.0f;
        public MObject SelectSound;

        private CanvasGroup canvasGroup;
        private bool initialized;

        /// <summary>
        /// Set to true only in OnBeginDrag(card) when DeckEditor declines the drag. While it is
        /// true, card drag events go to the scroll rect and IsDragging reports true.
        /// OnEndDrag(card) clears it.
        /// </summary>
        private bool routeDragsToScrollRect;
        /// <summary>
        /// Guessed at drag start: the drag counts as touch when the mouse axes show no movement.
        /// While set, hover events neither change the active panel nor reach DeckEditor. Only
        /// OnEndDrag(eventData) clears it.
        /// </summary>
        private bool touchDrag;

        /// <summary>
        /// Totals written by UpdateCardCount and read by the deck-count tooltip. They keep their
        /// old values until UpdateCardCount runs again.
        /// </summary>
        private uint phantomCount;
        private uint essenceOwned;
        private uint essenceTotal;
        /// <summary>
        /// Holds the label colour from the first UpdateCardCount, so the colour can be restored
        /// after phantom colouring.
        /// </summary>
        private Color? defaultCountColor;

        /// <summary>
        /// Last slug passed to SetFocusSlug. It is unfocused when another slug, or null, replaces
        /// it.
        /// </summary>
        private BaseCardSlug focusSlug;

        #region Properties
        public Deck Deck => DeckEditor.Deck;

        public BaseEditorCard SelectedCard => DeckEditor.SelectedCard;

        public LerpToggleBase ScrollPrevButtonLerpToggle { get; private set; }
        public LerpToggleBase ScrollNextButtonLerpToggle { get; private set; }

        public override bool IsDragging => routeDragsToScrollRect;
        /// <summary>
        /// Compares squared values, so no square root is needed. With a threshold of 50, the list
        /// counts as coasting once velocity.sqrMagnitude exceeds 2500 and no scroll drag is active.
        /// </summary>
        public bool IsCoasting => !routeDragsToScrollRect && scrollrect.velocity.sqrMagnitude > GameDatabase.Instance.uiData.CoastingVelocityThreshold.Square();
        public bool IsTouchDrag => touchDrag;

        public float GetCanvasScaleFactor()
        {
            return DeckEditor.GetCanvasScaleFactor();
        }

        public bool IsDraggingCard => DeckEditor.IsDragging;

        public ParticleSystem NewCardVfx => null;

        /// <summary>
        /// Cards cannot take focus while a drag is scrolling the list.
        /// </summary>
        public bool CanFocus => !IsDragging;
        #endregion

        #region Initialization
        /// <summary>
        /// Adds pointer enter and exit entries to DeckCount's EventTrigger for the tooltip. The
        /// entries are appended, not replaced, so running this again would add duplicate listeners.
        /// </summary>
        public void Start()
        {
            if (Verify(DeckCount != null))
            {
                EventTrigger trigger = DeckCount.transform.GetComponent<EventTrigger>();
                if (Verify(trigger != null))
                {
                    EventTrigger.Entry entry = new EventTrigger.Entry();
                    entry.eventID = EventTriggerType.PointerEnter;
                    entry.callback.AddListener((data) => { onPointerEnterDeckCount((PointerEventData)data); });
                    trigger.triggers.Add(entry);

                    entry = new EventTrigger.Entry();
                    entry.eventID = EventTriggerType.PointerExit;
                    entry.callback.AddListener((data) => { onPointerExitDeckCount((PointerEventData)data); });
                    trigger.triggers.Add(entry);
                }
            }

            init();
        }

        /// <summary>
        /// The initialized flag makes this run once, whichever of Start, Show or Enable calls it
        /// first. Init is given the axis opposite to the editor's orientation: a vertical deck
        /// editor passes Horizontal.
        /// </summary>
        void init()
        {
            if (!initialized)
            {
                initialized = true;

                Init(this, DeckEditor.IsVerticalDeckEditor ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical);

                canvasGroup = Panel.gameObject.GetComponent<CanvasGroup>();

                if (Verify(ScrollPrevButton != null))
                    ScrollPrevButtonLerpToggle = ScrollPrevButton.GetComponent<LerpToggleBase>();

                if (Verify(ScrollNextButton != null))
                    ScrollNextButtonLerpToggle = ScrollNextButton.GetComponent<LerpToggleBase>();
            }
        }
        #endregion

        #region Activation
        /// <summary>
        /// Removes the page-button listeners before adding them again, so repeated Show calls do
        /// not stack handlers. It then refreshes button visibility, the card list, counts and name
        /// before enabling input.
        /// </summary>
        public void Show()
        {
            init();

            if (Verify(Panel != null))
            {
                Panel.SetActive(true);
            }

            if (Verify(ScrollPrevButton != null && ScrollNextButton != null))
            {
                ScrollPrevButton.onClick.RemoveAllListeners();
                ScrollPrevButton.onClick.AddListener(() => { pagePrev(); });

                ScrollNextButton.onClick.RemoveAllListeners();
                ScrollNextButton.onClick.AddListener(() => { pageNext(); });
            }

            updateScrollButtonVisibility();
            toggleDeckFilter();
            UpdateCardCount();
            UpdateDeckName();

            Enable(true);

            if (Verify(FilterPanel != null))
            {
                FilterPanel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Deactivates the panel and filter panel only. The canvas group's interactable and raycast
        /// settings stay as they were.
        /// </summary>
        public void Hide()
        {
            if (Verify(Panel != null))
            {
                Panel.SetActive(false);
            }

            if (Verify(FilterPanel != null))
            {
                FilterPanel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Sets interactable and blocksRaycasts together, so a disabled panel neither reacts to
        /// input nor catches pointer events meant for whatever lies under it.
        /// </summary>
        public void Enable(bool value)
        {
            init();

            if (Verify(canvasGroup != null))
            {
                canvasGroup.interactable = value;
                canvasGroup.blocksRaycasts = value;
            }
        }
        #endregion

        public override void OnScroll(Vector2 vec)
        {
            base.OnScroll(vec);
            // Button visibility depends on the content position, so it is recomputed after every
            // scroll.
            updateScrollButtonVisibility();
        }

        /// <summary>
        /// Does nothing while DeckEditor is zooming, so the buttons keep their last state.
        /// Horizontal example with threshold 10, content width 1000 and viewport 400: at x = 0 the
        /// previous button is off and the next button is on, because 0 &lt; 590; at x = -595 the
        /// previous button is on and the next button is off. In horizontal mode both buttons are
        /// also off while this component is disabled.
        /// </summary>
        private void updateScrollButtonVisibility()
        {
            if (!DeckEditor.IsZooming)
            {
                if (Verify(ScrollPrevButtonLerpToggle != null && ScrollNextButtonLerpToggle != null))
                {
                    if (IsVertical)
                    {
                        ScrollPrevButtonLerpToggle.IsOn = -Content.localPosition.y < (Content.rect.height - ScrollButtonFadeThreshold);
                        ScrollNextButtonLerpToggle.IsOn = (-Content.localPosition.y - ScrollRect.viewport.rect.height) > ScrollButtonFadeThreshold;
                    }
                    else
                    {
                        ScrollPrevButtonLerpToggle.IsOn = this.enabled && -Content.localPosition.x > ScrollButtonFadeThreshold;
                        ScrollNextButtonLerpToggle.IsOn = this.enabled && -Content.localPosition.x < (Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold);
                    }
                }
            }
        }

        /// <summary>
        /// Normalized 0..1 position along the active axis. If ScrollRect or DeckEditor is missing,
        /// the getter returns 0 and the setter does nothing.
        /// </summary>
        private float scrollPosition
        {
            get
            {
                if (!Verify(ScrollRect != null && DeckEditor != null))
                    return 0.0f;

                if (!IsVertical)
                    return ScrollRect.horizontalNormalizedPosition;

                return ScrollRect.verticalNormalizedPosition;
            }
            set
            {
                if (Verify(ScrollRect != null && DeckEditor != null))
                {
                    if (IsVertical)
                    {
                        ScrollRect.verticalNormalizedPosition = value;
                    }
                    else
                    {
                        ScrollRect.horizontalNormalizedPosition = value;
                    }
                }
            }
        }

        /// <summary>
        /// Pulls the position just inside 0..1 (for example 1.0 becomes 0.9999) before setting the
        /// velocity. The velocity is always put on the x component, even in vertical mode.
        /// </summary>
        private void setScrollRectVelocity(float velocity)
        {
            if (Verify(ScrollRect != null))
            {
                scrollPosition = Mathf.Clamp(scrollPosition, 0.0001f, 0.9999f);
                ScrollRect.velocity = new Vector2(velocity, 0.0f);
            }
        }

        /// <summary>
        /// Returns null to leave a card out of the deck list. Paths and powers appear only if the
        /// deck holds them as player modifiers, with a count of 1; they are phantom when relics is
        /// non-null and lacks the guid. Other cards appear only when the deck count is above 0, and
        /// are phantom when the collection owns fewer. For example, 3 in the deck and 1 owned gives
        /// a phantom entry. A null collection counts as 0 owned, so every such card is phantom.
        /// </summary>
        private EditorCardInfo getEditorCardInfo(Deck deck, CardList collection, HashSet<GUID> relics, GUID cardguid)
        {
            if(deck == null)
                return null;

            CardData data = CardDatabase.Instance.GetCardData(cardguid);

            if(data == null)
                return null;

            if(data.type == CardType.Path || data.type == CardType.Power)
            {
                if(!deck.HasPlayerModifier(cardguid))
                    return null;

                // Paths and powers count as owned with no copies in the collection; only the relic
                // set decides their phantom state.
                return new EditorCardInfo(cardguid, 0, false, false, false)
                       {
                           Count = 1, isNew = false, isOwned = true,
                           phantom = relics != null && !relics.Contains(cardguid),
                           allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid),
                       };
            }

            uint count = collection == null? 0: collection.GetCardCount(cardguid);
            uint deckCount = deck.GetCardCount(cardguid);

            if(deckCount > 0)
            {
                return new EditorCardInfo(cardguid, 0, false, false, false)
                       {
                           Count = deckCount,
                           CountInDeck = deckCount,
                           CountInCollection = count,
                           isNew = false, isOwned = true,
                           phantom = count < deckCount,
                           allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid),
                       };
            }

            return null;
        }

        /// <summary>
        /// Shows deck-count pips, with phantom pips equal to deck count minus owned count, clamped
        /// at 0. Deck 3 with 1 owned gives 2. Deck 2 with 5 owned makes the uint difference wrap;
        /// the int cast turns it into -3, and Max gives 0.
        /// </summary>
        protected override void onCardAdded(BaseEditorCard card)
        {
            base.onCardAdded(card);

            EditorCard editorCard = card as EditorCard;

            if (editorCard != null)
            {
                uint count = DeckEditor.getCollectionCount(card.Guid);
                uint deckCount = editorCard.Count;

                editorCard.ShowPipCount(deckCount, deckCount, (uint) Math.Max(0, (int) (deckCount - count)));
            }
        }

        /// <summary>
        /// Saves the scroll position and restores it when the filter completes, so rebuilding the
        /// list does not move the view. Deck, collection and relics are read into locals first, so
        /// the per-guid callback uses the references taken when the filter started.
        /// </summary>
        private void toggleDeckFilter()
        {
            float scrollpos = scrollPosition;

            FilterInfo filterInfo = new FilterInfo()
                                    {
                                        FilterFlags = EditorFilterFlags.ShowMana0 | EditorFilterFlags.ShowMana1 | EditorFilterFlags.ShowMana2 | EditorFilterFlags.ShowMana3 | EditorFilterFlags.ShowMana4 |
                                                      EditorFilterFlags.ShowMana5 | EditorFilterFlags.ShowCreatures | EditorFilterFlags.ShowSpells | EditorFilterFlags.ShowLaneEnchantments |
                                                      EditorFilterFlags.ShowArtifacts | EditorFilterFlags.ShowCommons | EditorFilterFlags.ShowUncommons | EditorFilterFlags.ShowRares |
                                                      EditorFilterFlags.ShowMythics | EditorFilterFlags.ShowCost1 | EditorFilterFlags.ShowCost2 | EditorFilterFlags.ShowCost3 | EditorFilterFlags.ShowCost4 |
                                                      EditorFilterFlags.ShowCost5 | EditorFilterFlags.ShowCost6Plus | EditorFilterFlags.ShowPathsAndPowers,

                                        SearchString = null,
                                        dbgSearchString = "",
                                    };

            Deck deck = Deck;
            CardList collection = DeckEditor.Collection;
            HashSet<GUID> relics = DeckEditor.Relics;

            ApplyFilterAsyncCancellingPrevious(guid => getEditorCardInfo(deck, collection, relics, guid),
                filterInfo,
                (CardFilterResult results) =>
                {
                    scrollPosition = scrollpos;
                });
        }

        public void RefreshCards()
        {
            toggleDeckFilter();
        }

        /// <summary>
        /// In slug mode, tests each slug's rect against the mouse position. Otherwise, checks each
        /// card against this frame's raycast results. Returns the first match in iteration order,
        /// or null if nothing is under the pointer.
        /// </summary>
        public BaseEditorCard GetCardUnderPointer()
        {
            if (SlugMode)
            {
                foreach(var slug in Slugs)
                {
                    if (slug.ContainsPoint(Input.mousePosition))
                        return slug.SourceCard;
                }
            }
            else
            {
                List<RaycastResult> results = FramePointerData.Current.GetRaycastResults();

                foreach(var card in Cards)
                {
                    if (results.ContainsGameObject(card.gameObject))
                        return card;
                }
            }
            return null;
        }

        /// <summary>
        /// Clears the old selection before applying the new one. selectedCard is nulled before the
        /// old card is unfocused. In slug mode a missing slug ends the method early through Verify.
        /// The sound plays only when a card is selected, not when the selection is cleared.
        /// </summary>
        public override void Select(BaseEditorCard card)
        {
            if (selectedCard == card)
                return;

            if (selectedCard != null)
            {
                var select = selectedCard;
                selectedCard = null;

                if (SlugMode)
                {
                    BaseCardSlug slug = findSlug(select.Guid);
                    if (!Verify(slug != null))
                        return;

                    slug.Focus(false);
                }
                else
                {
                    select.Unselect();
                    select.Unfocus();

                    // After unselecting and unfocusing, the card's local position is set back to
                    // its computed grid position.
                    select.transform.localPosition = CalcGridPosition(select);
                }
            }

            if (card != null)
            {
                SetLastSelectedCard(card);
                selectedCard = card;

                if (SlugMode)
                {
                    BaseCardSlug slug = findSlug(card.Guid);
                    if (!Verify(slug != null))
                        return;
                    slug.Focus(true);

                }
                else
                {
                    card.Select();
                    card.Focus();

                    card.transform.localPosition = CalcGridPosition(card);
                }

                if(SelectSound != null)
                    SelectSound.Play2D();
            }
        }

        #region Event Handlers
        /// <summary>
        /// Hovering the panel makes it DeckEditor's active panel, unless a touch drag is running or
        /// selection is disabled.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!touchDrag && DeckEditor.IsSelectionEnabled())
                DeckEditor.SetActivePanel(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Card hover is ignored during a touch drag. Exit events in the next handler are always
        /// passed on, so hover state can still clear.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if(!touchDrag)
                DeckEditor.OnPointerEnter(eventData, card);
        }

        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerExit(eventData, card);
        }

        public void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!Verify(slug != null))
                return;
            OnPointerEnter(eventData, slug.SourceCard);
        }

        public void OnPointerExit(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!Verify(slug != null))
                return;
            OnPointerExit(eventData, slug.SourceCard);
        }

        /// <summary>
        /// StopMovement halts any coasting, so pressing on the list stops it.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            StopMovement();
        }

        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerDown(eventData, card);
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerUp(eventData, card);
        }

        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerClick(eventData, card);
        }

        public void OnPointerClick(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!Verify(slug != null && slug.SourceCard != null))
                return;

            DeckEditor.OnPointerClick(eventData, slug.SourceCard);
        }

        /// <summary>
        /// Always passed to the scroll rect, because whether the gesture scrolls or drags a card is
        /// only decided in OnBeginDrag.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
        {
            scrollrect.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            CardTooltipCollection.HideAll();

            // Treats a drag whose mouse axes read zero at the start as a touch drag.
            touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0.0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0.0f);
        }

        /// <summary>
        /// DeckEditor gets the drag first; a true result means it took the drag, and nothing here
        /// changes. Otherwise the drag becomes a scroll: the flag is set, tooltips are hidden and
        /// the scroll rect begins dragging. The flag is cleared first, so an earlier drag's value
        /// is never reused.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            routeDragsToScrollRect = false;

            if (DeckEditor.OnBeginDrag(eventData, card))
                return;

            routeDragsToScrollRect = true;

            CardTooltipCollection.HideAll();

            touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0.0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0.0f);

            scrollrect.OnBeginDrag(eventData);
        }

        /// <summary>
        /// Each drag step goes to whichever side OnBeginDrag chose for this gesture.
        /// </summary>
        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
            {
                scrollrect.OnDrag(eventData);
            }
            else
            {
                DeckEditor.OnDrag(eventData, card);
            }
        }

        /// <summary>
        /// Ends the touch-drag state, then selects whatever deck card is under the pointer.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            touchDrag = false;

            selectCardUnderPointer();
        }

        /// <summary>
        /// Ends the drag on the same side that received its start. The routing flag is cleared only
        /// on the scroll path. Both paths then select the card under the pointer.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
            {
                scrollrect.OnEndDrag(eventData);
                routeDragsToScrollRect = false;
            }
            else
            {
                DeckEditor.OnEndDrag(eventData, card);
            }

            selectCardUnderPointer();
        }

        /// <summary>
        /// Selects only cards whose container is this panel, so a card from another container under
        /// the pointer is ignored.
        /// </summary>
        protected override void selectCardUnderPointer()
        {
            EditorCard card = FramePointerData.Current.GetPointerOverObject<EditorCard>();

            if (card != null)
            {
                EditorCard editorCard = card.GetComponent<EditorCard>();
                if (editorCard != null && editorCard.container == this)
                {
                    DeckEditor.Select(editorCard);
                }
            }
        }

        /// <summary>
        /// In slug mode, zooms the slug that matches the card's guid and returns null if there is
        /// none. Otherwise it zooms the card itself.
        /// </summary>
        public override BaseEditorCard Zoom(BaseEditorCard card, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
        {
            if (SlugMode)
            {
                BaseCardSlug slug = findSlug(card.Guid);
                if (slug == null)
                    return null;

                return base.Zoom(slug, zoomTarget, cardInfoPanel, onZoom);
            }

            return base.Zoom(card, zoomTarget, cardInfoPanel, onZoom);
        }

        /// <summary>
        /// In slug mode with no matching slug, neither the slug nor the base unzoom runs.
        /// </summary>
        public override void Unzoom(BaseEditorCard card)
        {
            if (SlugMode)
            {
                BaseCardSlug slug = findSlug(card.Guid);
                if (slug != null)
                {
                    slug.Unzoom();
                    return;
                }
            }
            else
            {
                base.Unzoom(card);
            }
        }

        public void OnUnzoomed(BaseEditorCard card)
        {
            DeckEditor.OnUnzoomed(card);
        }

    #endregion

        #region Actions
        /// <summary>
        /// Leaves the label unchanged when there is no deck.
        /// </summary>
        public void UpdateDeckName()
        {
            if (Verify(NameLabel != null) && Deck != null)
            {
                NameLabel.text = Deck.Name;
            }
        }

        /// <summary>
        /// Returns 0 when DeckEditor or its collection is missing.
        /// </summary>
        private uint getCountInCollection(GUID cardGuid)
        {
            if (!Verify(DeckEditor != null && DeckEditor.Collection != null))
                return 0;

            return DeckEditor.Collection.GetCardCount(cardGuid);
        }

        /// <summary>
        /// Recomputes the cached totals. Example: a card with make amount 40, 3 in the deck and 1
        /// owned adds 120 to essenceTotal, 40 to essenceOwned and 2 to phantomCount. With no
        /// collection, essenceOwned stays 0 and phantomCount counts only relics. Each player
        /// modifier missing from DeckEditor.Relics adds one phantom.
        /// </summary>
        public void UpdateCardCount()
        {
            uint deckCnt = 0;
            phantomCount = 0;
            essenceOwned = 0;
            essenceTotal = 0;

            if (Deck != null)
            {
                foreach(KeyValuePair<GUID, CardList.CardInfo> info in Deck)
                {
                    deckCnt += info.Value.Count;

                    essenceTotal += (uint) GlobalSingleton<ClientController>.Instance.GetMakeAmount(info.Value.CardData) * info.Value.Count;

                    if (DeckEditor.Collection != null)
                    {
                        uint count = DeckEditor.Collection.GetCardCount(info.Key);

                        if (count < info.Value.Count)
                            phantomCount += info.Value.Count - count;

                        essenceOwned += (uint) GlobalSingleton<ClientController>.Instance.GetMakeAmount(info.Value.CardData) * Math.Min(info.Value.Count, count);
                    }
                }

                if (DeckEditor.Relics != null && Deck.PlayerModifiers != null)
                {
                    foreach(GUID relic in Deck.PlayerModifiers)
                    {
                        if (!DeckEditor.Relics.Contains(relic))
                        {
                            phantomCount++;
                        }
                    }
                }
            }

            if (Verify(DeckCount != null))
            {
                // The label reads deck total over minimum deck size, for example 27/30. It
                // switches to the phantom colour while any phantom exists and otherwise returns to
                // the colour captured at first use.
                DeckCount.text = $"{deckCnt}/{DeckEditor.MinDeckSize}";

                if (!defaultCountColor.HasValue)
                {
                    defaultCountColor = DeckCount.color;
                }

                DeckCount.color = phantomCount > 0? GameDatabase.UiData.CardNameColorPhantom: defaultCountColor.Value;
            }
        }

        /// <summary>
        /// Only lowers a card's count, never raises it. A card above count is cut to count; if
        /// count is 0 the card is removed. Returns the resulting count, or 0 when no card matches
        /// the guid.
        /// </summary>
        public uint SetCardMax(GUID cardguid, uint count)
        {
            EditorCard card = FindCard(cardguid) as EditorCard;
            if (card != null)
            {
                if (card.Count > count)
                {
                    card.Count = count;

                    card.SetupCountPlate();

                    if (count > 0)
                        return count;

                    RemoveCard(card);
                    return 0;
                }

                return card.Count;
            }
            return 0;
        }

        public void ShowSlugs(bool value, bool delayRefresh = false)
        {
            showSlugs(value, delayRefresh);
        }

        /// <summary>
        /// Updates the card's phantom flag and pips, using the same clamped phantom-pip count as
        /// onCardAdded. In slug mode it also updates the slug's count and phantom state, and its
        /// own EditorCard's owned, phantom and collection-count display.
        /// </summary>
        public void UpdateCount(GUID cardGuid, uint numInCollection, uint numInDeck, bool phantom)
        {
            EditorCard card = FindCard(cardGuid) as EditorCard;

            if (card != null)
            {
                card.Phantom = phantom;
                card.SetupPipCount(numInDeck, numInDeck, (uint) Math.Max(0, (int) (numInDeck - numInCollection)));
                card.AllowGallery = card.IsOwned;

                if (SlugMode)
                {
                    CardSlug slug = findSlug(cardGuid) as CardSlug;
                    if (slug != null)
                    {
                        slug.UpdateCount((int) numInDeck, numInDeck > numInCollection);

                        EditorCard editorCard = slug.EditorCard;
                        if (Verify(editorCard != null))
                        {
                            editorCard.IsOwned = numInCollection != 0;
                            editorCard.Phantom = numInDeck > numInCollection;
                            editorCard.AllowGallery = editorCard.IsOwned;
                            editorCard.SetupCount(numInCollection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the deck count from Deck, not from the card. A zoomed card shows the collection
        /// count; otherwise it shows pips. Example: 2 in the deck with the collection raised to 2
        /// by crafting gives no phantom and 0 phantom pips.
        /// </summary>
        public void UpdateCountAfterCraft(GUID cardGuid, uint numInCollection)
        {
            EditorCard card = FindCard(cardGuid) as EditorCard;

            if(card == null)
                return;

            uint count = Deck.GetCardCount(cardGuid);

            card.IsOwned = numInCollection != 0;
            card.Phantom = count > numInCollection;
            card.AllowGallery = card.IsOwned;

            if (card.IsZoomed)
            {
                card.SetupCount(numInCollection);
            }
            else
            {
                card.SetupPipCount(count, count, (uint) Math.Max(0, (int) (count - numInCollection)));
            }

            if (SlugMode)
            {
                CardSlug slug = findSlug(cardGuid) as CardSlug;

                if (slug != null)
                {
                    slug.UpdateCount((int) count, count > numInCollection);

                    EditorCard editorCard = slug.EditorCard;
                    if (Verify(editorCard != null))
                    {
                        editorCard.IsOwned = numInCollection != 0;
                        editorCard.Phantom = count > numInCollection;
                        editorCard.AllowGallery = editorCard.IsOwned;
                        editorCard.SetupCount(numInCollection);
                    }
                }
            }
        }

        #region Tooltip
        /// <summary>
        /// The callback runs when the tooltip is shown and reads the totals cached by the last
        /// UpdateCardCount. The required-essence line is hidden unless total minus owned is above
        /// 0. Returning true lets the tooltip show.
        /// </summary>
        private void onPointerEnterDeckCount(PointerEventData data)
        {
            if(Verify(DeckCountTooltip != null))
            {
                TooltipManager<UITooltip>.ShowTooltip(DeckCount.gameObject, DeckCountTooltipBias, DeckCountTooltip, t => {
                    DeckBuildTooltip tt = t as DeckBuildTooltip;
                    if(Verify(tt != null))
                    {
                        var notEnoughEssence = (int) (essenceTotal - essenceOwned);

                        UITextUtility.VerifySetText(tt.DeckMinimumText, Localization.GetFormatted("DeckEditor_DeckMinimum", GlobalSingleton<ClientController>.Instance.MinDeckSize));
                        UITextUtility.VerifySetText(tt.EssenceValueText, Localization.GetFormatted("DeckEditor_EssenceValue", essenceTotal));
                        UITextUtility.VerifySetText(tt.EssenceNeededText, Localization.GetFormatted("DeckEditor_EssenceRequired", notEnoughEssence));
                        MonoBehaviourUtil.SetGameObjectActive(tt.EssenceNeededText, notEnoughEssence > 0);
                    }

                    return true;
                });
            }
        }

        private void onPointerExitDeckCount(PointerEventData data)
        {
            if(DeckCountTooltip != null)
            {
                TooltipManager<UITooltip>.HideTooltip(DeckCount.gameObject);
            }
        }
        #endregion

        /// <summary>
        /// Slug drag handlers pass the slug's source card to the card handlers, so slugs and cards
        /// share the same scroll-or-editor routing.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
                OnInitializePotentialDrag(eventData, slug.SourceCard);
        }

        public void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
            {
                // Clears any focused slug before the drag starts.
                SetFocusSlug(null);
                this.OnBeginDrag(eventData, slug.SourceCard);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
                this.OnDrag(eventData, slug.SourceCard);
        }

        public void OnEndDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug != null)
                this.OnEndDrag(eventData, slug.SourceCard);
        }

        /// <summary>
        /// Unfocuses the previous slug only if it is still active and enabled. The new slug is
        /// stored but not focused here.
        /// </summary>
        public void SetFocusSlug(BaseCardSlug slug)
        {
            if (focusSlug != null && focusSlug.isActiveAndEnabled)
                focusSlug.Unfocus();

            focusSlug = slug;
        }
        #endregion
    }
}
