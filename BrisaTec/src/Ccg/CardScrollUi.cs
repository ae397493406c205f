namespace BrisaTec.Ccg {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using BrisaTec.Util;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.Events;
    using UnityEngine.UI;

    /// <summary>
    /// UI for scrolling through a list of cards, with support for path cards.
    /// </summary>
    public class CardScrollUi : MonoBehaviour, IPointerUpHandler, IPointerDownHandler {
        /// <summary>
        /// Thread locking object guarding the lazy building of fullCardList
        /// </summary>
        public static object fullCardListLock = new object();
        /// <summary>
        /// List of all cards in the game
        /// </summary>
        public static List<GUID> fullCardList;

        /// <summary>
        /// Slug borders, which are the spaces between cards when the slugs themselves are drawn. 
        /// This is all based off of the scale of slugSize, so the overall size of this box shifts when 
        /// different slug sizes are used.
        /// </summary>
        public Margin Borders = new Margin(0.02f, 0.03f, 0.03f, 0.012f);
        /// <summary>
        /// Path border, which are the spaces between path cards in the path slugs. 
        /// There will be some padding between the other cards in the slug and path cards to account for this. 
        /// This is based on the scale of pathSlugSize, so this will shift sizes with those.
        /// </summary>
        public Margin PathBorders = new Margin(0f, 0f, 0f, 0f);
        /// <summary>
        /// When the card slugs are drawn, this represents the bordering space between the different cards on the 
        /// list. This is *based* on slugSize, so the size of these spaces will change as the slugSize changes.
        /// </summary>
        public Margin SlugBorders = new Margin(0.005f, 0.005f, 0f, 0f);
        /// <summary>
        /// The same as slugBorders, but this only applies to path cards. This is based on the scale of pathSlugSize,
        /// and will therefore change size if pathSlugSize is changed.
        /// </summary>
        public Margin PathSlugBorders = new Margin(0f, 0f, 0f, 0f);
        /// <summary>
        /// The view so that we can scroll through the cards
        /// </summary>
        public IEditorCardContainer container;
        /// <summary>
        /// The scroll component so that we can scroll back and forth
        /// </summary>
        public ScrollRect scrollrect;
        /// <summary>
        /// cell scaling
        /// </summary>
        public Vector3 defaultCellScaler;
        /// <summary>
        /// card scaling
        /// </summary>
        public float DefaultCardScaler = 0.26f;
        /// <summary>
        /// slug scaling
        /// </summary>
        public float DefaultSlugScale;
        /// <summary>
        /// The scale of the card slugs, used when loading the slugs for a cards in your library / gallery
        /// </summary>
        public Vector3 DefaultSlugSpacing;
        /// <summary>
        /// path card scaling
        /// </summary>
        public float DefaultPathCardScaler;
        /// <summary>
        /// path card cell scaling
        /// </summary>
        public Vector3 DefaultPathCellScaler = Vector3.zero;
        /// <summary>
        /// path slug scaling
        /// </summary>
        public float DefaultPathSlugScale;
        /// <summary>
        /// The scaling of the card slugs, but specifically the ones of the pathcards
        /// </summary>
        public Vector3 DefaultPathSlugSpacing;

        /// <summary>
        /// How fast the page button will scroll through the cards
        /// </summary>
        public float PageScrollVelocity = 2000;
        /// <summary>
        /// The maximum velocity of the page scrolling
        /// </summary>
        public float MaxPageScrollVelocity = 10000;
        /// <summary>
        /// How many rows of the cards to display in the scroll-through list
        /// </summary>
        public int SlugRows;
        /// <summary>
        /// The selected offset
        /// </summary>
        public float SelectedOffset = 1f;
        /// <summary>
        /// The offset from the z axis of the scroll UI for cards
        /// </summary>
        public float CardOffsetZ;

        /// <summary>
        /// The currently selected card
        /// </summary>
        [NonSerialized]
        protected BaseEditorCard selectedCard;

        /// <summary>
        /// How many path cards we have
        /// </summary>
        private int pathCardCount;

        /// <summary>
        /// The last card we have selected
        /// </summary>
        [NonSerialized]
        private BaseEditorCard lastSelectedCard;

        private List<BaseEditorCard> cards = new List<BaseEditorCard>();
        private List<BaseCardSlug> slugs = new List<BaseCardSlug>();

        private Rect viewportrect;
        private Rect contentrect;
        private Vector3 cardscale;
        private Vector2 cardcell;
        private Vector3 pathcardscale;
        private Vector2 pathcardcell;
        private Vector3 slugscale;
        private Margin slugborder;
        private Vector2 slugcell;
        private Vector3 pathslugscale;
        private Vector2 pathslugcell;
        private Margin pathslugborder;
        private int gridwidth = 1;
        private int gridheight = 1;

        private bool refreshRequired;
        private bool slugMode;
        private int scrollingDisabled;
        private bool scrollingToTarget;
        private float scrollTarget;
        private float scrollingVelocity;
        private bool prevFrameHadScrollVelocity;

        private CardFilterResult FilterResults;
        private CancellationTokenSource ApplyFilterCancel;

        /// <summary>
        /// Gets the scrollrect associated with the scroll-through list
        /// </summary>
        /// <value>The scrollrect.</value>
        public ScrollRect ScrollRect { get { return this.scrollrect; } }
        /// <summary>
        /// Gets the content of the scroll-through list
        /// </summary>
        /// <value>The content.</value>
        public RectTransform Content { get { return this.scrollrect.content; } }

        /// <summary>
        /// Gets the width of a single cell of a card
        /// </summary>
        /// <value>The width of the cell.</value>
        public float CellWidth { get { return this.cardcell.x; } }

        /// <summary>
        /// Gets the height of a single cell of a card
        /// </summary>
        /// <value>The height of the cell.</value>
        public float CellHeight { get { return this.cardcell.y; } }

        /// <summary>
        /// Gets the width of the grid, or total cells horizontally
        /// </summary>
        /// <value>The width of the grid.</value>
        public int GridWidth { get { return this.gridwidth; } }

        /// <summary>
        /// Gets the height of the grid, or total cells vertically
        /// </summary>
        /// <value>The height of the grid.</value>
        public int GridHeight { get { return this.gridheight; } }

        /// <summary>
        /// Gets the width of the window scroll-through cell, in cells
        /// </summary>
        /// <value>The width of the page.</value>
        public int PageWidth { get { return (int)XMath.RoundUp(viewportrect.width / cardcell.x, 1f); } }

        /// <summary>
        /// Gets the height of the window scroll-through cell, in cells
        /// </summary>
        /// <value>The height of the page.</value>
        public int PageHeight { get { return (int)XMath.RoundUp(viewportrect.height / cardcell.y, 1f); } }

        /// <summary>
        /// Gets the denormalized width (entire width) of the window scroll-through cell
        /// </summary>
        /// <value>The denormalized width.</value>
        public float DenormalizedWidth { get { return XMath.Max(0, contentrect.width - viewportrect.width); } }

        /// <summary>
        /// Gets the denormalized height (entire height) of the window scroll-through cell
        /// </summary>
        /// <value>The denormalized height.</value>
        public float DenormalizedHeight { get { return XMath.Max(0, contentrect.height - viewportrect.height); } }

        /// <summary>
        /// Gets a value indicating whether this <see cref="BrisaTec.Ccg.CardScrollUi"/> is using slug mode for selection
        /// </summary>
        /// <value><c>true</c> if slug mode; otherwise, <c>false</c>.</value>
        public bool SlugMode { get { return this.slugMode; } }

        /// <summary>
        /// Gets a value indicating whether this <see cref="BrisaTec.Ccg.CardScrollUi"/> is vertical (so, can scroll through verticaly).
        /// </summary>
        /// <value><c>true</c> if is vertical; otherwise, <c>false</c>.</value>
        public bool IsVertical { get { return this.scrollrect.vertical; } }

        /// <summary>
        /// Gets the scale axis so that we can scale the cards in along a certain axis (so, scaling in picture window, in cards
        /// window, etc)
        /// </summary>
        /// <value>The scale axis.</value>
        public RectTransform.Axis ScaleAxis { get; private set; }

        /// <summary>
        /// Gets a value indicating whether we are currently scrolling or not
        /// </summary>
        /// <value><c>true</c> if this instance is scrolling; otherwise, <c>false</c>.</value>
        public bool IsScrolling { get { return this.scrollingToTarget; } }

        /// <summary>
        /// Gets or sets how far along in the horizontal we are normalized between 0 and 1.
        /// </summary>
        /// <value>The horizontal normalized position.</value>
        public float HorizontalNormalizedPosition {
            get {
                return this.scrollrect.horizontalNormalizedPosition;
            }
            set {
                this.scrollrect.horizontalNormalizedPosition = value;
            }
        }
        /// <summary>
        /// Gets or sets how far along in the vertical we are normalized between 0 and 1.
        /// </summary>
        /// <value>The vertical normalized position.</value>
        public float VerticalNormalizedPosition {
            get {
                return this.scrollrect.verticalNormalizedPosition;
            }
            set {
                this.scrollrect.verticalNormalizedPosition = value;
            }
        }

        /// <summary>
        /// Gets the list of cards
        /// </summary>
        /// <value>The cards.</value>
        public List<BaseEditorCard> Cards { get { return this.cards; } }

        /// <summary>
        /// Gets the list of card slugs
        /// </summary>
        /// <value>The slugs.</value>
        public List<BaseCardSlug> Slugs { get { return this.slugs; } }

        /// <summary>
        /// Gets a value indicating whether this instance has velocity (we are interacting with the scroll-through list,
        /// and by extension, the mouse may not be on any cards)
        /// </summary>
        /// <value><c>true</c> if this instance has velocity; otherwise, <c>false</c>.</value>
        public bool HasVelocity { get { return this.scrollrect.velocity.sqrMagnitude > 1000; } }

        /// <summary>
        /// Gets a value indicating whether this instance is dragging something (we are dragging on the cards
        /// scroll-list rather than scrolling on it)
        /// </summary>
        /// <value><c>true</c> if this instance is dragging; otherwise, <c>false</c>.</value>
        public virtual bool IsDragging { get { return false; } }

        /// <summary>
        /// Initialize the scroll-through list with a container & axis to scale along
        /// </summary>
        /// <param name="_container">The container to look inside for cards.</param>
        /// <param name="scaleAxis">The axis to scale along.</param>
        public void Init(IEditorCardContainer _container, RectTransform.Axis scaleAxis = RectTransform.Axis.Vertical) {
            this.container = _container;

            // The list is static and shared by every instance, and it is read by background filter
            // threads, so it is built once under the lock before any filter can run.
            lock (fullCardListLock) {
                if (fullCardList == null)
                {
                    fullCardList = buildFullCardList();
                }
            }

            this.lastSelectedCard = null;
            this.ScaleAxis = scaleAxis;
            // Computes cell sizes and layout from the current viewport; it returns early and
            // leaves them unchanged if the viewport has no size yet.
            OnRectTransformDimensionsChange();

            // refresh layout
            this.scrollrect.gameObject.SetActive(false);
            this.scrollrect.gameObject.SetActive(true);
        }

        /// <summary>
        /// Stops the scroll rect from moving
        /// </summary>
        public void StopMovement() {
            this.scrollrect.StopMovement();
        }

        /// <summary>
        /// Disable the scroll-through for the cards
        /// </summary>
        public void DisableScrolling() {
            // Scrolling is disabled by a counter so nested callers can each disable and enable;
            // only the first disable stops movement and turns the scroll rect off.
            if (this.scrollingDisabled == 0) {
                StopMovement();
                this.scrollrect.enabled = false;
            }
            this.scrollingDisabled++;
        }

        /// <summary>
        /// Enable the scroll-through for the cards
        /// </summary>
        public void EnableScrolling() {
            // An unmatched enable is reported and does not push the counter below zero.
            if (XDebug.Verify(this.scrollingDisabled > 0)) {
                this.scrollingDisabled--;
            }
            // The scroll rect is re-enabled only when every disable has been matched by an enable.
            if (this.scrollingDisabled <= 0) {
                this.scrollrect.enabled = true;
            }
        }

        /// <summary>
        /// Run the game state based on the our current state (we are either waiting, or refreshing something...)
        /// </summary>
        public void Update() {
            // refreshRequired is set by resizeContent; the deferred refresh runs here once per
            // frame so several resizes in one frame cost a single refresh.
            if (this.refreshRequired) {
                refreshCards();
                LayoutRebuilder.MarkLayoutForRebuild(scrollrect.GetComponent<RectTransform>());
            }
            if (this.scrollingToTarget) {
                float acceleration = GlobalSingleton<GameDatabase>.Instance.uiData.DeckEditorAutoscrollAcceleration;
                float maxVelocity = GlobalSingleton<GameDatabase>.Instance.uiData.DeckEditorAutoscrollMaxVelocity;
                // Autoscroll eases toward scrollTarget in normalized space: velocity grows by the
                // uiData acceleration each frame up to the max, so the first frames move slowly
                // and later frames faster.
                float position = this.scrollrect.horizontal ? this.scrollrect.horizontalNormalizedPosition : this.scrollrect.verticalNormalizedPosition;
                float dir = (this.scrollTarget < position) ? -1 : 1;
                this.scrollingVelocity = XMath.Min(this.scrollingVelocity + acceleration * Time.deltaTime, maxVelocity);
                float newPosition = position + this.scrollingVelocity * Time.deltaTime * dir;
                // If this step would carry the position past the target, the direction to the
                // target flips sign; the position then snaps onto the target so the exact-equality
                // check below can end the scroll.
                if (((this.scrollTarget < newPosition) ? -1f : 1f) != dir) {
                    newPosition = this.scrollTarget;
                }
                if (this.scrollrect.horizontal) {
                    this.scrollrect.horizontalNormalizedPosition = newPosition;
                } else {
                    this.scrollrect.verticalNormalizedPosition = newPosition;
                }
                OnScroll(Vector2.zero);
                // Exact float equality is reliable here only because the overshoot branch assigns
                // scrollTarget itself; a target that is never overshot or reached keeps scrolling
                // disabled until it is.
                if (newPosition == this.scrollTarget) {
                    // Pairs with the DisableScrolling call made when a non-instant ScrollToTarget
                    // began, so the disable counter returns to its prior value.
                    EnableScrolling();
                    this.scrollingToTarget = false;
                }
            }
            // Selection follows the pointer only on the frame where a fling comes to rest
            // (velocity was above the threshold last frame and is not now), and never while
            // dragging.
            bool hasVelocity = HasVelocity;
            if (!hasVelocity && this.prevFrameHadScrollVelocity && !IsDragging) {
                selectCardUnderPointer();
            }
            this.prevFrameHadScrollVelocity = hasVelocity;
        }

        /// <summary>
        /// Builds a static list of the full card list of all cards in the game
        /// </summary>
        /// <returns>The full card list.</returns>
        private static List<GUID> buildFullCardList() {
            List<GUID> r = new List<GUID>();
            foreach (var kv in MTSingleton<CardDatabase>.Instance.byguid)
            {
                r.Add(kv.Key);   
            }
            // Sorted with CardData.Sort, the same order findInsertionPoint and SetCardCount use,
            // so filter results come out in display order.
            r.Sort(CardData.Sort);
            return r;
        }

        /// <summary>
        /// Cancels the previous filter if the player types in the new name while it was still filtering
        /// </summary>
        /// <param name="func">Func.</param>
        /// <param name="filter">Filter.</param>
        /// <param name="callback">Callback.</param>
        protected void ApplyFilterAsyncCancellingPrevious(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback = null) {
            // Cancelling first means a filter still running from an earlier keystroke cannot
            // deliver its results after this newer one.
            cancelAsyncFilter();

            // Each filter gets its own token source; the lambda below captures this request's
            // token, not the field, so replacing the field later does not un-cancel an older
            // request.
            ApplyFilterCancel = new CancellationTokenSource();
            CancellationToken cancel = ApplyFilterCancel.Token;
            FilterAsync(func, filter, (infos) => {
                // A cancelled filter may still reach its callback, because DoFilter breaks out
                // early and then calls back; this check drops that partial result.
                if (!cancel.IsCancellationRequested) {
                    // Only the newest result is kept in FilterResults; it is handed to the main
                    // thread through the dispatcher because Unity objects may only be touched
                    // there.
                    FilterResults = infos;
                    GlobalSingleton<MainThreadDispatcher>.Instance.Dispatch(() => ApplyCachedFilterResults(callback));
                }
            }, cancel);
        }

        private void ApplyCachedFilterResults(Action<CardFilterResult> callback) {
            // Exchange takes the result and clears the field atomically, so when several
            // dispatches queue up, the first consumes the latest result and the later ones find
            // null and do nothing.
            CardFilterResult results = Interlocked.Exchange(ref FilterResults, null);
            if (results != null) {
                ApplyFilterResults(results);
                if (callback != null) {
                    callback(results);
                }
            }
        }

		/// <summary>
        /// Cancels the currently running asynchronous filter, if any
		/// </summary>
		protected void cancelAsyncFilter() {
            if (ApplyFilterCancel != null)
            {
                ApplyFilterCancel.Cancel();
            }
        }
      
        private void FilterAsync(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback, CancellationToken cancel) {
            FilterParams filterParams = new FilterParams { 
                GetEditorCardInfo = func,
                Filter = filter,
                Callback = callback,
                CancellationToken = cancel
            };          	

            // Queues the work on the thread pool; if the pool refuses it, a dedicated thread runs
            // the same worker so the filter still runs.
            if (!ThreadPool.QueueUserWorkItem(DoFilterAsyncWorker, filterParams)) {
                Thread thread = new Thread(DoFilterAsyncWorker);
                thread.Start(filterParams);
            }
        }

        /// <summary>
        /// Carries the arguments to the worker, because the thread pool and Thread.Start both pass
        /// a single object.
        /// </summary>
        private class FilterParams {
            public Func<GUID, EditorCardInfo> GetEditorCardInfo;
            public FilterInfo Filter;
            public Action<CardFilterResult> Callback;
            public CancellationToken CancellationToken;
        }

        /// <summary>
        /// Runs on a background thread. Any exception is caught here, since an unhandled exception
        /// on a pool thread would end the process, and it is reported on the main thread when a
        /// dispatcher exists.
        /// </summary>
        private void DoFilterAsyncWorker(object untypedFilterParams) {
            try {
                FilterParams filterParams = untypedFilterParams as FilterParams;
                if (XDebug.Verify(filterParams != null)) {
                    DoFilter(filterParams.GetEditorCardInfo, filterParams.Filter, filterParams.Callback, filterParams.CancellationToken);
                }
            }
            catch (Exception e) {
                MainThreadDispatcher dispatcher = GlobalSingleton<MainThreadDispatcher>.Instance;
                if (dispatcher != null) {
                    dispatcher.Dispatch(() => XDebug.Verify(false, "Uncaught exception while filtering editor cards: {0}", e));
                } else {
                    XDebug.Verify(false, "Uncaught exception while filtering editor cards: {0}", e);
                }
            }
        }

        /// <summary>
        /// Runs off the main thread: it reads the static fullCardList, and func must be callable
        /// from a worker thread. Cancellation is checked after each card, so a cancelled run still
        /// calls back with the partial results gathered so far.
        /// </summary>
        private void DoFilter(Func<GUID, EditorCardInfo> func, FilterInfo filter, Action<CardFilterResult> callback, CancellationToken cancel) {
            var results = new CardFilterResult();
            foreach (var cardguid in fullCardList) {
                EditorCardInfo cardinfo = func(cardguid);
                if (cardinfo != null) {
                    CardFilters.ApplyFilter(cardinfo, filter, results);
                }
                if (cancel.IsCancellationRequested) {
                    break;
                }
            }
            if (callback != null) {
                callback(results);
            }
        }

        private void ApplyFilterResults(CardFilterResult result) {
            // Results can arrive after this component has left the scene; applying them then would
            // touch destroyed objects.
            if (!this.ExistsInScene()) {
                return;
            }

            // Re-dispatches to the main thread because card objects are created, reused and
            // destroyed below.
            if (!MainThreadDispatcher.IsMainThread) {
                GlobalSingleton<MainThreadDispatcher>.Instance.Dispatch(() => ApplyFilterResults(result));
                return;
            }

            // Keeps the guid of the previous selection so the same card can stay selected across a
            // re-filter; the card object itself may be recycled into a different card.
            GUID lastCardGuid = (lastSelectedCard != null) ? lastSelectedCard.Guid : GUID.Invalid;

            lastSelectedCard = null;
            pathCardCount = 0;

            List<EditorCard> cardsToRecycle;
            List<EditorCardEx> fullArtCardsToRecycle;
            List<EditorPathCard> pathCardsToRecycle;
            // Empties cards into per-type pools. New card objects are created only when a pool for
            // that type runs dry, and whatever is left in the pools afterward is destroyed.
            buildRecycleList(out cardsToRecycle, out fullArtCardsToRecycle, out pathCardsToRecycle);

            foreach (EditorCardInfo cardinfo in result.MatchingCards) {
                CardData carddata = cardinfo.Data;
                if (XDebug.Verify(carddata != null)) {
                    BaseEditorCard card = null;
                    EditorCard normalCard = null;
                    EditorPathCard pathCard = null;
                    // Path cards are counted in pathCardCount. The layout code puts indexes below
                    // pathCardCount in the path area, so it relies on path cards coming first in
                    // the results.
                    if (carddata.UsePathCard) {
                        card = pathCard = getCardFromCache(pathCardsToRecycle);
                        if (card == null) {
                            card = pathCard = createPathCard();
                        }
                        if (card != null) {
                            ++pathCardCount;
                        }
                    } else {
                        // Full-art and regular cards use separate pools because they are built
                        // from different prefabs; an object from one pool is never reused as the
                        // other kind.
                        card = normalCard = cardinfo.IsFullArt ? getCardFromCache(fullArtCardsToRecycle) : getCardFromCache(cardsToRecycle);
                        if (card == null) {
                            card = normalCard = createCard(cardinfo.IsFullArt);
                        }
                    }

                    if (XDebug.Verify(card != null)) {
                        card.info = cardinfo;
                        // index is the card's position in cards and the grid layout is derived
                        // from it, so it is assigned before the Add below.
                        card.info.index = cards.Count;
                        if (normalCard != null) {
                            normalCard.Phantom = cardinfo.phantom;
                        } else if (pathCard != null) {
                            pathCard.Phantom = cardinfo.phantom;
                        }
                        card.DisableInteractableHighlight();
                        // The first matching card is the default selection; a later card with the
                        // previously selected guid replaces it, so the selection survives when
                        // that card is still in the results.
                        if (lastSelectedCard == null || (cardinfo.cardguid == lastCardGuid)) {
                            lastSelectedCard = card;
                        }
                        cards.Add(card);
                        onCardAdded(card);
                    }
                }
            }

            destroyRecycleList(cardsToRecycle);
            destroyRecycleList(fullArtCardsToRecycle);
            destroyRecycleList(pathCardsToRecycle);

            // Slugs are rebuilt from the new card list because each slug mirrors a card.
            if (SlugMode) {
                rebuildSlugs();
            }

            // delayRefresh keeps the scroll position and defers the card refresh to the next
            // Update.
            resizeContent(true);
        }

        protected virtual void onCardAdded(BaseEditorCard card) {            
        }

        private void buildRecycleList(
            out List<EditorCard> cardsToRecycle,
            out List<EditorCardEx> fullArtCardsToRecycle,
            out List<EditorPathCard> pathCardsToRecycle
        ) {
            cardsToRecycle = new List<EditorCard>();
            fullArtCardsToRecycle = new List<EditorCardEx>();
            pathCardsToRecycle = new List<EditorPathCard>();

            // Each card is sorted by its most specific type first: the full-art type is checked
            // before the regular card type.
            foreach (BaseEditorCard card in cards) {
                EditorCardEx fullArt = card as EditorCardEx;
                if (fullArt != null) {
                    fullArtCardsToRecycle.Add(fullArt);
                } else {
                    EditorCard regular = card as EditorCard;
                    if (regular != null) {
                        cardsToRecycle.Add(regular);
                    } else {
                        EditorPathCard pathCard = card as EditorPathCard;
                        if (pathCard != null) {
                            pathCardsToRecycle.Add(pathCard);
                        } else {
                            XDebug.Verify(false);
                        }
                    }
                }
            }
            cards.Clear();
        }

        private void destroyRecycleList<T>(List<T> cache) where T : BaseEditorCard {
            for (int ii = 0; ii < cache.Count; ++ii) {
                Destroy(cache[ii].gameObject);
            }
            cache.Clear();
        }

        private T getCardFromCache<T>(List<T> cache) where T : BaseEditorCard {
            // Takes from the end of the list so removal does not shift the other elements; an
            // empty pool returns null and the caller creates a new card.
            if (cache.Count <= 0) {
                return null;
            }

            T recycle = cache[cache.Count - 1];
            cache.RemoveAt(cache.Count - 1);
            // Sets the reused card back to Idle so resizeContent positions it again; only idle
            // cards are laid out.
            recycle.SetState(BaseEditorCard.State.Idle);
            return recycle;
        }

        private EditorCard createCard(bool fullArt) {
            if (!(XDebug.Verify(container != null))) {
                return null;
            }

            EditorCard card = null;
            if (fullArt) {
                if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCardEx != null)) {
                    return null;
                }
                card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCardEx, scrollrect.content.gameObject.transform);
            } else {
                if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard != null)) {
                    return null;
                }
                card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard, scrollrect.content.gameObject.transform);
            }
            if (!XDebug.Verify(card != null)) {
                return null;
            }
            // New cards start inactive; refreshCards activates them only when they are in view.
            card.gameObject.SetActive(false);

            card.container = container;
            card.transform.localScale = this.cardscale;
            card.SetState(BaseEditorCard.State.Idle);
            return card;
        }

        private EditorCardEx createCardEx() {
            if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard != null && container != null)) {
                return null;
            }
            EditorCardEx card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCardEx, scrollrect.content.gameObject.transform);
            if (!XDebug.Verify(card != null)) {
                return null;
            }
            card.gameObject.SetActive(false);

            card.container = container;
            card.transform.localScale = this.cardscale;
            card.SetState(BaseEditorCard.State.Idle);
            return card;
        }

        private EditorPathCard createPathCard() {
            if (!XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard != null && container != null)) {
                return null;
            }
            EditorPathCard card = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard, scrollrect.content.gameObject.transform);
            if (!XDebug.Verify(card != null)) {
                return null;
            }
            card.container = container;
            card.transform.localScale = this.pathcardscale;
            card.SetState(BaseEditorCard.State.Idle);
            return card;
        }

        private int getCardRow(int index) {
            return index / this.gridwidth;
        }

        private int getCardColumn(int index) {
            return index % this.gridwidth;
        }

        private int getCardRow(BaseEditorCard card) {
            return card.Index / this.gridwidth;
        }

        private int getCardColumn(BaseEditorCard card) {
            return card.Index % this.gridwidth;
        }

        private Vector3 calcGridPosition(int index) {
            int column = getCardColumn(index);
            int row = getCardRow(index);
            if (scrollrect.horizontal) {
                // An index past the last card (as findInsertionPoint returns for appending) is
                // placed one column past the end of the row.
                if (index >= cards.Count) {
                    row = 0;
                    column = this.gridwidth;
                }

                float x;
                float y;
                // In horizontal mode the path cards form a single column at the left edge: the
                // index moves into the row and the column is fixed at 0.
                if (index < pathCardCount) {
                    float pathLeftBorderX = pathcardscale.x * PathBorders.Left;
                    float pathTopBorderY = pathcardscale.y * PathBorders.Top;
                    row = column;
                    column = 0;
                    x = pathcardcell.x * (column + 0.5f) + pathLeftBorderX;
                    y = pathcardcell.y * (row + 0.5f) + pathTopBorderY;
                } else {
                    float leftBorderX = cardscale.x * Borders.Left;
                    float topBorderY = cardscale.y * Borders.Top;

                    // The normal cards start to the right of the path column, so its width and
                    // path borders are added to their left offset, and column is rebased by
                    // pathCardCount.
                    float pathExtraWidth = pathCardCount > 0 && pathcardcell.x > 0 ? pathcardcell.x + pathcardscale.x * (PathBorders.Left + PathBorders.Right) : 0;
                    leftBorderX += pathExtraWidth;

                    column -= pathCardCount;

                    x = cardcell.x * (column + 0.5f) + leftBorderX;
                    y = cardcell.y * (row + 0.5f) + topBorderY;
                }
                // The y value is measured down from the top of the content, so it is subtracted
                // from the content height to get local y.
                return new Vector3(x, contentrect.height - y, this.CardOffsetZ);
            }

            // The vertical layout has no path column: every index, path cards included, uses the
            // normal cell grid.
            float leftBorderXV = cardcell.x * (column + 0.5f) + cardscale.x * Borders.Left;
            float topBorderYV = cardcell.y * (row + 0.5f) + cardscale.y * Borders.Top;
            return new Vector3(leftBorderXV, contentrect.height - topBorderYV, this.CardOffsetZ);
        }

        /// <summary>
        /// calculates the position of cards (regular); when the card being positioned is our selected card,
        /// this fudges the position a bit
        /// </summary>
        /// <returns>The card position.</returns>
        /// <param name="card">CardInfo.</param>
        public Vector3 CalcGridPosition(BaseEditorCard card) {
            Vector3 cardLocalPos = calcGridPosition(card.Index);
            if (card == selectedCard) {
                if (Camera.main != null && scrollrect != null) {
                    // The selected card is moved SelectedOffset units along the line from the
                    // camera (in content space) to the card, so it stands apart from its
                    // neighbours.
                    var v = scrollrect.content.InverseTransformPoint(Camera.main.transform.position);
                    Vector3 d = (cardLocalPos - v);
                    cardLocalPos += d.normalized * SelectedOffset;
                }
            }
            return cardLocalPos;
        }
        /// <summary>
        /// Resizes the content.
        /// </summary>
        /// <param name="delayRefresh">If set to <c>true</c> delay refresh.</param>
        protected void resizeContent(bool delayRefresh = false) {
            // The viewport measures near zero before the first layout pass, and cell math would
            // divide by it, so the method does nothing until then.
            if (XMath.Approximately(0, viewportrect.width, 10) || XMath.Approximately(0, viewportrect.height, 10)) {
                // we have not been scaled yet
                return;
            }

            // close any open tooltip card (its position will get out of whack)
            CardTooltipCollection.HideAll();

            RectTransform content = scrollrect.content;
            if (scrollrect.horizontal) {
                // keep the same relative position
                float f = scrollrect.horizontalNormalizedPosition;
                gridheight = 1;
                float cellW;
                float extraW = 0;
                int cardCountW;
                if (SlugMode) {
                    int numSlugs = XMath.Max(0, slugs.Count - pathCardCount);
                    // In slug mode the horizontal grid width is the number of slug columns: the
                    // non-path slug count divided by SlugRows, rounded up. For example, 25 slugs
                    // in 3 rows give 9 columns. It is 1 if SlugRows is 0 or there are no slugs.
                    cardCountW = gridwidth = (SlugRows == 0 || numSlugs <= 0) ? 1 : XMath.Max(1, (numSlugs + SlugRows - 1) / SlugRows);
                    cellW = slugcell.x;
                    extraW = slugscale.x * (SlugBorders.Left + SlugBorders.Right);
                    if (pathCardCount > 0 && pathslugcell.x > 0) {
                        // The path slug width is pathCardCount times the cell width, since path
                        // slugs sit side by side.
                        extraW += pathCardCount * pathslugcell.x + pathslugborder.Left + pathslugborder.Right;
                    }
                } else {
                    gridwidth = XMath.Max(1, cards.Count);
                    // In card mode all cards share one row. Path cards are not counted as normal
                    // columns because their width is added separately through extraW.
                    cardCountW = gridwidth - pathCardCount;
                    cellW = cardcell.x;
                    extraW = cardscale.x * (Borders.Left + Borders.Right);
                    if (pathCardCount > 0 && pathcardcell.x > 0) {
                        extraW += pathcardcell.x + pathcardscale.x * (PathBorders.Left + PathBorders.Right);
                    }
                }
                // The content is never narrower than the viewport, so with few cards it fills the
                // view and DenormalizedWidth is 0.
                contentrect.width = XMath.Max(extraW + cardCountW * cellW, this.viewportrect.width);
                contentrect.height = this.viewportrect.height;
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, this.contentrect.width);
                if (!delayRefresh) {
                    scrollrect.horizontalNormalizedPosition = f;
                }
            } else {
                // keep the same relative position
                float f = scrollrect.verticalNormalizedPosition;
                float cellH;
                float extraH;
                if (SlugMode) {
                    int numCards = XMath.Max(0, slugs.Count - pathCardCount);
                    this.gridwidth = XMath.Max(1, Mathf.FloorToInt(viewportrect.width / slugcell.x));
                    // The row count is the card count divided by the columns, rounded up. For
                    // example, 10 cards at 4 per row give 3 rows, and zero cards give 0 rows.
                    gridheight = (numCards + this.gridwidth - 1) / this.gridwidth;
                    cellH = slugcell.y; 
                    extraH = slugscale.y * (SlugBorders.Top + SlugBorders.Bottom);
                    if (pathCardCount > 0 && pathslugcell.y > 0) {
                        extraH += pathCardCount * pathslugcell.y + pathslugborder.Top + pathslugborder.Bottom;
                    }
                } else {
                    int numCards = XMath.Max(0, cards.Count - pathCardCount);
                    this.gridwidth = XMath.Max(1, Mathf.FloorToInt(viewportrect.width / cardcell.x));
                    gridheight = (numCards + this.gridwidth - 1) / this.gridwidth;
                    cellH = cardcell.y; 
                    extraH = cardscale.y * (Borders.Top + Borders.Bottom);
                    if (pathCardCount > 0 && pathcardcell.y > 0) {
                        extraH += pathcardcell.y + pathcardscale.y * (PathBorders.Top + PathBorders.Bottom);
                    }
                }
                contentrect.width = viewportrect.width;
                // As in the horizontal case, the content height has the viewport height as its
                // minimum.
                contentrect.height = XMath.Max(gridheight * cellH + extraH, viewportrect.height);
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentrect.height);
                if (!delayRefresh) {
                    scrollrect.verticalNormalizedPosition = f;
                }
            }

            // Cards that are zoomed or otherwise not idle keep their own transform; only idle ones
            // are placed on the grid.
            foreach (BaseEditorCard card in this.cards) {
                if (card.IsIdle) {
                    card.transform.localScale = card.IsPathCard ? pathcardscale : cardscale;
                    card.transform.localPosition = CalcGridPosition(card);
                }
            }
            for (int ii = 0; ii < slugs.Count; ++ii) {
                BaseCardSlug slug = slugs[ii];
                if (XDebug.Verify(slug != null)) {
                    positionSlug(slug, ii);
                }
            }

            // The scroll to the selection is skipped with delayRefresh, because the normalized
            // position was not restored in that case either.
            if (lastSelectedCard && !delayRefresh) {
                this.ScrollToTarget(lastSelectedCard, true);
            }

            // The flag is set even on an immediate refresh; refreshCards clears it, and while it
            // is set refreshCards reruns Setup on every visible card.
            this.refreshRequired = true;
            if (!delayRefresh) {
                refreshCards();
            }
        }

        /// <summary>
        /// This method gets called when dimensions change in the scrollrect, and the card positions need to be shifted around
        /// to accomoodate for these.
        /// </summary>
        protected void OnRectTransformDimensionsChange() {
            if (GlobalSingleton<GameDatabase>.Instance == null) {
                // we have not awoke yet
                return;
            }

            viewportrect = this.scrollrect.viewport.GetComponent<RectTransform>().rect;
            // The absolute value is taken in case the viewport rect reports a negative height.
            viewportrect.height = XMath.Abs(viewportrect.height);
            if (XMath.Approximately(0, viewportrect.height, 10) || XMath.Approximately(0, viewportrect.width, 10)) {
                // we have not been scaled yet
                return;
            }

            // All sizes scale with the viewport's length along ScaleAxis. For example,
            // DefaultCardScaler 0.26 with a viewport height of 1000 gives a card scale of 260, and
            // the cell size is defaultCellScaler times 260.
            float scalePercentage = ScaleAxis == RectTransform.Axis.Horizontal ? viewportrect.width : viewportrect.height;

            float scaler = DefaultCardScaler * scalePercentage;
            cardscale = new Vector3(scaler, scaler, scaler);
            cardcell = defaultCellScaler * scaler;
            // A zero path scale means path cards are not configured, and the previous path sizes
            // are kept.
            if (DefaultPathCardScaler != 0) {
                scaler = DefaultPathCardScaler * scalePercentage;
                pathcardscale = new Vector3(scaler, scaler, scaler);
                pathcardcell = DefaultPathCellScaler * scaler;
            }
            scaler = DefaultSlugScale * scalePercentage;
            slugscale = new Vector3(scaler, scaler, scaler);
            slugcell = DefaultSlugSpacing * scaler;
            slugborder = Geometry.Scale(SlugBorders, scalePercentage);
            if (DefaultPathSlugScale != 0) {
                scaler = DefaultPathSlugScale * scalePercentage;
                pathslugscale = new Vector3(scaler, scaler, scaler);
                pathslugcell = DefaultPathSlugSpacing * scaler;
                pathslugborder = Geometry.Scale(PathSlugBorders, scalePercentage);
            }

            if (scrollrect.horizontal) {
                gridwidth = XMath.Max(1, cards.Count);
                gridheight = 1;
            } else if (SlugMode) {
                float borderW = (SlugBorders.Left + SlugBorders.Right) * scalePercentage;
                float cellW = viewportrect.width - borderW;
                gridwidth = XMath.Max(1, Mathf.FloorToInt(cellW / slugcell.x));
                // The cell is widened so a whole number of columns fills the width left after the
                // borders. For example, 1000 units of room with a 300-unit cell gives 3 columns of
                // 333.3.
                slugcell.x = cellW / gridwidth;
            } else {
                float borderW = (Borders.Left + Borders.Right) * scalePercentage;
                float cellW = viewportrect.width - borderW;
                gridwidth = XMath.Max(1, Mathf.FloorToInt(cellW / cardcell.x));
                cardcell.x = cellW / gridwidth;
            }

            resizeContent(true);
        }

        /// <summary>
        /// Finds the card by the card's GUID
        /// </summary>
        /// <returns>The card.</returns>
        /// <param name="cardguid">CardGUID to look for</param>
        public BaseEditorCard FindCard(GUID cardguid) {
            return cards.Find(x => x.Guid == cardguid);
        }

        /// <summary>
        /// Gets the index from the card we are currently using
        /// </summary>
        /// <returns>The card index.</returns>
        /// <param name="card">Card Info</param>
        public int GetCardIndex(BaseEditorCard card) {
            return cards.FindIndex(x => x.Guid == card.Guid);
        }

        /// <summary>
        /// Gets the previous card from the target card
        /// </summary>
        /// <returns>The previous card.</returns>
        /// <param name="card">Card Info</param>
        /// <param name="row">If set to <c>true</c> row</param>
        /// <param name="wrap">If set to <c>true</c> wrap</param>
        public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap) {
            int index = GetCardIndex(card);
            int inc = row ? gridwidth : 1;
            if (index - inc >= 0) {
                BaseEditorCard target = cards[index - inc];
                if (!wrap) {
                    if (row) {
                        if (getCardColumn(card) != getCardColumn(target)) {
                            return null;
                        }
                    } else if (getCardRow(card) != getCardRow(target)) {
                        return null;
                    }
                }
                return target;
            }
            return null;
        }

        /// <summary>
        /// Gets the next card from the target card
        /// </summary>
        /// <returns>The next card.</returns>
        /// <param name="card">Card Info</param>
        /// <param name="row">If set to <c>true</c> row</param>
        /// <param name="wrap">If set to <c>true</c> wrap</param>
        public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap) {
            int index = GetCardIndex(card);
            int inc = row ? gridwidth : 1;
            if (index + inc < cards.Count) {
                BaseEditorCard target = cards[index + inc];
                if (!wrap) {
                    if (row) {
                        if (getCardColumn(card) != getCardColumn(target)) {
                            return null;
                        }
                    } else if (getCardRow(card) != getCardRow(target)) {
                        return null;
                    }
                }
                return target;
            }
            return null;
        }

        /// <summary>
        /// Gets the next or previous card based on which is closest to it
        /// </summary>
        /// <returns>The next or previous card.</returns>
        /// <param name="card">Card</param>
        public BaseEditorCard GetNextOrPrevCard(BaseEditorCard card) {
            BaseEditorCard result = GetNextCard(card, false, true);
            if (result == null) {
                result = GetPrevCard(card, false, true);
            }
            return result;
        }

        /// <summary>
        /// Finds the slug index from the cardguid
        /// </summary>
        /// <returns>The slug index.</returns>
        /// <param name="cardguid">Cardguid.</param>
        protected int findSlugIndex(GUID cardguid) {
            return slugs.FindIndex(ii => ii.CardData.guid == cardguid);
        }

        /// <summary>
        /// Finds a slug by the cardguid
        /// </summary>
        /// <returns>The slug.</returns>
        /// <param name="cardguid">Cardguid.</param>
        protected BaseCardSlug findSlug(GUID cardguid) {
            return slugs.Find(ii => ii.CardData.guid == cardguid);
        }

        /// <summary>
        /// Removes the target card from the decks
        /// </summary>
        /// <param name="card">Card.</param>
        public void RemoveCard(EditorCard card) {
            GUID guid = card.Guid;
            int index = cards.FindIndex(x => x.Guid == guid);
            if (!XDebug.Verify(index >= 0 && index < cards.Count)) {
                return;
            }
            BaseEditorCard oldCard = cards[index];
            if (lastSelectedCard == card) {
                // The selection moves to the neighbouring card before removal; GetNextOrPrevCard
                // looks up the index, so it must run while the card is still in the list.
                lastSelectedCard = GetNextOrPrevCard(lastSelectedCard);
            }
            cards.RemoveAt(index);
            Destroy(oldCard.gameObject);

            // Indexes after the removed card shift down by one so each card's index still matches
            // its position in the list.
            for (int ii = index; ii < cards.Count; ++ii) {
                cards[ii].info.index = ii;
            }

            // remove from unselected cards
            if (SlugMode) {
                int slugType = findSlugIndex(guid);
                if (slugType >= 0) {
                    BaseCardSlug slug = slugs[slugType];
                    slugs.RemoveAt(slugType);
                    Destroy(slug.gameObject);
                }
            }
            resizeContent();
        }

        private int findInsertionPoint(GUID cardguid) {
            if (SlugMode) {
                for (int ii = 0; ii < slugs.Count; ++ii) {
                    // Returns the first position whose card sorts at or after the given guid, so
                    // an equal guid is placed before the existing card.
                    if (CardData.Sort(slugs[ii].CardData.guid, cardguid) >= 0) {
                        return ii;
                    }
                }
                // The slug branch returns cards.Count when no slug sorts after the guid.
                return cards.Count;
            }
            for (int ii = 0; ii < cards.Count; ++ii) {
                if (CardData.Sort(cards[ii].Guid, cardguid) >= 0) {
                    return ii;
                }
            }
            return cards.Count;
        }

        private Rect getCardRectForIndex(int index) {
            if (SlugMode) {
                Vector3 slugXY = calcSlugLocalPosition(index);
                return new Rect(slugXY.x - this.slugcell.x * 0.5f, slugXY.y - this.slugcell.y * 0.5f, this.slugcell.x, this.slugcell.y);
            }
            Vector3 cardXY = calcGridPosition(index);
            if (index < pathCardCount) {
                return new Rect(
                    cardXY.x - this.pathcardcell.x * 0.5f,
                    cardXY.y - this.pathcardcell.y * 0.5f,
                    this.pathcardcell.x,
                    this.pathcardcell.y);
            }
            return new Rect(
                cardXY.x - this.cardcell.x * 0.5f,
                cardXY.y - this.cardcell.y * 0.5f,
                this.cardcell.x,
                this.cardcell.y);
        }

        /// <summary>
        /// Gets the current view of the cards
        /// </summary>
        /// <returns>The current view.</returns>
        public Rect GetCurrentView() {
            return new Rect(
                (contentrect.width - viewportrect.width) * scrollrect.horizontalNormalizedPosition,
                (contentrect.height - viewportrect.height) * scrollrect.verticalNormalizedPosition,
                viewportrect.width,
                viewportrect.height);
        }

        /// <summary>
        /// Determines whether the <see cref="BrisaTec.Ccg.CardScrollUi"/> is in view of the passed in card
        /// </summary>
        /// <returns><c>true</c> if is in view the specified card; otherwise, <c>false</c>.</returns>
        /// <param name="card">Card.</param>
        public bool IsInView(BaseEditorCard card) {
            return IsInView(card, GetCurrentView());
        }

        /// <summary>
        /// Slug mode reports no card as in view, so refreshCards deactivates every full card while
        /// slugs are shown.
        /// </summary>
        private bool IsInView(BaseEditorCard card, Rect viewrect) {
            if (SlugMode) {
                // just always return false
                return false;
            }
            Rect rect = getCardRectForIndex(card.Index);
            return rect.Overlaps(viewrect, true);
        }

        /// <summary>
        /// Determines whether the passed in card is fully in view or not
        /// </summary>
        /// <returns><c>true</c> if is fully in view the specified card; otherwise, <c>false</c>.</returns>
        /// <param name="card">Card.</param>
        public bool IsFullyInView(BaseEditorCard card) {
            if (SlugMode) {
                return false;
            }
            Rect rect = getCardRectForIndex(card.Index);
            return Geometry.Contains(GetCurrentView(), rect);
        }

        private float calcScrollTarget(float pos, float contentwidth, float viewportwidth) {
            // When the whole content fits in the viewport, the scroll target is the middle (0.5).
            if (viewportwidth >= contentwidth) {
                return 0.5f;
            }
            // Converts the desired centre of the view into a normalized position: half a viewport
            // is taken off to get the left or top edge, then it is divided by the scrollable range
            // and clamped to 0..1.
            return Mathf.Clamp((pos - viewportwidth / 2) / (contentwidth - viewportwidth), 0, 1);
        }

        /// <summary>
        /// Scroll to the target position
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="instant">If set to <c>true</c> we execute scrolling to the target position instantaneously</param>
        public void ScrollToTarget(float value, bool instant) {
            if (instant) {
                if (scrollrect.horizontal) {
                    scrollrect.horizontalNormalizedPosition = value;
                } else {
                    scrollrect.verticalNormalizedPosition = value;
                }
                OnScroll(Vector2.zero);
                // An instant jump during an autoscroll ends that autoscroll and returns its scroll
                // disable.
                if (scrollingToTarget) {
                    EnableScrolling();
                    scrollingToTarget = false;
                }
            } else {
                // Scrolling is disabled only once per autoscroll; retargeting while an autoscroll
                // runs keeps the single disable and restarts the velocity from 0.
                if (!scrollingToTarget) {
                    DisableScrolling();
                }
                scrollingToTarget = true;
                scrollingVelocity = 0;
                scrollTarget = value;
            }
        }

        /// <summary>
        /// Scrolls to the target card
        /// </summary>
        /// <param name="card">Card.</param>
        /// <param name="instant">If set to <c>true</c> scrolls to the target position instantaneously</param>
        public void ScrollToTarget(BaseEditorCard card, bool instant) {
            if (this.contentrect.width <= 0
                || this.contentrect.height <= 0) {
                return;
            }

            // In slug mode this method does nothing.
            if (!SlugMode) {
                Rect rect = getCardRectForIndex(card.Index);
                Rect view = GetCurrentView();
                if (scrollrect.horizontal) {
                    // Horizontally it scrolls only when the card sticks out of the view, and just
                    // far enough to bring its edge inside the view; a card already in view does
                    // not move the list.
                    if (rect.xMin < view.xMin) {
                        float offsetX = rect.xMin + viewportrect.width / 2;
                        float scrollTarget = calcScrollTarget(offsetX, contentrect.width, viewportrect.width);
                        ScrollToTarget(scrollTarget, instant);
                    } else if (rect.xMax > view.xMax) {
                        float offsetX = rect.xMax - viewportrect.width / 2;
                        float scrollTarget = calcScrollTarget(offsetX, contentrect.width, viewportrect.width);
                        ScrollToTarget(scrollTarget, instant);
                    }
                } else {
                    // Vertically it always centres on the card's current local y, so the card must
                    // already be positioned.
                    float scrollTarget = calcScrollTarget(card.transform.localPosition.y, contentrect.height, viewportrect.height);
                    ScrollToTarget(scrollTarget, instant);
                }
            }
        }

        /// <summary>
        /// Sets the count of a card.
        /// </summary>
        /// <param name="cardguid">Cardguid.</param>
        /// <param name="count">Count.</param>
        /// <param name="owned">If set to <c>true</c> owned.</param>
        /// <param name="gallery">If set to <c>true</c> gallery.</param>
        /// <param name="fullArt">If set to <c>true</c> full art.</param>
        /// <param name="phantom">If set to <c>true</c> phantom.</param>
        /// <param name="scrollTo">If set to <c>true</c> scroll to.</param>
        public void SetCardCount(GUID cardguid, uint count, bool owned, bool gallery, bool fullArt, bool phantom, bool scrollTo) {
            // count is unsigned, so this check always passes.
            if (!XDebug.Verify(count >= 0)) {
                count = 0;
            }
            int cardIndex = cards.FindIndex(x => x.Guid == cardguid);
            if (cardIndex >= 0) {
                EditorCard editorCard = cards[cardIndex] as EditorCard;
                if (XDebug.Verify(editorCard != null)) {
                    editorCard.IsOwned = owned;
                    editorCard.AllowGallery = gallery;
                    editorCard.Count = count;
                    editorCard.Phantom = phantom;
                    editorCard.Setup(true, false);
                    if (SlugMode) {
                        editorCard.SetActive(false);
                        updateSlugCount(editorCard, count);
                    }
                    if (scrollTo) {
                        this.ScrollToTarget(editorCard, false);
                    }
                }
            } else {
                var editorCard = createCard(fullArt);
                editorCard.info = new EditorCardInfo(cardguid, count, owned, gallery, phantom);
                editorCard.Setup(true, false);
                cards.Add(editorCard);
                // The new card is sorted into place with CardData.Sort, then every index is
                // renumbered because the layout uses the index.
                cards.Sort((a,b) => CardData.Sort(a.CardData, b.CardData));
                for (int ii = 0; ii < cards.Count; ++ii) {
                    cards[ii].info.index = ii;
                }
                if (SlugMode) {
                    editorCard.SetActive(false);
                    initSlug(editorCard);
                    slugs.Sort((a,b) => CardData.Sort(a.CardData, b.CardData));
                }
                onCardAdded(editorCard);
                resizeContent();
                if (scrollTo) {
                    this.ScrollToTarget(editorCard, false);
                }
            }
        }

        private void refreshCards() {
            // An active gallery is ended before cards are set up or hidden.
            if (SceneSingleton<GalleryController>.Instance.IsActive) {
                SceneSingleton<GalleryController>.Instance.GalleryEnd(true);
            }

            var view = GetCurrentView();
            foreach (BaseEditorCard card in this.cards) {
                if (IsInView(card, view)) {
                    // A card already showing is set up again only when a layout change has made a
                    // refresh pending.
                    if (!card.gameObject.activeSelf || this.refreshRequired) {
                        card.Setup(false, false);
                    }
                } else if (card.gameObject.activeSelf) {
                    card.SetActive(false);
                }
            }
            this.refreshRequired = false;
        }

        /// <summary>
        /// Raises the scroll event as the mouse-wheel is scrolling.
        /// </summary>
        /// <param name="vec">Vec.</param>
        public virtual void OnScroll(Vector2 vec) {
            this.refreshCards();
        }

        /// <summary>
        /// Gets the last selected card
        /// </summary>
        /// <value>The last selected card.</value>
        public BaseEditorCard LastSelectedCard {
            get {
                // With no selection, the first card is returned and stored as the selection.
                if (lastSelectedCard == null && cards.Count > 0) {
                    lastSelectedCard = cards[0];
                }
                return lastSelectedCard;
            }
        }

        /// <summary>
		/// Sets the last selected card
		/// </summary>
		/// <param name="card">The card to set as the last selected card (so, it can be returned useful through
        /// other methods)</param>
        public void SetLastSelectedCard(BaseEditorCard card) {
            // A null card leaves the current selection unchanged.
            if (card != null) {
                lastSelectedCard = card;
            }
        }

        private Vector3 calcSlugLocalPosition(int index) {
            // IsVertical here means the scroll rect scrolls vertically. Path slugs are stacked in
            // a column at the top, and normal slugs flow in rows of gridwidth below that band.
            if (IsVertical) {
                if (index < pathCardCount) {
                    return new Vector3(
                        pathslugborder.Left + (pathslugcell.x * 0.5f),
                        contentrect.height - pathslugborder.Top - pathslugcell.y * (index + 0.5f),
                        0);
                }

                index -= pathCardCount;
                float pathWidth = pathCardCount > 0 && pathslugcell.y > 0 ? pathslugborder.Top + pathslugborder.Bottom + pathCardCount * pathslugcell.y : 0;
                return new Vector3(
                    slugborder.Left + slugcell.x * ((index % gridwidth) + 0.5f),
                    contentrect.height - pathWidth - slugborder.Top - slugcell.y * ((index / gridwidth) + 0.5f),
                    0);
            }

            if (index < pathCardCount) {
                return new Vector3(
                    pathslugborder.Left + pathslugcell.x * (index + 0.5f),
                    contentrect.height - pathslugborder.Top - pathslugcell.y * 0.5f,
                    0);
            }

            // Horizontally the path slugs sit side by side in one row at the left. Normal slugs
            // fill columns of SlugRows from top to bottom, so this path divides by SlugRows and
            // needs it to be non-zero.
            index -= pathCardCount;
            float pathHeight = pathCardCount > 0 && pathslugcell.x > 0 ? pathslugborder.Left + pathslugborder.Right + pathCardCount * pathslugcell.x : 0;
            return new Vector3(
                pathHeight + slugborder.Left + slugcell.x * ((index / SlugRows) + 0.5f),
                contentrect.height - slugborder.Top - slugcell.y * ((index % SlugRows) + 0.5f),
                0);
        }

        private void positionSlug(BaseCardSlug slug, int index) {
            slug.transform.localScale = index < pathCardCount ? pathslugscale : slugscale;
            slug.transform.localPosition = calcSlugLocalPosition(index);
            slug.Redraw();
        }

        private BaseCardSlug initSlug(BaseEditorCard card) {
            // The full card is hidden because its slug stands in for it.
            card.SetActive(false);
            BaseCardSlug slug = null;
            CardSlug cardslug = null;
            bool phantom = false;
            if (card.IsPathCard) {
                // Power path cards use a separate slug prefab. Each slug kind has a vertical (V)
                // prefab and a horizontal one.
                if (card.CardData.type == CardType.Power) {
                    PathCardSlug powerSlugPrefab = IsVertical ? GlobalSingleton<GameDatabase>.Instance.prefabs.PowerSlugV : GlobalSingleton<GameDatabase>.Instance.prefabs.PowerSlug;
                    if (XDebug.Verify(powerSlugPrefab != null)) {
                        slug = Instantiate<PathCardSlug>(powerSlugPrefab, scrollrect.content, false);
                    } 
                } else {
                    PathCardSlug pathSlugPrefab = IsVertical ? GlobalSingleton<GameDatabase>.Instance.prefabs.PathSlugV : GlobalSingleton<GameDatabase>.Instance.prefabs.PathSlug;
                    if (XDebug.Verify(pathSlugPrefab != null)) {
                        slug = Instantiate<PathCardSlug>(pathSlugPrefab, scrollrect.content, false);
                    }
                }
                EditorPathCard pathcard = card as EditorPathCard;
                if (XDebug.Verify(pathcard != null)) {
                    phantom = pathcard.Phantom;
                }
            } else {
                if (XDebug.Verify(GlobalSingleton<GameDatabase>.Instance.prefabs.CardSlug != null)) {
                    slug = cardslug = Instantiate<CardSlug>(GlobalSingleton<GameDatabase>.Instance.prefabs.CardSlug, scrollrect.content, false);
                }
                EditorCard editorCard = card as EditorCard;
                if (XDebug.Verify(editorCard != null)) {
                    phantom = editorCard.Phantom;
                }
            }
            if (!XDebug.Verify(slug != null)) {
                return null;
            }
            // The slug is added before positionSlug is called, so its index in slugs lines up with
            // the card's index when rebuildSlugs builds them in order.
            slugs.Add(slug);
            slug.Init(card.CardData, phantom);
            slug.SlugContainer = this as ISlugContainer;
            if (cardslug != null) {
                EditorCard editorCard = card as EditorCard;
                if (editorCard != null) {
                    cardslug.UpdateCount((int)editorCard.Count, editorCard.Phantom);
                }
            }
            slug.SourceCard = card;
            return slug;
        }

        /// <summary>
        /// Updates the count of the slugs we have; should use this to ensure that they are displayed properly
        /// </summary>
        /// <param name="card">Card to update</param>
        /// <param name="count">Count to update with</param>
        protected void updateSlugCount(EditorCard card, uint count) {
            var slug = findSlug(card.Guid);
            if (slug != null) {
                CardSlug cardslug = slug as CardSlug;
                if (XDebug.Verify(cardslug != null)) {
                    cardslug.UpdateCount((int)count, card.Phantom);
                }
                slug.Redraw();
            }
        }

        /// <summary>
        /// Rebuilds the slugs. Useful if we need to change the list of slugs during the game
        /// </summary>
        protected void rebuildSlugs() {
            destroySlugs();
            for (int ii = 0; ii < cards.Count; ++ii) {
                // rebuildSlugs builds the slugs in the same order as cards, which keeps slug index
                // i matched to card i.
                positionSlug(initSlug(cards[ii]), ii);
            }
        }

        /// <summary>
        /// Shows all the slugs in the scroll-through UI
        /// </summary>
        /// <param name="value">If set to <c>true</c> value.</param>
        /// <param name="delayRefresh">If set to <c>true</c> delay refresh.</param>
        protected void showSlugs(bool value, bool delayRefresh = false) {
            if (this.slugMode != value) {
                slugMode = value;
                if (slugMode) {
                    rebuildSlugs();
                } else {
                    destroySlugs();
                    foreach (var card in cards) {
                        // On leaving slug mode, only the cards fully in view are reactivated right
                        // away.
                        if (IsFullyInView(card)) {
                            card.SetActive(true);
                        }
                    }
                }
                resizeContent(delayRefresh);
            }
        }

        private void destroySlugs() {
            foreach (BaseCardSlug slug in this.slugs) {
                Destroy(slug.gameObject);
            }
            slugs.Clear();
        }
        /// <summary>
        /// Gets the card or slug position.
        /// </summary>
        /// <returns>The card or slug position.</returns>
        /// <param name="card">Card we want the slug/card position from</param>
        public Vector3 GetCardOrSlugPosition(EditorCard card) {
            if (SlugMode) {
                BaseCardSlug tokenslug = this.findSlug(card.Guid);
                if (tokenslug != null) {
                    return tokenslug.transform.position;
                }
            }
            return card.transform.position;
        }

        /// <summary>
        /// Gets the card destination, which is the center point of the card's cell we end at
        /// </summary>
        /// <returns>The card destination.</returns>
        /// <param name="card">Card to check</param>
        public Vector3 GetCardDestination(EditorCard card) {
            // The destination is the slot where the card would be inserted in sort order,
            // converted to world space.
            int index = findInsertionPoint(card.Guid);
            Rect rect = getCardRectForIndex(index);
            Vector3 pos = new Vector3(rect.x + rect.width / 2, rect.y + rect.height / 2, 0);
            return scrollrect.content.transform.TransformPoint(pos);
        }

        /// <summary>
        /// Gets the scale of the card we are currently scrolling over
        /// </summary>
        /// <returns>The card scale.</returns>
        public Vector3 GetCardScale() {
            return Vector3.Scale(scrollrect.content.transform.lossyScale, cardscale);
        }

        /// <summary>
        /// Zoom to the targeted card
        /// </summary>
        /// <returns>The zoomed card.</returns>
        /// <param name="card">Card we want to check</param>
        /// <param name="zoomTarget">Zoom target transform</param>
        /// <param name="cardInfoPanel">Card info panel</param>
        /// <param name="onZoom">Action on zoom callback</param>
        public virtual BaseEditorCard Zoom(BaseEditorCard card, Transform zoomTarget, CardInfoPanel cardInfoPanel,
            Action<BaseEditorCard, bool> onZoom = null) {
            card.Zoom(zoomTarget, cardInfoPanel, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, 
                (b) => {
                    if (onZoom != null) {
                        onZoom(card, b);
                    }
                });
            return card;
        }

        /// <summary>
        /// Zoom to a card slug in the scroll-through list
        /// </summary>
        /// <returns>The zoom card.</returns>
        /// <param name="slug">Card slug Cardguid</param>
        /// <param name="zoomTarget">Zoom target Vector3</param>
        /// <param name="cardInfoPanel">Card info panel</param>
        /// <param name="onZoom">Action on zoom callback</param>
        public virtual BaseEditorCard Zoom(BaseCardSlug slug, Transform zoomTarget, CardInfoPanel cardInfoPanel, 
            Action<BaseEditorCard, bool> onZoom = null) {
			return slug.Zoom(zoomTarget, cardInfoPanel, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, onZoom);						
        }

        /// <summary>
        /// Unzoom from the targeted unit card
        /// </summary>
        /// <param name="card">Card to unzoom to</param>
        public virtual void Unzoom(BaseEditorCard card) {
            Vector3 cardPos = this.scrollrect.content.transform.TransformPoint(this.CalcGridPosition(card));
            if (AnimPath.GetActive(card.artMesh.gameObject) != null) {
                SceneSingleton<GalleryController>.Instance.GalleryEnd();
            }
            // The unzoom target scale includes the parent's world scale, so the card returns to
            // the same size it shows on the grid.
            Vector3 cardScale = Vector3.Scale(card.transform.parent != null ? card.transform.parent.lossyScale : Vector3.one, card.IsPathCard ? this.pathcardscale : this.cardscale);
            card.Unzoom(cardPos, this.transform.rotation, cardScale, GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed, null);
        }

        /// <summary>
        /// Closes the tooltip card when the pointer moves away from the image
        /// </summary>
        /// <param name="cardGuid">Card Guid to hide</param>
        public void HideTooltipCard(GUID cardGuid) {
            if (SlugMode) {
                BaseCardSlug slug = findSlug(cardGuid);
                if (slug != null) {
                    slug.HideTooltip();
                }
            } else {
                var card = this.FindCard(cardGuid);
                if (card != null) {
                    card.ShowTooltipCollection(false, false);
                }
            }
        }

        /// <summary>
        /// The pointer is down on something
        /// </summary>
        /// <param name="eventData">The event for pointer down</param>
        public virtual void OnPointerDown(PointerEventData eventData) {            
        }

        /// <summary>
        /// The pointer is up on something
        /// </summary>
        /// <param name="eventData">The event for pointer up</param>
        public virtual void OnPointerUp(PointerEventData eventData) {
        }

        /// <summary>
        /// Select the targeted card
        /// </summary>
        /// <param name="card">Card to select</param>
        public virtual void Select(BaseEditorCard card) {            
        }

        /// <summary>
        /// Selects the card under pointer.
        /// </summary>
        protected virtual void selectCardUnderPointer() {
            EditorCard card = FramePointerData.Current.GetPointerOverObject<EditorCard>();
            // Only cards belonging to this container are selected; the pointer may be over a card
            // from a different list.
            if (card != null && card.container == (IEditorCardContainer)this) {
                this.Select(card);
            } else {
                XDebug.Log("no card under pointer");
            }
        }

        /// <summary>
        /// Gets the velocity required to page scroll
        /// </summary>
        /// <value>Velocity required to page scroll</value>
        protected float pageScrollVelocity {
            get {
                float axisSize = IsVertical ? ScrollRect.viewport.rect.height : ScrollRect.viewport.rect.width;
                // The page impulse scales with the viewport length. For example,
                // PageScrollVelocity 2000 with an 800-unit viewport gives 1600.
                return PageScrollVelocity * axisSize / 1000.0f;
            }
        }

        /// <summary>
        /// Gets or sets the scroll velocity
        /// </summary>
        /// <value>The scroll velocity.</value>
        protected float scrollVelocity {
            get {
                return IsVertical ? ScrollRect.velocity.y : ScrollRect.velocity.x;
            }
            set {
                if (XDebug.Verify(ScrollRect != null)) {
                    if (IsVertical) {
                        // The position is pulled just inside 0..1 before the velocity is set, so
                        // the new velocity is not lost to the elasticity or clamp at an edge.
                        ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.0001f, 0.9999f);
                        ScrollRect.velocity = new Vector2(0, value);
                    } else {
                        ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.0001f, 0.9999f);
                        ScrollRect.velocity = new Vector2(value, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Page backwards through the cards
        /// </summary>
        protected void pagePrev() {
            if (GlobalSingleton<ClientController>.Instance.SmoothScroll) {
                smoothPage(-1);
            } else {
                nonSmoothPage(-1);
            }
        }

        /// <summary>
        /// Page forward through the cards
        /// </summary>
        protected void pageNext() {
			if (GlobalSingleton<ClientController>.Instance.SmoothScroll) {
				smoothPage(1);
			} else {
				nonSmoothPage(1);
			}
		}

        private void smoothPage(float dir) {
            if (scrollrect.horizontal) {
                // The direction is flipped for horizontal lists so that one dir value pages the
                // same way on both axes.
                dir *= -1;
            }
            // The sum is clamped to the page direction and to MaxPageScrollVelocity, so repeated
            // presses add speed up to the cap, and a press against the current motion can only
            // stop it, not reverse it.
            float minVel = dir > 0 ? 0 : -MaxPageScrollVelocity;
            float maxVel = dir > 0 ? MaxPageScrollVelocity : 0;
            scrollVelocity = XMath.Clamp(scrollVelocity + pageScrollVelocity * dir, minVel, maxVel);
        }

        private void nonSmoothPage(float dir) {
            Rect view = GetCurrentView();
			if (scrollrect.horizontal) {
				float contentWidth = contentrect.width;
				float itemWidth = view.width;
				float denormalizedWidth = contentWidth - itemWidth;
				float denormalizedPos = scrollrect.horizontalNormalizedPosition * denormalizedWidth;
                // Moves by 80% of a page, so part of the previous page stays visible. When the
                // content is less than one unit longer than the view, the position is centred
                // instead.
                float normalizedTarget = denormalizedWidth < 1f ? 0.5f :  (denormalizedPos + itemWidth * dir * 0.8f) / denormalizedWidth;
                scrollrect.horizontalNormalizedPosition = Mathf.Clamp(normalizedTarget, 0f, 1f);                                
			} else {
				float contentHeight = contentrect.height;
				float itemHeight = view.height;
				float denormalizedHeight = contentHeight - itemHeight;
				float denormalizedPos = scrollrect.verticalNormalizedPosition * denormalizedHeight;
                // The direction is negated on the vertical axis because a normalized position of 1
                // is the top.
                float normalizedTarget = denormalizedHeight < 1f ? 0.5f : (denormalizedPos + itemHeight * -dir * 0.8f) / denormalizedHeight;
                scrollrect.verticalNormalizedPosition = Mathf.Clamp(normalizedTarget, 0f, 1f);                
			}
        }
    }
}
