/*
 * Shows a vertical, scrollable column of relic cards of one type (path or power) taken from the
 * card database, and tracks which card has focus and which is selected. Start or Init leads to
 * init, which caches the prefab card height and viewport size and hooks the scroll listener.
 * SetupCards then rebuilds the graphics from the panel's relic set, filter and deck. resizeContent
 * lays them out, and RefreshSelection selects the deck's current card and scrolls to it. Each
 * card's pointer callbacks come back here for focus, selection, sounds and double-click zoom,
 * while drag events go to the ScrollRect. SetupCards reads relicSelectionPanel, so Init must have
 * supplied it.
 */
namespace BrisaTec.Ccg {
	using BrisaTec.Util;
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using Caldavo;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;

	[RequireComponent(typeof(ScrollRect))]
	public class RelicSelectionScroll : MonoBehaviour, IEditorCardContainer {

		/// <summary>
		/// Set by init only once the ScrollRect has a viewport and content. OnEnable and
		/// RefreshSelection do nothing until then.
		/// </summary>
		bool initialized = false;
		CardType cardType = CardType.Path;
		
		RelicSelectionPanel relicSelectionPanel = null;
		ScreenSizeCanvasScaler canvasScaler = null;
		
		ScrollRect scroll = null;
		/// <summary>
		/// Nesting counter: DisableScrolling increments it and EnableScrolling decrements it, so
		/// the scroll stays disabled until every disable is matched.
		/// </summary>
		int scrollingDisabled = 0;
		/// <summary>
		/// Cached viewport rect with its height made positive. A zero width or height means layout
		/// is not known yet, and sizing and selection wait.
		/// </summary>
		Rect viewportrect;

		EditorPathCardGraphic focusCard = null;
		EditorPathCardGraphic selectedCard = null;
		/// <summary>
		/// The card and time of the last left click, which OnPointerClick compares against to
		/// detect a double click.
		/// </summary>
		BaseEditorCard lastClickCard = null;        float lastClickTime = 0.0f;
		/// <summary>
		/// The flag is set at the start of RefreshSelection and cleared only at its end, so Update
		/// keeps retrying each frame while an early return happens.
		/// </summary>
		bool needsRefreshSelection = false; // you can't collect scrolling relics if RefreshSelection causes cards to move. They'd immediately get added to selection causing you to collect all the relics scrolled over

		/// <summary>
		/// Read from the graphic prefab in init and later used as the uniform scale of each inner
		/// card.
		/// </summary>
		float editorPathCardGraphicHeight;
		Vector3 cardscale = Vector3.one;
		Vector3 cardgraphicscale = Vector3.one;
		/// <summary>
		/// A card's position in this list equals both its graphic index and its source card's
		/// info.index; getGraphicCardFromSourceCard depends on that.
		/// </summary>
		List<EditorPathCardGraphic> cards = new List<EditorPathCardGraphic>();

		public LerpToggleBase ScrollUpButtonLerpToggle;
		public LerpToggleBase ScrollDownButtonLerpToggle;
		public EditorPathCardGraphic.SelectionArrowDirectionFlags PathCardSelectionArrowDirectionFlags = EditorPathCardGraphic.SelectionArrowDirectionFlags.Right;
		/// <summary>
		/// In content local units: each scroll button turns off once the content is within this
		/// distance of that end.
		/// </summary>
		public float ScrollButtonFadeThreshold = 10f;
		
		/// <summary>
		/// Scaled by viewport height / 1000 in pageScrollVelocity, e.g. 2000 with a 500-high
		/// viewport gives 1000.
		/// </summary>
		public float PageScrollVelocity = 2000f;

		protected void Start() {
			// These Verify blocks are empty; they only report a missing scaler or ScrollRect.
			if (XDebug.Verify(((canvasScaler = GetComponentInParent<ScreenSizeCanvasScaler>()) != null))) {

			}

			/*----------  Verify Ccg variables are set.  ----------*/
			if (XDebug.Verify((scroll = GetComponent<ScrollRect>()) != null)) {

			}

			/*----------  Init player deck scroll rect  ----------*/
			if (!initialized) {
				// Covers the case where Init ran before Start had cached the ScrollRect, since
				// Init only calls init when scroll is set.
				init();
			}
		}

		public void Init(RelicSelectionPanel panel, CardType cardtype) {
			// Only path and power types are accepted; anything else leaves the control unchanged.
			if (!XDebug.Verify(panel != null && (cardtype == CardType.Path || cardtype == CardType.Power))) {
				return;
			}

			/*----------  Track back to the relic selection panel that instantiated this control  ----------*/
			relicSelectionPanel = panel;
			cardType = cardtype;

			if (scroll != null) {
				if (!initialized) {
					init();
				}
				else {
					// Already initialized, so just rebuild the cards for the new panel and type.
					SetupCards();
				}
			}
		}

		void init() {
			if (!XDebug.Verify(scroll != null && scroll.viewport != null && scroll.content != null)) {
				return;
			}

			editorPathCardGraphicHeight = GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCardGraphic.GetComponent<RectTransform>().rect.height;

			viewportrect = scroll.viewport.rect;
			// Made positive so the later zero checks and layout math work on a size.
			viewportrect.height = XMath.Abs(viewportrect.height);

			scroll.onValueChanged.AddListener(onScroll);

			initialized = true;
			// Called after initialized is set because RefreshSelection returns early otherwise.
			SetupCards();
		}

		void OnEnable() {
			if (initialized) {
				SetupCards();
			}
		}

		/// <summary>
		/// Destroys and recreates every graphic. Focus and selection are cleared first because they
		/// would point at destroyed objects.
		/// </summary>
		public void SetupCards() {
			focusCard = null;
			selectedCard = null;

			foreach (EditorPathCardGraphic pathcardgraphic in cards) {
				Destroy(pathcardgraphic.gameObject);
			}
			cards.Clear();

			List<CardData> cardDatabasePowers = (cardType == CardType.Path ? MTSingleton<CardDatabase>.Instance.Relics.Paths : MTSingleton<CardDatabase>.Instance.Relics.Powers);
			HashSet<GUID> relics = relicSelectionPanel.Relics;
			CardFilters filter = relicSelectionPanel.Filter;

			if (XDebug.Verify(relics != null)) {
				foreach (CardData girlorguardianrelicdata in cardDatabasePowers) {
					if (XDebug.Verify(girlorguardianrelicdata != null)) {
						EditorPathCardGraphic pathcardgraphic = null;

						/*----------  The categorized relic type  ----------*/ 
						if (girlorguardianrelicdata.type == cardType) {

							// Hidden relics and relics whose set is outside the filter are
							// skipped. A null filter or FilterSet applies no set filtering.
							bool ignore = false;
							if (girlorguardianrelicdata.Hide) {
								ignore = true;
							}
							if (filter != null && filter.FilterSet != null && !filter.FilterSet.Contains(girlorguardianrelicdata.set)) {
								ignore = true;
							}
							
							Deck deck = relicSelectionPanel.Deck;
							CardData deckcard = deck?.GetPlayerModifierOfType(cardType);
							bool ownedinleveleditor = deckcard != null && deckcard.guid == girlorguardianrelicdata.guid;

							// The deck's current modifier of this type is still shown even if
							// hidden or filtered out, so it can appear selected.
							if (!ignore || ownedinleveleditor) {
								pathcardgraphic = createPathCardGraphic();

								/*----------  If the path card was instantiated....  ----------*/
								if (XDebug.Verify(pathcardgraphic != null)) {
									// owned is 1 if the panel's relic set contains the guid and 0
									// otherwise; lockedtooltip carries the same truth value.
									uint owned = relics.Contains(girlorguardianrelicdata.guid) ? 1u : 0u;
									bool lockedtooltip = owned != 0;
									// Unlocked only when the client has relic data and its
									// unlocked set contains this guid.
									bool unlocked = GlobalSingleton<ClientController>.Instance.HasRelics && GlobalSingleton<ClientController>.Instance.UnlockedRelics.Contains(girlorguardianrelicdata.guid);

									/*----------  Create a secondary EditorPathCard for graphics  ----------*/
									EditorPathCard pathcard = createPathCard(pathcardgraphic.transform);
									pathcard.info = new EditorCardInfo(girlorguardianrelicdata.guid, owned, lockedtooltip, unlocked, false);

									// Both indices are set to cards.Count before the Add below, so
									// they equal the card's list position.
									pathcard.info.index = cards.Count;
									pathcard.Setup(false, true);
									pathcard.DisableInteractableHighlight();
									pathcard.SetLayer(Layers.AboveOverlay);

									pathcardgraphic.index = cards.Count;
									pathcardgraphic.SetEditorPathCard(pathcard);		

									cards.Add(pathcardgraphic);
								}
							}
						}
					}
				}
			}

			resizeContent();
			RefreshSelection();
		}

		public void Update() {
			if (needsRefreshSelection) {
				RefreshSelection();
			}
		}

		/// <summary>
		/// Sets the pending flag first so that any early return below leaves it set for Update to
		/// retry.
		/// </summary>
		public void RefreshSelection() {
			needsRefreshSelection = true;

			if (!initialized) {
				return;
			}

			// There is no viewport size yet
			if (viewportrect.height == 0 || viewportrect.width == 0) {
				return;
			}

			Deck deck = relicSelectionPanel.Deck;
			if (XDebug.Verify(deck != null)) {	

				CardData relicCardData = deck.GetPlayerModifierOfType(cardType);
				if (XDebug.Verify(relicCardData != null)) {
					// Finds the graphic whose card guid matches the deck modifier. If none
					// matches, Select(null) clears the selection and no scroll happens.
					EditorPathCardGraphic selectedpath = cards.Find(delegate (EditorPathCardGraphic entry) { return entry.SourceCard.info.cardguid == relicCardData.guid; });
					Select(selectedpath, false);
					if (selectedpath != null) {
						ScrollToTarget(selectedpath.SourceCard, true);
					}
				}
			}

			needsRefreshSelection = false;
		}

		// Dynamically change the size of things when the card scroller changes size
		protected void OnRectTransformDimensionsChange() {
			if (scroll == null) {
				return;
			}

			viewportrect = scroll.viewport.rect;
			viewportrect.height = XMath.Abs(viewportrect.height);

			// A zero scale means data is missing, so the old scales and layout are kept.
			float scale = calcGraphicScale();
			if (scale <= 0f) {
				return; // Invalid data; ignore
			}

			cardgraphicscale = new Vector3(scale, scale, scale);
			cardscale = new Vector3(editorPathCardGraphicHeight, editorPathCardGraphicHeight, editorPathCardGraphicHeight);
			resizeContent();
		}

		float calcGraphicScale() {
			if (relicSelectionPanel == null || scroll == null || scroll.viewport == null || scroll.content == null) {
				return 0f;
			}

			// Make sure we have a non-zero context for the resolution
			if (Screen.height <= 0 || Screen.width <= 0) {
				return 0f;
			}

			float designscale = 1f;
			if (designscale < 0.05f) {
				return 0f; // Invalid data
			}

			// Can't scale if we don't know how big the page is
			if (viewportrect.height == 0f || viewportrect.width == 0f) {
				return 0f;
			}

			Margin margin = relicSelectionPanel.DefaultScrollViewMargin;
			float unscaledCardWidth = relicSelectionPanel.DefaultCardCell.x + margin.Left + margin.Right;
			// Example: cell width 200 with left and right margins of 20 gives 240; a 480-wide
			// viewport yields scale 2.
			float scaleFactorToWidthOfViewportRect = viewportrect.width / unscaledCardWidth;

			// Design scale is relative to design resolution
			return (designscale * scaleFactorToWidthOfViewportRect);
		}

		/// <summary>
		/// Returns a 0..1 scroll position, or 0.5 when the content fits. Example: pos 100, content
		/// 1000, viewport 400 gives (100+200)/600 = 0.5.
		/// </summary>
		float calcScrollTarget(float pos, float contentwidth, float viewportwidth) {
			if (viewportwidth >= contentwidth) {
				return 0.5f;
			}
			else {
				return Mathf.Clamp((pos + viewportwidth / 2f) / (contentwidth - viewportwidth), 0f, 1f);
			}
		}

		protected void resizeContent() {
			float scale = calcGraphicScale();
			if (scale <= 0) {
				return;
			}

			RectTransform contentrecttransform = scroll.content;
			// Saved and restored around the resize so the view keeps its relative position.
			float normalizedY = scroll.verticalNormalizedPosition;
			Margin margin = relicSelectionPanel.DefaultScrollViewMargin;
			Vector2 scaledCardCell = relicSelectionPanel.DefaultCardCell * scale;

			// Compute the height
			float contentH = XMath.Max(viewportrect.height, margin.Top + margin.Bottom + scaledCardCell.y * cards.Count);
			contentrecttransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentH);
			scroll.verticalNormalizedPosition = normalizedY;

			// Compute the x so they are all centered
			float x = margin.Left - scaledCardCell.x * 0.5f + viewportrect.width * 0.5f;

			foreach (EditorPathCardGraphic pathcard in cards) {
				if (XDebug.Verify(pathcard != null)) {
					RectTransform pathcardgraphic = pathcard.GetComponent<RectTransform>();
					if (XDebug.Verify(pathcardgraphic != null)) {
						pathcardgraphic.localScale = cardgraphicscale;
						pathcard.SourceCard.transform.localScale = cardscale;

						// The moving cards default to the location they should goto when they arrive, so only change the position when they're idle
						if (pathcard.SourceCard.IsIdle) {
							// Compute the y
							float y = contentH * 0.5f - margin.Top - (pathcard.index + 0.5f) * scaledCardCell.y;
							pathcardgraphic.anchoredPosition = new Vector3(x, y, -1.0f);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates an inner card under the given parent. Setting container to this routes the
		/// card's pointer callbacks back here, and the card starts Idle.
		/// </summary>
		EditorPathCard createPathCard(Transform parent) {
			if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard != null && scroll != null && scroll.content != null)) {
				return null;
			}

			EditorPathCard pathcard = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard, parent);
			if (!XDebug.Verify(pathcard != null)) {
				return null;
			}

			pathcard.container = this;
			pathcard.transform.localScale = cardscale;
			pathcard.SetState(BaseEditorCard.State.Idle);

			return pathcard;
		}

		EditorPathCardGraphic createPathCardGraphic() {
			if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCardGraphic != null && scroll != null && scroll.content != null)) {
				return null;
			}

			// Created under the scroll content so it moves with scrolling and is laid out by
			// resizeContent.
			EditorPathCardGraphic pathcardgraphic = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCardGraphic, scroll.content);
			if (!XDebug.Verify(pathcardgraphic != null)) {
				return null;
			}

			pathcardgraphic.transform.localScale = cardgraphicscale;
			pathcardgraphic.selectionArrowDirectionFlags = PathCardSelectionArrowDirectionFlags;

			return pathcardgraphic;
		}

		/// <summary>
		/// Interface members with fixed answers: this container has no dragging, keyboard or touch
		/// mode, and no last-selected tracking.
		/// </summary>
		public bool IsDragging { get { return false; } }
		public bool KeyboardActive { get { return false; } }
		public bool TouchActive { get { return false; } }
		public void SetLastSelectedCard(BaseEditorCard card) { }
		public BaseEditorCard LastSelectedCard { get { return null; } }
		public BaseEditorCard SelectedCard { get { return (selectedCard != null ? selectedCard.SourceCard : null); } }

		public void Select(BaseEditorCard sourcecard) {
			EditorPathCardGraphic pathcard = getGraphicCardFromSourceCard(sourcecard);
			Select(pathcard);
		}

		public BaseEditorCard CardWithFocus { get { return (focusCard != null ? focusCard.SourceCard : null); } }

		/// <summary>
		/// Removes focus from the previous card, then focuses the new one and plays the hover
		/// sound; passing null just clears focus.
		/// </summary>
		public void SetFocus(EditorPathCardGraphic card) {
			if (focusCard != null) {
				focusCard.SetFocus(false);
			}

			focusCard = card;

			if (focusCard != null) {
				relicSelectionPanel.HoverSound?.Play2D();
				focusCard.SetFocus(true);
			}
		}

		/// <summary>
		/// Selects the specified card if the card is owned. If the card is null, the last selected card is unselected.
		/// </summary>
		/// <param name="card">Card.</param>
		public void Select(EditorPathCardGraphic card, bool playSound = true) {
			// A null card is always accepted. Any other card must be owned, or the panel must
			// allow phantoms; otherwise the current selection stays.
			if (card == null || (card != null && (card.IsOwned || relicSelectionPanel.AllowPhantom))) {
				if (selectedCard != null) {
					selectedCard.Select(false);
				}

				selectedCard = card;

				if (selectedCard != null) {
					if (playSound) relicSelectionPanel.SelectSound?.Play2D();
					selectedCard.Select(true);
				}
			}
		}

		/// <summary>
		/// Depends on card.Index matching the list position; an out-of-range index yields null.
		/// </summary>
		EditorPathCardGraphic getGraphicCardFromSourceCard(BaseEditorCard card) {
			if (XDebug.Verify(cards != null && card.Index >= 0 && card.Index < cards.Count)) {
				return cards[card.Index];
			}
			return null;
		}

		// This is called on mouse hover
		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard sourcecard) {
			EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
			// Hover is ignored while the cursor is hidden.
			if (!Cursor.visible) {
				return;
			}

			if (!KeyboardActive && !TouchActive && card.SourceCard.IsIdle) {
				SetFocus(card);
			}
		}

		// This is called on mouse unhover
		public void OnPointerExit(PointerEventData eventData, BaseEditorCard sourcecard) {
			EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
			// Focus is cleared only if it still belongs to the card being left.
			if (focusCard == card && !KeyboardActive && card.SourceCard.IsIdle) {
				SetFocus(null);
			}
		}

		// This is called on left mouse button down
		public void OnPointerDown(PointerEventData eventData, BaseEditorCard sourcecard) {
			if (sourcecard.IsIdle) {
				relicSelectionPanel.PressSound?.Play2D();
			}
		}

		public void OnPointerUp(PointerEventData eventData, BaseEditorCard sourcecard) {
			// No release sound when the pointer was dragging, which here means scrolling.
			if (sourcecard.IsIdle && !eventData.dragging) {
				relicSelectionPanel.ReleaseSound?.Play2D();
			}
		}

		public void OnPointerClick(PointerEventData eventData, BaseEditorCard sourcecard) {
			if (!sourcecard.IsIdle) {
				return;
			}

			EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
			// Skipped for the already selected card, so re-clicking it does not replay the select
			// sound.
			if (selectedCard != card) {
				Select(card);
			}

			// Processes double-clicking - basically select + zoom.  Detects double-click here so that we don't have to implement
			// IPointerDownHandler (which causes our event to receive the event before the ScrollRect does, which is bad).
			if (eventData.button == PointerEventData.InputButton.Left) {
				// A second left click on the same card within DoublePressTimeSensitivity asks the
				// panel to zoom on that card.
				if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == sourcecard) {
					relicSelectionPanel.Zoom(sourcecard);
					ClearDoubleClick();
				}

				// Set the time of the last click.
				lastClickTime = Time.time;
				lastClickCard = sourcecard;
			}
		}

		void ClearDoubleClick() {
			lastClickTime = float.NegativeInfinity;
			lastClickCard = null;
		}

		// Drag events are called on the hidden root CardContainerObject.
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card) { scroll.OnInitializePotentialDrag(eventData); }
		public void OnBeginDrag(PointerEventData eventData) { }
		/// <summary>
		/// Drags on a card are forwarded to the ScrollRect so dragging anywhere on a card scrolls
		/// the list.
		/// </summary>
		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card) { scroll.OnBeginDrag(eventData); }
		public void OnDrag(PointerEventData eventData, BaseEditorCard card) { scroll.OnDrag(eventData); }
		public void OnEndDrag(PointerEventData eventData) { }
		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card) { scroll.OnEndDrag(eventData); }
		/// <summary>
		/// Focuses the first card graphic found in this frame's raycast results, or clears focus if
		/// there is none.
		/// </summary>
		public void RefreshCardUnderPointer() {
			List<RaycastResult> results = FramePointerData.Current.GetRaycastResults();
			EditorPathCardGraphic card = null;
			foreach (EditorPathCardGraphic pathcard in cards) {
				if (results.ContainsGameObject(pathcard.gameObject)) {
					card = pathcard;
					break;
				}
			}

			SetFocus(card);
		}

		public void StopMovement() { scroll.StopMovement(); }

		public void DisableScrolling() {
			// Only the first nested call stops motion and disables the ScrollRect; later calls
			// just count.
			if (scrollingDisabled == 0) {
				StopMovement();
				scroll.enabled = false;
			}
			scrollingDisabled++;
		}

		public void EnableScrolling() {
			scrollingDisabled--;
			// Re-enables the scroll once the counter is back to zero or below.
			if (scrollingDisabled <= 0) {
				scroll.enabled = true;
			}
		}
	
		public bool IsFullyInView(BaseEditorCard card) { return true; }
		public void OnUnzoomed(BaseEditorCard card) { }
		/// <summary>
		/// The control is interactable only while the application has focus.
		/// </summary>
		public bool Interactable { get { return Application.isFocused; } }
		public bool IsDraggingCard { get { return false; } }
		public ParticleSystem NewCardVfx { get { return relicSelectionPanel.NewCardVfx; } }
		public void ScrollToTarget(float value) {
			scroll.verticalNormalizedPosition = value;
		}
		public void ScrollToTarget(BaseEditorCard sourcecard, bool instant) {
			EditorPathCardGraphic pathcard = getGraphicCardFromSourceCard(sourcecard);
			RectTransform targetrecttransform = pathcard.GetComponent<RectTransform>();
			if (XDebug.Verify(targetrecttransform != null)) {
				// Converts the graphic's anchored y and the content and viewport heights into a
				// normalized target via calcScrollTarget.
				ScrollToTarget(calcScrollTarget(targetrecttransform.anchoredPosition.y, scroll.content.rect.height, viewportrect.height));
			}
		}

		float pageScrollVelocity {
			get {
				return (PageScrollVelocity * scroll.viewport.rect.height / 1000.0f);
			}
		}

		void onScroll(Vector2 vector) {
			updateScrollButtonVisibility();
		}

		void updateScrollButtonVisibility() {
			if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null)) {
				// Example: content 1000 high, viewport 400 and threshold 10 keep the down button
				// on while y is below 590.
				ScrollUpButtonLerpToggle.IsOn = (scroll.content.localPosition.y > ScrollButtonFadeThreshold);
				ScrollDownButtonLerpToggle.IsOn = (scroll.content.localPosition.y < ((scroll.content.rect.height - scroll.viewport.rect.height)) - ScrollButtonFadeThreshold);
			}
		}

		void setScrollRectVelocity(float velocity) {
			if (XDebug.Verify(scroll != null)) {
				// Moves the position just inside the 0..1 ends before the vertical velocity is
				// applied.
				scroll.verticalNormalizedPosition = Mathf.Clamp(scroll.verticalNormalizedPosition, 0.0001f, 0.9999f);
				scroll.velocity = new Vector2(0.0f, velocity);
			}
		}

		public void PageUp() {
			// PageUp uses negative velocity and PageDown positive; both are sized by
			// pageScrollVelocity.
			setScrollRectVelocity(-pageScrollVelocity);
		}

		public void PageDown() {
			setScrollRectVelocity(pageScrollVelocity);
		}

		public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) { return null; }
		public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) { return null; }

		/// <summary>
		/// Refreshes the scaler before reading its factor, and returns 1 when no scaler was found
		/// in a parent.
		/// </summary>
		public float GetCanvasScaleFactor() { 
			float scale = 1.0f;
			if (canvasScaler != null) {
				canvasScaler.UpdateCanvasScaleFactor();
				scale = canvasScaler.CanvasScaleFactor;
			}
			return scale;
		}
	}
}
