/*
 * Shows one card in an editor or collection view, as a 3D mesh with art, localized text, a
 * highlight, a gallery button and a "new" particle effect, and passes every pointer and drag event
 * to its IEditorCardContainer. The card's data comes from an EditorCardInfo, with CardData looked
 * up by GUID from the card database. Setup builds art and text only when the GUID changes or a
 * rebuild is forced. Art is loaded at low quality first, and a throttled coroutine swaps in the
 * full texture while the card is zoomed or active. Zoom and Unzoom animate the card and step it
 * through the State enum, and their completion callbacks update the gallery button, tooltips,
 * render layer and the one-shot OnZoom callback. EditorCardInfo is the serializable per-card
 * record, and CollectionSceneParameters holds the collection mode as an auto-created global
 * singleton.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using Caldavo;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    //----------------------------------------------------------------------
    public abstract class BaseEditorCard : MonoBehaviour,
    // See https://stackoverflow.com/questions/46909859/use-of-undeclared-inteface-ievent-systems-handler-in-scripting-for-tracking-aler
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerClickHandler,
    IPointerDownHandler,
    IPointerUpHandler,
    IInitializePotentialDragHandler,
    IBeginDragHandler,
    IEndDragHandler,
    IDragHandler
    {
        /// <summary>
        /// Highlight renderer that is enabled with a colour by Select and Zoom, and disabled by
        /// Unselect and SetInteractable(false).
        /// </summary>
        public Renderer     InteractableHighlight;
        public MeshRenderer Blank;
        /// <summary>
        /// Mesh that shows the card art; its per-card material instance is managed through
        /// ArtMaterial.
        /// </summary>
        public MeshRenderer artMesh;
        /// <summary>
        /// Only its shadow casting is changed, by SetCastsShadows.
        /// </summary>
        public MeshRenderer backMesh;

        // gui elements
        public TextMeshPro   nameText;
        /// <summary>
        /// Type line text, rebuilt by RebuildTextMesh; setupText leaves it to the setupType
        /// override.
        /// </summary>
        public TypogenicText typeText;
        /// <summary>
        /// Rules text; setupText hides it on full-art cards.
        /// </summary>
        public TypogenicText textText;
        public TypogenicText flavorText;

        /// <summary>
        /// Hidden by Setup and goIdle, and shown by SetupGalleryButton only while the card is
        /// zoomed and AllowGallery holds.
        /// </summary>
        public ButtonSprite GalleryButton;
        public SpriteRenderer lockSprite;

        // object references
        public GameObject Face;
        /// <summary>
        /// Its GameObject is the one IsPointerInside looks for in the current frame's raycast
        /// results.
        /// </summary>
        public BoxCollider Collider;
        /// <summary>
        /// Receiver of all forwarded pointer and drag events, and the source of the new-card
        /// particle prefab. When it is null, events are dropped and drags are cancelled.
        /// </summary>
        public IEditorCardContainer container;
        /// <summary>
        /// Per-card record behind Index, IsNew, Guid, IsOwned, Phantom and AllowGallery. Most of
        /// these accessors dereference it without a null check.
        /// </summary>
        public EditorCardInfo info;

        /// <summary>
        /// GUID the art and text were last built for. Setup compares it with Guid to skip
        /// rebuilding a card that already shows the same card.
        /// </summary>
        public GUID setupAsGuid;

        /// <summary>
        /// Instance of the container's NewCardVfx, parented to this card. It exists only while the
        /// card is flagged new and is destroyed on pointer exit.
        /// </summary>
        ParticleSystem newVfx;

        /// <summary>
        /// Name text scale captured the first time text is set up, with Vector3.zero meaning not
        /// yet captured. It is restored before each fit so that shrinking does not compound.
        /// </summary>
        Vector3 defaultNameTextLocalScale;

        /// <summary>
        /// Lifecycle of the card's zoom animation. Idle, Zooming, Zoomed and Unzooming drive
        /// getDesiredTextureQuality and the gallery and unzoom checks; Dragging, Appear and
        /// Disappear are only stored here.
        /// </summary>
        public enum State
        {
            Idle,
            Zooming,
            Zoomed,
            Unzooming,
            Dragging,
            Appear,
            Disappear
        }

        public State state;
        /// <summary>
        /// Height over width of the art, passed to CardUtil.SetupMeshArt each time the art is
        /// applied.
        /// </summary>
        public abstract float ArtInverseAspectRatio { get; }

        /// <summary>
        /// Returns a struct, which will either include the necessary data for setting up card text,
        /// or the card's irregular text settings (no data)
        /// </summary>
        protected abstract IBuildCardTextData getBuildCardTextData();

        /// <summary>
        /// Container the card came from. It is kept here for callers and is not read elsewhere in
        /// this class.
        /// </summary>
        public IEditorCardContainer SourceContainer { get; set; }
        /// <summary>
        /// One-shot callback for the current zoom or unzoom. goZoom passes true and goIdle passes
        /// false, and each clears it before invoking.
        /// </summary>
        public Action<bool>         OnZoom { get; set; }
        public Action<bool>         OnGalleryFn { get; set; }

        /// <summary>
        /// Placement passed to the tooltip collection. ShowTooltipCollection clears it on a full
        /// zoom.
        /// </summary>
        public CardTooltipPosition TooltipPosition { get; set; }

        //------------------------------------------------------------------
        public void SetState (State state)
        {
            this.state = state;
        }

        //------------------------------------------------------------------
        public virtual bool IsFullArt
        {
            get
            {
                return false;
            }
        }

        //------------------------------------------------------------------
        public CardData CardData
        {
            get
            {
                // Looked up in the database on every read, not cached, so the many properties that
                // read CardData each repeat the lookup.
                return MTSingleton<CardDatabase>.Instance.GetCardData(Guid, "EditorCard");
            }
        }

        //------------------------------------------------------------------
        public int Index
        {
            get
            {
                return info.index;
            }
            set
            {
                info.index = value;
            }
        }

        //------------------------------------------------------------------
        public bool IsNew
        {
            get
            {
                return info.isNew;
            }
            set
            {
                info.isNew = value;
            }
        }

        //------------------------------------------------------------------
        public GUID Guid
        {
            get
            {
                return info.cardguid;
            }
        }

        //------------------------------------------------------------------
        public bool IsOwned
        {
            get
            {
                return info.isOwned;
            }
            set
            {
                info.isOwned = value;
            }
        }

        //------------------------------------------------------------------
        public bool Phantom
        {
            get
            {
                return info.phantom;
            }
            set
            {
                info.phantom = value;
            }
        }

        //------------------------------------------------------------------
        public virtual bool AllowGallery
        {
            get 
            {
                var cardData = CardData;
                // Wild and Event cards never offer the gallery, whatever info.allowGallery says.
                // The setter stores the flag alone, so setting true does not make the getter
                // return true for those types.
                return cardData != null && 
                    cardData.type != CardType.Wild && 
                    cardData.type != CardType.Event &&
                    info != null && info.allowGallery;
            }
            set
            {
                info.allowGallery = value;
            }
        }

        //------------------------------------------------------------------
        public string Name
        {
            get
            {
                var cardData = CardData;
                // Falls back to an empty name when the GUID has no card data, which keeps ToString
                // and the object name usable.
                return cardData != null ? cardData.name : "";
            }
        }

        //------------------------------------------------------------------
        public CardRarity Rarity
        {
            get
            {
                var cardData = CardData;
                return cardData != null ? cardData.rarity : CardRarity.Common;
            }
        }

        //------------------------------------------------------------------
        public bool HasTooltipCollection
        {
            get
            {
                // Passes empty abilities and the card's base Energy, so tooltips reflect the
                // printed card rather than an in-game state.
                return CardTooltipCollection.HasTooltips(gameObject, CardData, default(SAbilities), CardData.Energy, true);
            }
        }
        //------------------------------------------------------------------
        public bool IsPathCard
        {
            get
            {
                var cardData = CardData;
                return cardData != null && cardData.UsePathCard;
            }
        }

        //------------------------------------------------------------------
        public bool IsValidInDeck
        {
            get
            {
                // Validity is judged against the client's current game settings, so it can change
                // when those settings change.
                return CardData != null && CardData.IsValidInDeck(ClientController.Instance.GameSettings);
            }
        }

        //------------------------------------------------------------------
        public bool IsIdle
        {
            get
            {
                return state == State.Idle;
            }
        }

        //------------------------------------------------------------------
        public bool IsZoomed
        {
            get
            {
                // Same test as Zoomed below: true only after the zoom animation has finished, not
                // while it is still Zooming.
                return state == State.Zoomed;
            }
        }

        //------------------------------------------------------------------
        public bool Zooming
        {
            get
            {
                return state == State.Zooming;
            }
        }

        //------------------------------------------------------------------
        public bool Zoomed
        {
            get
            {
                return state == State.Zoomed;
            }
        }

        //------------------------------------------------------------------
        public bool Unzooming
        {
            get
            {
                return state == State.Unzooming;
            }
        }

        protected float alpha;
        //------------------------------------------------------------------
        // 0 = Hidden
        // 1 = Visible
        public virtual float Alpha
        {
            set
            {
                // Stores the value only; this base class applies no visual change, so subclasses
                // that override Alpha render the fade.
                if (alpha != value)
                {
                    alpha = value;
                }
            }

            get
            {
                return alpha;
            }
        }

        Material artMaterialInstance;
        /// <summary>
        /// Getter reads Renderer.material, which gives this renderer its own material copy on first
        /// access, and caches that copy. Setter assigns a new shared material and destroys the old
        /// copy, so the next read makes a fresh copy of the new shared material. That order lets
        /// SetupMeshArt change per-card values without altering the shared material.
        /// </summary>
        protected Material ArtMaterial
        {
            get
            {
                if (artMaterialInstance == null)
                    artMaterialInstance = artMesh.material;

                return artMaterialInstance;
            }
            set
            {
                artMesh.sharedMaterial = value;
                GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
            }
        }

        public void SetCastsShadows(bool castShadows)
        {
            // TwoSided casting makes the back mesh cast shadows from both faces; Off removes its
            // shadow entirely.
            if (castShadows)
                backMesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
            else
                backMesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        //------------------------------------------------------------------
        public void RebuildTextMesh()
        {
            // Rebuilds the three Typogenic text meshes only; nameText is a TextMeshPro component
            // and is not touched.
            typeText.RebuildMesh();
            textText.RebuildMesh();
            flavorText.RebuildMesh();
        }

        //------------------------------------------------------------------
        protected void awake()
        {
            // Puts the card in Idle so the zoom checks start from a known state.
            SetState(State.Idle);
        }

        //-------------------------------------------------------------------------
        protected virtual void OnDestroy()
        {
            // Frees the per-card art material copy, which Unity does not destroy along with the
            // renderer.
            GameObjectUtil.SafeDestroyMaterial(ref artMaterialInstance);
        }
        
        //------------------------------------------------------------------
        public virtual bool Setup(bool force = false, bool unselect = true)
        {
            // Without info or a valid GUID there is nothing to show, so setup stops and reports
            // that no art is needed.
            if (!XDebug.Verify(info != null && Guid.IsValid))
                return false;

            bool needsart = false;
            var carddata = CardData;
            // Art and text are rebuilt only for a new GUID or when forced. Example: calling Setup
            // twice for the same card skips the second rebuild, while Setup(true) redraws it.
            if (force || setupAsGuid != Guid)
            {
                setupAsGuid = Guid;
                
                if (carddata != null)
                {
                    setupArt(carddata);
                    setupText(carddata);
                }

                // Set whenever the GUID changed, even if no card data was found for it, so callers
                // still see that the card switched.
                needsart = true;
            }

            // Run on every Setup, not only on a rebuild, so a change to IsNew shows up or clears
            // the particle effect.
            SetupNewVfx();

            if (unselect)
                Unselect();

            // A freshly set-up card is not zoomed, so the gallery button starts hidden.
            GalleryButton.gameObject.SetActive(false);

            this.SetGameObjectActive(true);

            return needsart;
        }

        /// <summary>
        /// Art is drawn grey when forced, when the card is not owned, or when it is a phantom;
        /// setupArt passes this to pick the material.
        /// </summary>
        public bool       IsGray        { get { return ForceGrayed || !IsOwned || Phantom; } }

        bool forceGrayed;
        public bool ForceGrayed
        {
            get { return forceGrayed; }
            // The setter reapplies the art at once so the grey material takes effect without a new
            // Setup.
            set { forceGrayed = value; RefreshArt(); }
        }

        protected virtual void OnDisable()
        {
            // Stops any pending high-quality load so it does not resume on an inactive card.
            this.SafeStopCoroutine(ref refreshArtQualityLevelCoroutine);

            if (!isActiveAndEnabled) return;

            // When the card wants low quality and a low texture is already cached, this keeps only
            // that texture, drops the other cached levels and reapplies the art from the low
            // texture.
            ArtTextureQuality desiredQuality = getDesiredTextureQuality();
            if (desiredQuality == ArtTextureQuality.Low)
            {
                bool eagerLoadArt = texturesArtQualityLevels[(int)desiredQuality] != null;
                if (eagerLoadArt)
                {
                    for (int i = 0; i < texturesArtQualityLevels.Length; ++i) 
                    {
                        if (i != (int)desiredQuality)
                        {
                            texturesArtQualityLevels[i] = null;
                        }
                    }

                    // Full-art cards use the fullArt GUID and others use art; setupArt and
                    // FlushLoadArtQualityLevel make the same choice.
                    GUID framing = IsFullArt ? CardData.fullArt : CardData.art;

                    var sharedMaterial = CardUtil.GetMeshArtMaterial(IsGray, 
                                                        false);
                    ArtMaterial = sharedMaterial;
                    if (ArtMaterial == null) return;

                    CardUtil.SetupMeshArt(ArtMaterial, 
                                          framing, 
                                          texturesArtQualityLevels[(int)desiredQuality], 
                                          ArtInverseAspectRatio,
                                          info.Data.name);
                }
            }
        }

        protected virtual void OnEnable()
        {
            // Reapplies the art because quality depends on isActiveAndEnabled and setupArt does
            // nothing while the card is inactive.
            RefreshArt();
        }

        /// <summary>
        /// Loads one higher-quality texture, with card loads spaced through the shared
        /// TextureManager.LastTextureLoadTime. Example: if the last load was 30 ms ago, the delay
        /// is 70 ms, so the coroutine waits 0.07 s of real time and checks again. It loads once the
        /// delay is negative, meaning more than 100 ms have passed.
        /// </summary>
        IEnumerator onRefreshArtQualityLevel(ArtTextureQuality desiredQuality, 
                                             GUID              framing,
                                             Material          sharedMaterial)
        {
            while (true) 
            {
                long millisecondDelay = 100 - (XTime.Milliseconds - SceneSingleton<TextureManager>.Instance.
                    LastTextureLoadTime);
                if (millisecondDelay < 0)
                {
                    // The result is cached in its quality slot so a later setupArt at the same
                    // quality applies it without loading.
                    texturesArtQualityLevels[(int)desiredQuality] = CardUtil
                        .LoadTexture(framing, 
                                    desiredQuality);

                    // If loading fails, the low-quality art stays on screen and the slot stays
                    // empty.
                    if (texturesArtQualityLevels[(int)desiredQuality] != null)
                    {
                        ArtMaterial = sharedMaterial;

                        CardUtil.SetupMeshArt(ArtMaterial, 
                            framing,
                            texturesArtQualityLevels[(int)desiredQuality], 
                            ArtInverseAspectRatio, info.Data.name);
                    }

                    // The time is stamped even after a failed load, so every attempt counts toward
                    // the 100 ms spacing for other cards.
                    SceneSingleton<TextureManager>.Instance.LastTextureLoadTime = 
                        XTime.Milliseconds;

                    break;
                }
                else
                {
                    // Real time is used, so the wait still runs out while Time.timeScale is 0.
                    yield return new WaitForSecondsRealtime(millisecondDelay / 1000f);

                    continue;
                }
            }
        }

        //---------------------------------------------------------------------
        protected ArtTextureQuality getDesiredTextureQuality()
        {
            // Only a card that is not in any zoom state and is not active and enabled gets Low.
            // Example: an idle card shown on screen gets Default, while the same card inactive
            // gets Low.
            bool lowQualityArt = 
                !Zoomed && 
                !Zooming && 
                !Unzooming && 
                !isActiveAndEnabled;
            
            return (lowQualityArt) ? ArtTextureQuality.Low : ArtTextureQuality.Default;
        }

        //------------------------------------------------------------------
        // This loads the texture onto the art mesh
        protected virtual void setupArt(CardData carddata)
        {
            // Nothing is loaded for inactive cards; OnEnable calls RefreshArt, which comes back
            // here once the card is active.
            if (!isActiveAndEnabled) return;

            GUID framing = IsFullArt ? carddata.fullArt : carddata.art;

            // A new art GUID makes every cached level stale, so all slots are cleared before the
            // lookup.
            if (lastSetFraming != framing)
            {
                lastSetFraming = framing;
                for (int i = 0; i < texturesArtQualityLevels.Length; ++i) 
                {
                    texturesArtQualityLevels[i] = null;
                }
            }

            ArtTextureQuality desiredQuality = getDesiredTextureQuality();

            Texture2D cachedArtTexture = texturesArtQualityLevels[(int)desiredQuality];

            // A texture cached at the wanted quality is applied at once, and any pending upgrade
            // is stopped so it cannot overwrite this art.
            if (cachedArtTexture != null)
            {
                var sharedMaterial = CardUtil.GetMeshArtMaterial(IsGray, 
                                                                 false);
                ArtMaterial = sharedMaterial;

                CardUtil.SetupMeshArt(ArtMaterial, framing, cachedArtTexture, 
                    ArtInverseAspectRatio, info.Data.name);

                this.SafeStopCoroutine(ref refreshArtQualityLevelCoroutine);

                return;
            }
            else
            {
                // Slot 0 is filled with the Low-quality texture and is shown first, so the card
                // shows art right away while a better level loads.
                if (texturesArtQualityLevels[0] == null)
                {
                    texturesArtQualityLevels[0] = CardUtil.LoadTexture(framing, ArtTextureQuality.Low);
                }

                cachedArtTexture = texturesArtQualityLevels[0];

                var sharedMaterial = CardUtil.GetMeshArtMaterial(IsGray, 
                                                                 false);
                ArtMaterial = sharedMaterial;

                CardUtil.SetupMeshArt(ArtMaterial, framing, cachedArtTexture, 
                    ArtInverseAspectRatio, info.Data.name);

                // A Default request starts one throttled upgrade coroutine;
                // SafeStartSingleCoroutine keeps at most one upgrade running for this card.
                if (desiredQuality != ArtTextureQuality.Low)
                {
                    this.SafeStartSingleCoroutine(ref refreshArtQualityLevelCoroutine, 
                            onRefreshArtQualityLevel(desiredQuality, framing, sharedMaterial));
                }
                else
                {
                    this.SafeStopCoroutine(ref refreshArtQualityLevelCoroutine);
                }
            }
        }

        //-------------------------------------------------------------------------
        public void FlushLoadArtQualityLevel()
        {
            // Loads the wanted quality at once, skipping the 100 ms spacing in
            // onRefreshArtQualityLevel.
            GUID framing = IsFullArt ? CardData.fullArt : CardData.art;

            ArtTextureQuality desiredQuality = getDesiredTextureQuality();

            if (texturesArtQualityLevels[(int)desiredQuality] == null)
            {
                texturesArtQualityLevels[(int)desiredQuality] = 
                        CardUtil.LoadTexture(framing, desiredQuality);
            }

            Texture2D cachedArtTexture = texturesArtQualityLevels[(int)desiredQuality];

            // If loading fails, the current art and any pending upgrade are left as they are.
            if (cachedArtTexture != null)
            {
                var sharedMaterial = CardUtil.GetMeshArtMaterial(IsGray, false);
                ArtMaterial = sharedMaterial;

                CardUtil.SetupMeshArt(ArtMaterial, framing, cachedArtTexture, 
                        ArtInverseAspectRatio, info.Data.name);

                this.SafeStopCoroutine(ref refreshArtQualityLevelCoroutine);
            }
        }

        /// <summary>
        /// Texture cache with one slot per ArtTextureQuality value, indexed by the enum's int
        /// value. Slot 0 is loaded with Low quality by setupArt.
        /// </summary>
        Texture2D[] texturesArtQualityLevels = 
                new Texture2D[2];

        Coroutine refreshArtQualityLevelCoroutine;

        /// <summary>
        /// Art GUID the cache slots belong to; setupArt clears the slots when it differs.
        /// </summary>
        GUID              lastSetFraming;

        //------------------------------------------------------------------
        public void RefreshArt()
        {
            // Invalid GUIDs are skipped, which makes this safe to call on cards that have not been
            // set up, such as from OnEnable or ForceGrayed.
            if (!Guid.IsValid) return;

            var carddata = CardData;
            if (carddata != null)
            {
                setupArt(carddata);
            }
        }

        //------------------------------------------------------------------
        protected virtual void setupType(CardData carddata)
        {
        }

        //------------------------------------------------------------------
        void setupText(CardData carddata)
        {
            // Names the GameObject "BaseEditorCard(<card name>)" so cards are easy to tell apart
            // in the hierarchy.
            name = ToString();

            if (nameText)
            {
                // Wild cards show no name.
                nameText.gameObject.SetActive(carddata.type != CardType.Wild);
                nameText.text = Localization.Get(CardData.name).ToUpper();

                if (defaultNameTextLocalScale == Vector3.zero)
                {
                    defaultNameTextLocalScale = nameText.transform.localScale;
                }

                // The captured default scale is restored before fitting, so a long name shown
                // earlier does not leave a shorter name squashed.
                nameText.transform.localScale = defaultNameTextLocalScale;

                if (nameText.preferredWidth > 0)
                {
                    if (nameText.preferredWidth > nameText.rectTransform.rect.width)
                    {
                        // Squeezes the name horizontally to fit its rect. Example: a rect 2 wide
                        // and a preferred width of 2.5 give scale 0.8, so only x is multiplied by
                        // 0.8 and the height stays.
                        float scale = nameText.rectTransform.rect.width / nameText.preferredWidth;
                        var localScale = nameText.transform.localScale;
                        localScale.x *= scale;
                        nameText.transform.localScale = localScale;
                    }
                }
            }

            setupType(carddata);
            
            var actContext = CardData.CreateDummyActivationContext(CardData);

            if (XDebug.Verify(textText != null))
            {
                // Full-art cards hide the rules text box.
                textText.gameObject.SetActive(!IsFullArt);

                // Passes zero for the first two numbers, empty abilities and the card's base
                // Energy, so the text describes the printed card. getBuildCardTextData lets the
                // subclass supply data or its irregular text settings.
                BaseCard.SetupText(carddata, actContext, 0, 0, carddata.Energy, default(SAbilities), textText, flavorText, getBuildCardTextData());
            }
        }

        //------------------------------------------------------------------
        public void SetupGalleryButton()
        {
            // Shown only once the zoom has finished; during Zooming or Unzooming IsZoomed is
            // false, so this hides the button.
            GalleryButton.gameObject.SetActive(AllowGallery && this.IsZoomed);
        }

        //------------------------------------------------------------------
        public void SetupNewVfx()
        {
            if (IsNew)
            {
                // The effect is created at most once, and only when the container supplies a
                // prefab; it sits at the card's origin as a child of the card.
                if (newVfx == null && container != null && container.NewCardVfx != null)
                {
                    newVfx = Instantiate<ParticleSystem>(container.NewCardVfx, transform);
                    newVfx.transform.localPosition = Vector3.zero;
                    newVfx.gameObject.SetActive(true);
                }
            }
            else
            {
                // newVfx is not set to null here, unlike in OnPointerExit, so a later IsNew card
                // will not create a new effect until the field is cleared.
                if (newVfx != null)
                    Destroy(newVfx.gameObject);
            }
        }

        //------------------------------------------------------------------
        public void SetActive (bool active)
        {
            this.SetGameObjectActive (active);
        }

        //------------------------------------------------------------------
        public void DisableInteractableHighlight()
        {
            InteractableHighlight.enabled = false;
        }

        //------------------------------------------------------------------
        public void EnableInteractableHighlight (Color highlightColor)
        {
            InteractableHighlight.enabled = true;
            // Writing material.color goes through Renderer.material, so it changes this card's own
            // copy of the highlight material.
            InteractableHighlight.material.color = highlightColor;
        }

        //------------------------------------------------------------------
        // Pointer event forwarding
        //------------------------------------------------------------------
        
        //------------------------------------------------------------------
        public void OnPointerDown(PointerEventData eventData)
        {
            if (container != null)
                container.OnPointerDown(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnPointerUp(PointerEventData eventData)
        {
            if (container != null)
                container.OnPointerUp(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnPointerClick(PointerEventData eventData)
        {
            if (container != null)
                container.OnPointerClick(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (container != null)
                container.OnPointerEnter(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnPointerExit(PointerEventData eventData)
        {
            // Moving the pointer off a new card counts as having seen it: the effect is removed
            // and the info's new flag cleared for good.
            if (newVfx != null)
            {
                Destroy(newVfx.gameObject);
                newVfx = null;
                info.isNew = false;
            }

            if (container != null)
                container.OnPointerExit(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (container != null)
                container.OnInitializePotentialDrag(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnBeginDrag(PointerEventData eventData)
        {
            // With no container to handle the drag, clearing pointerDrag tells the event system
            // not to continue the drag on this card, so OnDrag and OnEndDrag do not follow.
            if (container != null)
                container.OnBeginDrag(eventData, this);
            else
                eventData.pointerDrag = null;
        }

        //------------------------------------------------------------------
        public void OnDrag(PointerEventData eventData)
        {
            if (container != null)
                container.OnDrag(eventData, this);
        }

        //------------------------------------------------------------------
        public void OnEndDrag(PointerEventData eventData)
        {
            if (container != null)
                container.OnEndDrag(eventData, this);
        }

        //------------------------------------------------------------------
        public void Select()
        {
            // The highlight colour comes from the global UI data, the same colour Zoom uses.
            EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);
        }
        
        //------------------------------------------------------------------
        public void Unselect()
        {
            DisableInteractableHighlight();
        }

        //------------------------------------------------------------------
        public void Select(bool value)
        {
            if (value)
                Select();
            else
                Unselect();
        }

        //------------------------------------------------------------------
        private void goZoom()
        {
            // Completion callback of the zoom animation. The state becomes Zoomed before
            // SetupGalleryButton, because that method checks IsZoomed.
            SetState(State.Zoomed);
            SetupGalleryButton();
            ShowTooltipCollection(true, true);

            if (OnZoom != null)
            {
                // OnZoom is cleared before it is invoked, so it fires only once and may set a new
                // callback without that callback being wiped.
                var onZoom = OnZoom;
                OnZoom = null;
                onZoom(true);
            }
        }

        //------------------------------------------------------------------
        protected void enableCollider(bool value)
        {
            // Uses GetComponent on this object rather than the Collider field, which may point to
            // a collider elsewhere.
            transform.GetComponent<Collider>().enabled = value;
        }
        protected bool isColliderEnabled
        {
            get
            {
                var collider = transform.GetComponent<Collider>();
                // A card with no collider counts as not interactable.
                return collider != null && collider.enabled;
            }
        }

        //------------------------------------------------------------------
        public bool IsPointerInside()
        {
            // Checks the current frame's raycast results, so the answer reflects only the last
            // pointer raycast.
            var raycastresults = FramePointerData.Current.GetRaycastResults();
            return RaycastResultExtensions.ContainsGameObject(raycastresults, Collider.gameObject);
        }
        
        //------------------------------------------------------------------
        public virtual bool CanBeZoomed()
        {
            // Only one card zoom may be active at a time, through the global modal state.
            return !ModalStates.Instance.IsActive(ModalState.CardZoom);
        }

        //------------------------------------------------------------------
        public virtual bool CanBeUnzoomed()
        {
            // A card can unzoom only after its zoom animation has finished, and not while the
            // gallery modal is open.
            return Zoomed && !ModalStates.Instance.IsActive(ModalState.Gallery);
        }

        //------------------------------------------------------------------
        public void Zoom(Transform zoomTarget, CardInfoPanel cardInfoPanel, float zoomTime, Action<bool> onZoom = null)
        {
            // Uses the target's world scale, which the overload below converts into a local scale.
            Zoom(zoomTarget.position, zoomTarget.rotation, zoomTarget.lossyScale, cardInfoPanel, zoomTime, onZoom);
        }
        //------------------------------------------------------------------
        public void Zoom(Vector3 position, Quaternion rotation, Vector3 scale, CardInfoPanel cardInfoPanel, float zoomTime, Action<bool> onZoom = null)
        {
            // Tooltips are hidden during the animation and shown again with a full zoom by goZoom.
            ShowTooltipCollection(false, false);

            if (cardInfoPanel != null)
            {
                // The info panel can move the zoom position through ref, for example so the card
                // does not overlap the panel.
                cardInfoPanel.RepositionCardZoom(ref position, rotation, scale);
            }

            Vector3 parentScale;
            Vector3 localScale;

            if (transform.parent != null)
            {
                parentScale = transform.parent.lossyScale;
                // Divides the wanted world scale by the parent's world scale to get a local scale.
                // Example: a parent scale of 2 and a target scale of 1 give 0.5 on that axis.
                localScale = new Vector3(!Mathf.Approximately(0f, parentScale.z) ? scale.x / parentScale.x : 0,
                                                              !Mathf.Approximately(0f, parentScale.z) ? scale.y / parentScale.y : 0,
                                                              !Mathf.Approximately(0f, parentScale.z) ? scale.z / parentScale.z : 0);
            }
            else
            {
                localScale = scale;
            }

            EnableInteractableHighlight(GlobalSingleton<GameDatabase>.Instance.uiData.SelectedHighlightColor);

            // The state is set to Zooming before RefreshArt, so getDesiredTextureQuality returns
            // Default and the high-quality art starts loading during the animation.
            SetState(State.Zooming);

            RefreshArt();

            OnZoom = onZoom;
            // goZoom runs when the animation ends.
            AnimPath.Animate(gameObject, position, rotation, localScale, zoomTime, goZoom);
            // Moves the whole card hierarchy to the AboveOverlay layer so the zoomed card draws
            // over the overlay.
            gameObject.SetLayerRecursively(Layers.AboveOverlay);

            if (GlobalSingleton<AudioData>.Instance.GameplayCardZoom != null)
                GlobalSingleton<AudioData>.Instance.GameplayCardZoom.Play2D();
        }

        //------------------------------------------------------------------
        protected void goIdle()
        {
            // Completion callback of the unzoom animation. The state becomes Idle before
            // RefreshArt, so the art quality is chosen for a card that is no longer zoomed.
            SetState(State.Idle);
            RefreshArt();

            gameObject.SetLayerRecursively(Layers.Default);
            GalleryButton.gameObject.SetActive(false);

            if (container != null)
            {
                // Lets the container react once the card is back in place.
                container.OnUnzoomed(this);
            }

            if (OnZoom != null)
            {
                var onZoom = OnZoom;
                OnZoom = null;
                onZoom(false);
            }
        }

        //------------------------------------------------------------------
        public void Unzoom(Vector3 pos, Quaternion rot, Vector3 sca, float zoomTime, Action<bool> onZoom = null)
        {
            Vector3 parentScale;
            Vector3 localScale;

            if (transform.parent != null)
            {
                parentScale = transform.parent.lossyScale;
                // Converts world scale to local as Zoom does, so an unzoom back to a recorded
                // world scale restores the original local scale.
                localScale = new Vector3(sca.x / parentScale.x,
                                                              sca.y / parentScale.y,
                                                              sca.z / parentScale.z);
            }
            else
            {
                localScale = sca;
            }

            SetState(State.Unzooming);
            // Called after the state becomes Unzooming, so this hides the gallery button while the
            // card returns.
            SetupGalleryButton();

            OnZoom = onZoom;
            AnimPath.Animate(gameObject, pos, rot, localScale, zoomTime, goIdle);
            // Hidden here as well as in Zoom, so tooltips from focus or zoom do not trail the
            // returning card.
            ShowTooltipCollection(false, false);

            if (GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom != null)
                GlobalSingleton<AudioData>.Instance.GameplayCardUnzoom.Play2D();
        }

        //------------------------------------------------------------------
        public void ShowTooltipCollection(bool value, bool fullZoom = false)
        {
            if (value)
            {
                // Clear custom tooltip position if card gets zoomed in 
                if (fullZoom)
                {
                    TooltipPosition = null;
                }
                // Passes empty abilities and base Energy, matching HasTooltipCollection, so the
                // check and the display agree on which tooltips exist.
                CardTooltipCollection.Show(gameObject, CardData, default(SAbilities), CardData.Energy, true, fullZoom, TooltipPosition);
            }
            else
                CardTooltipCollection.Hide(gameObject);
        }

        //------------------------------------------------------------------
        public void ShowLockPlate(bool value = true)
        {
            lockSprite.gameObject.SetActive(value);
        }

        //------------------------------------------------------------------
        public bool Interactable
        {
            get
            {
                // Interactivity is the collider's enabled state: with it off, the card receives no
                // raycasts.
                return isColliderEnabled;
            }
        }

        //------------------------------------------------------------------
        public void SetInteractable(bool value)
        {
            if (value)
                enableCollider(true);
            else
            {
                // Removes the highlight before the collider is disabled, so a card that can no
                // longer be clicked does not stay highlighted.
                Unselect();
                enableCollider(false);
            }
        }

        //------------------------------------------------------------------
        public void OnGalleryButtonClicked()
        {
            // If the gallery is already open for some card, the click is ignored.
            if (SceneSingleton<GalleryController>.Instance.IsActive)
                return;

            SceneSingleton<GalleryController>.Instance.Enable(this);
        }

        //------------------------------------------------------------------
        public void SetLayer(int layer)
        {
            gameObject.SetLayerRecursively(layer, 
                                           (obj, newLayer) => 
                                           {
                                               // Sets the layer on each object; returning true lets
                                               // the walk continue into every child.
                                               obj.layer = newLayer;
                                               return true;
                                           });
        }

        //------------------------------------------------------------------
        public void Focus()
        {
            // Shows tooltips without a full zoom, so any custom TooltipPosition is kept.
            ShowTooltipCollection(true);
        }

        //------------------------------------------------------------------
        public void Unfocus()
        {
            ShowTooltipCollection(false);
        }

        //------------------------------------------------------------------
        public BaseEditorCard Clone()
        {
            // The clone is parented under this card and keeps its world pose. RefreshArt reapplies
            // its art, which is skipped if the clone is inactive.
            var instance = Instantiate<GameObject>(gameObject, transform, true).GetComponent<BaseEditorCard>();

            if (XDebug.Verify(instance != null))
                instance.RefreshArt();

            return instance;
        }

        //------------------------------------------------------------------
        public override string ToString()
        {
            return string.Format("BaseEditorCard({0})", Name);
        }
    }

    //----------------------------------------------------------------------
    [Serializable]
    public class EditorCardInfo
    {
        /// <summary>
        /// Invalid until set; BaseEditorCard.Setup refuses to set up a card with an invalid GUID.
        /// </summary>
        public GUID  cardguid;
        public uint  Count;

        public uint  CountInCollection; // Card amount not in decks 
        public uint CountInDeck;       // card amount in all decks(not moved)

        public bool  isOwned;
        public bool  isNew;             // has the user obtained this since they've last visited the collection?
        public bool  allowGallery;
        public bool  phantom;

        /// <summary>
        /// -1 in both constructors.
        /// </summary>
        public int   index;

        /// <summary>
        /// Lazy cache filled on the first read of Data.
        /// </summary>
        private CardData data;

        //------------------------------------------------------------------
        public EditorCardInfo() 
        {
            // Everything starts cleared, and the GUID is invalid, so a default record cannot be
            // set up until a GUID is given.
            cardguid = GUID.Invalid;
            Count = 0;
            CountInCollection = 0;
            CountInDeck = 0;
            isOwned = false;
            isNew = false;
            allowGallery = false;
            phantom = false;
            index = -1;
        }

        //------------------------------------------------------------------
        public EditorCardInfo(GUID guid, uint count = 0, bool owned = false, bool gallery = false, bool phantom = false)
        {
            // The deck and collection counts start at zero, and isNew starts false.
            this.cardguid = guid;
            this.Count = count;
            this.CountInDeck = 0;
            this.CountInCollection = 0;
            this.isOwned = owned;
            this.isNew = false;
            this.allowGallery = gallery;
            this.phantom = phantom;
            this.index = -1;
        }

        //------------------------------------------------------------------
        public CardData Data
        {
            get
            {
                // Looked up once and then reused, unlike BaseEditorCard.CardData. A failed lookup
                // leaves the field null, so the next read tries again.
                if (data == null)
                {
                    data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
                }
                return data;
            }
        }

        public bool IsFullArt
        {
            get
            {
                // Reads the cache field, not Data, so this returns false until Data has been read
                // once.
                return data != null ? data.IsFullArt : false;
            }
        }
    }

    //----------------------------------------------------------------------
    public class CollectionSceneParameters: GlobalSingleton<CollectionSceneParameters>
    {
        /// <summary>
        /// Selects whether the collection scene lists cards or card art.
        /// </summary>
        public enum CollectionMode
        {
            CardCollection,
            ArtCollection
        }
        public CollectionMode Mode;

        static public GlobalSingleton<CollectionSceneParameters>.CreationParams GetCreationParams()
        {
            // AutoInstantiate is set so the global singleton is created when first requested.
            return new GlobalSingleton<CollectionSceneParameters>.CreationParams { AutoInstantiate = true };
        }

    }
}
