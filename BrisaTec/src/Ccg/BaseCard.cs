using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Subclasses supply ownership, selectability, card size, the art aspect ratio, type text and
    /// the per-card text-building data; everything else here works on those through the shared
    /// fields below.
    /// </summary>
    public abstract class BaseCard : Entity, IEntity, ISelectableObject, IZoomableObject
    {
        /// <param name="card">The card object to check validity of.</param>
        public static bool IsValid( BaseCard card )
        {
            // A card counts as valid only with a non-null reference, card data, and a data guid
            // other than the invalid guid; the checks short-circuit, so a null card never reaches
            // the property reads.
            return
                ( card != null )
                && ( card.CardData != null )
                && ( card.CardGuid != GUID.Invalid );
        }

        //----------------------------------------------------------------------
        // IEntity
        //----------------------------------------------------------------------
        #region IEntity
        public override IEntity IEntity => this;

        public IID Iid => iid;
        /// <summary>
        /// Combines the localized-data name with the id; ToString, placeholder object names and
        /// Validate's mismatch messages all use it.
        /// </summary>
        public string Desc => $"{Name}[{iid}]";
        /// <summary>
        /// Same backing field as OwnerIndex; Clear sets it to -1.
        /// </summary>
        public int PlayerIdx => ownerIdx;

        /// <summary>
        /// The entity view of a card is the card itself, so HasCard and Card are fixed; Lane is a
        /// fixed -1 wherever the card sits.
        /// </summary>
        public bool HasCard => true;
        public BaseCard Card => this;
        /// <summary>
        /// Reads data directly, so it throws when data is null; IsValid checks CardData before
        /// reading this.
        /// </summary>
        public GUID CardGuid => data.guid;
        public CardData CardData => data;
        public int Lane => -1;
        /// <summary>
        /// Returns the private abilities struct; it is replaced only by Clear, the Overwrite
        /// overloads and the add/remove methods further down.
        /// </summary>
        public SAbilities Abilities => abilities;

        public ActionTarget.Type ActionTargetType => ActionTarget.Type.Card;
        public ActionTarget BuildActionTarget() => ActionTarget.BuildCard( this );

        public MonoBehaviour ToMonoBehaviour() => this;

        public Transform Transform => transform;

        /// <summary>
        /// Set only by CreatePlaceholder and cleared only by DestroyPlaceholder, so a non-null
        /// value means a placeholder object currently exists in the scene.
        /// </summary>
        public Placeholder Placeholder { get; private set; }
        #endregion
        //----------------------------------------------------------------------
        // ISelectableObject
        //----------------------------------------------------------------------
        #region ISelectableObject
        public abstract bool IsOwned { get; }
        public abstract bool IsSelectable( SelectionController controller );
        #endregion
        //----------------------------------------------------------------------
        // IZoomableObject
        //----------------------------------------------------------------------
        #region IZoomableObject
        public abstract Vector3 CardSize { get; }
        public abstract float ArtInverseAspectRatio { get; }
        #endregion

        public Transform AnimationRoot;
        /// <summary>
        /// Enabled and disabled by updateColliderActive; GetRaycastResult matches pointer hits
        /// against this collider's object.
        /// </summary>
        public BoxCollider Collider;
        public CardFlags CardFlags
        {
            get { return cardFlags; }
            set { cardFlags = value; }
        }

        [Header( "Card Meshes" )]
        public MeshRenderer backMesh;
        public GameObject Face;
        public MeshRenderer Blank;
        public MeshRenderer artMesh;
        /// <summary>
        /// The property and field pairs below expose the same serialized renderers under two names;
        /// FaceImposter is the quad that gets a rendered texture of Face during fades.
        /// </summary>
        public MeshRenderer ArtMesh => artMesh;
        public MeshRenderer BackMesh => backMesh;
        public MeshRenderer FaceImposter;
        public MeshRenderer Imposter => FaceImposter;
        public LerpToggleCard LerpToggleCard;
        public LerpToggleCard LerpToggle => LerpToggleCard;

        [Header( "Texts" )]
        public TextMeshPro nameText;            // Card name.
        /// <summary>
        /// Empty string when there is no data, so Desc and ToString work on a cleared card.
        /// </summary>
        public string Name => CardData == null ? "" : CardData.name;
        public TypogenicText textText;          // Main text.
        public TypogenicText flavorText;        // Flavor text (in italics).
        public TypogenicText typeText;          // Card type text.
        /// <summary>
        /// Dereferences CardData without a null check, so it needs data to be set.
        /// </summary>
        public CardType CardType => CardData.type;

        public int Energy
        {
            get { return energy; }
            set { energy = value; }
        }

        /// <summary>
        /// Resolves the player through GameController each call; a negative index, as left by
        /// Clear, yields null instead of a lookup.
        /// </summary>
        public Player Owner => ownerIdx < 0 ? null : GameController.GetPlayer( ownerIdx );
        public int OwnerIndex => ownerIdx;
        public HighlightSelector HighlightSelector { get; private set; }

        public ICardContainer LogicalContainer => logicalContainer;
        public ICardContainer VisualContainer => visualContainer;

        public bool InPlay => state == CardState.InPlay;
        public bool Targeting => state == CardState.Targeting;
        public bool Zooming => state == CardState.Zooming;
        public bool Zoomed => state == CardState.Zoomed;
        public bool Unzooming => state == CardState.Unzooming;
        public bool AltZoomed => state == CardState.AltZoomed;
        /// <summary>
        /// IsZoomed covers the three main-zoom states but not AltZoomed, so OnUnselected can treat
        /// the alternate zoom separately.
        /// </summary>
        public bool IsZoomed => Zooming || Zoomed || Unzooming;
        /// <summary>
        /// ZoomLocked includes AltZoomed but not Unzooming: once an unzoom has started,
        /// SetContainerZoomAware moves the card visually again.
        /// </summary>
        public bool ZoomLocked => ( state == CardState.Zooming )
            || ( state == CardState.Zoomed ) || ( state == CardState.AltZoomed );

        /// <summary>
        /// Recomputed from the abilities on every read, not cached on the card.
        /// </summary>
        public CardEffectFlagSet CardEffectFlags => Abilities.GetEffectFlags( CardData );
        public bool HasEffectFlag( CardEffectFlagSet flag )
        {
            // Requires every bit of flag to be present, not any; with a two-bit flag where the
            // card has only one of the bits, the masked value differs from flag and the result is
            // false.
            return ( CardEffectFlags & flag ) == flag;
        }
        public int GetCachedValue( CardEffect.EffectCache cacheIndex )
        {
            return Abilities.GetCachedValue( CardData, cacheIndex );
        }
        /// <summary>
        /// Like CardEffectFlags, the tag set is fetched from the abilities on each access, so
        /// HasTags sees current ability changes.
        /// </summary>
        public HashSet<string> Tags => Abilities.GetTags( CardData );
        public bool HasTags( IEnumerable<string> tags )
        {
            return TagCollection.HasTags( Tags, tags );
        }

        /// <summary>
        /// Asks the tooltip collection whether this card would produce tooltips, passing energy,
        /// abilities and the custom-tooltip callback that ShowTooltipCollection also uses.
        /// </summary>
        public bool HasTooltipCollection => CardTooltipCollection.HasTooltips( gameObject,
            CardData, Abilities, energy, false, HasOrAddCustomTooltips );
        public bool IsTooltipCollectionShown => CardTooltipCollection.IsTooltipVisible( gameObject );
        /// <summary>
        /// True only after ShowTooltipCollection ran at the current ability-change index and found
        /// nothing; OnAddOrRemoveAbilities increments the index, so any ability change makes this
        /// false until tooltips are shown again.
        /// </summary>
        public bool TriedToShowTooltipsButHadNone =>
            tooltipsComputedForAbilityChangeIndex == abilityChangedIndex
            && !computedHasTooltips;

        /// <summary>
        /// Requires both an active object and a fade toggle that reports itself on; a card fading
        /// to zero stays active until onCardLerpComplete deactivates it.
        /// </summary>
        public bool IsCardShown => gameObject.activeSelf && LerpToggle.IsOn;
        public bool IsPhantom => ( cardFlags & BrisaTec.Ccg.CardFlags.Phantom ) != 0;
        /// <summary>
        /// Stealth comes from the ability effect flags, not from the card flags used by IsPhantom.
        /// </summary>
        public bool HasStealth => HasEffectFlag( (CardEffectFlagSet) CardEffectFlag.Stealth );
        /// <summary>
        /// Subclasses can override this to make CardDataOrStealthCardData substitute the stealth
        /// card data; the base never hides identity.
        /// </summary>
        public virtual bool HasStealthAndIdentityHidden => false;
        public virtual bool IsVisible => true;

        public CardState State => state;

        public CardTooltipPosition TooltipPosition { get; set; }
        public string OverflowCardText { get; set; }

        protected IID iid;
        protected CardData data;
        protected int ownerIdx;
        SAbilities abilities;
        protected int energy;
        /// <summary>
        /// Base action counts are zero; UpdateText passes them to SetupText, so overriding
        /// subclasses change the generated card text.
        /// </summary>
        protected virtual ushort StandardActions => 0;
        protected virtual ushort MoveActions => 0;

        public IBuildCardTextData CardTextData;

        protected ICardContainer logicalContainer;
        protected ICardContainer visualContainer;
        protected CardState state;
        /// <summary>
        /// UpdateText calls this last, after name and text are set up.
        /// </summary>
        protected abstract void updateType();
        protected CardFlags cardFlags;
        /// <summary>
        /// Starts at 0 while abilityChangedIndex starts at 1, so TriedToShowTooltipsButHadNone is
        /// false until tooltips are actually computed.
        /// </summary>
        int tooltipsComputedForAbilityChangeIndex;
        bool computedHasTooltips;
        /// <summary>
        /// Captured the first time UpdateText runs, while still zero, so each later name fit starts
        /// from the prefab scale instead of shrinking an already shrunk scale.
        /// </summary>
        Vector3 defaultNameTextLocalScale;

        public virtual bool IsFullArt => false;
        /// <summary>
        /// Reads the highlight from the owning card on every access, so HighlightAbility needs no
        /// update of the text data object itself.
        /// </summary>
        protected class BuildCardTextDataBaseCard : BuildCardTextDataBase
        {
            readonly BaseCard Card;
            public override int HighlightedAbilityIndex => Card.highlightedAbilityIndex;

            public BuildCardTextDataBaseCard(BaseCard card)
                : base()
            {
                Card = card;
            }
        }

        public abstract IBuildCardTextData GetBuildCardTextData();

        private bool awakeCalled = false;
        /// <summary>
        /// Init calls this on each initialisation; the flag makes every call after the first a
        /// no-op, so HighlightSelector is fetched once.
        /// </summary>
        protected void awake()
        {
            if ( awakeCalled )
                return;

            awakeCalled = true;

            // Highlight selector.
            HighlightSelector = GetComponent<HighlightSelector>();
        }

        protected void onDestroy()
        {
            // Set first so other code checking IsDestroyed sees the card as gone while the rest of
            // teardown runs.
            IsDestroyed = true;

            // Undoes the subscription made in initLerpToggle, so the toggle no longer calls back
            // into a destroyed card.
            LerpToggle.OnLerpComplete -= new EventHandler<LerpCompleteArgs>( onCardLerpComplete );
            
            // Destroy the art material to prevent a memory leak.
            if ( ArtMesh != null && ArtMesh.material != null )
            {
                Destroy( ArtMesh.material );
                ArtMesh.material = null;
            }

            if ( Imposter != null && Imposter.material != null )
            {
                // The imposter texture comes from ImposterRenderer in EnableFaceImposter and
                // belongs to this card, so it is destroyed along with the material.
                Destroy( Imposter.material.mainTexture );
                Imposter.material.mainTexture = null;

                Destroy( Imposter.material );
                Imposter.material = null;
            }
            
            // Remove entity.
            if ( GameController.Instance != null )
            {
                Unzoom();
                GameController.RemoveEntity( Iid );
            }
        }

        //-----------------------------------------------------------------------------------
        public void SetOwnerIndex( int ownerIndex )
        {
            // Changes only the index; containers, text and highlight are left as they are.
            ownerIdx = ownerIndex;

        }

        /// <summary>
        /// awake comes first so HighlightSelector exists before any state change. SetState(None)
        /// does nothing when the state is already None, as after Clear. initLerpToggle then snaps
        /// the card face up and subscribes to fade completion.
        /// </summary>
        public void Init( IID iid, CardData cardData, int ownerIndex, CardFlags flags, bool addToGame = true )
        {
            awake();

            // Setup base data.
            this.iid = iid;
            data = cardData;
            ownerIdx = ownerIndex;
            cardFlags = flags;

            // Add entity to game.
            if ( addToGame )
            {
                GameController.AddEntity( this );
            }

            SetState( CardState.None );

            initLerpToggle();
            refreshObjectName();
            IsFaceDisabled = false;
            IsDestroyed = false;
        }

        private void refreshObjectName()
        {
        }

        public void SetIid( IID iid )
        {
            this.iid = iid;
            refreshObjectName();
        }

        /// <summary>
        /// Keeps the outgoing id in KnownIid, so the card can still be matched to its former entity
        /// after its live id is invalidated.
        /// </summary>
        public void ClearIid()
        {
            KnownIid = iid;
            this.iid = IID.Invalid;
            refreshObjectName();
        }
        
        /// <summary>
        /// Resets the fields to the values a fresh instance starts with, so a pooled card can be
        /// passed to Init again. abilityChangedIndex 1 against tooltip index 0 makes tooltips count
        /// as never computed.
        /// </summary>
        public virtual void Clear()
        {
            iid = IID.Invalid;
            data = null;
            ownerIdx = -1;
            abilities = default( SAbilities );
            energy = 0;

            CardTextData = null;
            logicalContainer = null;
            visualContainer = null;
            state = CardState.None;
            cardFlags = BrisaTec.Ccg.CardFlags.None;

            // Clearing the art cache forces the next SetupArt to load a texture even if the new
            // data uses the same art guid.
            currentFraming = GUID.Invalid;
            abilityChangedIndex = 1;
            tooltipsComputedForAbilityChangeIndex = 0;
            computedHasTooltips = false;
            highlightedAbilityIndex = -1;
            KnownIid = IID.Invalid;
        }

        /// <summary>
        /// Setup reruns only when the reference changes, so passing the same data twice is a no-op.
        /// A null assignment still runs Setup, which then skips art and text, but leaves the object
        /// name unchanged.
        /// </summary>
        public void SetData( CardData cardData )
        {
            if ( data != cardData )
            {
                data = cardData;
                Setup();

                if ( cardData != null )
                {
                    gameObject.name = ToString();
                }
            }
        }

        /// <summary>
        /// Ignores a null or card-less SCard. The SCard is passed to Setup so art overrides and
        /// text are evaluated against that entity's activation context.
        /// </summary>
        public void SetData( SCard scard )
        {
            if ( scard != null && scard.HasCard && data != scard.CardData )
            {
                data = scard.CardData;
                Setup( scard );

                if ( data != null )
                {
                    gameObject.name = ToString();
                }
            }
        }

        public override string ToString()
        {
            return $"Card ({Desc})";
        }

        //-----------------------------------------------------------------------------------
        public void OnSelected( SelectionController controller )
        {
            if ( !SceneSingleton<GameController>.IsInstantiated
                || SelectionController.FrontPlayer == null )
            {
                return;
            }

            if ( controller == SelectionController.FrontPlayer )
            {
                HighlightSelector.EnableFlags( HighlightStyleFlags.Selected );
            }

            // NB: If a card is selected, then it can not be in a deck or PQ.

            if ( LogicalContainer != null )
            {
                LogicalContainer.Select( this, controller );
            }

            // When the visual container is the same object as the logical one it is skipped, so no
            // container is told twice about one selection.
            if ( VisualContainer != null && VisualContainer != LogicalContainer )
            {
                VisualContainer.Select( this, controller );
            }
        }

        /// <summary>
        /// The highlight is removed first in every case. An alt-zoomed card then returns without
        /// unselecting in its containers; a zoomed card clears the CardZoom modal, whose callback
        /// registered in Zoom makes the logical container unzoom it.
        /// </summary>
        public void OnUnselected( SelectionController controller )
        {
            // NB: The graveyard may set this when opened.
            HighlightSelector.EnableFlags( HighlightStyleFlags.Selected, false );

            // Do not unzoom if alt-zoomed.
            if ( AltZoomed )
            {
                return;
            }
            else if ( IsZoomed )
            {
                ModalStates.Instance.Clear( ModalState.CardZoom );
            }

            if ( LogicalContainer != null )
            {
                LogicalContainer.Unselect( this, controller );
            }

            if ( VisualContainer != null && VisualContainer != LogicalContainer )
            {
                VisualContainer.Unselect( this, controller );
            }
        }

        public bool IsPointerInside()
        {
            return GetRaycastResult().isValid;
        }
        /// <summary>
        /// List.Find returns a default RaycastResult when no hit matches the collider's object, and
        /// its isValid is false, which IsPointerInside relies on.
        /// </summary>
        public RaycastResult GetRaycastResult()
        {
            return FramePointerData.Current.GetRaycastResults().Find( (RaycastResult raycastResult) =>
            {
                return raycastResult.gameObject == Collider.gameObject;
            } );
        }

        //-----------------------------------------------------------------------------------
        #region zoom

        public virtual bool CanBeZoomed()
        {
            // Only one card zoom may be active at a time, so any active CardZoom modal blocks a
            // new zoom.
            ModalStates modalStates = ModalStates.Instance;
            return !modalStates.IsActive( ModalState.CardZoom );
        }

        public virtual bool CanBeUnzoomed()
        {
            ModalStates modalStates = ModalStates.Instance;

            // Needs one of the three zoomed states and no open gallery; Unzooming is not included,
            // so an unzoom in progress cannot be started again.
            return ( Zoomed || Zooming || AltZoomed )
                && ( !modalStates.IsActive( ModalState.Gallery ) );
        }

        public void Zoom()
        {
            // A hint zoom needs a GameController with hints, and both AllowZoomHint and
            // ZoomHintAvailable must agree; otherwise a normal zoom is used. Tooltips are
            // requested in both cases.
            bool hintZoom = ( GameController.IsInstantiated
                && GameController.Instance.Hints != null )
                ? ( ZoomHint.AllowZoomHint() && GameController.Instance.Hints.ZoomHintAvailable( this ) ) : false;

            Zoom( hintZoom, true );
        }

        /// <summary>
        /// Returns early without a GameController or front player. Otherwise it selects the card,
        /// cancels any running path, hides tooltips and forces the card face up before choosing the
        /// zoom destination.
        /// </summary>
        public void Zoom( bool hintZoom, bool allowTooltips )
        {
            if ( !GameController.IsInstantiated
                || SelectionController.FrontPlayer == null )
            {
                return;
            }

            if ( !XDebug.Verify( gameObject != null ) )
                return;

            // Set selected.
            SelectionController.FrontPlayer.TrySelect( this );

            // Save the position of this resting on the hand.
            AnimPath.Cancel( gameObject );

            // Hide tooltips.
            HideTooltipCollection();

            // If the card is hidden/transitioning between states, make sure it is complete.
            ShowCard( 1.0f, lerp: true );
            // Captured before the hint branch can change the visual container, so the placeholder
            // below takes the card's old hand slot and sibling index.
            ICardContainer wasVisual = VisualContainer != null ? VisualContainer : LogicalContainer;
            int oldSiblingIndex = transform.GetSiblingIndex();

            // Determine zoom location.
            Vector3 newPosition;
            Vector3 newScale;
            Quaternion newRotation;
            // A hint zoom moves the card's visual container to the zoom hint at index 0 and asks
            // the hint for the pose; a normal zoom registers the card as the zoom target's main
            // card and asks the target.
            if ( hintZoom )
            {
                ZoomHint zoomHint = GameController.Instance.Hints.LoadZoomHint();
                SetVisualContainer( zoomHint, 0 );
                zoomHint.GetCardPosition( this, out newPosition, out newRotation, out newScale );
            }
            else
            {
                GameController.ZoomTarget.SetMain( this );

                GameController.ZoomTarget.GetMainCardPosition( out newPosition, out newRotation, out newScale );
            }
            // A single-node path that eases from the current pose to the zoom pose over the
            // configured zoom time.
            AnimPath.Node[] nodes = new AnimPath.Node[]
            {
                new AnimPath.Node( newPosition, newRotation, newScale, GameDatabase.UiData.ZoomTime )
            };
            // Hint zooms never show tooltips, even when allowTooltips is true.
            Action fn = () => goZoom( hintZoom, allowTooltips && !hintZoom );
            AnimPath.Animate( gameObject, nodes, fn,
                AnimPath.PathFlags.CallFinishOnDestroy
                | AnimPath.PathFlags.CallFinishOnDisable
                | AnimPath.PathFlags.CallFinishOnCancel
                | AnimPath.PathFlags.CallFinishOnAppend
                | AnimPath.PathFlags.DisallowAppend
                | AnimPath.PathFlags.DestroyOnDisable
                | AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut );

            // Only cards coming from a hand leave a placeholder, so the hand keeps a gap where the
            // card was.
            if ( wasVisual is BaseHand )
            {
                CreatePlaceholder( wasVisual, oldSiblingIndex );
            }

            // Set modal state to zooming.
            ModalStates modalStates = ModalStates.Instance;
            // The clear callback is what actually returns the card: Unzoom() and OnUnselected only
            // clear this modal state, and the logical container takes it from there.
            modalStates.Set( ModalState.CardZoom, this, () =>
            {
                if ( LogicalContainer != null )
                {
                    LogicalContainer.Unzoom( this );
                }
            } );

            // Set card state.
            SetState( CardState.Zooming );

            // Change layer for proper visualization over UI elements.
            SetLayer( Layers.AboveOverlay );

            {
                MSound zoomSound = GlobalSingleton<AudioData>.Instance.GameplayCardZoom;
                if ( zoomSound != null )
                {
                    zoomSound.Play2D();
                }
            }
        }

        /// <summary>
        /// Runs when the zoom path finishes. It does nothing if the game is no longer active,
        /// leaving the state at Zooming.
        /// </summary>
        protected virtual void goZoom( bool hintZoom, bool allowTooltips )
        {
            if ( !GameController.IsActive )
                return;

            SetState( CardState.Zoomed );
            SetCastsShadows( false );

            // The gallery button and tooltips appear only now, once the card has arrived.
            zoomEnableDetail( allowTooltips );

            if ( hintZoom && GameController.IsInstantiated )
            {
                // Notify zoom hint of the zoom.
                GameController.Instance.Hints.OnZoom();
            }
        }

        /// <summary>
        /// Clears only the modal state; the animation back to the container is started by the
        /// callback registered in Zoom.
        /// </summary>
        public virtual void Unzoom()
        {
            if ( CanBeUnzoomed() )
            {
                ModalStates modalStates = ModalStates.Instance;
                modalStates.Clear( ModalState.CardZoom );
            }
        }

        /// <summary>
        /// Wraps the main unzoom so that, when the return path finishes, the card takes the
        /// requested final state, stops casting shadows, loses any placeholder, and then runs the
        /// caller's endFn.
        /// </summary>
        public void Unzoom( CardState state, int layer, bool hideCardDuringUnzoom, Action endFn = null )
        {
            Unzoom( layer, hideCardDuringUnzoom, () =>
            {
                SetState( state );
                SetCastsShadows( false );
                DestroyPlaceholder();

                endFn?.Invoke();
            } );

            {
                MSound unzoomSound = GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom;
                if ( unzoomSound != null )
                {
                    unzoomSound.Play2D();
                }
            }
        }

        /// <summary>
        /// The order matters: the running path is cancelled and the state set to Unzooming before
        /// the zoom target is notified. The placeholder is removed before handleUnzoomSpecialCases,
        /// because the base case reinserts the card into its logical container's visual list.
        /// </summary>
        public virtual void Unzoom( int layer, bool hideCardDuringUnzoom, Action endFn )
        {
            if ( !XDebug.Verify( gameObject != null ) )
                return;

            // Forcibly cancel any path.
            AnimPath.Cancel( gameObject );

            // Set unzooming.
            SetState( CardState.Unzooming );

            GameController.ZoomTarget.OnUnzoom( this );
            zoomDisableDetail();
            SetLayer( layer );

            DestroyPlaceholder();

            // A subclass returning false has handled the whole unzoom itself; this method then
            // neither animates nor calls endFn.
            if ( !handleUnzoomSpecialCases( false, ref hideCardDuringUnzoom ) )
            {
                // Case is handled in special logic.
                return;
            }

            // Relies on a visual container being set; the base handleUnzoomSpecialCases sets it
            // from the logical container first.
            VisualContainer.GetCardPosition( this, out Vector3 toPosition, out Quaternion toRotation, out Vector3 toScale );

            AnimPath.Animate( gameObject, toPosition, toRotation, GameDatabase.UiData.UnzoomTime, endFn );

            // The fade to zero runs alongside the move, and onCardLerpComplete deactivates the
            // object when it reaches zero.
            if ( hideCardDuringUnzoom )
            {
                ShowCard( 0.0f, true );
            }

            GameController.ZoomTarget.Unzoom();

            {
                MSound unzoomSound = GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom;
                if ( unzoomSound != null )
                {
                    unzoomSound.Play2D();
                }
            }
        }

        /// <summary>
        /// Unlike Zoom, no animation or modal state is set up here; the card is activated and
        /// placed directly through setupAltZoom.
        /// </summary>
        public void AltZoom()
        {
            SetActive( true );
            SetCastsShadows( false );

            GameController.ZoomTarget.SetAlt( this );
            GameController.ZoomTarget.EnableClick( true );

            setupAltZoom();
        }

        //! @brief   Handle special case unzooms.
        //!
        //! @param   altUnzoom              True if the unzoom is exiting the alt zoom state.
        //! @param   hideCardDuringUnzoom   Whether to keep the card hidden during the unzoom animation.
        //!                                 Set to false if the card should show early and provide a smoother
        //!                                 visual appearance. This can only be done if the card size is not
        //!                                 changed from its original.
        //!
        //! @return  True if unzooming can complete normally, false if the case was handled.
        protected virtual bool handleUnzoomSpecialCases( bool altUnzoom, ref bool hideCardDuringUnzoom )
        {
            XDebug.Log<BaseCard>( "handleUnzoomSpecialCases: {0}", this );
            if ( !altUnzoom )
            {
                // For a main unzoom the card rejoins its logical container's visual list at its
                // logical index; an alt unzoom keeps the current visual container.
                // LogicalContainer must be non-null here.
                SetVisualContainer( LogicalContainer, LogicalContainer.LogicalIndex( this ) );
            }

            return true;
        }

        /// <summary>
        /// Returns the card to its logical container's visual list and lets that container run its
        /// own unzoom; nothing happens beyond the zoom target notice when there is no logical
        /// container.
        /// </summary>
        public void MainUnzoom()
        {
            GameController.ZoomTarget.OnUnzoom( this );

            if ( XDebug.Verify( LogicalContainer != null ) )
            {
                SetVisualContainer( LogicalContainer, LogicalContainer.LogicalIndex( this ) );
                LogicalContainer.Unzoom( this );
            }
        }

        /// <summary>
        /// Returns from the alternate zoom by snapping to the logical container's position and
        /// rotation instead of animating. GoIdleInPlay then fades the card to zero, and reaching
        /// zero deactivates it.
        /// </summary>
        public void AltUnzoom()
        {
            GameController.ZoomTarget.OnUnzoom( this );

            SetLayer( Layers.AboveOverlay );
            ShowTooltips( false );

            bool hideCardDuringUnzoom = false;
            if ( !handleUnzoomSpecialCases( true, ref hideCardDuringUnzoom ) )
            {
                return;
            }

            // Return to the proper container position.
            LogicalContainer.GetCardPosition( this, out Vector3 toPosition, out Quaternion toRotation, out Vector3 toScale );

            SetPosition( toPosition );

            transform.rotation = toRotation;

            GoIdleInPlay();
        }

        /// <summary>
        /// Re-enters main zoom from the alternate zoom without animating: it leaves a placeholder
        /// at index 0 of the logical container and snaps to the visual container's pose.
        /// </summary>
        public void SwapToMainZoom()
        {
            SetState( CardState.Zoomed );
            CreatePlaceholder( LogicalContainer, 0 );
            setPositionToVisualContainer();
            zoomEnableDetail();
        }

        public void SwapToAltZoom()
        {
            DestroyPlaceholder();
            setupAltZoom();
        }

        /// <summary>
        /// Sets AltZoomed and the overlay layer, turns off zoom detail, snaps to the visual
        /// container pose and fades the card fully in.
        /// </summary>
        private void setupAltZoom()
        {
            if ( !XDebug.Verify( gameObject != null ) )
                return;

            SetState( CardState.AltZoomed );
            SetLayer( Layers.AboveOverlay );
            zoomDisableDetail();

            setPositionToVisualContainer();
            ShowCard( 1.0f, true );
        }

        protected virtual void zoomEnableDetail( bool showTooltips = true )
        {
            if ( GalleryButton != null )
            {
                // The gallery button is shown unless the card data uses a path card.
                bool showGalleryButton = !CardData.UsePathCard;

                GalleryButton.SetGameObjectActive( showGalleryButton );
            }

            ShowTooltips( showTooltips, fullZoom: true );
        }

        protected virtual void zoomDisableDetail()
        {
            if ( GalleryButton != null )
            {
                GalleryButton.SetGameObjectActive( false );
            }

            ShowTooltips( false );
        }

        /// <summary>
        /// Only the back mesh's shadow mode changes; two-sided shadows are used when on.
        /// </summary>
        public void SetCastsShadows( bool castShadows )
        {
            if ( castShadows )
            {
                BackMesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
            }
            else
            {
                BackMesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so collider and face visibility are recomputed
        /// only on a real transition.
        /// </summary>
        public virtual void SetState( CardState newState )
        {
            if ( state != newState && XDebug.Verify( gameObject != null ) )
            {
                // Savestate.
                state = newState;

                updateColliderActive();
                UpdateFaceActive();
            }
        }
        #endregion

        //-----------------------------------------------------------------------------------
        public virtual void GoIdleInPlay()
        {
            SetState( CardState.InPlay );
            SetCastsShadows( false );

            ShowCard( 0.0f, true );

            DestroyPlaceholder();
        }

        public void SetActive( bool active )
        {
            gameObject.SetActive( active );
        }

        /// <summary>
        /// Animations are cancelled only when deactivating and asked to; activating never cancels.
        /// </summary>
        public void SetActive( bool active, bool cancelAnimation )
        {
            if ( !active && cancelAnimation )
            {
                AnimPath.Cancel( gameObject );
            }

            SetActive( active );
        }

        public void SetPosition( Vector3 newPosition ) { transform.position = newPosition; }

        /// <summary>
        /// Snaps position, rotation and scale to the pose the visual container assigns; with no
        /// visual container the transform is left untouched.
        /// </summary>
        protected void setPositionToVisualContainer()
        {
            if ( VisualContainer != null )
            {
                VisualContainer.GetCardPosition( this, out Vector3 normalPosition, out Quaternion normalRotation, out Vector3 normalScale );

                SetPosition( normalPosition );
                transform.rotation = normalRotation;
                transform.localScale = normalScale;
            }
        }

        //-----------------------------------------------------------------------------------
        public virtual void SetDisplayOnly( ISEntity entity = null )
        {
            // DisplayOnly is one of the states that turns off the collider, so a display-only card
            // cannot be clicked.
            SetLayer( Layers.AboveOverlay );
            SetCastsShadows( false );
            SetState( CardState.DisplayOnly );
        }

        /// <summary>
        /// The callback skips any object whose MeshRenderer is the back mesh, leaving its layer
        /// unchanged; every other object visited gets the new layer.
        /// </summary>
        public void SetLayer( int layer )
        {
            CcgUtil.SetLayerRecursively( gameObject, layer, ( GameObject obj, int newLayer ) =>
            {
                // Don't change the layer for cards.
                MeshRenderer back = BackMesh;
                if ( back != null && obj.GetComponent<MeshRenderer>() == back )
                    return false;

                obj.layer = newLayer;
                return true;
            } );
        }

        //-----------------------------------------------------------------------------------
        public void SetContainer( ICardContainer container, int index = 0 )
        {
            SetVisualContainer( null, 0 );
            SetLogicalContainer( null );

            SetLogicalContainer( container );
            SetVisualContainer( container, index );
        }

        /// <summary>
        /// While zoom-locked only the logical container changes, so the card stays where it is
        /// drawn; true tells the caller the visual move was deferred, presumably to the unzoom that
        /// reinserts it at its logical index.
        /// </summary>
        public bool SetContainerZoomAware( ICardContainer container, int index = 0 )
        {
            if ( ZoomLocked )
            {
                SetLogicalContainer( container );

                return true;
            }
            else
            {
                SetContainer( container, index );

                return false;
            }
        }

        /// <summary>
        /// There is no equality check, so setting the current container again removes the card and
        /// adds it back.
        /// </summary>
        public void SetLogicalContainer( ICardContainer container )
        {
            if ( LogicalContainer != null )
            {
                LogicalContainer.RemoveLogical( this );
            }

            logicalContainer = container;

            if ( LogicalContainer != null )
            {
                LogicalContainer.AddLogical( this );
            }
        }

        /// <summary>
        /// Skips only when the container and index already match. Example: a card at visual index 2
        /// of a hand is untouched by (hand, 2), but (hand, 0) removes it and re-adds it at index 0.
        /// </summary>
        public void SetVisualContainer( ICardContainer container, int index = 0 )
        {
            if ( VisualContainer == container )
            {
                if ( ( container == null )
                    || ( container.VisualIndex( this ) == index ) )
                {
                    // Nothing to change.
                    return;
                }
            }

            if ( VisualContainer != null )
            {
                VisualContainer.RemoveVisual( this );
            }

            visualContainer = container;

            if ( VisualContainer != null )
            {
                VisualContainer.AddVisual( this, index );
            }
        }

        //-----------------------------------------------------------------------------------
        public virtual void Setup( ISEntity entity = null )
        {
            CardData cardData = CardDataOrStealthCardData;
            if ( cardData != null )
            {
                // Determine if this is full art.
                bool isFull = cardData.IsFullArt;
                SetupArt( cardData, isFull, entity );
                RebuildFaceImposter();

                UpdateText( entity );
            }

            HighlightSelector.ClearFlags();

            if ( GalleryButton != null )
            {
                GalleryButton.SetGameObjectActive( false );
            }
        }

        protected virtual void SetupArt( CardData carddata, bool isFullArt, ISEntity entity = null )
        {
            if ( XDebug.Verify( ArtMesh != null ) )
            {
                // Full-art cards use the full-art guid and the database's full-art aspect; others
                // use the regular art and the subclass aspect.
                GUID artGuid = isFullArt ? carddata.fullArt : carddata.art;
                float aspect = isFullArt ? GameDatabase.UiData.CardFullArtInverseAspectRatio : ArtInverseAspectRatio;

                // Overide with artOverride.
                if ( carddata.artOverride != null && GameController.IsGameValid )
                {
                    SActivationContext context = getActivationContext( entity );
                    GUID artOverrideGuid = carddata.artOverride.Evaluate( ref context );
                    if ( artOverrideGuid != GUID.Invalid )
                    {
                        artGuid = artOverrideGuid;
                    }
                }

                // currentFraming caches the last applied art guid, so the same art is not
                // reloaded; the aspect is not reapplied either in that case.
                if ( artGuid == currentFraming )
                {
                    return;
                }

                // Prepare the card art.
                Texture2D artTex = CardUtil.LoadTexture( artGuid, ArtTextureQuality.Default );
                ArtMesh.material.mainTexture = artTex;
                ArtDatabase.Instance.SetMaterialOffsetScale( ArtMesh.material, artTex, artGuid, aspect );
                currentFraming = artGuid;
            }
        }

        /// <summary>
        /// Builds the card's text nodes, applies the text material, fits the nodes into the text
        /// area, records any overflow on the card, and places the flavor text below the last
        /// displayed node if it fits.
        /// </summary>
        public static void SetupText( CardData cardData, SActivationContext activationContext,
            ushort standardActions, ushort moveActions, int energy, SAbilities abilities,
            TypogenicText text, TypogenicText flavor,
            IBuildCardTextData cardTextData, BaseCard card = null )
        {
            if ( card != null )
            {
                card.OverflowCardText = null;
            }

            CardTextMaterials textMaterials = new CardTextMaterials();
            // Any highlighted ability switches the text to alternate material codes for normal,
            // link and glyph text.
            if ( cardTextData.HighlightedAbilityIndex >= 0 )
            {
                textMaterials.NormalTextMaterial = "\\3";
                textMaterials.LinkTextMaterial = "\\4";
                textMaterials.GlyphTextMaterial = "\\5";
            }

            // Create buffer and nodes.
            StringBuilder cardTextBuffer = new StringBuilder();
            List<string> cardTextNodes = new List<string>();

            // Main card text.
            CardAbilities.BuildCardText( cardTextBuffer, cardTextNodes, cardData, activationContext, abilities,
                standardActions, moveActions,
                energy, textMaterials, cardTextData );

            // Add text.
            if ( !string.IsNullOrEmpty( cardData.text ) )
            {
                // From file
                cardTextBuffer.Clear();
                string txt = Localization.Get( cardData.text );
                if ( !string.IsNullOrEmpty( txt ) )
                {
                    if ( cardTextData.HighlightedAbilityIndex >= 0 )
                    {
                        CardTextMaterials.ReplaceWithGrayMaterials( txt );
                    }
                    cardTextNodes.Add( txt );
                }
            }

            // Setup card text material.
            MeshRenderer cardTextRenderer = text.gameObject.GetComponent<MeshRenderer>();
            // Renderer.materials returns an array copy, so the first slot is replaced in that copy
            // and the whole array assigned back; Wild cards get the inverse text material, every
            // other type the default.
            if ( XDebug.Verify( cardTextRenderer != null
                && cardTextRenderer.materials != null
                && cardTextRenderer.materials.Length > 0 ) )
            {
                if ( cardData.type == CardType.Wild )
                {
                    if ( XDebug.Verify( GameDatabase.UiData.CardTextMaterialInverse != null ) )
                    {
                        Material[] textMats = cardTextRenderer.materials;
                        textMats[ 0 ] = GameDatabase.UiData.CardTextMaterialInverse;
                        cardTextRenderer.materials = textMats;
                    }
                }
                else
                {
                    if ( XDebug.Verify( GameDatabase.UiData.CardTextMaterialDefault != null ) )
                    {
                        Material[] textMats = cardTextRenderer.materials;
                        textMats[ 0 ] = GameDatabase.UiData.CardTextMaterialDefault;
                        cardTextRenderer.materials = textMats;
                    }
                }
            }

            // Compute text size. Works on container height for overall size and line count for provisioning.
            float cardTextAreaHeight = cardTextData.CardTextAreaHeight;
            float cardTextHeight;
            float lastNodeHeight;

            // Returns how many nodes fit between the minimum and default font sizes, and reports
            // the bottom of the last displayed node in lastNodeHeight.
            int nDisplayed = text.ComputeTypogenicTextSizeBestFit( cardTextNodes, cardTextData.CardTextMinFontSize, cardTextData.CardTextFontSize, cardTextAreaHeight, out lastNodeHeight, out cardTextHeight );
            // Undisplayed nodes are joined with newlines into OverflowCardText. Example: with 5
            // nodes and 3 displayed, nodes 3 and 4 become "node3\nnode4".
            if ( nDisplayed < cardTextNodes.Count )
            {
                // Overflow.
                if ( XDebug.Verify( card != null ) )
                {
                    StringBuilder sb = new StringBuilder();
                    for ( int i = nDisplayed; i < cardTextNodes.Count; ++i )
                    {
                        if ( i > nDisplayed )
                        {
                            sb.Append( "\n" );
                        }
                        sb.Append( cardTextNodes[ i ] );
                    }

                    // Create the full description.
                    card.OverflowCardText = sb.ToString();
                }
            }

            // Overflow
            if ( card != null
                && card.overflowEllipses != null)
            {
                // The ellipsis sprite is shown exactly when some nodes did not fit.
                card.overflowEllipses.SetGameObjectActive( nDisplayed < cardTextNodes.Count );
            }

            // Prepare buffer for flavor text display.
            bool flavorFitsOnCard = false;

            // Check for space to display flavor text.
            if ( lastNodeHeight < cardTextAreaHeight && !string.IsNullOrEmpty( cardData.flavor ) )
            {
                flavor.Text = Localization.Get( cardData.flavor );
                flavor.ComputeTypogenicTextSize( out var height, out var width );

                if ( ( lastNodeHeight + height ) < cardTextAreaHeight )
                {
                    flavor.gameObject.SetActive( true );

                    // We want to follow directly after the text, regardless of its actual length.
                    flavor.transform.localPosition = text.transform.localPosition
                        + new Vector3( 0.0f, -lastNodeHeight * flavor.transform.localScale.y, 0.0f );
                    flavorFitsOnCard = true;

                    // Setup
                    MeshRenderer flavorRenderer = flavor.GetComponent<MeshRenderer>();
                    if ( XDebug.Verify( flavorRenderer != null ) )
                    {
                        if ( cardTextData.HighlightedAbilityIndex >= 0 )
                        {
                            flavorRenderer.sharedMaterial = cardTextData.HighlightedAbilityFlavorMaterial;
                        }
                        else
                        {
                            flavorRenderer.sharedMaterial = cardTextData.FlavorMaterial;
                        }
                    }
                }
            }

            // Compute size for displaying.
            if ( !flavorFitsOnCard )
            {
                flavor.gameObject.SetActive( false );
            }
        }


        // cache.
        protected GUID currentFraming = GUID.Invalid;

        //-----------------------------------------------------------------------------------
        int abilityChangedIndex = 1;
        /// <summary>
        /// -1 means no highlighted ability; values of 0 or more switch SetupText to the highlight
        /// materials.
        /// </summary>
        int highlightedAbilityIndex = -1;
        /// <summary>
        /// Changing the highlight rebuilds the whole text, because materials and flavor choice
        /// depend on it.
        /// </summary>
        public void HighlightAbility( int abilityIndex )
        {
            highlightedAbilityIndex = abilityIndex;
            UpdateText();
        }

        /// <summary>
        /// Builds the context that ability text and art overrides are evaluated in. Editor text
        /// data gets a dummy context. Otherwise the scene comes from the given SCard, else from the
        /// running game, and the source entity is preferably the logical container's entity that
        /// holds this card, else this card's SCard.
        /// </summary>
        SActivationContext getActivationContext( ISEntity entity = null )
        {
            if ( CardTextData == null )
            {
                CardTextData = GetBuildCardTextData();
            }

            if ( CardTextData.IsEditor )
            {
                return CardData.CreateDummyActivationContext( CardData );
            }

            SGame scene = null;
            SCard scard = null;
            if ( entity != null )
            {
                scard = entity as SCard;
                if ( scard != null )
                {
                    scene = scard.SGame;
                }
            }

            if ( scene == null )
            {
                scene = GameController.IsGameValid
                    ? GameController.Instance.SGame : null;
            }

            if ( scene != null )
            {
                SPlayer player = scene.GetPlayer( PlayerIdx );
                if ( player != null )
                {
                    // Side effect: the scene's acting player is set to this card's player before
                    // the context is built.
                    scene.ActingPlayer = player.Index;

                    if ( scard == null )
                    {
                        // NB: The SCard may actually be the CardReference type.
                        scard = scene.GetEntity<SCard>( Iid );
                    }

                    // Check logical container for a card with ability effects.
                    SEntity logic = ( LogicalContainer is IEntity e
                            && e.HasCard && e.Card == this )
                        ? scene.GetEntity<SEntity>( e.Iid )
                        : null;

                    SEntity source = logic != null ? logic : scard;
                    if ( source != null )
                    {
                        return new SActivationContext( scene, source.ISEntity );
                    }
                }
            }

            // Reached when there is no scene, no player for this index, or no source entity.
            return CardData.CreateDummyActivationContext( CardData );
        }

        //! Public so that editor can have access.
        public void UpdateText( ISEntity entity = null )
        {
            // Assumes the resolved data is non-null; the name and text setup below dereference it.
            CardData cardData = CardDataOrStealthCardData;

            #region cardname
            if ( XDebug.Verify( nameText != null ) )
            {
                // Don't show wild names.
                nameText.SetGameObjectActive( cardData.type != CardType.Wild );

                nameText.text = Localization.Get( cardData.name ).ToUpper();
                if ( defaultNameTextLocalScale == Vector3.zero )
                {
                    defaultNameTextLocalScale = nameText.transform.localScale;
                }
                nameText.transform.localScale = defaultNameTextLocalScale;

                // Scale the name text to fit.
                if ( nameText.preferredWidth > 0.0f )
                {
                    // Shrinks only the x scale to fit. Example: a preferred width of 120 in a rect
                    // 100 wide gives a factor of about 0.833 of the default x scale.
                    if ( nameText.preferredWidth > nameText.rectTransform.rect.width )
                    {
                        float scaleFactor = nameText.rectTransform.rect.width / nameText.preferredWidth;
                        Vector3 newScale = nameText.transform.localScale;
                        newScale.x *= scaleFactor;
                        nameText.transform.localScale = newScale;
                    }
                }

                Color nameColorNormal = GameDatabase.UiData.DefaultCardNameColor;
                Color nameColorPhantom = GameDatabase.UiData.CardNameColorPhantom;

                // Phantom cards use a separate name color from the UI data.
                nameText.color = IsPhantom ? nameColorPhantom : nameColorNormal;
            }
            #endregion
            if ( CardTextData == null )
            {
                CardTextData = GetBuildCardTextData();
            }
            // Hide card text.
            textText.SetGameObjectActive( !IsFullArt );

            // Built once here and shared by SetupText for all ability text.
            SActivationContext activationContext = getActivationContext( entity );

            // Setup card text and flavor text.
            SetupText( cardData, activationContext, StandardActions, MoveActions, Energy, Abilities,
                textText, flavorText,
                CardTextData, this );

            // Update card type last. Subclasses may rely on earlier setup steps.
            updateType();
        }

        /// <summary>
        /// Alpha is the target face-up proportion: 0 hides the card, 1 shows it fully. A target
        /// above zero activates the object first; reaching zero deactivates it in
        /// onCardLerpComplete.
        /// </summary>
        public virtual void ShowCard( float alpha, bool lerp = true )
        {
            if ( !XDebug.Verify( gameObject != null ) )
                return;

            // An inactive card snaps to zero first, so a fade in starts from hidden instead of a
            // stale value.
            if ( !gameObject.activeSelf )
            {
                // We're shown before our gameobject is. Force our alpha to snap at zero.
                LerpToggle.SnapTo( 0.0f );
            }

            alpha = Mathf.Clamp01( alpha );

            if ( alpha > 0.0f )
            {
                SetActive( true );
            }
            
            // If a transition is already complete, do nothing.
            if ( !LerpToggle.IsLerping && Mathf.Approximately( alpha, LerpToggle.TargetConversion ) )
            {
                return;
            }

            // The imposter is enabled for any fade and for any partial alpha, even a snap, and the
            // collider is turned off while it shows.
            if ( lerp || ( alpha > 0.0f && alpha < 1.0f ) )
            {
                // Show a static image while we lerp/flip between card states
                EnableFaceImposter( true );

                // Collider needs to be off when doing the lerp.
                updateColliderActive();
            }

            if ( !lerp )
            {
                LerpToggle.SnapTo( alpha );
            }
            else
            {
                LerpToggle.LerpTo( alpha );
            }

            // Handle on lerp complete in case we're already at target, and lerp will do nothing.
            if ( !LerpToggle.IsLerping )
            {
                onCardLerpComplete();
            }
        }

        private void initLerpToggle()
        {
            if ( !XDebug.Verify( gameObject != null ) )
                return;

            LerpToggle.Card = this;
            // Snapping to 1 before subscribing means this first completion is handled by
            // ShowCard's direct call, not the event.
            ShowCard( 1.0f, false ); // Initialize to face up.
            LerpToggle.OnLerpComplete += new EventHandler<LerpCompleteArgs>( onCardLerpComplete );
        }

        private void onCardLerpComplete( object sender, LerpCompleteArgs args ) { onCardLerpComplete(); }

        /// <summary>
        /// At a target of 0 the path is cancelled, the imposter dropped and the object deactivated;
        /// at 1 highlights are enabled and the imposter dropped; any partial target keeps the
        /// imposter.
        /// </summary>
        private void onCardLerpComplete()
        {
            if ( XDebug.Verify( gameObject != null ) )
            {
                if ( LerpToggle.TargetConversion == 0.0f )
                {
                    AnimPath.Cancel( gameObject );
                    EnableFaceImposter( false );
                    SetActive( false );
                }
                else if ( LerpToggle.TargetConversion == 1.0f )
                {
                    HighlightSelector.EnableHighlights = true;

                    EnableFaceImposter( false );
                }

                updateColliderActive();
            }
        }

        protected void updateColliderActive()
        {
            bool enable = true;
            // These states turn the collider off; every other state leaves it on unless the check
            // below overrides that.
            switch ( state )
            {
                // Disable collider for these states.
                case CardState.Drawing:
                case CardState.Dragging:
                case CardState.Zooming:
                case CardState.Zoomed:
                case CardState.Unzooming:
                case CardState.Burning:
                case CardState.Casting:
                case CardState.InPlay:
                case CardState.Animating:
                case CardState.DisplayOnly:
                    enable = false;
                    break;
            }

            // Also off whenever the imposter shows or the card is not fully faded in, whatever the
            // state.
            if ( IsFaceImposterEnabled || LerpToggle.ConversionProportion < 1.0f )
            {
                // Disable collider always when the imposter is on during the lerp.
                enable = false;
            }

            if ( enable != Collider.enabled )
            {
                Collider.enabled = enable;
            }
        }

        /// <summary>
        /// The real face shows only when there is no imposter and it is neither disabled nor
        /// hidden; subclasses may add conditions.
        /// </summary>
        protected virtual bool getDesiredFaceActive()
        {
            return !IsFaceImposterEnabled && !IsFaceDisabled && !isHidden;
        }

        public void UpdateFaceActive()
        {
            bool activeStatus = getDesiredFaceActive();
            if ( activeStatus != Face.gameObject.activeSelf )
            {
                Face.SetActive( activeStatus );
            }
        }

        public bool IsFaceImposterEnabled { get { return FaceImposter != null && FaceImposter.gameObject != null && FaceImposter.gameObject.activeSelf; } }
        public bool IsFaceDisabled { get; set; }
        protected bool isHidden { get; set; }

        /// <summary>
        /// Re-renders only if the imposter is already showing, for example after Setup changed the
        /// art; a hidden imposter stays hidden.
        /// </summary>
        public void RebuildFaceImposter()
        {
            if ( !IsFaceImposterEnabled )
                return;

            EnableFaceImposter( false );
            EnableFaceImposter( true );
        }

        //! @brief   Show or hide the face imposter. Should be used when the card is temporarily displayed as a face type
        //!          card without keeping any logical/state information in synch, for example during a draw effect or
        //!          discard animation.
        public void EnableFaceImposter( bool enable, ImposterRenderMode mode = ImposterRenderMode.WorldSpace )
        {
            // Requests for the current status return at once, so repeated enables do not render
            // again.
            if ( enable == IsFaceImposterEnabled )
            {
                // Nothing to change.
                return;
            }

            // Without an ImposterRenderer instance an enable request takes the else branch and the
            // imposter stays off.
            if ( enable && ImposterRenderer.IsInstantiated )
            {
                Vector3 imposterSize = Vector3.Scale( CardSize, transform.lossyScale );

                // Screen-space mode sizes the texture from the screen. Example: a screen height of
                // 1080 gives 540, rounded up to 1024.
                int faceImposterTexSize = 512;
                if ( mode == ImposterRenderMode.ScreenSpace )
                {
                    faceImposterTexSize = Mathf.NextPowerOfTwo( Screen.height / 2 );
                }
                else
                {
                    // Imposter is rendered to match screenspace resolution of the card based on world-space size
                    // of the card and distance from the camera.
                    faceImposterTexSize = computeFaceImposterTextureSize();
                    // computeFaceImposterTextureSize returns 0 when there is no main camera, and
                    // the imposter is then left off.
                    if ( faceImposterTexSize == 0 )
                    {
                        // Render texture screenshot unavailable; skip.
                        return;
                    }
                }

                // Must show the actual face to generate the imposter.
                Face.SetActive( true );

                int imposterViewRectSize = -1;
                switch ( mode )
                {
                    case ImposterRenderMode.WorldSpace:
                        imposterViewRectSize = 128;
                        break;

                    case ImposterRenderMode.ScreenSpace:
                        imposterViewRectSize = 512;
                        break;
                }

                // Render this imposter.
                FaceImposter.material.mainTexture = ImposterRenderer.Instance.Render( Face, transform.forward, transform.up,
                    imposterSize,
                    faceImposterTexSize, faceImposterTexSize, imposterViewRectSize );

                FaceImposter.gameObject.SetActive( true );
            }
            else
            {
                FaceImposter.gameObject.SetActive( false );

                // The texture was rendered for this card, so it is destroyed rather than left
                // unreferenced when the imposter turns off.
                Destroy( FaceImposter.material.mainTexture );
                FaceImposter.material.mainTexture = null;
            }

            UpdateFaceActive();
        }

        /// <summary>
        /// Projects half the imposter's world height, placed at the card's camera distance in front
        /// of the camera centre, into pixels. Example: a half-height of 150 pixels doubles to 300,
        /// which rounds up to 512.
        /// </summary>
        private int computeFaceImposterTextureSize()
        {
            if ( Camera.main == null )
            {
                return 0;
            }

            // Determine the distance from the camera to compute the screen resolution needed for the render target.
            float fromDist = Vector3.Distance( transform.position, Camera.main.transform.position );

            // Treat world height as if it were on the same Z transverse plane as a platform,
            // getting the world height of the card in screenspace.
            Vector3 viewPos = new Vector3( 0.5f, 0.5f, fromDist );
            Vector3 worldPos = Camera.main.ViewportToWorldPoint( viewPos );

            // NB: Scale is modified by resizeToFit, we can't use the original scale from the prefab.
            // Including any customization in the prefab itself.
            float localHeight = FaceImposter.transform.lossyScale.y;

            Vector3 worldTop = worldPos + Camera.main.transform.up * ( localHeight / 2.0f );

            // Compute screenspace top y and subtract screenspace bottom y.
            Vector3 screenBottom = Camera.main.WorldToScreenPoint( worldPos );
            Vector3 worldScreenVect = Camera.main.WorldToScreenPoint( worldTop );
            int screenHeight = Mathf.RoundToInt( worldScreenVect.y - screenBottom.y );

            // Double screenheight to make a square.
            int renderTexSize = screenHeight * 2;

            // Round up to power of 2.
            if ( !Mathf.IsPowerOfTwo( renderTexSize ) )
            {
                renderTexSize = Mathf.NextPowerOfTwo( renderTexSize );
            }

            return renderTexSize;
        }

        //-----------------------------------------------------------------------------------
        public Placeholder CreatePlaceholder( ICardContainer container, int position = 0 )
        {
            if ( Placeholder == null )
            {
                GameObject placeholderObject = Instantiate( GameDatabase.Instance.prefabs.placeholder );
                placeholderObject.name = "Placeholder (" + Desc + ")";
                Placeholder = placeholderObject.GetComponent<Placeholder>();
                Placeholder.card = this;
            }

            // Place the placeholder either based on its position in the container, or the original position.
            if ( XDebug.Verify( container != null && container.LogicalIndex( this ) != -1 ) )
            {
                Placeholder.transform.SetParent( container.PlaceholderParent );
                // The sibling index puts the placeholder in the requested slot before the
                // container computes its pose.
                Placeholder.transform.SetSiblingIndex( position );

                container.GetCardPosition( Placeholder, out Vector3 position_, out Quaternion rotation, out Vector3 scale );
                Placeholder.transform.position = position_;
                Placeholder.transform.rotation = rotation;
                Placeholder.transform.localScale = scale;
                {
                    // A hand also makes the placeholder's slot its front card index and rearranges
                    // its cards.
                    if ( container is BaseHand hand )
                    {
                        hand.FrontCardIdx = position;
                        hand.AdjustCardPositions( false );
                    }
                }
            }
            else
            {
                Placeholder.transform.localPosition = transform.localPosition;
                Placeholder.transform.localRotation = transform.localRotation;
            }

            return Placeholder;
        }

        public void DestroyPlaceholder()
        {
            if ( Placeholder != null )
            {
                // Destroy only takes effect at the end of the frame, so unparenting first removes
                // the placeholder from the container's children at once.
                Placeholder.transform.SetParent( null );
                Destroy( Placeholder.gameObject );
                Placeholder = null;
            }
        }
        /// <summary>
        /// Hides tooltips and cancels any path before switching to Animating, which disables the
        /// collider, then forces the object active.
        /// </summary>
        public void BeginAnimating()
        {
            CardTooltipCollection.Hide( gameObject );
            AnimPath.Cancel( gameObject );
            SetState( CardState.Animating );
            gameObject.SetActive( true );
        }

        /// <summary>
        /// Each ability change below ends in OnAddOrRemoveAbilities, so the text is rebuilt and the
        /// tooltip index advanced.
        /// </summary>
        public void RemoveInPlayAbilities( ref AddOrRemoveAbilityContext context )
        {
            abilities.RemoveInPlayAbilities( CardData, ref context );
            OnAddOrRemoveAbilities();
        }

        public void OverwriteAbilities( SAbilities source )
        {
            abilities.Overwrite( source );
            OnAddOrRemoveAbilities();
        }
        public void OverwriteAbilities( ISEntity entity )
        {
            if ( !XDebug.Verify( entity != null && entity.HasCard ) )
                return;

            abilities.Overwrite( entity.Abilities.Clone() );
            // The entity is passed on so the text rebuild uses its activation context.
            OnAddOrRemoveAbilities( entity );
        }

        /// <summary>
        /// A null array is ignored. All additions share one context, and the text is rebuilt once
        /// at the end instead of once per ability.
        /// </summary>
        public void AddAbilities( SCardAbility[] abilities )
        {
            if ( abilities == null )
                return;

            AddOrRemoveAbilityContext context = default( AddOrRemoveAbilityContext );
            foreach ( SCardAbility ability in abilities )
            {
                AddAbility( ability, ref context );
            }
            OnAddOrRemoveAbilities();
        }

        /// <summary>
        /// Does not rebuild text or advance the change index; callers adding single abilities must
        /// call OnAddOrRemoveAbilities themselves.
        /// </summary>
        public bool AddAbility( SCardAbility ability, ref AddOrRemoveAbilityContext context )
        {
            if ( abilities.AddAbility( CardData, ability, ref context ) )
            {
                return true;
            }
            return false;
        }

        public virtual void OnAddOrRemoveAbilities( ISEntity entity = null )
        {
            // NB: add 1 because a blank (0) is used to denote the tooltip needs to be rebuilt.
            abilityChangedIndex++;
            UpdateText( entity );
        }

        //! @brief   Check if this card requires target selection for a given trigger.
        //! @param   trigger    The trigger to check.
        //!
        public CardTargetingStyle GetTargetingStyle( Trigger trigger, out Player targetPlayer )
        {
            targetPlayer = null;

            // All spells and PQ lane enchantments must pick a player (maybe.)
            if ( CardData.type == CardType.Spell || CardData.type == CardType.LaneEnchantment )
            {
                return CardTargetingStyle.TargetingController;
            }

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;

            // Check each of the card's abilities to see if they work on the given trigger.
            foreach ( SCardAbility ability in Abilities.GetAbilities( CardData ) )
            {
                if ( !ability.IsAlive )
                {
                    // This ability has been killed. Probably by another ability, for this turn only.
                    continue;
                }
                if ( ability.Data.IsTriggered( trigger ) )
                {
                    targetPlayer = null;
                    TargetFlagSet relationMask = ( ability.Data.targetFlags & TargetFlagPreset.AnyRelation );

                    if ( ability.Data.targetFlags.TargetsEffectController || ability.Data.targetFlags.TargetsActivator ||
                        relationMask == TargetFlagPreset.Owner )
                    {
                        // Card owner.
                        targetPlayer = Owner;
                    }

                    // In a game with a single enemy, an opposing-player target or an enemy-only
                    // relation picks the opponent; this needs a non-null Owner.
                    if ( sgame.SinglularEnemy )
                    {
                        if ( ability.Data.targetFlags.TargetsOpposingPlayer ||
                            ( ( relationMask & TargetFlagPreset.Enemy ).HasAnyFlags()
                                && !( relationMask & TargetFlagPreset.Friendly ).HasAnyFlags() ) )
                        {
                            // Enemy player.
                            int enemyIdx = sgame.GetOppositePlayerIndex( Owner.Index );
                            targetPlayer = GameController.GetPlayer( enemyIdx );
                        }
                    }

                    //-----------------------------------------------------------------------------
                    if ( !ability.Data.targetFlags.TargetsActivator )
                    {
                        if ( ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInHand | TargetFlag.Card ) )
                        {
                            // Cards in hand.
                            return CardTargetingStyle.CardInHand;
                        }

                        if ( ability.Data.targetFlags.HasAnyFlags( TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard ) )
                        {
                            return CardTargetingStyle.CardInGraveyard;
                        }

                        TargetFlagSet playerSelect = new TargetFlagSet( TargetFlag.Creature, TargetFlag.Lane,
                            TargetFlag.LaneEnchantment, 
                            TargetFlag.PlayerModifier, TargetFlag.PlayerModifierSlot,
                            TargetFlag.Library, TargetFlag.Graveyard );

                        if ( ( ability.Data.targetFlags & playerSelect ).HasAnyFlags() )
                        {
                            // Card sets on the table.
                            return CardTargetingStyle.TargetingController;
                        }

                        // A player target needs a selection only when no player could be worked
                        // out. Example: an enemy-only ability in a single-enemy game already knows
                        // its player, so it returns None.
                        if ( ( ability.Data.targetFlags & TargetFlag.Player ).HasAnyFlags() )
                        {
                            return ( targetPlayer == null )
                                ? CardTargetingStyle.TargetingController
                                : CardTargetingStyle.None;
                        }
                    }
                }
            }

            return CardTargetingStyle.None;
        }

        //! @brief   Check if this card requires target selection for a given trigger.
        //! @param   trigger    The trigger to check.
        //!
        public bool RequiresTargetSelection( Trigger trigger )
        {
            // Any style other than None counts as needing a selection; the player worked out is
            // discarded.
            Player playerDummy = null;
            return GetTargetingStyle( trigger, out playerDummy ) != CardTargetingStyle.None;
        }
        //-----------------------------------------------------------------------------
        [Header( "Full Art & Mini Cards" )]
        public ButtonSprite GalleryButton;
        public SpriteRenderer overflowEllipses;

        public void OnGalleryButtonClicked()
        {
            // Opens the gallery for this card only when the gallery is not already active.
            if ( !GalleryController.Instance.IsActive )
            {
                GalleryController.Instance.Enable( this );
            }
        }
        //-----------------------------------------------------------------------------
        // Tooltips
        public void ShowTooltips( bool show, bool fullZoom = false)
        {
            if ( show )
            {
                ShowTooltipCollection( fullZoom );
            }
            else
            {
                HideTooltipCollection();
            }
        }

        /// <summary>
        /// The change index is recorded before computing, so a card found to have no tooltips is
        /// not retried until its abilities change.
        /// </summary>
        public void ShowTooltipCollection(bool fullZoom = false )
        {
            // Record whether or not we had tooltips to show, because if we didn't
            // we need to compute again if it turns out we do after all.
            tooltipsComputedForAbilityChangeIndex = abilityChangedIndex;

            // NB: Always reset tooltip position when doing a full zoom
            if ( fullZoom )
            {
                TooltipPosition = null;
            }
            // The Show result is stored for TriedToShowTooltipsButHadNone; a full zoom clears
            // TooltipPosition first, so the collection chooses the position again.
            computedHasTooltips = CardTooltipCollection.Show( gameObject,
                CardData, Abilities, Energy, false,
                fullZoom, TooltipPosition, HasOrAddCustomTooltips );
        }

        /// <summary>
        /// The base adds no custom tooltips and reports true for any non-null collection;
        /// subclasses can override to add their own.
        /// </summary>
        public virtual bool HasOrAddCustomTooltips( CardTooltipCollection tooltips )
        {
            if ( tooltips == null )
                return false;

            return true;
        }

        public void UpdateTooltipCollection( bool fullZoom = false )
        {
            CardTooltipCollection.Update( gameObject,
                CardData, Abilities, Energy, false,
                fullZoom );
        }

        public void HideTooltipCollection()
        {
            CardTooltipCollection.Hide( gameObject );
        }
        //----------------------------------------------------------------------
        public bool IsDestroyed { get; set; } // True when this object is destroyed.
        public IID KnownIid { get; set; }

        /// <summary>
        /// Compares the id, the data and the owner with the game entity, stopping at the first
        /// mismatch with a logged verification failure. The abilities are then checked, and true is
        /// returned whatever that check finds.
        /// </summary>
        public bool Validate( SCard scard )
        {
            if ( !XDebug.Verify( Iid == scard.Iid,
                "IID mismatch in card (Presentation:{0}  SGame:{1})", Desc, scard.Desc ) )
            {
                return false;
            }

            if ( !XDebug.Verify( CardData == scard.CardData,
                "Data mismatch in card (Presentation:{0}  SGame:{1})", Desc, scard.Desc ) )
            {
                return false;
            }

            if ( !XDebug.Verify( ownerIdx == scard.owner,
                "Controller mismatch in card {0} (Presentation:{1}  SGame:{2})",
                scard.Desc, ownerIdx, scard.owner ) )
            {
                return false;
            }

            Abilities.Validate( scard.Abilities, this, scard );

            return true;
        }

        public CardData CardDataOrStealthCardData
        {
            get
            {
                if ( HasStealthAndIdentityHidden )
                {
                    // The null-conditional yields null when there is no card database instance,
                    // which Setup treats as missing data.
                    return CardDatabase.Instance?.StealthCreatureCardData;
                }
                return CardData;
            }
        }

        /// <summary>
        /// WorldSpace sizes the imposter texture from the card's on-screen height at its camera
        /// distance; ScreenSpace sizes it from half the screen height.
        /// </summary>
        public enum ImposterRenderMode
        {
            WorldSpace,
            ScreenSpace
        }
    }
}
