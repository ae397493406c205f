using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Linq;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds the cards for draft selection and the zoom position.
    /// </summary>
    public class DraftOptionContainer : MonoBehaviour, IEditorCardContainer
    {
        /// <summary>
        /// The column of in game card targets.
        /// </summary>
        public Transform CardTargets;
        public Transform PathTargets;
        public Transform Entry;
        public Transform Exit;
        public Draft Draft;
        public TypogenicText Instructions;
        public Transform[] DragGuides;

        /// <summary>
        /// Exposes the live option list, so it is empty between the end of a clear and the start of
        /// the next show.
        /// </summary>
        public IEnumerable<BaseEditorCard> Cards => currentOptions;

        public float InteractableZoomSec;
        public float InteractableZoomDz;

        public ScreenSizeCanvasScaler CanvasScaler;

        public float DefaultCardScale;

        private List<BaseEditorCard> currentOptions = new List<BaseEditorCard>();
        private Vector3 cardScale = Vector3.one;
        private Dangly dangly;

        /// <summary>
        /// Starts at negative infinity so the first left click after Show can never count as the
        /// second half of a double click.
        /// </summary>
        private float lastClickTime = float.NegativeInfinity;

        private BaseEditorCard selectedCard;

        /// <summary>
        /// Only one drag runs at a time; drag callbacks for any other card are ignored because they
        /// compare against this field.
        /// </summary>
        private BaseEditorCard sourceDraggingCard; // the card that was the source of the drag
        private BaseEditorCard draggingCard; // a pick card that gets dragged to replace the source

        public bool IsDraggingCard => draggingCard != null;

        /// <summary>
        /// The current scale of the non-path cards.
        /// </summary>
        public Vector3 CardScale => cardScale;

        /// <summary>
        /// No new card visual effects.
        /// </summary>
        public ParticleSystem NewCardVfx => null;

        /// <summary>
        /// Shows the container.
        /// </summary>
        /// <param name="cardGuids">The in game cards to show. All option cards are the same CardType.</param>
        public void Show(List<GUID> cardGuids, uint currentPicks, int concurrentPicks)
        {
            // With no cards or unknown card data, both flags stay false and the generic "pick N
            // cards" text and card targets are used.
            var isPath = false;
            var isPower = false;
            if(XDebug.Verify(cardGuids != null && cardGuids.Count > 0))
            {
                // Only the first card decides the layout, relying on every option in a pick
                // sharing one CardType.
                var card = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuids[0]);
                if(XDebug.Verify(card != null))
                {
                    isPath = (card.type == CardType.Path);
                    isPower = (card.type == CardType.Power);
                }
            }

            // draft instructions, if are-we-path than "pick a left, pick a right..." else "pick x cards"
            if(XDebug.Verify(Instructions != null))
            {
                if(isPath)
                {
                    Instructions.Text = Localization.GetFormatted("DraftPickPath");
                }
                else if(isPower)
                {
                    Instructions.Text = Localization.GetFormatted("DraftPickPower");
                }
                else
                {
                    Instructions.Text = Localization.GetFormatted("DraftPickNCards", concurrentPicks);
                }
            }

            // The zoom candidate and double-click timer are reset before the old cards leave, so a
            // stale card cannot be zoomed or double clicked into the new pick.
            Draft.ZoomCandidate = null;
            lastClickTime = float.NegativeInfinity;
            // The new cards are only built after the old ones have been told to leave, so the two
            // sets never share the targets at once.
            Clear((draft) => StartCoroutine(show(isPath || isPower, cardGuids, currentPicks, concurrentPicks)));
        }

        /// <summary>
        /// Clears the container of the current cards.
        /// </summary>
        public void Clear(Action<Draft> action)
        {
            StartCoroutine(clear(action));
        }

        /// <summary>
        /// Coroutine: fades and flies out every current card, empties the list, then calls the
        /// action with the Draft once the exit animations have had time to run.
        /// </summary>
        private IEnumerator clear(Action<Draft> action)
        {
            // tell the card to disappear, set to non-interactible
            foreach(var card in currentOptions)
            {
                card.SetState(BaseEditorCard.State.Disappear);
                card.SetInteractable(false);
            }
            // Short pause so the disappear state is visible before the cards start moving.
            yield return new WaitForSeconds(0.1f);

            var waitTime = 0.0f;
            if(currentOptions != null && currentOptions.Count > 0)
            {
                // Cards later in the list get smaller delays and durations, so they leave first.
                // With three cards the first starts at 0.15s and arrives at 0.55s, the last starts
                // at 0.05s and arrives at 0.35s.
                var countDown = 0;
                foreach(var card in currentOptions)
                {
                    // A card without an Exit target is not animated or destroyed here; it is only
                    // dropped from the list.
                    if(Exit != null && card != null && card.gameObject != null)
                    {
                        AnimPath.Animate(
                            card.gameObject,
                            new AnimPath.Node[]
                            {
                                new AnimPath.Node(card.transform.position, card.transform.rotation, 0.0f + (currentOptions.Count - countDown) * 0.05f),
                                new AnimPath.Node(Exit.position, Exit.rotation, 0.25f + (currentOptions.Count - countDown) * 0.1f)
                            },
                            () =>
                            {
                                GameObject.Destroy(card.gameObject);
                            }
                            );
                    }
                    countDown++;
                }
                // Waits 0.1s per card, so three cards wait 0.3s; the longest exit animation can
                // take longer than this.
                waitTime = currentOptions.Count * 0.1f;
                // Cleared right away so a Show or SetPicked during the wait sees no stale cards.
                currentOptions.Clear();
            }

            yield return new WaitForSeconds(waitTime);

            if(action != null)
            {
                action(Draft);
            }
        }

        /// <summary>
        /// Returns null when the card has no database entry; callers must check for it.
        /// </summary>
        private BaseEditorCard instantiateCard(GUID cardGuid, Transform parent, bool worldPositionStays)
        {
            var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
            if(!XDebug.Verify(cardData != null))
            {
                return null;
            }

            BaseEditorCard card;

            // Path-style cards use the path prefab, everything else the regular card prefab with
            // its count hidden.
            if(cardData.UsePathCard)
            {
                EditorPathCard cardInstance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard, parent, worldPositionStays);
                card = cardInstance;
                card.ShowLockPlate(false);
            }
            else
            {
                EditorCard cardInstance = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.EditorCard, parent, worldPositionStays);
                card = cardInstance;
                cardInstance.HideCount();

                // Set Favorite Cardback
                if(GlobalSingleton<ClientController>.IsInstantiated)
                {
                    cardInstance.SetupCardback(GlobalSingleton<ClientController>.Instance.FavoriteCardback);
                }
            }

            return card;
        }

        /// <summary>
        /// Coroutine.
        /// </summary>
        private IEnumerator show(bool usePathCards, IEnumerable<GUID> cardGuids, uint currentPicks, int concurrentPicks)
        {
            // Waits the same 0.1s as clear so the entrance starts after the exit has begun.
            yield return new WaitForSeconds(0.1f);

            if(cardGuids != null)
            {
                using (var ii = cardGuids.GetEnumerator())
                {
                    // Both Transforms are enumerated over their child targets. Cards beyond the
                    // number of targets are silently not shown, and spare targets stay empty.
                    var jj = (usePathCards ? PathTargets.GetEnumerator() : CardTargets.GetEnumerator()); // duck type
                    var camera = Camera.main;
                    // Counts only the cards actually shown, so it stays in step with the index in
                    // currentOptions and the picked bit mask.
                    var position = 0;
                    while (ii.MoveNext() && jj.MoveNext())
                    {
                        var target = (jj.Current as Transform).transform;
                        var card = instantiateCard(ii.Current, target, false);

                        if(XDebug.Verify(card != null))
                        {
                            card.SetState(BaseEditorCard.State.Appear);
                            // Parented to its target with zero offset, so the target itself is the
                            // card's home position.
                            card.transform.localPosition = Vector3.zero;
                            card.transform.localScale = CardScale;
                            card.InteractableHighlight.sortingOrder = 1; // show above shadow
                            var active = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(ii.Current);
                            card.info = new EditorCardInfo(ii.Current, 1, true, active);
                            card.Setup(false, true);

                            var editorCard = card as EditorCard;
                            if(editorCard != null)
                            {
                                editorCard.HideCount();
                            }

                            card.container = this;
                            currentOptions.Add(card);
                            // Bit N of currentPicks marks option N as already picked; for example
                            // a mask of 5 greys out options 0 and 2. Only the low 32 positions can
                            // be marked.
                            var picked = ((currentPicks & (1 << position)) != 0);
                            // Applied now so a picked card is greyed from the start, and applied
                            // again when the card lands.
                            setPicked(card, picked);

                            // always disable interaction while animating
                            card.SetInteractable(false);

                            // animate the card
                            if(Entry != null)
                            {
                                card.transform.position = Entry.position;
                                card.transform.rotation = Entry.rotation;
                                // Each card starts 0.1s after the previous one and travels 0.2s
                                // longer. Card 2 starts at 0.2s and lands at 0.65s.
                                AnimPath.Animate(
                                    card.gameObject,
                                    new AnimPath.Node[]
                                    {
                                        new AnimPath.Node(card.transform.position, card.transform.rotation, (position * 0.1f)),
                                        new AnimPath.Node(target.position, target.rotation, 0.25f + (position * 0.2f))
                                    },
                                    () =>
                                    {
                                        card.SetState(BaseEditorCard.State.Idle);
                                        // set it to final picked state AFTER we're at home.
                                        setPicked(card, picked);
                                    }
                                    );
                            }

                            position++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pick the given card, animating it to the draft location.
        /// </summary>
        private void AnimatePick(BaseEditorCard card)
        {
            // Picks still waiting on the network count too, so fast clicks cannot go past
            // ConcurrentPicks before the server answers.
            var numPicks = BitMath.CountSetBits(Draft.CurrentPicks) + Draft.NetworkPendingDraftPickRequests;
            if(Draft.CanPick && (numPicks < Draft.ConcurrentPicks))
            {
                CardTooltipCollection.HideAll();
                card.ShowTooltipCollection(false, false); // explicitly un-hover the card because we're about to destroy it
                card.SetInteractable(false);
                ModalStates.Instance.Clear(ModalState.CardZoom);
                RemoveInteractableHighlight(card);
                // The pick position is the card's index in currentOptions, the same index used by
                // the picked bit mask.
                Draft.AnimatePick(BeginPick(card), currentOptions.FindIndex(ii => ii == card));
                // The lock plate goes on the original card left in the row; the animation uses the
                // clone from BeginPick.
                card.ShowLockPlate(true);
            }
        }

        /// <summary>
        /// Called from the Pick Animation once done.
        /// </summary>
        public void OnAnimatePickFinish(BaseEditorCard card)
        {
            if(XDebug.Verify(card != null))
            {
                GameObject.Destroy(card.gameObject);
            }
        }

        /// <summary>
        /// Picks the given card, also telling the network.
        /// </summary>
        private void Pick(BaseEditorCard card)
        {
            // Used by drag and drop; the dragged clone is destroyed by OnEndDrag, so the original
            // card is what is handed to Draft.Pick.
            RemoveInteractableHighlight(card);
            card.ShowLockPlate(true);
            Draft.Pick(card, currentOptions.FindIndex(ii => ii == card));
        }

        #region IEditorCardContainer
        /// <summary>
        /// Drag and Drop?
        /// </summary>
        public bool IsTouchDrag
        {
            get { return false; }
        }

        public BaseEditorCard LastSelectedCard
        {
            get { return null; }
        }

        /// <summary>
        /// Is there a selected card?
        /// </summary>
        public BaseEditorCard SelectedCard => selectedCard;

        /// <summary>
        /// Get camera/screen scaling factor.
        /// </summary>
        public float GetCanvasScaleFactor()
        {
            // Inverse of the scaler's factor; for example a factor of 2 gives 0.5. Without a
            // scaler it stays at 1.
            var result = 1.0f;
            if(CanvasScaler != null)
            {
                CanvasScaler.UpdateCanvasScaleFactor();
                result = 1.0f / CanvasScaler.CanvasScaleFactor;
            }
            return result;
        }

        /// <summary>
        /// No navigation.
        /// </summary>
        public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
        {
            return null;
        }

        /// <summary>
        /// No navigation.
        /// </summary>
        public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
        {
            return null;
        }

        /// <summary>
        /// All options cards are fully in view.
        /// </summary>
        public bool IsFullyInView(BaseEditorCard card)
        {
            return true;
        }

        /// <summary>
        /// Animates the card.
        /// </summary>
        private void lerpPosition(BaseEditorCard card, Vector3 dest, float time)
        {
            // Reuses one LerpToggleTransform per card so repeated hovers restart the same lerp
            // instead of stacking components.
            var lerpComponent = card.GetComponent<LerpToggleTransform>();
            if(lerpComponent == null)
            {
                lerpComponent = card.gameObject.AddComponent<LerpToggleTransform>();
            }
            lerpComponent.PositionAffected = true;
            // Starts from the current position, so a lerp interrupted halfway continues smoothly
            // from where the card is.
            lerpComponent.PositionOff = card.transform.position;
            lerpComponent.PositionOn = dest;
            lerpComponent.TransitionSec = time;
            // Resets progress to zero so each call plays the full transition towards the new
            // destination.
            lerpComponent.ConversionProportion = 0.0f;
            lerpComponent.IsOn = true;
        }

        /// <summary>
        /// Animates selection.
        /// </summary>
        private void selectAnimate(BaseEditorCard card)
        {
            // push the card forward
            var toCamera = (Camera.main.transform.position - card.transform.parent.position).normalized;
            // Moves from the card's home slot towards the camera by InteractableZoomDz world
            // units, not relative to where the card is now.
            var position = card.transform.parent.position + toCamera * InteractableZoomDz;

            // specific offset amount
            var positioningParams = new CardPositioningParams();
            positioningParams.CardZOffset = -0.5f;
            // Keeps the enlarged card inside the viewport horizontally so edge cards are not cut
            // off.
            position = ViewportClamp.Horizontal(
                position, card.InteractableHighlight.transform.lossyScale, 1.0f, positioningParams.ViewportPaddingX);
            lerpPosition(card, position, InteractableZoomSec);
        }

        /// <summary>
        /// Animates de-selection.
        /// </summary>
        private void unselectAnimate(BaseEditorCard card)
        {
            // pull the card back
            var position = card.transform.parent.TransformPoint(Vector3.zero);
            lerpPosition(card, position, InteractableZoomSec);
        }

        /// <summary>
        /// Mark a given card picked.
        /// </summary>
        private void setPicked(BaseEditorCard card, bool value)
        {
            if(XDebug.Verify(card != null))
            {
                if(value)
                {
                    // Moving to IgnoreRaycast keeps pointer events from reaching a picked card at
                    // all, not just its interaction flag.
                    card.gameObject.layer = Layers.IgnoreRaycast;
                    card.ForceGrayed = true;
                    card.DisableInteractableHighlight();
                    card.SetInteractable(false);
                }
                else
                {
                    // Unpicking puts the card back on the Default layer and lets it respond again.
                    card.gameObject.layer = Layers.Default;
                    card.ForceGrayed = false;
                    card.SetInteractable(true);
                }
            }
        }

        /// <summary>
        /// Sets the flag of cards that were picked, that are to be made un-pickable.
        /// </summary>
        public void SetPicked(uint picked)
        {
            // Only sets picked; bits that are zero never unpick a card already marked.
            XDebug.Log("DraftOptionContainer.SetPicked({0})", picked);
            for(var ii = 0; ii < currentOptions.Count; ++ii)
            {
                // Bit ii matches option ii in currentOptions, the order used when the cards were
                // shown.
                var bit = (picked & (1 << ii));
                if(bit != 0)
                {
                    setPicked(currentOptions[ii], true);
                }
            }
        }

        /// <summary>
        /// Selects the given card. This will show the tool tip and stuff.
        /// </summary>
        private void Select(BaseEditorCard card)
        {
            // While a modal state blocks selection, hover changes are ignored and the current
            // selection stays.
            if(ModalStates.Instance.IsSelectionDisabled())
            {
                return;
            }

            // make sure we actually have something worth selecting
            if(selectedCard != card)
            {
                // The global pointer-down handler is only subscribed while a card is selected, so
                // subscribe and unsubscribe stay paired with the selection going between null and
                // non-null.
                if(selectedCard != null && card == null)
                {
                    GlobalSingleton<InputController>.Instance.OnPointerDown -= OnPointerDown;
                }
                else if(selectedCard == null && card != null)
                {
                    GlobalSingleton<InputController>.Instance.OnPointerDown += OnPointerDown;
                }

                // un-select old card
                if(selectedCard != null)
                {
                    selectedCard.Unfocus();
                    RemoveInteractableHighlight(selectedCard);
                }

                // set new card
                selectedCard = card;

                // show the selected card
                if(selectedCard != null)
                {
                    selectAnimate(selectedCard);

                    selectedCard.Focus();
                    // The zoom adapter is rebuilt for each newly selected card;
                    // RemoveInteractableHighlight clears it again.
                    Draft.ZoomCandidate = new DraftOptionContainerZoomAdapter(
                        this,
                        card,
                        Draft.ZoomTarget.transform,
                        card.transform.parent, // transform local to this container yields incorrect zoom-off results
                        CardScale,
                        zoom => OnCardZoomEnd(zoom)
                    );

                    card.EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
                }
            }
        }

        /// <summary>
        /// Un selects the given card.
        /// </summary>
        private void TryUnselect(BaseEditorCard card)
        {
            if(ModalStates.Instance.IsSelectionDisabled())
            {
                return;
            }

            // Clears the selection even when the leaving card is not the selected one.
            Select(null);

            if(card != null)
            {
                RemoveInteractableHighlight(card);
            }
        }

        /// <summary>
        /// Zoom visibility changed.
        /// </summary>
        public void OnCardZoomEnd(bool zoom)
        {
            // Only leaving zoom reselects; the pointer may now rest on another card than before.
            if(!zoom)
            {
                selectCardUnderPointer();
            }
        }

        /// <summary>
        /// Runs selection logic on the card under the current pointer, after coming out of zoom.
        /// </summary>
        protected void selectCardUnderPointer()
        {
            var editorCard = FramePointerData.Current.GetPointerOverObject<EditorCard>();
            if(editorCard != null)
            {
                var otherCard = editorCard.GetComponent<EditorCard>();
                if((otherCard != null) && (otherCard.container == this))
                {
                    if(SelectedCard == otherCard)
                    {
                        SelectedCard.Focus();
                    }
                    else
                    {
                        Select(otherCard);
                    }
                }
            }
        }

        /// <summary>
        /// When we actually turn our mouse "on" a draft card to "zoom" it (we do that on LMB double click).
        /// </summary>
        public void OnCardZoomBegin()
        {
            CardTooltipCollection.HideAll();
        }

        /// <summary>
        /// Begins the pick animation. Returns a clone to be the one animated.
        /// </summary>
        private BaseEditorCard BeginPick(BaseEditorCard card)
        {
            // Hides tooltips and unfocuses before cloning so the clone does not carry an open
            // tooltip or focus state.
            CardTooltipCollection.HideAll();

            card.Unfocus();
            // The original ignores raycasts during the drag, so the drop target below it can be
            // hit.
            card.gameObject.layer = Layers.IgnoreRaycast;

            var clonedCard = card.Clone();
            clonedCard.ShowTooltipCollection(false, false);
            CcgUtil.SetLayerRecursively(clonedCard.gameObject, Layers.AboveOverlay);
            clonedCard.SetInteractable(false);

            // The clone's lerp component is removed so a hover lerp copied from the original
            // cannot pull the clone back to its slot.
            var lerpToggleTransform = clonedCard.gameObject.GetComponent<LerpToggleTransform>();
            if(lerpToggleTransform != null)
            {
                Destroy(lerpToggleTransform);
            }

            card.ForceGrayed = true;

            return clonedCard;
        }

        /// <summary>
        /// Is selection enabled?
        /// </summary>
        public bool IsSelectionEnabled()
        {
            if(ModalStates.Instance.IsSelectionDisabled())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Begins dragging the given card.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if(!IsSelectionEnabled())
            {
                // Clearing pointerDrag cancels the drag so OnDrag and OnEndDrag are never sent for
                // it.
                eventData.pointerDrag = null;
                return;
            }

            if(eventData.button == PointerEventData.InputButton.Left)
            {
                // RMB is used for rotating the camera. We should only "pick up" the card on LMB.
                CardTooltipCollection.HideAll();
                ModalStates.Instance.Set(ModalState.CardDragging);
                // Any modal change during the drag, such as a zoom, ends the drag through
                // OnModalStatesChangedWhileDragging.
                ModalStates.Instance.Changed += OnModalStatesChangedWhileDragging;

                // just in case
                if(!XDebug.Verify(dangly == null))
                {
                    // A leftover dangly from a drag that did not end cleanly is destroyed before a
                    // new one is made.
                    Destroy(dangly.gameObject);
                }

                // save the original
                draggingCard = BeginPick(card);
                sourceDraggingCard = card;

                // activate the drop region, attach inexpensive polygon collider to each cube of the stack
                Draft.DraftPicksContainer.SetDropTargetActive(true);

                // create dangly, look along the +x
                dangly = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.Dangly, transform, false);
                // Rotates the dangly to look along +Y with its up along -Z.
                dangly.transform.rotation = Quaternion.LookRotation(Vector3.up, new Vector3(0.0f, 0.0f, -1.0f));
                dangly.Init(draggingCard.transform, GlobalSingleton<GameDatabase>.Instance.uiData.EditorDanglyScaler);

                unselectAnimate(card);
            }
            else
            {
                eventData.pointerDrag = null;
            }
        }

        /// <summary>
        /// Updates the visual drag indicator.
        /// </summary>
        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if(sourceDraggingCard == card)
            {
                // keep the dragging card close to the mouse, update TargetingContainer params and color
                if(XDebug.Verify(draggingCard != null))
                {
                    var camera = Camera.main;
                    // Keeps the clone on a plane facing the container at the clone's current
                    // depth, so only its screen position follows the pointer.
                    var plane = new Plane(transform.forward, draggingCard.transform.position);
                    var ray = camera.ScreenPointToRay(new Vector3(eventData.position.x, eventData.position.y));
                    float distance;
                    plane.Raycast(ray, out distance);
                    draggingCard.transform.position = ray.GetPoint(distance);

                    // cards which can refuse drags or otherwise have special behaviors should color their targeting card however they want
                    // draging over the drop region?
                    if(eventData.pointerCurrentRaycast.gameObject == Draft.DraftPicksContainer.DropTarget.gameObject)
                    {
                        draggingCard.EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.CastingHighlightColor);
                    }
                    else
                    {
                        draggingCard.EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to use the given card.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            OnEndDrag(eventData.pointerCurrentRaycast.gameObject, card);
        }

        /// <summary>
        /// Ends the drag from the given card and raycast target.
        /// </summary>
        /// <param name="raycastTarget">the object below the cursor when the drag ended</param>
        /// <param name="card">the card being dragged</param>
        private void OnEndDrag(GameObject raycastTarget, BaseEditorCard card)
        {
            // The modal handler is unsubscribed before the modal state is cleared, so clearing it
            // cannot reenter this method.
            if(sourceDraggingCard == card)
            {
                ModalStates.Instance.Changed -= OnModalStatesChangedWhileDragging;
                ModalStates.Instance.Clear(ModalState.CardDragging);

                // The same pick limit as a right click pick, including requests still pending on
                // the network.
                var numPicks = BitMath.CountSetBits(Draft.CurrentPicks) + Draft.NetworkPendingDraftPickRequests;
                if((raycastTarget == Draft.DraftPicksContainer.DropTarget.gameObject)
                    && Draft.CanPick
                    && (numPicks < Draft.ConcurrentPicks))
                {
                    // pick it
                    Pick(card);
                }
                else // reset the card
                {
                    // A failed drop undoes what BeginPick did to the original card.
                    card.gameObject.layer = Layers.Default;
                    card.ForceGrayed = false;
                    TryUnselect(card);
                }

                // deactivate drop region
                Draft.DraftPicksContainer.SetDropTargetActive(false);

                // destroy scratch card
                Destroy(draggingCard.gameObject);
                draggingCard = null;

                // destroy dangly
                Destroy(dangly.gameObject);
                dangly = null;
                sourceDraggingCard = null;
            }
        }

        /// <summary>
        /// An intterupt has happened while draggig. Try to end the drag.
        /// </summary>
        private void OnModalStatesChangedWhileDragging(object sender, ModalStateChangedArgs args)
        {
            // Passes the card component found on the dangly object as the dragged card; OnEndDrag
            // does nothing unless it matches sourceDraggingCard.
            OnEndDrag((GameObject)null, dangly.gameObject.GetComponent<BaseEditorCard>());
        }

        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // empty
        }

        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            switch (eventData.button)
            {
                case PointerEventData.InputButton.Left:
                    // Two left clicks within DoublePressTimeSensitivity seconds select the card
                    // and zoom it if the candidate allows.
                    if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity)
                    {
                        Select(card);

                        var zoomCandidate = Draft.ZoomCandidate;
                        if (zoomCandidate != null && zoomCandidate.CanBeZoomed())
                            zoomCandidate.Zoom();
                    }
                    // Updated on every left click, so a third fast click also counts as a double
                    // click with the second.
                    lastClickTime = Time.time;
                    break;
                case PointerEventData.InputButton.Right:
                    AnimatePick(card);
                    break;
            }
        }

        /// <summary>
        /// Button was pressed.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            // empty
        }

        /// <summary>
        /// Mouse entered.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            Select(card);
        }

        /// <summary>
        /// Mouse exited.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            TryUnselect(card);
        }

        /// <summary>
        /// Button was released.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
            // empty
        }

        /// <summary>
        /// Mouse wheel.
        /// </summary>
        public void OnScroll(PointerEventData eventData, BaseEditorCard card)
        {
            // empty
        }

        /// <summary>
        /// When the user has pressed a button down. Must have a pointer down and be over a card.
        /// </summary>
        private void OnPointerDown(object sender, EventArgs args)
        {
            // Clicking anywhere other than the selected card's collider unselects it, except while
            // zoomed.
            if(!ModalStates.Instance.IsActive(ModalState.CardZoom) && (selectedCard != null))
            {
                if(FramePointerData.Current.GetMainCameraPhysicsRaycastHit().collider != selectedCard.Collider)
                {
                    TryUnselect(selectedCard);
                }
            }
        }

        /// <summary>
        /// Remove the interactable highlight and all animation.
        /// </summary>
        public void RemoveInteractableHighlight(BaseEditorCard card)
        {
            unselectAnimate(card);
            CardTooltipCollection.HideAll();
            // Without a highlighted card there is nothing to zoom, so the candidate is dropped
            // here.
            Draft.ZoomCandidate = null;

            card.DisableInteractableHighlight();
        }

        /// <summary>
        /// Zoom was completed.
        /// </summary>
        public void OnUnzoomed(BaseEditorCard card)
        { }

        void IEditorCardContainer.Select(BaseEditorCard card)
        { }

        /// <summary>
        /// Not applicable.
        /// </summary>
        public void SetLastSelectedCard(BaseEditorCard card)
        {
            // empty
        }

        /// <summary>
        /// Not applicable.
        /// </summary>
        public void ScrollToTarget(BaseEditorCard card, bool instant)
        {
            // empty
        }

        /// <summary>
        /// On rectangle dimensions change (usually when the back button changes the size).
        /// </summary>
        protected void OnRectTransformDimensionsChange()
        {
            // make sure our card scales remain appropriate to the size of the canvas
            var containerHeight = GetComponent<RectTransform>().rect.height;
            // Card scale follows the container height; for example a DefaultCardScale of 0.002 and
            // a height of 500 give a scale of 1.
            var scale = DefaultCardScale * containerHeight;
            cardScale = new Vector3(scale, scale, scale);
            foreach(var card in currentOptions)
            {
                // Only the current option cards are rescaled; cards already flying out keep their
                // scale.
                card.transform.localScale = CardScale;
            }
        }
        #endregion // IEditorCardContainer
    }
}
