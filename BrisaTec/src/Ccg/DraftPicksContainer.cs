/*
 * Keeps a sorted, horizontally scrolling grid of drafted cards. Path cards sit in one row at the
 * left, and the other cards fill columns of RowCount rows after them. Cards arrive through Add, or
 * through AnimateAndAdd, which flies the card to its future cell and only then inserts or stacks
 * its slug. Slug scale, cell and margin values are derived from screen height whenever the rect
 * changes, and every placement reads them through getSlugPosition. Slugs call back into the
 * pointer and drag handlers, which forward drags to the ScrollRect and turn a double click into a
 * modal zoom that pauses scrolling until unzoom runs.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DraftPicksContainer : MonoBehaviour, ISlugContainer
    {
        public TypogenicText CountText;
        public ScrollRect ScrollRect;
        public RectTransform DeckList;
        public RectTransform Content;
        public ScreenSizeCanvasScaler CanvasScaler;
        public float DefaultSlugScale;
        public float DefaultPathSlugScale;
        public Margin DefaultSlugMargin;
        public Vector2 DefaultSlugCell; // width x height
        public Margin DefaultPathSlugMargin;
        public Vector2 DefaultPathSlugCell; // width x height
        public Draft Draft;

        /// <summary>
        /// Number of rows in each column of card slugs; slug indices and counts are divided by it,
        /// so it must be at least 1.
        /// </summary>
        public int RowCount;

        public Image DropTarget;
        public int DropTargetActiveOrderInLayer;
        public int DropTargetInactiveOrderInLayer;

        /// <summary>
        /// The world distance of a fly-in is divided by this to get its duration; zero gives a
        /// duration of zero instead of dividing.
        /// </summary>
        public float AddCardSpeed;
        /// <summary>
        /// Depth added to the midpoint of a fly-in that starts outside the drop target.
        /// </summary>
        public float AddCardZOffset;
        public Transform ZoomTarget;

        /// <summary>
        /// A card counts as in flight from AnimateAndAdd until AddSlug removes it or
        /// CancelPendingAnimations clears the set.
        /// </summary>
        public bool HasCardsInFlight { get { return pendingAdds.Count > 0; } }
        public int CardInFlightCount { get { return pendingAdds.Count; } }

        public bool IsDragging { get; private set; }

        /// <summary>
        /// Focus is refused while a slug drag is scrolling the list or while a card zoom is the
        /// active modal state.
        /// </summary>
        public bool CanFocus
        {
            get { return !IsDragging && !ModalStates.Instance.IsActive(ModalState.CardZoom); }
        }

        /// <summary>
        /// Refreshes the scaler first so the factor matches the current screen, then inverts it;
        /// without a scaler the factor is 1.
        /// </summary>
        private float canvasScaleFactor
        {
            get
            {
                float canvasScaleFactor = 1.0f;
                if (CanvasScaler != null)
                {
                    CanvasScaler.UpdateCanvasScaleFactor();
                    canvasScaleFactor = 1.0f / CanvasScaler.CanvasScaleFactor;
                }
                return canvasScaleFactor;
            }
        }

        /// <summary>
        /// Slugs in CardData.Sort order, matching sibling order under Content; getSlugPosition lays
        /// out indices below pathslugcount as the path row.
        /// </summary>
        private List<BaseCardSlug> slugs = new List<BaseCardSlug>();
        /// <summary>
        /// Number of path slugs in slugs; it is only incremented, on insert.
        /// </summary>
        private int pathslugcount = 0;

        /// <summary>
        /// Scaled layout values, unset until OnRectTransformDimensionsChange computes them from the
        /// Default fields.
        /// </summary>
        private Vector3 slugScale;
        private Margin slugMargin;
        private Vector2 slugCell;

        private Vector3 pathScale;
        private Margin pathMargin;
        private Vector2 pathCell;

        private HashSet<BaseEditorCard> pendingAdds = new HashSet<BaseEditorCard>();

        private BaseCardSlug focusSlug;

        /// <summary>
        /// While set, another zoom is refused and OnPointerExit leaves this slug focused.
        /// </summary>
        private BaseCardSlug zoomedSlug;

        /// <summary>
        /// Last left click, compared against the next one to detect a double click on the same
        /// slug.
        /// </summary>
        private BaseCardSlug lastClickSlug;
        private float lastClickTime;

        /// <summary>
        /// Nesting count of DisableScrolling calls; scrolling comes back only when it returns to
        /// zero.
        /// </summary>
        private int scrollingDisabled;

        public void Start()
        {
            // The drop target starts ignoring raycasts and becomes raycastable through
            // SetDropTargetActive or when its LerpToggle finishes lerping on.
            if (XDebug.Verify(DropTarget != null))
            {
                DropTarget.raycastTarget = false;
                LerpToggle lerpToggle = DropTarget.transform.GetComponent<LerpToggle>();
                if (lerpToggle != null)
                {
                    lerpToggle.OnLerpComplete += OnDropTargetLerpComplete;
                }
            }
        }

        public void ShowCardCountText(bool show)
        {
            if (XDebug.Verify(CountText != null))
            {
                CountText.gameObject.SetActive(show);
                if (show)
                {
                    UpdateCardCountText();
                }
            }
        }

        private void UpdateCardCountText()
        {
            if (XDebug.Verify(CountText != null))
            {
                // Round is shown plus one against TargetRounds, so Round 0 with 3 target rounds
                // gives the values 1 and 3.
                CountText.Text = Localization.GetFormatted("DraftRound", Draft.Round + 1, Draft.TargetRounds);
            }
        }

        public void AnimateAndAdd(BaseEditorCard card, System.Action onAnimateFinished)
        {
            // Registering first keeps HasCardsInFlight true for the whole flight; AddSlug removes
            // the card when it lands.
            pendingAdds.Add(card);

            int index = findSlugInsertionIndex(card);
            // A negative search result encodes an insertion point, decoded as in AddSlug: with no
            // slugs the search returns ~1, which is -2, and (~-2) - 1 gives cell 0. A match flies
            // to that existing slug's cell.
            int bindex = index < 0 ? (~index) - 1 : index;

            // The local cell position becomes world space by scaling with Content's lossy scale
            // and adding its position, which covers scale and translation but not rotation.
            Vector3 endpos = getSlugPosition(bindex);
            endpos.Scale(Content.lossyScale);
            endpos += Content.position;

            float totaltime = 0;
            if (AddCardSpeed != 0)
            {
                // Duration is distance over speed, e.g. 6 units at speed 3 takes 2.
                totaltime = (endpos - card.transform.position).magnitude / AddCardSpeed;
            }

            List<AnimPath.Node> path = new List<AnimPath.Node>();

            RectTransform dropRectTransform = DropTarget.gameObject.GetComponent<RectTransform>();
            Camera cam = Camera.main;
            Vector3 screenPos = cam.WorldToScreenPoint(card.transform.position);
            // Cards starting outside the drop target detour through the Z-offset midpoint, reached
            // at half the total time.
            if (!RectTransformUtility.RectangleContainsScreenPoint(dropRectTransform, screenPos, cam))
            {
                Vector3 pos = (card.transform.position + endpos) * 0.5f + Vector3.forward * AddCardZOffset;
                path.Add(new AnimPath.Node(pos, totaltime / 2));
            }

            path.Add(new AnimPath.Node(endpos, totaltime));

            // The index is searched again on arrival because slugs may have changed during the
            // flight.
            AnimPath.Animate(card.gameObject, path, () => OnCardReachedSlugDestination(card, onAnimateFinished), AnimPath.PathFlags.Default);

            UpdateCardCountText();
        }

        public void Add(BaseEditorCard card)
        {
            // Adds without animation; a card equal to an existing slug only raises that slug's
            // count.
            AddSlug(card, findSlugInsertionIndex(card), null);
        }

        private void OnCardReachedSlugDestination(BaseEditorCard card, System.Action onAnimateFinished)
        {
            AddSlug(card, findSlugInsertionIndex(card), onAnimateFinished);
        }

        /// <summary>
        /// Returns null when the card lacks data or a count. Path cards get a PathSlug at
        /// pathScale, others a CardSlug at slugScale showing the card's count; both are parented
        /// under Content without keeping world position.
        /// </summary>
        private BaseCardSlug instantiateSlug(BaseEditorCard card)
        {
            if (!XDebug.Verify(card.CardData != null && card.info != null && card.info.Count > 0))
            {
                return null;
            }

            if (card.IsPathCard)
            {
                PathCardSlug slug = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.PathSlug, Content, false);
                slug.transform.localScale = pathScale;
                return slug;
            }
            else
            {
                CardSlug slug = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CardSlug, Content, false);
                slug.transform.localScale = slugScale;
                slug.UpdateCount((int)card.info.Count);
                return slug;
            }
        }

        private void AddSlug(BaseEditorCard card, int idx, System.Action onAnimateFinished)
        {
            // For cards added without animation this removal has no effect.
            pendingAdds.Remove(card);

            // Negative idx means no equal slug exists, so a new slug is made at the decoded
            // insertion point; otherwise the existing slug is stacked.
            if (idx < 0)
            {
                int index = ~idx - 1;
                BaseCardSlug slug = instantiateSlug(card);
                slug.Init(card.CardData, false);
                slug.SlugContainer = this;

                // Sibling order is kept equal to list order, so draw order follows sort order.
                slug.transform.SetSiblingIndex(index);
                slugs.Insert(index, slug);

                if (slug.IsPathSlug)
                {
                    pathslugcount += 1;

                    slug.Card.ShowLockPlate(false);
                }
                // Every slug from the insertion point on has moved up one index, so only those are
                // repositioned.
                for (int i = index; i < slugs.Count; ++i)
                {
                    slugs[i].transform.localPosition = getSlugPosition(i);
                }
                slug.Redraw();

                updateContentWidth();
            }
            else
            {
                // Only a CardSlug stacks; a match on a path slug is left as it is.
                CardSlug slug = slugs[idx] as CardSlug;
                if (slug != null)
                {
                    slug.UpdateCount(slug.Count + 1);
                }
            }

            // The callback runs after the slug is created or updated, so callers see the final
            // layout.
            if (onAnimateFinished != null)
            {
                onAnimateFinished();
            }

            UpdateCardCountText();
        }

        /// <summary>
        /// Width is the path row plus one slugCell.x per card column plus margins, never less than
        /// the viewport. Columns round up: 7 card slugs with RowCount 3 give (7 + 2) / 3 = 3
        /// columns.
        /// </summary>
        private void updateContentWidth()
        {
            float pathWidth = 0;
            if (pathslugcount > 0 && pathCell.x != 0)
            {
                pathWidth = pathMargin.Left + pathMargin.Right + pathslugcount * pathCell.x;
            }

            int cardSlugCount = XMath.Max(0, slugs.Count - pathslugcount);
            float width = pathWidth + slugCell.x * ((cardSlugCount + RowCount - 1) / RowCount)
                + slugMargin.Left + slugMargin.Right;

            width = XMath.Max(ScrollRect.viewport.sizeDelta.x, width);

            Content.sizeDelta = new Vector2(width, Content.sizeDelta.y);
        }

        public void CancelPendingAnimations()
        {
            // Iterating a copy of a set that is already cleared keeps the loop unaffected by
            // changes to pendingAdds during cancellation.
            HashSet<BaseEditorCard> copy = new HashSet<BaseEditorCard>(pendingAdds);
            pendingAdds.Clear();
            foreach (BaseEditorCard card in copy)
            {
                AnimPath.Cancel(card.gameObject, true);
            }
        }

        /// <summary>
        /// Cells are centred: path slug n sits at pathMargin.Left plus n + 0.5 cell widths. Card
        /// slugs fill a column top to bottom before moving right; with RowCount 3 and 2 path slugs,
        /// index 7 becomes card 5, row 2, column 1, giving x = path row width + slugMargin.Left +
        /// 1.5 cell widths and y = -slugMargin.Top - 2.5 cell heights.
        /// </summary>
        private Vector3 getSlugPosition(int index)
        {
            if (index < pathslugcount)
            {
                float x = pathMargin.Left + (index + 0.5f) * pathCell.x;
                float y = -pathMargin.Top - pathCell.y * 0.5f;
                return new Vector3(x, y, 0);
            }
            else // CardSlug rows start after PathSlugs
            {
                float pathcountwidth = 0;
                if (pathslugcount > 0 && pathCell.x > 0.5f)
                {
                    pathcountwidth = pathMargin.Left + pathMargin.Right + pathslugcount * pathCell.x;
                }

                index = XMath.Max(0, index - pathslugcount);
                int i = index % RowCount;
                int j = index / RowCount;

                float x = pathcountwidth + slugMargin.Left + (j + 0.5f) * slugCell.x;
                float y = -slugMargin.Top - (slugCell.y * (i + 0.5f));
                return new Vector3(x, y, 0);
            }
        }

        /// <summary>
        /// Raycasts follow the toggle's final state once its lerp ends.
        /// </summary>
        public void OnDropTargetLerpComplete(object sender, LerpCompleteArgs args)
        {
            DropTarget.raycastTarget = args.IsOn;
        }

        public void SetDropTargetActive(bool enabled)
        {
            // Raycasts switch at once; the LerpToggle then animates, and OnDropTargetLerpComplete
            // applies its final state again.
            DropTarget.raycastTarget = enabled;
            LerpToggle lt = DropTarget.transform.GetComponent<LerpToggle>();
            if (lt != null)
            {
                lt.IsOn = enabled;
            }
        }

        /// <summary>
        /// Binary search with CardData.Sort over slugs, which must already be in that order.
        /// Returns the index of an equal slug, or ~(i + 1) for insertion point i, which is at most
        /// -2; callers recover i as ~result - 1. Inserting between slugs 1 and 2 gives i = 2 and
        /// returns -4.
        /// </summary>
        private int findSlugInsertionIndex(BaseEditorCard card)
        {
            int i = 0;
            int j = slugs.Count;
            while (i < j)
            {
                int k = (j + i) / 2;
                int comparison = CardData.Sort(card.CardData, slugs[k].CardData);
                if (comparison < 0)
                {
                    j = k;
                }
                else if (comparison > 0)
                {
                    i = k + 1;
                }
                else
                {
                    return k;
                }
            }
            return ~(i + 1);
        }

        /// <summary>
        /// The update is skipped before the game database exists and while the screen or this rect
        /// has zero size.
        /// </summary>
        protected void OnRectTransformDimensionsChange()
        {
            if (GlobalSingleton<GameDatabase>.Instance == null)
            {
                return;
            }
            if (Screen.height == 0 || Screen.width == 0)
            {
                return;
            }

            float scaleFactor = canvasScaleFactor;

            Rect rect = GetComponent<RectTransform>().rect;
            rect.height = XMath.Abs(rect.height);
            if (rect.height == 0 || rect.width == 0)
            {
                return;
            }

            // Default values are fractions of screen height in canvas units: with Screen.height
            // 1080 and a canvas scale factor of 2, pixels is 540, so a DefaultSlugScale of 0.002
            // gives scale 1.08.
            float pixels = Screen.height * scaleFactor;

            float scale = DefaultSlugScale * pixels;
            slugScale = new Vector3(scale, scale, scale);
            slugCell = DefaultSlugCell * pixels;
            slugMargin = Geometry.Scale(DefaultSlugMargin, pixels);

            scale = DefaultPathSlugScale * pixels;
            pathScale = new Vector3(scale, scale, scale);
            pathCell = DefaultPathSlugCell * pixels;
            pathMargin = Geometry.Scale(DefaultPathSlugMargin, pixels);

            // Every existing slug takes the new scale and cell, since both come from the values
            // just computed.
            updateContentWidth();
            for (int i = 0; i < slugs.Count; ++i)
            {
                BaseCardSlug slug = slugs[i];
                if (XDebug.Verify(slug != null))
                {
                    slug.transform.localScale = slug.IsPathSlug ? pathScale : slugScale;
                    slug.transform.localPosition = getSlugPosition(i);
                }
            }
        }

        /// <summary>
        /// Drags that start on a slug go to the ScrollRect so the list scrolls under them;
        /// IsDragging spans begin to end.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                ScrollRect.OnInitializePotentialDrag(eventData);
            }
        }

        public void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                IsDragging = true;
                ScrollRect.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                ScrollRect.OnDrag(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                IsDragging = false;
                ScrollRect.OnEndDrag(eventData);
            }
        }

        /// <summary>
        /// Only one slug keeps focus: the previous one is unfocused when another takes over, and
        /// the same slug again does nothing.
        /// </summary>
        public void SetFocusSlug(BaseCardSlug slug)
        {
            if (slug == focusSlug)
            {
                return;
            }
            if (focusSlug != null)
            {
                focusSlug.Unfocus();
            }
            focusSlug = slug;
        }

        public void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null))
            {
                return;
            }
            slug.Focus();
        }

        public void OnPointerExit(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null))
            {
                return;
            }
            // A zoomed slug keeps its focus when the pointer leaves, as does any slug while a card
            // zoom is modal.
            if (ModalStates.Instance.IsActive(ModalState.CardZoom) ||
                zoomedSlug == slug)
            {
                return;
            }
            slug.Unfocus();
        }

        public void OnPointerClick(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null && slug.Card != null))
            {
                return;
            }

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // A second left click on the same slug within the double-press time zooms it,
                // unless a zoom is already shown.
                if (!ModalStates.Instance.IsActive(ModalState.CardZoom) &&
                    zoomedSlug == null &&
                    Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity &&
                    lastClickSlug == slug)
                {
                    Zoom(slug);

                    ClearDoubleClick();
                }

                lastClickTime = Time.time;
                lastClickSlug = slug;
            }
        }

        /// <summary>
        /// Records the zoom as the CardZoom modal state with unzoom as its callback and pauses
        /// scrolling; unzoom resumes it, so each Zoom needs one matching unzoom to keep the
        /// scrolling count balanced.
        /// </summary>
        private void Zoom(BaseCardSlug slug)
        {
            BaseEditorCard card = slug.Card;
            EditorCard editorCard = card as EditorCard;

            if (!XDebug.Verify(card != null && zoomedSlug == null))
            {
                return;
            }

            Transform zoomTransform = card.IsPathCard ? ZoomTarget : ZoomTarget;

            card.transform.localPosition = Vector3.zero;

            card.SetGameObjectActive(true);

            DisableScrolling();

            zoomedSlug = slug;

            ModalStates.Instance.Set(ModalState.CardZoom, card, () => unzoom(slug));

            if (editorCard != null)
            {
                editorCard.HideCount();
            }
            slug.Zoom(zoomTransform, null, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, (z, b) => { });
        }

        private void unzoom(BaseCardSlug slug)
        {
            if (slug == null)
            {
                return;
            }

            zoomedSlug = null;
            slug.Unzoom();

            EditorCard editorCard = slug.Card as EditorCard;
            if (editorCard != null)
            {
                editorCard.HideCount();
            }

            EnableScrolling();
        }

        private void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        /// <summary>
        /// Negative infinity makes the time test in OnPointerClick fail at any time.
        /// </summary>
        private void ClearDoubleClick()
        {
            lastClickTime = float.NegativeInfinity;
            lastClickSlug = null;
        }

        public void StopMovement()
        {
            ScrollRect.StopMovement();
        }

        /// <summary>
        /// Only the outermost of nested calls stops the scroll and disables the ScrollRect.
        /// </summary>
        public void DisableScrolling()
        {
            if (scrollingDisabled == 0)
            {
                StopMovement();

                ScrollRect.enabled = false;
            }
            scrollingDisabled++;
        }

        public void EnableScrolling()
        {
            // The Verify check keeps the count from going below zero when calls are unbalanced.
            if (XDebug.Verify(scrollingDisabled > 0))
            {
                scrollingDisabled--;
            }

            if (scrollingDisabled == 0)
            {
                ScrollRect.enabled = true;
            }
        }
    }
}
