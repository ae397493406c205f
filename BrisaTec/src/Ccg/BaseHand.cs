/*
 * Keeps one player's hand of cards in step between a logical list (the cards the hand owns) and a
 * visual order (the child transforms under the hand, which may include placeholders for animating
 * cards). Cards enter through AddLogical and AddVisual or PutCardInHand, and leave through
 * RemoveLogical and RemoveVisual. Each add or reorder ends in AdjustCardPositions, which asks the
 * subclass's GetPositionInHand where every child belongs. Each frame, Update tracks whether the
 * local viewer may interact, reacts when that changes, and shows tooltips for the front player's
 * selected card after a delay. Cards arriving while the hand's card wheel is active are handed to
 * the wheel instead of being laid out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Caldavo;

namespace BrisaTec.Ccg {

    /// <summary>
    /// Abstract base for hand views; a subclass supplies the layout through GetPositionInHand and
    /// may override the insertion, fan-count and drag hooks.
    /// </summary>
    public abstract class BaseHand : MonoBehaviour, IEnumerable<Card>, IBeginPlayPhaseHandler, IEndPlayPhaseHandler, ISettingsChangeHandler, ICardContainer ,IEventSystemHandler{

        /// <summary>
        /// Null until Init runs, and many members return early or false while it is null, so Init
        /// must be called before the hand is used.
        /// </summary>
        public Player Player { get; private set; }

        public event EventHandler<PointerEventArgs> OnPointerEvent;

        public void Init( Player player ) {
            Player = player;
        }

        /// <summary>
        /// The card selected by the front player, whichever hand it sits in; callers compare it
        /// against this hand with VisualContains or Cards.Contains.
        /// </summary>
        public Card FrontPlayerSelectedCard {
            get { return SelectionController.FrontPlayer == null ? null : SelectionController.FrontPlayer.SelectedObject as Card; }
        }

        /// <summary>
        /// Unlike FrontPlayerSelectedCard, this reads the selection of the player who owns this
        /// hand, and is null when either the player or its controller is missing.
        /// </summary>
        protected Card SelectedCard {
            get { return Player != null && Player.SelectionController != null ? Player.SelectionController.SelectedObject as Card : null; }
        }

        /// <summary>
        /// The logical order of the hand; it can differ from the child order of the transform while
        /// cards animate or are moved by AddVisual before MoveCard runs.
        /// </summary>
        public List<Card> Cards {
            get { return cards; }
        }
        /// <summary>
        /// Index of the card the fan centers on; Select, MoveCard and RemoveVisual move it, and the
        /// hit test starts its search there.
        /// </summary>
        public int FrontCardIdx { get; set; }
        public int Count { get { return Cards.Count; } }
        /// <summary>
        /// Counts every child transform, placeholders included, so it can differ from Count.
        /// </summary>
        public int VisualCount { get { return transform.childCount; } }
        /// <summary>
        /// Multiplies the hand's world scale by the inverse canvas scale from updateHandDimensions;
        /// z stays 1.
        /// </summary>
        public Vector3 CardScale { get { return new Vector3( transform.lossyScale.x * cardscale.x, transform.lossyScale.y * cardscale.y, 1.0f ); } }

        /// <summary>
        /// Returns the global card wheel only when its Source is this hand; the cast to object
        /// forces a reference comparison.
        /// </summary>
        public CardWheel CardWheel {
            get {
                if ( GameController.Instance == null )
                    return null;
                var controller = GameController.Instance.CardWheel;
                if ( controller == null || ( object )controller.Source != this )
                    return null;
                return controller;
            }
        }

        /// <summary>
        /// When true, rotations are built facing the hand's down axis, selected cards keep their
        /// tilt, and tooltips are never shown.
        /// </summary>
        public bool back = false;
        public Canvas Canvas;

        /// <summary>
        /// Indicate whether the Hand is fully visible to LocalPlayer.<br/>
        /// False means LocalPlayer cannot see xrays.
        /// </summary>
        public bool IsVisible() {
            // Replay mode turns on xray, but the player and game-start check that follows still
            // returns false first.
            bool xrayMode = false;

            if ( GameController.Instance.IsReplay )
                xrayMode = true;

            if ( Player == null || !GameController.Instance.IsGameStarted )
                return false;
            // A viewer allowed to see hidden information from this player's index sees the whole
            // hand.
            if ( xrayMode || ( GameController.Instance.LocalPlayer != null && GameController.Instance.LocalPlayer.CanSeeHiddenInfoFrom( Player.Index ) ) )
                return true;
            if ( GameController.Instance != null ) {
                if ( GameRecorder.IsReplay ) {
                    return true;
                } else if ( Player.IsHandRevealed ) {
                    return true;
                } else if ( GameRecorder.IsSpectator ) {
                    return false;
                } else if ( GameRecorder.IsLive ) {
                    // In a live game only the front player sees its own hand; spectators are
                    // refused before this branch and revealed hands are accepted before it.
                    if ( Player.IsFrontPlayer )
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only for a started game with a player and no blocking modal state, and then only
        /// when the hand, or at least one card in it, is visible.
        /// </summary>
        public bool IsInteractionAllowed {
            get {
                if ( !GameController.IsInstantiated
                     || !GameController.Instance.SGame.IsGameStarted
                     || Player == null )
                    return false; // disallow interaction with unstarted game.

                // Any of these modal states means another interaction owns the pointer, so the
                // hand ignores input until it ends.
                if ( ModalStates.Instance.IsActive( ModalState.CreatureDragging ) 
                     || ModalStates.Instance.IsActive( ModalState.CreatureActionMenu ) 
                     || ModalStates.Instance.IsActive( ModalState.CardWheel )
                     || ModalStates.Instance.IsActive( ModalState.CardWheelModal ) 
                     || ModalStates.Instance.IsActive( ModalState.TriggeredActivateTargeting ) 
                     || ModalStates.Instance.IsActive( ModalState.CreatureActivateAbilityTargeting ) 
                     || ModalStates.Instance.IsActive( ModalState.PlayerModifierActivateTargeting ) 
                     || ModalStates.Instance.IsActive( ModalState.PowerActivateTargeting ) ) {
                    return false;
                }
                if ( IsVisible() )
                    return true;
                // Check for individual card invisibility _after_ we
                // test whether we can see the entire hand.
                foreach ( Card card in Cards ) {
                    if ( card.IsVisible )
                        return true;
                }
                    
                return false;
            }
        }

        /// <summary>
        /// The value from the previous frame, compared in Update to detect a change.
        /// </summary>
        private bool lastIsInteractionAllowed = false;

        /// <summary>
        /// Subclasses may want to override this to trigger custom
        /// animation/position adjustments.
        /// </summary>
        /// <param name="wasInteractionAllowed"></param>
        protected virtual void OnIsInteractionAllowedChanged(bool wasInteractionAllowed) {
            // The argument is the previous value, so the drag is cancelled and the fan relaid out,
            // not instantly, only on a change from allowed to disallowed; highlights are refreshed
            // on any change.
            if ( wasInteractionAllowed && !IsInteractionAllowed ) {
                CancelDragCard();
                if ( FrontPlayerSelectedCard != null )
                    AdjustCardPositions( false );
            }

            UpdateCastableHighlights();
        }

        public void Show( bool visible ) {
            gameObject.SetActive( visible );
        }

        /// <summary>
        /// Interaction must also come from a local human player, not an AI.
        /// </summary>
        public bool IsPlayable {
            get { return IsInteractionAllowed && Player.IsLocal && !Player.IsAi; }
        }

        /// <summary>
        /// True only when the raycast hits include the hand and the topmost object under the
        /// pointer is either nothing or the hand itself.
        /// </summary>
        public bool IsPointerInside() {
            var results = FramePointerData.Current.GetRaycastResults();

            bool containsButton = results.ContainsGameObject( gameObject );

            // Don't trigger references if the pointer is over a tooltip
            // which is over our hand
            GameObject overGo = FramePointerData.Current.GetPointerOverGameObject();
            bool overOtherButton = overGo != null && overGo.gameObject != gameObject;
        
            return containsButton && !overOtherButton;
        }

        public bool PointerCaptured { get; protected set; }

        protected RectTransform rectTransform;
        protected Vector3 cardscale;
        protected float cardwidth;
        /// <summary>
        /// Time of the last selection in this hand; the tooltip delay counts from it, and Unselect
        /// sets it to positive infinity so no tooltip can appear.
        /// </summary>
        protected float SelectedCardStart;
        /// <summary>
        /// Set by SelectNext so a subclass can tell keyboard or stepped selection from pointer
        /// selection.
        /// </summary>
        protected bool manualSelection;

        protected virtual void Start() {
            // The rect transform is read every frame by updateHandDimensions, so Start must run
            // before Update does anything.
            rectTransform = GetComponent<RectTransform>();
            SetBackgroundColor( GameDatabase.Instance.uiData.HandBackgroundColor );
        }

        protected virtual void OnDestroy() {}

        /// <summary>
        /// Last measured rect; a change in it triggers an instant relayout.
        /// </summary>
        protected Rect handRect;


        // Return the position in the hand of card i.
        // Also updates various state.
        public abstract void GetPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca, bool selected, bool revealed);

        public void Update() {
            if ( !GameController.IsGameValid )
                return;

            // Dimensions are refreshed before the focus and zoom checks, so the layout follows
            // resizes even while the window is unfocused or a card is zoomed.
            updateHandDimensions();

            if ( !UnityEngine.Application.isFocused ) {
                return;
            }

            // No interaction updates while zoom is active
            if ( ModalStates.Instance.IsActive( ModalState.CardZoom ) ) {
                return;
            }

            // The change check runs before the early return below, so a change to disallowed is
            // seen too.
            if ( lastIsInteractionAllowed != IsInteractionAllowed ) {
                OnIsInteractionAllowedChanged( lastIsInteractionAllowed );
            }
            // Stored after the change handler so the handler sees the old value as its argument.
            lastIsInteractionAllowed = IsInteractionAllowed;

            if ( !IsInteractionAllowed )
                return;

            // Tooltips run only while interaction is allowed this frame.
            UpdateTooltips();
        }

        protected void UpdateTooltips() {
            Card card = FrontPlayerSelectedCard;
            // SelectedCardStart plus TooltipDelay gates the display, e.g. a card selected at time
            // 10.0 with a 0.5 delay shows its tooltips only after 10.5, and only once the card has
            // stopped moving.
            if ( card != null
                 && !card.TriedToShowTooltipsButHadNone
                 && !card.IsTooltipCollectionShown
                 && VisualContains( card ) // make sure we're the FrontPlayerSelectedCard from our view
                 && isAtDesiredPosition( card ) // and that it's really there (not just our local view)
                 && !card.Dragging
                 && !back
                 && card.IsVisible
                 && Time.time > SelectedCardStart + GameDatabase.Instance.uiData.TooltipDelay
            ) {
                card.ShowTooltipCollection( card.IsZoomed );
            }
        }

        public virtual void SetSelectionDelay( float delay ) {
        }

        /// <summary>
        /// Compares the card's current transform with the slot its visual container computes, so
        /// tooltips wait until any slide into place has finished.
        /// </summary>
        private bool isAtDesiredPosition( Card card ) {
            Vector3 pos;
            Quaternion rot;
            Vector3 sca;
            card.VisualContainer.GetCardPosition( card, out pos, out rot, out sca);
            return card.transform.position == pos && card.transform.rotation == rot && card.transform.localScale == sca;
        }

        /// <summary>
        /// The select action goes through the game performer, which may refuse it; the result is
        /// read back from the controller, not assumed.
        /// </summary>
        protected bool trySelect( SelectionController controller, Card card ) {
            GamePerformer.Instance.Perform( new HandCardSelect( controller.Player, card, true ), true );
            return controller.IsSelected( card );
        }

        protected virtual bool canUnselect( Card card ) {
            if ( card == null )
                return false;
            // A card may only be unselected while it is settled in this hand: not dragging,
            // zooming, zoomed, casting or waiting to cast, and placed here both as visual
            // container and as a child index.
            return !card.Dragging && !card.Zooming && !card.Zoomed && !card.Casting && !card.PendingCast && card.VisualContainer == this && GetVisualIndexInHand( card ) >= 0;
        }

        protected void tryUnselect() {
            // Returns without effect when there is no valid game or front player, and when the
            // front player's selected card fails canUnselect, including when nothing is selected.
            if ( !GameController.IsGameValid || SelectionController.FrontPlayer == null ) {
                return;
            }
            Card card = FrontPlayerSelectedCard;
            if ( !canUnselect( card ) )
                return;
            unselect( SelectionController.FrontPlayer, card );
        }

        protected void unselect( SelectionController controller, Card card ) {
            GamePerformer.Instance.Perform( new HandCardSelect( controller.Player, card, false ), true );
        }

        // Get the card in the given logical index.
        public Card GetLogicalCard( int index ) {
            // Indexes the logical list directly, so an out-of-range index throws.
            return Cards[index];
        }

        // Get the card in the given visual index.
        // Has to check for the placeholder of an animating card,
        // which is by default a child.
        public Card GetVisualCard( int index ) {
            // Out-of-range indices are reported through XDebug and yield null rather than
            // throwing.
            if ( !XDebug.Verify( index >= 0 && index < VisualCount, "Invalid card index:{0}  max:{1}", index, VisualCount - 1 ) )
                return null;
            var t = transform.GetChild( index );
            Card card = t.GetComponent<Card>();
            if ( card != null )
                return card;
            // A child that is not a card may be the placeholder holding a slot for an animating
            // card; the card it stands for is returned in that case.
            Placeholder placeholder = t.GetComponent<Placeholder>();
            if ( placeholder != null ) {
                return placeholder.card as Card;
            }
            return null;
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public IEnumerator<Card> GetEnumerator() {
            return Cards.GetEnumerator();
        }

        public Transform PlaceholderParent {
            get { return transform; }
        }

        /// <summary>
        /// Returns -1 when the card is not in the logical list; a non-Card argument is also
        /// reported through XDebug.
        /// </summary>
        public int LogicalIndex( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null ) )
                return -1;
            int index = Cards.IndexOf( card );
            if ( index < 0 ) {
                return -1;
            }
            return index;
        }

        /// <summary>
        /// Scans the child transforms for a Card component; placeholder children never match, so a
        /// card still animating toward its slot is not found here.
        /// </summary>
        public int VisualIndex( BaseCard baseCard ) {
            if ( baseCard == null )
                return -1;
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null ) )
                return -1;
            for ( int i = 0; i < transform.childCount; ++i ) {
                if ( transform.GetChild( i ).GetComponent<Card>() == card )
                    return i;
            }
            return -1;
        }

        public bool LogicalContains( Card card ) {
            return LogicalIndex( card ) != -1;
        }

        public bool VisualContains( Card card ) {
            return VisualIndex( card ) != -1;
        }


        // Return null if the IID is not an object in this hand.
        public Card GetCardInHand( IID iid ) {
            if ( !GameController.IsInstantiated ) {
                return null;
            }
            Card card = GameController.Instance.TryGetObject<Card>( iid );
            if ( card != null && card.transform.parent == transform )
                return card;
            return null;
        }

        /// <summary>
        /// Reads the sibling index from the card's current parent without checking it, so the
        /// result only places the card in this hand when the card is a child of this hand;
        /// canUnselect pairs it with a VisualContainer check for that reason.
        /// </summary>
        public int GetVisualIndexInHand( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null ) )
                return -1;
            return card.transform.GetSiblingIndex();
        }

        public int GetLogicalIndexInHand( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null ) )
                return -1;
            return Cards.IndexOf( card );
        }

        public void AddLogical( BaseCard baseCard ) {
            Card card = baseCard as Card;
            // The card must already name this hand as its logical container; duplicates are
            // ignored, and the hand button count is refreshed either way.
            if ( !XDebug.Verify( card != null && card.LogicalContainer == this ) )
                return;
            if ( !Cards.Contains( card ) )
                Cards.Add( card );

            if ( Player != null && Player.HandButton != null )
                Player.HandButton.UpdateCount( Count );
        }

        /// <summary>
        /// MoveCard returns false when no reordering happened, e.g. the card already sits at the
        /// index, and only then is a separate relayout needed; MoveCard relays out itself
        /// otherwise.
        /// </summary>
        protected virtual void onAddVisual( Card card, int index ) {
            if ( !MoveCard( card, index ) ) // sets hand to front card idx index
                AdjustCardPositions();
            if ( Player != null && Player.ManaBar != null )
                Player.ManaBar.OnAddCardToHand();
        }
        /// <summary>
        /// The logical side must already point at this hand, since the check requires
        /// LogicalContainer == this.
        /// </summary>
        public void AddVisual( BaseCard baseCard, int index ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null && card.LogicalContainer == this ) )
                return;
            // Parenting and sibling order are set before the wheel check, so even a card diverted
            // to the wheel is first placed under this hand.
            card.transform.SetParent( transform );
            card.transform.SetSiblingIndex( index );
            card.SetLayer( Layers.Default );
            card.UpdateCastableHighlight();

       
            if ( divertToCardWheel( card ) )
                return;

            onAddVisual( card, index );
        }

        public void RemoveLogical( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null && card.LogicalContainer == this ) )
                return;
            if ( !XDebug.Verify( Cards.Contains( card ) ) )
                return;
            Cards.Remove( card );
            // A card leaving the hand is also dropped from the wheel if it was shown there.
            if ( card.IsInCardWheel() )
                GameController.Instance.CardWheel.RemoveCard( card );

            if ( Player != null && Player.HandButton != null )
                Player.HandButton.UpdateCount( Count );
        }

        public void RemoveVisual( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null && card.VisualContainer == this ) )
                return;
            if ( !XDebug.Verify( card.transform.parent == transform, "Card {0}'s parent transform is {1}. Expected {2}", card, card.transform.parent, this ) )
                return;
            // Keeps the front index from pointing past the last logical card: with Count 3 and
            // FrontCardIdx 3 it becomes 2; any other removal leaves it alone.
            if ( card.transform.GetSiblingIndex() == FrontCardIdx ) {
                FrontCardIdx = FrontCardIdx >= Count ? FrontCardIdx - 1 : FrontCardIdx;
            }
            // Detached from the hand before the relayout so the remaining cards close the gap.
            card.transform.SetParent( null );
            AdjustCardPositions();
            // Mana glows belong to the front selected card, so they are cleared when that card
            // leaves.
            if ( card == FrontPlayerSelectedCard )
                Player.ManaBar.ClearGlows();
        }

        public void Unzoom( BaseCard baseCard ) {
            Card card = baseCard as Card;
            if ( XDebug.Verify( card != null ) )
                card.Unzoom( CardState.IdleInHand, Layers.Default, false, ()=>{
                    if ( card.IsInHand )
                        card.UpdateCastableHighlight();
                } );
        }

        /// <summary>
        /// Clearing the container through the zoom-aware setter hands removal to the card, then the
        /// rest of the hand is relaid out; Remove reports a missing card through XDebug, while
        /// TryRemove skips it silently.
        /// </summary>
        public void Remove( Card card ) {
            if ( XDebug.Verify( Cards.Contains( card ) ) ) {
                card.SetContainerZoomAware( null, 0 );
                AdjustCardPositions();
            }
        }
        // Tests for containment first
        public void TryRemove( Card card ) {
            if ( Cards.Contains( card ) ) {
                card.SetContainerZoomAware( null, 0 );
                AdjustCardPositions();
            }
        }

        protected void updateHandDimensions() {
            var dims = rectTransform.rect;
            // A negative height from the local-to-global transformation is folded to positive so
            // the rect comparison below is stable.
            dims.height = XMath.Abs( dims.height ); // no negative heights on local to global transformation
            if ( dims == handRect )
                return;

            handRect = dims;
            if ( Canvas != null ) {
                var s = Canvas.transform.localScale;
                // Cards are scaled by the inverse of the canvas scale, e.g. a canvas scale of 0.01
                // gives a card scale of 100, cancelling the canvas shrink.
                cardscale = new Vector3( 1.0f / s.x, 1.0f / s.y, 1.0f / s.z );
                cardwidth = cardscale.x;
            } else {
                cardscale = Vector3.one;
                cardwidth = 1.0f;
            }
            AdjustCardPositions( true );
        }

        // Causes a hand refresh
        public void OnSettingsChange() {
            AdjustCardPositions( true );
            UpdateCastableHighlights();
        }

        private delegate void DoCardFunc( Card card );
        private delegate void DoPlaceholderFunc( Placeholder placeholder );

        /// <summary>
        /// Visits each child in sibling order; children with a Card get doFunc, and the rest are
        /// checked for a Placeholder only when placeholderFunc is given.
        /// </summary>
        private void ForEachVisualCard( DoCardFunc doFunc, DoPlaceholderFunc placeholderFunc = null ) {
            foreach ( Transform child in transform ) {
                Card card = child.GetComponent<Card>();
                if ( card != null ) {
                    doFunc( card );
                    continue;
                }
                if ( placeholderFunc != null ) {
                    Placeholder placeholder = child.GetComponent<Placeholder>();
                    if ( placeholder != null ) {
                        placeholderFunc( placeholder );
                    }
                }
            }
        }

        /// <summary>
        /// Null entries in the logical list are skipped.
        /// </summary>
        private void ForEachLogicalCard( DoCardFunc doFunc ) {
            foreach ( Card card in Cards ) {
                if ( card != null ) {
                    doFunc( card );
                }
            }
        }

        public void UpdateCastableHighlights() {
            ForEachLogicalCard( ( card ) => { card.UpdateCastableHighlight(); } );
        }

        public void UpdateBurnButtons() {
            ForEachLogicalCard( ( card ) => { card.UpdateBurnButton(); } );
        }

        /// <summary>
        /// Burn buttons and highlights depend on the phase, so both are refreshed at its start and
        /// end.
        /// </summary>
        public void OnBeginPlayPhase( bool resume ) {
            UpdateBurnButtons();
            UpdateCastableHighlights();
        }

        public void OnEndPlayPhase() {
            UpdateBurnButtons();
            UpdateCastableHighlights();
        }

        // Called when a card is added to or resorted within the hand to
        // determine what its adjusted hand index should be.
        protected virtual int adjustIndexForInsertion(int index) { return index; }

        protected Quaternion getCardRotation( bool selected, bool revealed,  float angle, float dir ) {
            // A card is drawn face up when the whole hand is visible to the viewer or the card
            // itself is revealed.
            bool flipped = IsVisible() || revealed;
            Quaternion q = Quaternion.LookRotation( back ? transform.forward : transform.forward, back ? -transform.up : transform.up );
            // A selected face-up card loses its fan tilt so it stands straight; a face-down card
            // has its tilt mirrored because it is turned 180 degrees around y.
            if ( selected && !back ) {
                angle = 0.0f;
                dir = 0.0f;
            } else if ( !flipped ) {
                angle = -angle;
                dir = -dir;
            }
            // The z angle is the fan angle in degrees minus 90 per unit of dir, e.g. angle 0.1 rad
            // with dir 0 gives about 5.73 degrees.
            Quaternion adjust = Quaternion.Euler( 0.0f, flipped ? 0 : 180, (angle * Mathf.Rad2Deg) - 90.0f * dir );
            // The adjustment is applied only when the quaternion is valid; otherwise the base
            // rotation is returned unchanged.
            if ( adjust.IsValid() )
                q = q * adjust;
            return q;
        }

        public void PresentDrawCardFromWheel( IID cardIid, uint revealed, uint revealedStealth, Presentation presentation, float initialDelay ) {
            if ( presentation.IsActive == false )
                return;

            // Written by the first sequenced step and read by the second, so both lambdas share
            // this captured value.
            int visualPosition = 0;

            var uidata = GameDatabase.Instance.uiData;
            // The flight lasts from the end of the draw zoom to the full draw zoom time.
            float animLength = uidata.DrawZoomTime - uidata.DrawZoomEnd;
            // First step, on the card's position channel at initialDelay: make the owner's hand
            // the logical container, reveal, start the draw, track the card and fly it to a new
            // placeholder.
            presentation.Sequence( cardIid, PresentationChannel.Position, initialDelay, animLength, () => {
                Card card = GameController.Instance.GetObject<Card>( cardIid );
                if ( XDebug.Verify( card != null ) ) {
                    AnimPath.Cancel( card.gameObject, true );
                    if ( GameDatabase.Instance.prefabs.CardDrawFromWheel != null ) {
                        var fxp = new FxParams() {
                            Source = new FxEntity( card )
                        };
                        FxRoot.PlayFromPrefab( GameDatabase.Instance.prefabs.CardDrawFromWheel, fxp, null );
                    }

                    var player = card.Owner;
                    // Captured before the placeholder is created, so it is the child count without
                    // the placeholder, which puts the card at the end of the visual order.
                    visualPosition = player.Hand.VisualCount;
                    card.SetLogicalContainer( player.Hand );

                    card.SetReveal( revealed, revealedStealth, true, null );
                    card.BeginDraw();

                    GameController.TrackCard( player.Index, player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, revealed: card.RevealedAndRevealedStealthFlags, zone: CardTracker.TrackedZone.Hand );

                    var placeholder = card.CreatePlaceholder( player.Hand );

                    AnimPath.Node[] nodedraws = {
                            new AnimPath.Node( placeholder.transform, animLength, AnimPath.FieldFlags.Position | AnimPath.FieldFlags.Rotation )
                        };

                    AnimPath.Animate( card.gameObject, nodedraws, null, AnimPath.PathFlags.Default );
                }
            } );

            // Second step, zero length, runs right after the flight ends: swap the placeholder for
            // the real card at the remembered index and leave the drawing state.
            presentation.Sequence( cardIid, PresentationChannel.Position, initialDelay + animLength, 0f, () => {
                Card card = GameController.Instance.GetObject<Card>( cardIid );
                if ( XDebug.Verify( card != null ) ) {
                    card.DestroyPlaceholder();
                    card.SetVisualContainer( card.Owner.Hand, visualPosition );
                    card.GoIdleAfterDraw();
                }
            } );
        }

        private bool divertToCardWheel(Card card) {
            var cardWheel = CardWheel;
            // Diverts only when the wheel belongs to this hand and is active; the card scale is
            // set before the wheel takes the card.
            if ( cardWheel != null && cardWheel.IsActive ) {
                card.transform.localScale = cardscale;
                if ( cardWheel.AddCard( card ) ) {
                    AnimPath animPath = card.GetComponent<AnimPath>();

                    if ( animPath != null ) {
                        // The sound is timed to land slightly before the card's path finishes,
                        // e.g. a finish time of 0.3 plays it at 0.25, and a finish time under 0.05
                        // plays it at once.
                        float soundDelay = Mathf.Max( 0, animPath.FinishTime - 0.05f );
                        AudioData.Instance.GameplayCardToHand?.Play( card.transform, -1, 1, soundDelay );
                    }

                    // True only when the wheel accepted the card; a refusal falls through to the
                    // normal hand layout.
                    return true;
                }
            }

            return false;
        }


        public void PutCardInHand(Card card, float animLength)
        {
            // If there's targeting in progress, remove the arrows. This can
            // happen if an opponent counters the card, so don't proceed.
            TargetingController.Instance.CancelCastingArrows(card.Iid);

            // It's likely that burn/nobrain states changed, so refresh.
            card.UpdateBurnButton();

            // Tell the card about the new object
            if ( card.SetContainerZoomAware(this, Count) ) {
                // When the zoom-aware setter reports true, the rest of the placement is skipped,
                // including the position, animation and tracking below.
                return;
            }

            card.ShowCard( 1.0f, false );

            if ( divertToCardWheel( card ) )
                return;

            Vector3 pos;
            Quaternion rot;
            Vector3 scale;
            GetCardPosition( card, out pos, out rot, out scale );
            // A positive length animates the card into its slot; zero or less snaps it there and
            // ends the draw state at once.
            if ( animLength > 0 ) {
                if (Player.Index == GameController.Instance.FrontPlayerIdx) {
                    card.Draw( new AnimPath.Node( pos, rot, scale, animLength ) );
                }
                else {
                    card.Draw( new AnimPath.Node( pos, rot, scale, animLength ) );
                }

            } else {
                card.SetPosition(pos);
                card.transform.rotation = rot;
                card.transform.localScale = scale;
                card.GoIdleAfterDraw();
            }

            // The card is tracked under its owner's index and this hand's player index, which may
            // differ.
            GameController.TrackCard( card.Owner.Index, Player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, revealed: card.RevealedAndRevealedStealthFlags, zone: CardTracker.TrackedZone.Hand );
        }

        public bool MoveCard( Card card, int insertionIndex ) {
            if ( Cards.Contains( card ) ) {
                // An index outside the list is reported and clamped to the range 0 to Count.
                if ( !XDebug.Verify( insertionIndex >= 0 && insertionIndex < Cards.Count ) )
                    insertionIndex = Mathf.Clamp( insertionIndex, 0, Cards.Count );
                int currentIdx = Cards.IndexOf( card );
                if ( currentIdx != insertionIndex ) {
                    // Sibling order and logical order are moved together so both views keep the
                    // same index; the card is then unselected and the front index follows it.
                    card.transform.SetSiblingIndex( insertionIndex );
                    Cards.Move( currentIdx, insertionIndex );
                    unselect( Player.SelectionController, card );
                    FrontCardIdx = Cards.IndexOf( card );
                    AdjustCardPositions();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Number of cards the fan spreads over; subclasses may override it.
        /// </summary>
        protected virtual int getCardFanCount() {
            return cards.Count;
        }

        protected Card getCardFromIntersectionXY(Vector3 screenPos) {
            // Searches outward from the front card, alternating left and right, so the card on top
            // wins where cards overlap, e.g. FrontCardIdx 2 with 5 cards tests 2, 3, 1, 4, 0;
            // cards still drawing are skipped.
            int low = FrontCardIdx;
            for ( int high = low + 1; low >= 0 || high < VisualCount; --low, ++high ) {
                if ( low >= 0 && low < VisualCount ) {
                    var card = GetVisualCard( low );
                    if ( card != null && !card.Drawing && card.ScreenPositionIsInside( screenPos ) ) {
                        return card;
                    }
                }
                if ( high < VisualCount ) {
                    var card = GetVisualCard( high );
                    if ( card != null && !card.Drawing && card.ScreenPositionIsInside( screenPos ) ) {
                        return card;
                    }
                }
            }
            return null;
        }

        protected Vector2 getLocalPointerPosition(Vector3 position) {
            // Converts a screen point into the hand's local rect space using the main camera; the
            // success flag of the conversion is not checked.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, position, Camera.main, out Vector2 localPoint);
            return localPoint;
        }

        void ICardContainer.Select( BaseCard baseCard, SelectionController selector ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null ) )
                return;
            // Starts the tooltip delay for the newly selected card.
            SelectedCardStart = Time.time;

            // A local selector moves the fan's focus to the card and shows mana glows when the
            // card is revealed to this hand's player.
            if ( selector != null && selector.Player.IsLocal ) {
                AudioData.Instance.GameplayCardHoverOn?.Play( card.transform.position );
                if ( XDebug.Verify( Cards.Contains( card ) ) ) {
                    FrontCardIdx = Cards.IndexOf( card );
                    AdjustCardPositions();
                }
                if ( card.IsRevealed( Player ) ) {
                    Player.ManaBar.InitGlows( card );
                }
            } else {
                // For any other selector the fan follows the card only when the front player's own
                // selection is not in this hand, so a local hover keeps priority.
                Card frontCard = SelectionController.FrontPlayer.SelectedObject as Card;
                if ( !Cards.Contains( frontCard ) ) {
                    FrontCardIdx = Cards.IndexOf( card );
                    AdjustCardPositions();
                }
            }
        }

        public void Unselect( BaseCard baseCard, SelectionController selector ) {
            Card card = baseCard as Card;
            if ( !XDebug.Verify( card != null ) )
                return;

            // The hover-off sound is skipped when the selection is moving to another card in this
            // hand, so sliding across cards plays no off sound.
            Card frontCard = Player.SelectionController.PendingSelectObject as Card;
            if ( frontCard == null || frontCard.VisualContainer != this )
                AudioData.Instance.GameplayCardHoverOff?.Play( card.transform.position );
            card.ShowTooltips( false, false );
            Player.ManaBar.ClearGlows( );
            AdjustCardPositions( false );
            // Positive infinity keeps UpdateTooltips from firing until the next Select sets a real
            // time.
            SelectedCardStart = float.PositiveInfinity;
        }

        public bool SelectNext( int dir ) {
            var sel = FrontPlayerSelectedCard;
            int newIdx = -1;
            if ( sel != null ) {
                // Steps dir places from the current card's visual index; with nothing selected,
                // dir of zero or less starts at the first card and a positive dir at the last.
                newIdx = GetVisualIndexInHand( sel ) + dir;
            } else {
                if ( VisualCount > 0 )
                    newIdx = dir <= 0 ? 0 : VisualCount - 1;
            }
            if ( newIdx >= 0 && newIdx < VisualCount ) {
                var card = GetVisualCard( newIdx );
                if ( card != null ) {
                    manualSelection = true;
                    // Returns true only if the select action actually took; an index outside the
                    // hand returns false.
                    if ( trySelect( SelectionController.FrontPlayer, card ) )
                        return true;
                }
            }
            return false;
        }

        public void GetCardPosition( BaseCard baseCard, out Vector3 pos, out Quaternion rot, out Vector3 sca ) {
            int index = -1;
            bool revealed = true;
            bool selected = false;
            var card = baseCard as Card;
            if ( XDebug.Verify( card != null ) ) {
                index = GetVisualIndexInHand( card );
                // A card only rises as selected while interaction is allowed and it is the front
                // player's choice.
                if ( IsInteractionAllowed )
                    selected = ( card == FrontPlayerSelectedCard );
                // Animations rely on this to ensure a card sliding into
                // place when an opponent plays an invisible card does not
                // "raise" too.
                if ( Player != null && Player.IsBackPlayer && card == SelectedCard )
                    selected = true;
                // Face-up state follows the card's own visibility; a non-Card argument keeps index
                // -1 and revealed true.
                revealed = card.IsVisible;
            }
            GetPositionInHand( index, out pos, out rot, out sca, selected, revealed );
        }

        public void GetCardPosition( Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca ) {
            // The logical index is the default, but a placeholder parented under this hand uses
            // its sibling index instead; placeholders are never laid out as selected.
            int index = GetLogicalIndexInHand( placeholder.card );
            if ( placeholder.transform.parent == transform ) {
                index = placeholder.transform.GetSiblingIndex();
            }
            bool revealed = true;
            Card card = placeholder.card as Card;
            if ( card != null ) {
                revealed = card.IsVisible;
            }
            GetPositionInHand( index, out pos, out rot, out sca, false, revealed: revealed );
        }

        private void AdjustPlaceholderPosition( Placeholder placeholder ) {
            // Only placeholders whose card belongs logically to this hand are positioned; others
            // keep their transforms.
            if ( placeholder.card != null && placeholder.card.LogicalContainer == this ) {
                Vector3 pos;
                Quaternion rot;
                Vector3 sca;
                GetCardPosition( placeholder, out pos, out rot, out sca );
                placeholder.transform.position = pos;
                placeholder.transform.rotation = rot;
                placeholder.transform.localScale = sca;
            }
        }
       
        public virtual void AdjustCardPositions( bool instant = false ) {

            // Every child card refreshes its hidden state, but only cards whose logical container
            // is this hand and that allow adjustment are moved to their slots.
            ForEachVisualCard( ( card ) => {
                card.UpdateHidden();
                if ( card.LogicalContainer == this && card.CanAdjust ) {
                    Vector3 pos;
                    Quaternion rot;
                    Vector3 sca;
                    GetCardPosition( card, out pos, out rot, out sca );
                    bool selected = Player.SelectionController.IsSelected( card );
                    card.Adjust( pos, rot, sca, instant, selected );
                }
            }, ( placeholder ) => {
                AdjustPlaceholderPosition( placeholder );
            } );
        }

        public void SetBackgroundColor( Color color ) {
            // Assumes a TouchableGraphic on the same object; Start calls this with the configured
            // hand background color.
            transform.GetComponent<TouchableGraphic>().color = color;
        }

        public void UnzoomToHand( Card card ) {
            if ( !GameController.IsGameValid || SelectionController.FrontPlayer == null) {
                return;
            }
            
            // The zoomed card stays selected if the pointer is still over the hand and is
            // unselected otherwise.
            if ( !IsPointerInside() ) {
                unselect( SelectionController.FrontPlayer, card );
            }
        }

        protected void raiseOnPointerEvent( PointerEventArgs args ) {
            OnPointerEvent?.Invoke( this, args );
        }

        /// <summary>
        /// Base hands have no drag state; subclasses override this, and it runs when interaction
        /// becomes disallowed.
        /// </summary>
        public virtual void CancelDragCard() { }

        /// <summary>
        /// The logical list behind Cards, shared with subclasses.
        /// </summary>
        protected List<Card> cards = new List<Card>();

        public void RefreshCardText() {
            foreach ( var card in cards ) {
                // Cards waiting to be cast keep their current text.
                if ( !card.PendingCast )
                    card.RefreshCardText();
            }
        }

        public override string ToString() {
            return string.Format( "Hand(Player:{0}, Count: {1})", Player.Index, Count );
        }

        /// <summary>
        /// Returns false only on a count mismatch; missing or duplicate cards are reported through
        /// XDebug but still return true.
        /// </summary>
        public bool Validate( SPlayer splayer ) {
            if ( !XDebug.Verify( splayer.hand.Count == Count, "Player {0} Hand mismatch (Presentation:{1}  SGame:{2})", splayer.Desc, Count, splayer.hand.Count ) )
                return false;
            Dictionary<IID, SCard> scards = new Dictionary<IID, SCard>();
            foreach ( var scard in splayer.hand ) {
                XDebug.Verify( !scards.ContainsKey( scard.Iid ), "Duplicate card in Hand:{0} IID:{1}", splayer.Desc, scard.Iid );
                scards.Add( scard.Iid, scard );
            }
            // Both directions are checked, so a card present on both sides is validated twice,
            // once from each loop.
            Dictionary<IID, Card> presentationCards = new Dictionary<IID, Card>();
            foreach ( var card in Cards ) {
                XDebug.Verify( !presentationCards.ContainsKey( card.Iid ), "Duplicate card in Hand:{0} IID:{1}", Player.Desc, card.Iid );
                if ( XDebug.Verify( scards.ContainsKey( card.Iid ), "Hand mismatch SPlayer:{0} missing Card:{1}", splayer.Desc, card.Desc ) )
                    card.Validate( scards[card.Iid] );
                presentationCards.Add( card.Iid, card );
            }

            foreach ( var scard in splayer.hand ) {
                if ( XDebug.Verify( presentationCards.ContainsKey( scard.Iid ), "Hand mismatch Player:{0} missing SCard:{1}", splayer.Desc, scard.Desc ) )
                    presentationCards[scard.Iid].Validate( scard );
            }
            return true;
        }
    }
}
