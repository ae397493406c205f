using System;
using System.Collections.ObjectModel;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using Caldavo;

using Object=UnityEngine.Object;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class DeckEditorCollectionUi : CardScrollUi, IEditorCardContainer, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IBeginDragHandler, IEndDragHandler {
		public DeckEditorUi		DeckEditor		 = null; // reference to the main deck editor
		public GameObject		Panel			 = null;
		public CardFilters 		filters 		 = null;
        public TypogenicText    NoMatchText      = null;
		public Button 			ScrollPrevButton = null;
		public Button 			ScrollNextButton = null;
		public ParticleSystem	newCardVfx		 = null;
		
		private CanvasGroup canvasGroup = null;

		public CardList Collection
		{
			get { return DeckEditor.Collection; }
		}
		public Deck Deck
		{
			get { return DeckEditor.Deck; }
		}
		public CardFilters Filters
		{
			get { return filters; }
		}
        public BaseEditorCard SelectedCard
        {
            get { return DeckEditor.SelectedCard; }
        }

		private bool initialized = false; // flag to tell when init() has been called
		
		private bool routeDragsToScrollRect = false;
		private bool touchDrag = false;
		
		#region Scroll reimplementation
		public override bool IsDragging {
			get {
				return routeDragsToScrollRect;
			}
		}

		public bool IsCoasting {
			get {
				// Coasting means the scroll rect still moves on its own faster than the configured
				// threshold after release; it is never true during a routed drag.
				return routeDragsToScrollRect ? false : scrollrect.velocity.sqrMagnitude > BrisaTec.Util.XMath.Square(GameDatabase.Instance.uiData.CoastingVelocityThreshold);
			}
		}
		
		public bool IsTouchDrag {
			get {
				return this.touchDrag;
			}
		}
		
		public bool IsDraggingCard {
			get {
				// Always false here; card drags are handed to the deck editor.
				return false;
			}
		}
		#endregion
		
		#region Card Zoom
		public float GetCanvasScaleFactor()
		{
			return DeckEditor.GetCanvasScaleFactor();
		}
		#endregion

		public ParticleSystem NewCardVfx {
			get { return newCardVfx; }
		}

		#region Has to be initialized
		public LerpToggleBase ScrollPrevButtonLerpToggle { get; private set; }
		public LerpToggleBase ScrollNextButtonLerpToggle { get; private set; }
		#endregion
		
		public void Start() {
			init();
		}

		private void OnDestroy() {
			// Skipped while quitting, since the controller instance may already be gone.
			if ( !ClientController.HasApplicationQuit )
				ClientController.Instance.OnQModeEnableChanged -= OnQModeEnableChanged;
		}
		
		private void init() {
			// Called from Start, Show and Enable, in any order, so the setup must run only once.
			if (initialized) {
				return;
			}
			initialized = true;
			// set up the scroll elements
			Init(this, RectTransform.Axis.Vertical);
			// Enable asserts this group exists; without one on Panel, enabling has no effect.
			canvasGroup = Panel.gameObject.GetComponent<CanvasGroup>();
			if (XDebug.Verify( ScrollPrevButton != null ))
				ScrollPrevButtonLerpToggle = ScrollPrevButton.GetComponent<LerpToggleBase>();
			if (XDebug.Verify( ScrollNextButton != null ))
				ScrollNextButtonLerpToggle = ScrollNextButton.GetComponent<LerpToggleBase>();

			// Unsubscribed in OnDestroy; the once-only guard keeps this from subscribing twice.
			ClientController.Instance.OnQModeEnableChanged += OnQModeEnableChanged;
		}
		
		public void Show() {
			init(); // make sure we've been initialized
			// show this part of the interface
			if (XDebug.Verify( Panel != null ))
				Panel.SetActive(true);
            // Clear label that indicates no filter match.
            if (NoMatchText != null)
                NoMatchText.Text = "";
			// Listeners are cleared first so repeated Show calls do not stack page handlers.
			if ( XDebug.Verify(ScrollPrevButton != null && ScrollNextButton != null ) ) {
				ScrollPrevButton.onClick.RemoveAllListeners();
				ScrollPrevButton.onClick.AddListener(() => pagePrev());
				ScrollNextButton.onClick.RemoveAllListeners();
				ScrollNextButton.onClick.AddListener(() => pageNext());
			}
			updateScrollButtonVisibility();
			Enable(true);
		}
		
		public void ShowSlugs(bool value, bool delayRefresh = false) {
			showSlugs(value, delayRefresh);
		}

		public void RefreshCards() {
			applyFilterAsyncCancellingPrevious(); // filter given current filter settings
		}

		public void ResetFilter() {
			filters.InitButtons(applyFilterAsyncCancellingPrevious, Collection, Deck, DeckEditor.DraftFilter);

			// Only the horizontal layout gets the compact toggle, which switches slug mode through
			// the deck editor.
			if (!IsVertical)
			{
				filters.InitButtonCompact(value => {
					DeckEditor.ShowSlugs(value);
				}, SettingsController.GetOrCreateInstance().EditorSlugMode);
			}

			applyFilterAsyncCancellingPrevious();
		}

		public void Hide() {
			if (XDebug.Verify( Panel != null ))
				Panel.SetActive(false);
		}
		
		public void Enable(bool value) {
			init();
			if ( XDebug.Verify( canvasGroup != null ) ) {
				canvasGroup.interactable = value;
				canvasGroup.blocksRaycasts = value;
			}
		}

        public float ScrollButtonFadeThreshold = 10.0f;

		public override void OnScroll(Vector2 vec) {
			base.OnScroll(vec);
			updateScrollButtonVisibility();
		}

		private void updateScrollButtonVisibility() {
            if (!DeckEditor.IsZooming) {
				if ( XDebug.Verify( ScrollPrevButtonLerpToggle != null && ScrollNextButtonLerpToggle != null ) ) {
					if (IsVertical) {
						// Vertical: each button is on only when the content is more than the
						// threshold from that end. Example: offset 500, viewport 400, threshold 10
						// turns the next button on because 500 - 400 = 100 > 10.
						ScrollPrevButtonLerpToggle.IsOn = -Content.localPosition.y < Content.rect.height - ScrollButtonFadeThreshold;
						ScrollNextButtonLerpToggle.IsOn = -Content.localPosition.y - ScrollRect.viewport.rect.height > ScrollButtonFadeThreshold;
					} else {
                        // Horizontal: prev shows once scrolled past the threshold, next while over
                        // the threshold remains before the far end.
                        ScrollPrevButtonLerpToggle.IsOn = -Content.localPosition.x > ScrollButtonFadeThreshold;
						ScrollNextButtonLerpToggle.IsOn = -Content.localPosition.x < Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold;
					}
				}
			}
		}

		private EditorCardInfo getEditorCardInfo( CardList collection, Deck deck, GUID cardguid ) {
			// Checks the Collection property, not the passed collection, which is checked below.
			if ( Collection == null )
				return null;

			var info = new EditorCardInfo( cardguid, 0, false, false, false );
			uint countInCollection = 0, countInDeck = 0;
			bool isNew = false;
			if ( XDebug.Verify( collection != null ) )
				collection.GetCardInfo( cardguid, out countInCollection, out isNew );
			if ( XDebug.Verify( deck != null ) )
				countInDeck = deck.GetCardCount( cardguid );

			// Count starts equal to the collection count; owned means at least one copy.
			info.Count = info.CountInCollection = countInCollection;
			info.CountInDeck = countInDeck;
			info.isNew = isNew;
			info.isOwned = countInCollection != 0;
			// Gallery is allowed only when the client controller already exists.
			info.allowGallery = ClientController.IsInstantiated && ClientController.Instance.AllowGallery( cardguid );

			return info;
		}

		protected override void onCardAdded(BaseEditorCard card) {
			base.onCardAdded(card);
			var editorCard = card as EditorCard;
			if (editorCard != null) {
                uint countInDeck = Deck != null ? Deck.GetCardCount(card.Guid) : 0;
                uint countOverLimit = editorCard.Count;
                // Highlight pips based on number of cards this deck has over the editor's limit.
                editorCard.ShowPipCount(editorCard.Count, countInDeck, (uint)Math.Max(0, (int)(countInDeck - countOverLimit)));
			}
		}

		private void filterCompleteCallback(CardFilterResult results, float pos) {
			// Restores the position saved before filtering so the list does not jump.
			scrollrect.horizontalNormalizedPosition = pos;
			// A zero scroll just refreshes the page button visibility.
			OnScroll(Vector2.zero);
			UpdateCardCount(results);

			if (results != null && NoMatchText != null)
			{
				bool noMatch = results.MatchingCards.Count == 0;

				NoMatchText.Text = noMatch ? Localization.Get("NoFilterMatch") : "";
			}
		}

		public void UpdateCardCount(CardFilterResult results) {
			if(results != null)
			{
				// Null results keep the last stored result so counts can still refresh.
				cardFilterResult = results;
			}

			filters.UpdateCounts(cardFilterResult, guid => getEditorCardInfo(Collection, Deck, guid));
		}
		
		private void OnQModeEnableChanged( object sender, EventArgs args )
		{
			applyFilterAsyncCancellingPrevious();
		}

		private CardFilterResult cardFilterResult = null;

		private void applyFilterAsyncCancellingPrevious() {
			// remember the scrollrect's position before filtering
			float pos = scrollrect.horizontalNormalizedPosition;

			// Collection and deck are copied so the closure uses the values at request time.
			var collection = this.Collection;
            var deck = this.Deck;

			// capture stuff in a closure
			ApplyFilterAsyncCancellingPrevious(guid => getEditorCardInfo(collection, deck, guid), filters.GetFilterInfo(), results => {

				// guard against script callback after destruction
				if ( this.ExistsInScene() && this.isActiveAndEnabled ) {
					filterCompleteCallback(results, pos);
				}
			});
		}
		
		private void Update() {
			base.Update();
		}
		
		private bool isCardInThis(BaseEditorCard card) {
			return card != null && card.container == this;
		}

		public BaseEditorCard GetCardUnderPointer() {
			var raycastResults = FramePointerData.Current.GetRaycastResults();

			foreach(var card in Cards)
			{
				if(raycastResults.ContainsGameObject(card.gameObject))
					return card;
			}

			return null;
		}

		public override void Select(BaseEditorCard card) {
			// Reselecting the same card does nothing, so sounds are not repeated.
			if(selectedCard == card) return;
			
			if(selectedCard != null) {
				BaseEditorCard oldCard = selectedCard;
				// Cleared before the old card is released so the cleanup sees no selection.
				selectedCard = null;
				if (SlugMode) {
					var slug = findSlug(oldCard.Guid);
					// A missing slug stops here, so in slug mode the new card is not selected
					// either.
					if ( !XDebug.Verify( slug != null ) )
						return;
					slug.Focus(false);
				} else {
                    oldCard.Unselect();
                    oldCard.Unfocus();
					// Returns the old card to its grid slot after its focus offset.
					oldCard.transform.localPosition = CalcGridPosition(oldCard);
					// The hover-off sound is muted while a card is being dragged.
					if(!DeckEditor.IsDragging)
						((MObject)BrisaTec.Util.GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff)?.Play2D();
				}
			}
			if (card != null )
			{
				SetLastSelectedCard(card);
				selectedCard = card;
				if (SlugMode) {
					var slug = findSlug(card.Guid);
					if ( !XDebug.Verify( slug != null ) )
						return;
					slug.Focus(true);
				} else {
					card.Select();
					card.Focus();
					card.transform.localPosition = CalcGridPosition(card);
					((MObject)BrisaTec.Util.GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn)?.Play2D();
				}
			}
		}
		
		#region Drag routine
		public void OnPointerEnter(PointerEventData eventData) {
			// Hovering the panel makes it active only for mouse input with selection enabled.
			if ( !touchDrag && DeckEditor.IsSelectionEnabled()) {
				DeckEditor.SetActivePanel(this);
			}
		}
		
		public void OnPointerExit(PointerEventData eventData) {
		}

		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card) {
			if (!touchDrag) {
				DeckEditor.OnPointerEnter(eventData, card);
			}
		}
		
		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card) {
			DeckEditor.OnPointerExit(eventData, card);
			// Leaving a card with the pointer clears its new mark.
			Collection?.SetCardIsNew(card.Guid, false);
		}

		public override void OnPointerDown(PointerEventData eventData) {
			base.OnPointerDown(eventData);
			// A press stops any coasting so the list holds still under the finger.
			StopMovement();
		}

		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) {
			DeckEditor.OnPointerDown(eventData, card);
		}
		
		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) {
			DeckEditor.OnPointerUp(eventData, card);
		}
		
		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card) {
			DeckEditor.OnPointerClick(eventData, card);
		}
		
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card) {
            scrollrect.OnInitializePotentialDrag(eventData);
		}

		/// <summary>
		/// Container
		/// </summary>
		/// <param name="eventData"></param>
		public void OnBeginDrag(PointerEventData eventData) {
			CardTooltipCollection.HideAll();
			// No mouse axis movement at drag start is taken as a touch drag.
			touchDrag = Mathf.Approximately( Input.GetAxis( "Mouse X" ), 0 ) && Mathf.Approximately( Input.GetAxis( "Mouse Y" ), 0 );
		}
		
		/// <summary>
		/// Route the drag to the scroll rect or the deck editor based on whether the
		/// thing being dragged is a card or not.
		/// </summary>
		/// <param name="eventData"></param>
		/// <param name="card"></param>
		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card) {
			// The deck editor gets first claim on the drag; when it declines, the drag scrolls the
			// list.
			routeDragsToScrollRect = !DeckEditor.OnBeginDrag(eventData, card);
			if (routeDragsToScrollRect) {
				CardTooltipCollection.HideAll();
				touchDrag = Mathf.Approximately( Input.GetAxis( "Mouse X" ), 0 ) && Mathf.Approximately( Input.GetAxis( "Mouse Y" ), 0 );
				scrollrect.OnBeginDrag(eventData);
			}
		}

		/// <summary>
		/// Route the drag to the scroll rect or the deck editor.
		/// </summary>
		/// <param name="eventData"></param>
		/// <param name="card"></param>
		public void OnDrag(PointerEventData eventData, BaseEditorCard card) {
			if (routeDragsToScrollRect) {
				scrollrect.OnDrag(eventData);
			} else {
				DeckEditor.OnDrag(eventData, card);
			}
		}

		/// <summary>
		/// Container level end drag
		/// </summary>
		/// <param name="eventData"></param>
		public void OnEndDrag(PointerEventData eventData) {
			touchDrag = false;

            // show the card info panel for the card under the pointer,
            // or hide it if there was no card.
            this.selectCardUnderPointer();
		}
		
		/// <summary>
		/// Route the end drag to the scroll rect or the deck editor.
		/// </summary>
		/// <param name="eventData"></param>
		/// <param name="card"></param>
		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card) {
			if (routeDragsToScrollRect) {
				scrollrect.OnEndDrag(eventData);
				// Cleared only after the scroll rect ends its drag, so later events route
				// correctly.
				routeDragsToScrollRect = false;
			} else {
				DeckEditor.OnEndDrag(eventData, card);
			}

            // show the card info panel for the card under the pointer,
            // or hide it if there was no card.
            this.selectCardUnderPointer();
		}
		
		#endregion
		
		#region Card Zoom

		public override void Unzoom(BaseEditorCard card) {
			base.Unzoom(card);
			var editorCard = card as EditorCard;
			if (editorCard != null) {
				// Zoomed cards show a numeric count; it is hidden again on unzoom.
				editorCard.ShowNumericCount = false;
			}
		}

		public void OnUnzoomed(BaseEditorCard card) {
			if (!SlugMode) {
                // select the card under the pointer, if any;
                // otherwise, this should effectively set the selection to null
				selectCardUnderPointer();
			}
			DeckEditor.OnUnzoomed(card);
		}

		#endregion

        /// <summary>
        /// Select whatever card is beneath the pointer, and display its
        /// capsule, or set the selection to null if the pointer is not
        /// over a card. This is intended to occur after interactions with
        /// the card carousel.
        /// </summary>
        protected override void selectCardUnderPointer()
        {
            EditorCard card = FramePointerData.Current.GetPointerOverObject<EditorCard>();
			if (card != null)
			{
				EditorCard editorCard = card.GetComponent<EditorCard>();
				// Only cards in this panel are selected; when the pointer is on no card here the
				// selection is cleared.
				if (editorCard != null && editorCard.container == this)
				{
					DeckEditor.Select(editorCard);
					return;
				}
			}
			DeckEditor.Select((EditorCard)null);
        }
	}
}
