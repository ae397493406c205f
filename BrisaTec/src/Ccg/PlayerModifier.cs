/*
 * Presents one in-play card in a player's modifier slot (an artifact, or a brand for other card
 * types) and keeps it in step with the matching SPlayerModifier in SGame, found by IID. Init must
 * run after Instantiate because almost every member reads the player, card or slot it stores.
 * Pointer input drives the flow: hover selects the modifier and shows hover effects, a long press
 * zooms, and a left click or drag collects targets through TargetingController before a GameAction
 * is built and handed to GamePerformer. Modifiers can nest through SubEntity into a chain whose
 * length is the stack count. The static Sequence methods queue presentation steps that later find
 * these objects by IID and update, add or destroy them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Implements the EventSystem pointer and drag interfaces so Unity delivers hover, press, click
    /// and drag events straight to this component. It also implements the selection, zoom and
    /// card-container contracts used by the rest of the client.
    /// </summary>
    public class PlayerModifier : Entity, ISubEntity, ICardContainer, ISelectableObject, IZoomableObject, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public override IEntity IEntity
        {
            get { return this; }
        }

        public IID Iid
        {
            get { return iid; }
        }

        public string Desc
        {
            get { return string.Format("Player Modifier [IID:{0}]", Iid); }
        }

        /// <summary>
        /// Reads through Player, so it only works once Init has run or Player has been assigned.
        /// </summary>
        public int PlayerIdx
        {
            get { return Player.Index; }
        }

        /// <summary>
        /// Identity of this modifier in the game state; HasValidTargets, CanActivate, the preview
        /// and every activation path look up the SPlayerModifier in SGame with it.
        /// </summary>
        private IID iid;
        private Player player;
        /// <summary>
        /// The card shown in this slot. Many members dereference it without a null check, so they
        /// assume Init was given a non-null card.
        /// </summary>
        private BaseCard card;
        private int index;
        private int curDurability;
        private int maxDurability;
        private bool locked;
        private bool isZoomed;
        /// <summary>
        /// Flag pushed in by UpdateHasAction; it is combined with HasValidTargets to decide the
        /// Actionable highlight.
        /// </summary>
        private bool hasAction;
        private HighlightSelector highlightSelector;
        /// <summary>
        /// Effect lists are passed by ref to FxUtil, which creates and removes the effects. The
        /// persistent list follows the current abilities; the hover list is filled on pointer enter
        /// and cleared on exit or when the modifier leaves play.
        /// </summary>
        private List<FxRoot> persistentFxs;
        private List<FxRoot> hoverFxs;
        /// <summary>
        /// Frame number of the last HideCombatPreview call; both show methods compare it with the
        /// current frame before enabling their lerp toggles.
        /// </summary>
        private int combatPreviewDisableFrame;

        /// <summary>
        /// May be null, so several methods check it first, but the casting-highlight methods,
        /// AddVisual and ReturnFromPlay use it directly and need it set.
        /// </summary>
        public PlayerModifierSlot Slot;
        public RawImage Art;
        public GameObject DurabilityBackground;
        public Text DurabilityText;
        public GameObject EnergyBackground;
        public Text EnergyText;
        public GameObject StackCountBackground;
        public Text StackCountText;
        public TargetableObject TargetableObject;
        /// <summary>
        /// Next modifier in a nested chain. StackCount, the hover handlers and
        /// SequenceModifyDurability walk it, stopping at null or at any entry that is not a
        /// PlayerModifier.
        /// </summary>
        public ISubEntity SubEntity;

        /// <summary>
        /// Handle for the pending long-press coroutine, started on pointer down and stopped on
        /// pointer up.
        /// </summary>
        private Coroutine tooltipLongClickCoroutine;

        public bool HasCard
        {
            get { return card != null; }
        }

        public BaseCard Card
        {
            get { return card; }
        }

        public GUID CardGuid
        {
            // The conditional uses Unity's object truth test, so a destroyed card gives
            // GUID.Invalid just like a missing one.
            get { return card ? card.CardGuid : GUID.Invalid; }
        }

        public CardData CardData
        {
            get { return card ? card.CardData : null; }
        }

        public int Lane
        {
            get { return -1; }
        }

        /// <summary>
        /// Artifact cards are targeted as PlayerModifier; any other card type, or no card at all,
        /// counts as Brand. BuildActionTarget makes the same choice, so the reported type and the
        /// built target always agree.
        /// </summary>
        public ActionTarget.Type ActionTargetType
        {
            get
            {
                if (card != null && card.CardData.type == CardType.Artifact)
                    return ActionTarget.Type.PlayerModifier;

                return ActionTarget.Type.Brand;
            }
        }

        public ActionTarget BuildActionTarget()
        {
            if (card != null && card.CardData.type == CardType.Artifact)
                return ActionTarget.BuildPlayerModifier(this);

            return ActionTarget.BuildBrand(this);
        }

        public MonoBehaviour ToMonoBehaviour()
        {
            return this;
        }

        public Transform Transform
        {
            get { return transform; }
        }

        public Transform CombatPreviewTarget { get; private set; }

        public Player Player
        {
            get { return player; }
            set { player = value; }
        }

        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public SAbilities Abilities
        {
            get { return card.Abilities; }
        }

        public bool Locked
        {
            get { return locked; }
            set { locked = value; }
        }

        public string LocalizedName
        {
            get { return Localization.Get(Card.Name); }
        }

        public bool IsZoomed
        {
            get { return isZoomed; }
            set { isZoomed = value; }
        }

        public int Energy
        {
            get { return card.Energy; }
        }

        public int CurDurability
        {
            get { return curDurability; }
            set { curDurability = value; }
        }

        public int MaxDurability
        {
            get { return maxDurability; }
            set { maxDurability = value; }
        }

        /// <summary>
        /// Depends on the card data's health being above zero, not on the current durability value,
        /// so a modifier at 0 durability still reports true.
        /// </summary>
        public bool HasDurability
        {
            get { return HasCard && CardData.health > 0; }
        }

        /// <summary>
        /// Counts this modifier plus each PlayerModifier reached through SubEntity. For example, a
        /// top modifier holding one nested modifier that holds another gives 3, and a lone modifier
        /// gives 1.
        /// </summary>
        public int StackCount
        {
            get
            {
                int stack = 1;
                PlayerModifier modifier = SubEntity as PlayerModifier;
                while (modifier != null)
                {
                    stack++;
                    modifier = modifier.SubEntity as PlayerModifier;
                }

                return stack;
            }
        }

        public bool HasAction
        {
            get
            {
                return hasAction;
            }
        }

        /// <summary>
        /// Uses the targetable object's modal selection canvas as the hit area. It returns null,
        /// after the verify reports it, when the targetable object or its canvas is missing.
        /// </summary>
        public RectTransform PointerHitRect
        {
            get
            {
                if (XDebug.Verify(
                        TargetableObject != null))
                {
                    if (XDebug.Verify(
                            TargetableObject.modalSelectionCanvas != null))
                    {
                        var canvasRect = TargetableObject.modalSelectionCanvas.GetComponent<RectTransform>();
                        XDebug.Verify(
                            canvasRect != null);

                        return canvasRect;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// False when there is no card; otherwise reads the StackingArtifact flag from the effect
        /// flags of the card's current abilities.
        /// </summary>
        public bool IsStacking
        {
            get
            {
                if (!HasCard)
                    return false;

                CardEffectFlagSet flags = Abilities.GetEffectFlags(CardData);
                return flags.HasFlags(CardEffectFlag.StackingArtifact);
            }
        }

        public void SetActive(bool isActive)
        {
            gameObject.SetActive(isActive);
        }

        /// <summary>
        /// Clones the shared PlayerModifier prefab from GameDatabase; the copy still needs Init
        /// before most members can be used.
        /// </summary>
        public static PlayerModifier Instantiate(
            Transform parent = null,
            bool instantiateInWorldSpace = true)
        {

            return Instantiate(
                GlobalSingleton<GameDatabase>.Instance.prefabs.PlayerModifier,
                parent, instantiateInWorldSpace);
        }

        /// <summary>
        /// Stores player, iid, card, slot and index and registers the entity before anything else,
        /// because SetupArt and the Update calls below read card, CardData and Slot. Durability
        /// starts at full health for both current and max, and the action flag starts true.
        /// </summary>
        public void Init(
            Player player,
            IID iid,
            BaseCard card,
            PlayerModifierSlot slot,
            int index,
            bool isPresenting = false)
        {
            this.player = player;
            this.iid = iid;
            this.card = card;
            Slot = slot;
            this.index = index;
            GameController.AddEntity(this);

            SetupArt();

            // The card gets this modifier as its container, so the ICardContainer members below
            // decide where the card sits.
            card.SetContainerZoomAware(this);
            UpdateEnergy(CardData.Energy);
            UpdateDurability(CardData.health, CardData.health);
            UpdateStackCount();
            // UpdateHasAction evaluates HasValidTargets at once, which reads player and the game
            // state, so the player must already be stored.
            UpdateHasAction(true);

            highlightSelector = GetComponent<HighlightSelector>();
            if (XDebug.Verify(
                    TargetableObject != null))
            {
                TargetableObject.Init(this);
                // The targetable object calls setTargetState back whenever its targeting state
                // changes, which drives the highlight flags and the slot canvas sorting.
                TargetableObject.SetTargetState = setTargetState;
            }

            // Persistent ability effects are skipped while presenting.
            if (!isPresenting)
                UpdatePersistentFx();

            // The assignment sits inside the verify: the child named CombatPreviewTarget is looked
            // up and stored, and a missing child is only reported, leaving the property null.
            XDebug.Verify(
                (CombatPreviewTarget = transform.Find("CombatPreviewTarget")) != null);
        }

        /// <summary>
        /// Builds the nested chain from the front of the list: each entry creates a hidden modifier
        /// for this modifier's slot index, which becomes the SubEntity of the previous one. Entries
        /// are removed as they are used, so the caller's list is consumed. For example, two entries
        /// give this → A → B and an empty list. If creation fails, the previous SubEntity is set to
        /// null and the loop stops, leaving the unused entries in the list.
        /// </summary>
        public void InstantiateSubEntities(Player player, List<SPlayerModifier.NestedArtifactData> nested)
        {
            PlayerModifier outerModifier = this;
            while (outerModifier != null && nested != null && nested.Count > 0)
            {
                PlayerModifier innerModifier = instantiateSubEntity(
                    player, index, nested[0]);
                outerModifier.SubEntity = innerModifier;
                if (!XDebug.Verify(innerModifier != null))
                    break;

                outerModifier = innerModifier;
                nested.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns null, after a verify report, when the player, its slots, the data or the slot
        /// index is invalid, or when the card GUID has no card data.
        /// </summary>
        public static PlayerModifier instantiateSubEntity(Player player, int slotIndex, SPlayerModifier.NestedArtifactData nestedData)
        {
            if (!XDebug.Verify(
                    player != null && player.PlayerModifierSlots != null &&
                    nestedData != null && slotIndex >= 0 && slotIndex < player.PlayerModifierSlots.Length))
                return null;

            var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(nestedData.cardGuid);
            if (!XDebug.Verify(
                    cardData != null))
                return null;

            BaseCard basecard;
            PlayerModifierSlot slot;

            // Path cards are only initialized. Regular cards are also recorded with the card
            // tracker as in play under the owner and this player.
            if (cardData.UsePathCard)
            {
                // instantiate path card
                var pathCard = PathCard.Instantiate();
                basecard = pathCard;

                pathCard.Init(nestedData.cardIid, cardData, nestedData.owner, nestedData.cardFlags);
            }
            else
            {
                var card = BrisaTec.Ccg.Card.Instantiate(cardData);
                basecard = card;

                card.Init(nestedData.cardIid, cardData, nestedData.burnState,
                    nestedData.owner, nestedData.cardFlags, nestedData.revealed,
                    nestedData.revealedStealth, false, true);
                GameController.TrackCard(nestedData.owner, player.Index, card.Iid, card.CardGuid, card.BurnState,
                    card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay);
            }

            // The nested data's abilities replace the card's own before the card is put in play,
            // hidden and set up.
            basecard.OverwriteAbilities(nestedData.abilities);

            basecard.SetState(CardState.InPlay);
            basecard.SetActive(false);
            basecard.Setup();

            // The modifier is created under the slot, and Init runs with the same slot index. It
            // is then deactivated, so nested modifiers stay hidden and only the top of a chain is
            // visible.
            slot = player.PlayerModifierSlots[slotIndex];
            PlayerModifier modifier = Instantiate(
                GlobalSingleton<GameDatabase>.Instance.prefabs.PlayerModifier,
                slot.transform, false);

            modifier.transform.SetParent(slot.transform, false);
            modifier.transform.SetAsLastSibling();
            modifier.Player = player;
            modifier.Index = slotIndex;

            modifier.Init(player, nestedData.iid, basecard, slot, slotIndex);
            modifier.SetActive(false);

            return modifier;
        }

        /// <summary>
        /// Destroys Art's current material, which SetupArt replaces with a per-instance copy when
        /// the card has token art. It then hides any tooltip this modifier owns, passing true for
        /// the lerp flag.
        /// </summary>
        public void OnDestroy()
        {
            if (XDebug.Verify(
                    Art != null))
            {
                DestroyImmediate(Art.material);
                Art.material = null;
            }

            CardTooltipController.Hide(this, true);
        }

        /// <summary>
        /// Runs only when the card data has a valid token GUID and the texture loads.
        /// </summary>
        private void SetupArt()
        {
            if (XDebug.Verify(
                    Art != null, "Missing art"))
            {
                if (Card.CardData.token != GUID.Invalid)
                {
                    Texture2D artifactArt = CardUtil.LoadTexture(Card.CardData.token, ArtTextureQuality.Default);
                    if (XDebug.Verify(
                            artifactArt != null))
                    {
                        Art.texture = artifactArt;
                        // The material is cloned before SetMaterialOffsetScale changes it, so the
                        // offset and scale apply to this instance and not to the material it came
                        // from. The artifact inverse aspect ratio from UI data is used for the
                        // fit, and the colour is reset to white.
                        Material material = Object.Instantiate(Art.material);
                        ArtDatabase.Instance.SetMaterialOffsetScale(material, artifactArt, Card.CardData.token,
                            GlobalSingleton<GameDatabase>.Instance.uiData.ArtifactArtInverseAspectRatio);
                        Art.material = material;
                        Art.color = Color.white;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the value to the card first and refreshes the card's text, so the card and the
        /// badge never disagree.
        /// </summary>
        public void UpdateEnergy(int energy)
        {
            card.Energy = energy;
            card.UpdateText();

            if (XDebug.Verify(EnergyBackground != null
                    && EnergyText != null && EnergyText.ExistsInScene()))
            {
                // The badge shows only when the card data has energy and the value is zero or
                // more. For example, 3 shows "3", while -1 hides both the background and the text.
                if (CardData.HasEnergy && energy >= 0)
                {
                    EnergyBackground.gameObject.SetActive(true);
                    EnergyText.gameObject.SetActive(true);
                    EnergyText.text = string.Format("{0}", energy);
                }
                else
                {
                    EnergyBackground.gameObject.SetActive(false);
                    EnergyText.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Stores both values even when the UI verify fails. The badge shows only the current
        /// durability and only when the card data has durability; the pair is also forwarded to the
        /// card when it is a Card.
        /// </summary>
        public void UpdateDurability(int curdur, int maxdur)
        {
            curDurability = curdur;
            maxDurability = maxdur;

            if (XDebug.Verify(DurabilityBackground != null
                    && DurabilityText != null && DurabilityText.ExistsInScene()))
            {
                if (CardData.HasDurability)
                {
                    DurabilityBackground.gameObject.SetActive(true);
                    DurabilityText.gameObject.SetActive(true);
                    DurabilityText.text = string.Format("{0}", curDurability);
                }
                else
                {
                    DurabilityBackground.gameObject.SetActive(false);
                    DurabilityText.gameObject.SetActive(false);
                }
            }

            if (card != null)
            {
                var cardd = card as Card;
                if (cardd != null)
                {
                    cardd.SetDurability(curdur, maxdur);
                }
            }
        }

        /// <summary>
        /// Returns early, after a verify report, if either badge object is missing.
        /// </summary>
        public void UpdateStackCount()
        {
            if (!XDebug.Verify(StackCountBackground != null && StackCountText != null))
                return;

            // The badge appears only for stacking artifacts with at least one nested modifier. For
            // example, a chain of three shows "3", and a single modifier hides the badge.
            if (IsStacking && StackCount > 1)
            {
                StackCountBackground.SetActive(true);
                StackCountText.gameObject.SetActive(true);
                StackCountText.text = string.Format("{0}", StackCount);
            }
            else
            {
                StackCountBackground.SetActive(false);
                StackCountText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Stores the flag and refreshes the Actionable highlight in the same call, so the
        /// highlight never lags behind the flag.
        /// </summary>
        public void UpdateHasAction(bool hasAction)
        {
            this.hasAction = hasAction;
            UpdateActionIndicators();
        }

        public void UpdateActionIndicators()
        {
            // Actionable needs both the stored flag and at least one valid target. The slot's
            // highlight is touched only when the slot exists and its selector is in the scene; the
            // modifier's own selector is touched only if Init found one.
            bool actionable = hasAction && HasValidTargets();

            if (Slot != null)
            {
                if (XDebug.Verify(
                        Slot.HighlightSelector.ExistsInScene()))
                {
                    Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Actionable, actionable);
                }
            }

            if (highlightSelector != null)
            {
                highlightSelector.EnableFlags(HighlightStyleFlags.Actionable, actionable);
            }
        }

        public void UpdatePersistentFx()
        {
            FxUtil.UpdatePersistentFx(this, Abilities.GetAbilities(CardData), ref persistentFxs);
        }

        /// <summary>
        /// Checks run in order: the owning player may take normal turn actions; the game, player
        /// and state modifier exist; and the artifact can activate. A missing SPlayerModifier
        /// returns false without a verify report.
        /// </summary>
        public bool HasValidTargets()
        {
            if (!GameController.CanPerformNormalTurnActions(player.Index))
                return false;

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayer splayer = sgame.GetPlayer(Player.Index);
            SPlayerModifier sartifact = sgame.GetEntity<SPlayerModifier>(Iid);

            if (!XDebug.Verify(
                    sgame != null && splayer != null) || sartifact == null)
                return false;

            // artifact is "asleep"
            if (!sartifact.CanActivate(sgame))
                return false;

            // Scans abilities in order and returns true at the first non-null target any of them
            // reports. No abilities, or only null targets, gives false.
            SCardAbility[] abilities = sartifact.Abilities.GetAbilities(sartifact.CardData);
            for (int i = 0; i < abilities.Length; ++i)
            {
                IEnumerable<ISEntity> targets = sgame.GetTargets(splayer, sartifact, abilities[i], i);
                foreach (ISEntity target in targets)
                {
                    if (target != null)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Showing needs a slot: the tooltip target pose is refreshed first, then a delayed show is
        /// requested. Hiding works without a slot.
        /// </summary>
        public void ShowCardTooltip(bool show, bool lerp = false)
        {
            if (show)
            {
                if (Slot != null)
                {
                    Slot.UpdateTooltipTargetPositionAndRotation();
                    // The condition lambda reads IsZoomed each time it is evaluated, not once when
                    // the tooltip is requested.
                    CardTooltipController.ShowDelayed(this, Slot.TooltipTarget, card, false, () => { return !IsZoomed; });
                }
            }
            else
            {
                CardTooltipController.Hide(this, lerp);
            }
        }

        /// <summary>
        /// The Targetable highlight is on for every state except None, and Targeted only for
        /// Targeted. Both are skipped if Init found no HighlightSelector.
        /// </summary>
        private void setTargetState(TargetableObject.TargetStateT targetState)
        {
            if (XDebug.Verify(
                    highlightSelector != null))
            {
                highlightSelector.EnableFlags(HighlightStyleFlags.Targetable,
                    targetState != TargetableObject.TargetStateT.None);
                highlightSelector.EnableFlags(HighlightStyleFlags.Targeted,
                    targetState == TargetableObject.TargetStateT.Targeted);
            }

            if (Slot != null)
            {
                Canvas canvas = Slot.gameObject.GetComponent<Canvas>();
                if (XDebug.Verify(
                        canvas != null))
                {
                    // Override sorting is on only while this modifier is Targetable or Targeted
                    // and the TargetingDarken modal is active, letting the slot canvas draw on the
                    // AboveOverlay sorting layer. The layer ID is set every time, but a nested
                    // canvas uses it only while overrideSorting is on.
                    bool overrideSorting = (targetState == TargetableObject.TargetStateT.Targetable ||
                                            targetState == TargetableObject.TargetStateT.Targeted) &&
                                           ModalStates.Instance.IsActive(ModalState.TargetingDarken);
                    canvas.overrideSorting = overrideSorting;
                    canvas.sortingLayerID = SortingLayers.AboveOverlay;
                }
            }
        }

        #region UI Interaction

        // ISelectableObject Override
        public bool IsSelectable(SelectionController controller)
        {
            return true;
        }

        // ISelectableObject Override
        void ISelectableObject.OnSelected(SelectionController controller)
        {
            ShowCardTooltip(true);
            if (Slot != null)
            {
                Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
            }
        }

        // ISelectableObject Override
        void ISelectableObject.OnUnselected(SelectionController controller)
        {
            ShowCardTooltip(false);
            if (Slot != null)
            {
                Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);
            }
        }

        #region IZoomableObject API

        /// <summary>
        /// Both zoom checks always return true, so the pointer-down and long-press checks come down
        /// to whether targeting is active.
        /// </summary>
        public bool CanBeZoomed()
        {
            return true;
        }

        public bool CanBeUnzoomed()
        {
            return true;
        }

        /// <summary>
        /// When the tooltip is not already showing the card, the card is first moved to the
        /// modifier's position, then zoomed from there.
        /// </summary>
        public void Zoom()
        {
            if (!CardTooltipController.CardShown(card))
                card.SetPosition(transform.position);

            card.Zoom();
        }

        /// <summary>
        /// Unzooms the given card onto the default layer and, once the unzoom completes, sends it
        /// back to its idle in-play state.
        /// </summary>
        public void Unzoom(BaseCard card)
        {
            if (XDebug.Verify(
                    card != null))
            {
                card.Unzoom(Layers.Default, true, () => card.GoIdleInPlay());
            }
        }

        /// <summary>
        /// Unzooming from the modifier side only clears the CardZoom modal state.
        /// </summary>
        public void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        #endregion

        /// <summary>
        /// Ignored until a GameController exists and there is a front selection controller.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!SceneSingleton<GameController>.IsInstantiated ||
                SelectionController.FrontPlayer == null)
                return;

            SelectionController.FrontPlayer.TrySelect(this);

            PlayerModifier modifier = this;
            while (modifier != null)
            {
                FxUtil.UpdateHoverFx(modifier, modifier.Abilities.GetAbilities(modifier.CardData), ref hoverFxs);
                modifier = modifier.SubEntity as PlayerModifier;
            }

            // The hover sound plays only when a click could activate the ability: the UI is
            // enabled, the artifact can activate, and no targeting is in progress.
            if (player.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
                GlobalSingleton<AudioData>.Instance.GameplayButtonHover?.Play2D();
        }

        /// <summary>
        /// Guards on IsGameValid instead of instantiation, then unselects and clears hover effects
        /// on each PlayerModifier in the SubEntity chain.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (!GameController.IsGameValid ||
                SelectionController.FrontPlayer == null)
                return;

            SelectionController.FrontPlayer.Unselect(this);

            PlayerModifier modifier = this;
            while (modifier != null)
            {
                FxUtil.RemoveAllFxs(ref modifier.hoverFxs);
                modifier = modifier.SubEntity as PlayerModifier;
            }
        }

        /// <summary>
        /// Starts the long-press timer unless targeting is in progress; the ref handle lets the
        /// timer be found and stopped later.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {            
            if (CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting))
                this.SafeStartSingleCoroutine(ref tooltipLongClickCoroutine, ShowCardTooltipDelayed());

            // Click-sound conditions match the activation conditions in OnPointerClick, so the
            // sound plays on left press only when the click would go on to activate.
            if (eventData.button == PointerEventData.InputButton.Left &&
                player.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
                GlobalSingleton<AudioData>.Instance.GameplayButtonClick?.Play2D();
        }

        /// <summary>
        /// Releasing before LongPressSeconds stops the timer, so a short press never zooms.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            this.SafeStopCoroutine(ref tooltipLongClickCoroutine);
        }        

        /// <summary>
        /// Rechecks the game, the front controller and the targeting state after the wait, because
        /// any of them can change during the long press, then selects the modifier and zooms.
        /// </summary>
        private IEnumerator ShowCardTooltipDelayed()
        {
            yield return new WaitForSeconds(InputNormalizer.LongPressSeconds);

            if (!SceneSingleton<GameController>.IsInstantiated ||
                SelectionController.FrontPlayer == null)
                yield break;

            if (CanBeZoomed() && !ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                // long touch means player is curious about card, so select it
                SelectionController.FrontPlayer.TrySelect(this);
                Zoom();
            }
        }

        /// <summary>
        /// The tooltip is hidden before activation starts, so it is gone once targeting begins.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            PointerEventData.InputButton button = eventData.button;
			
            if (button == PointerEventData.InputButton.Left && player.IsUiEnabled && CanActivate && !ModalStates.Instance.IsActive(ModalState.Targeting))
            {
                ShowCardTooltip(false);
                ActivateAbilityFromUi();
            }
        }

        /// <summary>
        /// Scans the card's current abilities in order and returns the index of the first one
        /// triggered by Activate, with that ability in the out parameter. It returns -1 and null
        /// when none is. For example, a passive ability followed by two activated ones gives 1.
        /// </summary>
        private int findFirstTriggeredAbility(TriggerSet trigger, out SCardAbility ability)
        {
            ability = null;

            int abilityIndex = -1;
            SCardAbility[] abilities = card.Abilities.GetAbilities(card.CardData);
            for (int i = 0; i < abilities.Length; ++i)
            {
                if (abilities[i].IsTriggered(Trigger.Activate))
                {
                    ability = abilities[i];
                    abilityIndex = i;
                    break;
                }
            }

            return abilityIndex;
        }

        /// <summary>
        /// Does nothing when the card has no activated ability, and returns after a verify report
        /// if the player or artifact state is missing.
        /// </summary>
        private void ActivateAbilityFromUi()
        {
            SCardAbility ability;
            int abilityIndex = findFirstTriggeredAbility(Trigger.Activate, out ability);
            if (abilityIndex == -1)
                return;

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayer splayer = sgame.GetPlayer(player.Index);
            SPlayerModifier sartifact = sgame.GetEntity<SPlayerModifier>(Iid);

            if (!XDebug.Verify(
                    splayer != null && sartifact != null))
                return;

            ActionTarget inferredTargert;
            // When the ability can infer a single target, the action is performed at once without
            // any targeting UI.
            if (ability.GetInferredTarget(sgame, sartifact, splayer, out inferredTargert))
            {
                // single target can be inferred
                this.PerformActivateAbility(ability, abilityIndex, inferredTargert);
                return;
            }

            // Library, graveyard and hand targets are each checked in that order. Each opens its
            // own picker only when a target player can be deduced (not -1). The casting highlight
            // turns on only if the picker actually starts, and the method returns either way. With
            // flags set but no deducible player, control falls through to the next check.
            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary | TargetFlag.InLibrary))
            {
                int targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, sartifact, splayer);
                if (targetPlayerIndex != -1)
                {
                    Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(PlayerIdx, this, ability,
                            abilityIndex, targetPlayer, OnEndLibraryTargeting))
                    {
                        this.BeginActivateAbilityTargeting(0.1f);
                    }
                    return;
                }
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard | TargetFlag.InGraveyard))
            {
                int targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, sartifact, splayer);
                if (targetPlayerIndex != -1)
                {
                    Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(PlayerIdx, this,
                            ability,
                            abilityIndex, targetPlayer, OnEndGraveyardTargeting))
                    {
                        this.BeginActivateAbilityTargeting(0.1f);
                    }
                    return;
                }
            }

            if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
            {
                int targetPlayerIndex = ability.GetDeducedTargetPlayer(sgame, sartifact, splayer);
                if (targetPlayerIndex != -1)
                {
                    Player targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                    if (SceneSingleton<TargetingController>.Instance.BeginHandTargeting(PlayerIdx, this,
                            ability,
                            abilityIndex, targetPlayer, OnEndHandTargeting))
                    {
                        this.BeginActivateAbilityTargeting(0.1f);
                    }
                    return;
                }
            }

            // Anything not handled above falls back to general board targeting.
            BeginActivateAbilityTargeting(player, abilityIndex);
        }

        /// <summary>
        /// Returns after a verify report if player is null. Otherwise it sets the
        /// PlayerModifierActivateTargeting modal, which onEndActiveAbilityTargeting clears, turns
        /// on the casting highlight, and starts second-phase targeting for the owning player's
        /// index. The filter uses AbilityCanTargetEntity; the end callback resolves the choice, and
        /// the enter and exit callbacks show and hide the combat preview.
        /// </summary>
        private void BeginActivateAbilityTargeting(Player player, int abilityIndex)
        {
            if (!XDebug.Verify(
                    player != null))
                return;

            ModalStates.Instance.Set(ModalState.PlayerModifierActivateTargeting);

            // start targeting during ability activation
            this.BeginActivateAbilityTargeting(0.1f);
            SceneSingleton<TargetingController>.Instance.StartTargeting(
                player.Index,
                this,
                TargetingStyle.SpellAbilitySecondPhase,
                entity => { return AbilityCanTargetEntity(player, abilityIndex, entity); },
                x => { onEndActiveAbilityTargeting(player, abilityIndex, x.target); },
                tgt => onEnterTargetFn(abilityIndex, tgt), onExitTargetFn
            );
        }
        
        /// <summary>
        /// Runs only when extended combat preview is enabled and something is hovered, and returns
        /// after a verify report if the artifact state is missing.
        /// </summary>
        private void onEnterTargetFn(int abilityIndex, IEntity target)
        {
            if (!GlobalSingleton<ClientController>.Instance.ExtendedCombatPreview)
                return;
            
            if (target == null)
                return;

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;

            SPlayerModifier sartifact = sgame.GetEntity<SPlayerModifier>(Iid);
            if (!XDebug.Verify(sartifact != null))
                return;
            
            // Targets whose type is None map to NullSEntity; any other target is looked up by IID,
            // and a missing state entity ends the preview quietly.
            ISEntity starget = target.ActionTargetType == ActionTarget.Type.None ? NullSEntity.Instance : sgame.GetEntity(target.Iid);
            if(starget == null)
                return;
            
            sgame.ActingPlayer = sartifact.controller;
            
            // The acting player is set to the artifact's controller, and the preview is built at
            // the target's lane. The activate action is applied to the preview, and a non-null
            // error string stops the preview after a warning.
            GameActionPreview gameActionPreview = new GameActionPreview(sgame, sgame.ActingPlayer, starget.Lane);
            
            GameAction action = GameAction.BuildActivateAbility(
                sartifact,
                starget.BuildActionTarget(),
                abilityIndex);

            gameActionPreview.SpecificOnly = false;
            
            string err = gameActionPreview.ApplyAction(PlayerIdx, action);
            if (!XDebug.VerifyWarn(err == null, "Failed to preview activate player modifier: {0}", err))
                return;
            
            gameActionPreview.Show();
        }

        /// <summary>
        /// Removes every persistent effect whose key starts with "$preview_", then hides the action
        /// preview. It is called on target exit, at the end of targeting and from
        /// EndActivateAbilityTargeting.
        /// </summary>
        private void hidePreview()
        {
            SceneSingleton<GameController>.Instance.RemoveKeyedPersistentFx(key => key.StartsWith("$preview_"));
            GameActionPreview.Hide();
        }
        
        private void onExitTargetFn(IEntity target)
        {
            hidePreview();
        }
        
        /// <summary>
        /// The preview is hidden first, and the modal is cleared after the player check, whatever
        /// the choice turns out to be. A target of type None means the player cancelled, which ends
        /// the casting highlight and arrows.
        /// </summary>
        private void onEndActiveAbilityTargeting(Player player, int abilityIndex, IEntity target)
        {
            hidePreview();
            
            if (!XDebug.Verify(
                    player != null))
                return;

            ModalStates.Instance.Clear(ModalState.PlayerModifierActivateTargeting);

            // A missing artifact state, or an ability index outside the array, returns without
            // performing.
            if (target.ActionTargetType == ActionTarget.Type.None)
            {
                // cancel targeting
                CancelActivateAbilityTargeting();
                return;
            }

            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayerModifier sartifact = sgame.GetEntity<SPlayerModifier>(Iid);
            if (sartifact == null)
                return;

            int playerIndex = player.Index;
            sgame.ActingPlayer = playerIndex;

            ISEntity starget = sgame.GetEntity(target.Iid);
            // A chosen entity with no state counterpart falls back to NullSEntity before the
            // extra-modal checks.
            starget ??= NullSEntity.Instance;

            SCardAbility[] abilities = sartifact.Abilities.GetAbilities(sartifact.CardData);

            if (!XDebug.Verify(
                    abilities != null &&
                    abilities.IsValidIdx(abilityIndex)))
                return;

            // handle extra targeting modals
            if (AbilityCanTargetCardInTargetLibrary(sgame, playerIndex, abilities, abilityIndex, starget))
            {
                // Some abilities need a second pick after the board target: if the target's
                // library or graveyard can hold the card, the matching picker opens for the
                // target's player. Otherwise the chosen entity is used directly.
                Player targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
                SceneSingleton<TargetingController>.Instance.BeginLibraryTargeting(playerIndex, this,
                    abilities[abilityIndex], abilityIndex, targetPlayer, OnEndLibraryTargeting);
            }
            else if (AbilityCanTargetCardInTargetGraveyard(sgame, playerIndex, sartifact, abilities, abilityIndex,
                         starget))
            {
                Player targetPlayer = GameController.GetPlayer(starget.GetPlayerIdx(sgame));
                SceneSingleton<TargetingController>.Instance.BeginGraveyardTargeting(playerIndex, this,
                    abilities[abilityIndex], abilityIndex, targetPlayer, OnEndGraveyardTargeting);
            }
            else
            {
                PerformActivateAbility(abilities[abilityIndex], abilityIndex, target);
            }
        }

        /// <summary>
        /// A null or NullEntity target ends the casting highlight; any other target performs the
        /// activation.
        /// </summary>
        private void OnEndTargeting(SCardAbility ability, int abilityIndex, IEntity target)
        {
            if (target != null && target != NullEntity.Instance)
                PerformActivateAbility(ability, abilityIndex, target);
            else
                EndActivateAbilityTargeting(0.1f);
        }

        /// <summary>
        /// Drag-started targeting is controlled by the index from
        /// GameController.GetActiveController, not the owning player's index, and the drag
        /// callbacks match those of the click path.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            SCardAbility ability;
            int abilityIndex = findFirstTriggeredAbility(Trigger.Activate, out ability);

            if (player.IsUiEnabled && CanActivate)
            {
                Player targetPlayer;
                // The targeting style is read from the card for the Activate trigger and may also
                // return a target player.
                CardTargetingStyle style = card.GetTargetingStyle(Trigger.Activate, out targetPlayer);

                switch (style)
                {
                    case CardTargetingStyle.TargetingController:
                        this.BeginActivateAbilityTargeting(0.1f);
                        SceneSingleton<TargetingController>.Instance.StartDragTargeting(
                            GameController.GetActiveController(this),
                            this,
                            TargetingStyle.SpellAbility,
                            entity => { return AbilityCanTargetEntity(player, abilityIndex, entity); },
                            args => { onEndActiveAbilityTargeting(player, abilityIndex, args.target); },
                            tgt => onEnterTargetFn(abilityIndex, tgt),
                            onExitTargetFn
                        );
                        break;

                    // A graveyard style with a known target player cancels the drag. With no
                    // target player, it starts the same drag targeting as the controller style.
                    case CardTargetingStyle.CardInGraveyard:
                        if (targetPlayer != null)
                        {
                            eventData.pointerDrag = null;
                            break;
                        }

                        this.BeginActivateAbilityTargeting(0.1f);
                        SceneSingleton<TargetingController>.Instance.StartDragTargeting(
                            GameController.GetActiveController(this),
                            this,
                            TargetingStyle.SpellAbility,
                            entity => { return AbilityCanTargetEntity(player, abilityIndex, entity); },
                            args => { onEndActiveAbilityTargeting(player, abilityIndex, args.target); },
                            tgt => onEnterTargetFn(abilityIndex, tgt),
                            onExitTargetFn
                        );
                        break;

                    // Setting pointerDrag to null in OnBeginDrag makes the EventSystem drop the
                    // drag, so no OnDrag or OnEndDrag follows. The same happens for styles with no
                    // drag targeting, for unknown styles (after a warning) and when the modifier
                    // cannot act.
                    case CardTargetingStyle.None:
                    case CardTargetingStyle.CardInHand:
                        eventData.pointerDrag = null;
                        break;

                    default:
                        XDebug.LogWarning("Unhandled targeting style: {0}", style);
                        eventData.pointerDrag = null;
                        break;
                }
            }
            else
            {
                eventData.pointerDrag = null;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            // nothing
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // nothing
        }

        /// <summary>
        /// Turns on the slot's Casting highlight; Slot must be non-null. Casting arrows are drawn
        /// only when isLocalUIAction is false, the game shows casting arrows, and the card data
        /// asks for a targeting line.
        /// </summary>
        public void BeginActivateAbilityTargeting(float animLength, IEnumerable<ISEntity> targets = null, bool isLocalUIAction = false)
        {
            Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, true);
            if (!isLocalUIAction && GameController.Instance.ShowCastingArrows && this.CardData.TargetingLine)
            {
                ShowTargetingLines(Player, targets);
            }
        }

        /// <summary>
        /// Undoes the begin step: clears the Casting highlight, cancels the casting arrows keyed by
        /// this modifier's IID and hides any combat preview.
        /// </summary>
        public void EndActivateAbilityTargeting(float animLength)
        {
            Slot.HighlightSelector.EnableFlags(HighlightStyleFlags.Casting, false);
            SceneSingleton<TargetingController>.Instance.CancelCastingArrows(Iid);
            hidePreview();
        }

        public void CancelActivateAbilityTargeting()
        {
            EndActivateAbilityTargeting(0.1f);
        }

        /// <summary>
        /// A null list means the picker was cancelled. Any other list, even an empty one, is
        /// performed as-is.
        /// </summary>
        private void OnEndHandTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets)
        {
            if (targets != null)
                PerformActivateAbility(ability, abilityIndex, targets);
            else
                CancelActivateAbilityTargeting();
        }

        private void OnEndGraveyardTargeting(SCardAbility ability, int abilityIndex, List<IEntity> targets)
        {
            if (targets != null)
                PerformActivateAbility(ability, abilityIndex, targets);
            else
                CancelActivateAbilityTargeting();
        }

        /// <summary>
        /// The library picker returns ready-made action targets, so they go straight to the
        /// multi-target path without an entity lookup.
        /// </summary>
        private void OnEndLibraryTargeting(SCardAbility ability, int abilityIndex, List<ActionTarget> targets)
        {
            if (targets != null)
                PerformActivateAbility(ability, abilityIndex, targets);
            else
                CancelActivateAbilityTargeting();
        }

        /// <summary>
        /// Converts one view entity into its action target and uses the single-target path.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, IEntity target)
        {
            PerformActivateAbility(ability, abilityIndex, target.BuildActionTarget());
        }

        /// <summary>
        /// Returns after a verify report if the artifact state is gone. The acting player is set to
        /// the active controller before the action is built, and the action runs for this
        /// modifier's Player.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget target)
        {
            SGame sgame = SceneSingleton<GameController>.Instance.SGame;
            SPlayerModifier sartifact = SceneSingleton<GameController>.Instance.SGame.GetEntity<SPlayerModifier>(Iid);

            if (!XDebug.Verify(
                    sartifact != null))
                return;

            sgame.ActingPlayer = GameController.GetActiveController(this);

            GameAction action = GameAction.BuildActivateAbility(sartifact, target, abilityIndex);
            GamePerformer.Instance.Perform(Player, action);
        }

        /// <summary>
        /// Maps each view entity to its state entity by IID. Entities with no state counterpart are
        /// dropped after a verify report, so the action can carry fewer targets than were picked.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, List<IEntity> targets)
        {
            List<ISEntity> starget = new List<ISEntity>(targets.Count);
            foreach (var target in targets)
            {
                var starg = SceneSingleton<GameController>.Instance.SGame.GetEntity(target.Iid);
                if (XDebug.Verify(
                        starg != null))
                {
                    starget.Add(starg);
                }
            }

            PerformActivateAbility(ability, abilityIndex, starget.ToArray().BuildActionTargets());
        }

        private void PerformActivateAbility(SCardAbility ability, int abilityIndex,
            IEnumerable<ActionTarget> targets)
        {
            PerformActivateAbility(ability, abilityIndex, targets.ToArray());
        }

        /// <summary>
        /// Builds the multi-target action from the artifact's own action target, and returns after
        /// a verify report if the artifact state is gone.
        /// </summary>
        private void PerformActivateAbility(SCardAbility ability, int abilityIndex, ActionTarget[] targets)
        {
            SPlayerModifier sartifact = SceneSingleton<GameController>.Instance.SGame.GetEntity<SPlayerModifier>(Iid);

            if (!XDebug.Verify(
                    sartifact != null))
                return;

            GameAction action = GameAction.BuildActivateAbility(sartifact.BuildActionTarget(), targets, abilityIndex);
            GamePerformer.Instance.Perform(player, action);
        }

        #endregion

        #region ICardContainer

        Transform ICardContainer.transform { get { return transform; } }

        /// <summary>
        /// Logical add and remove do nothing, since the one card is fixed by Init.
        /// </summary>
        void ICardContainer.AddLogical(BaseCard card)
        {
            // nothing ---
        }

        void ICardContainer.RemoveLogical(BaseCard card)
        {
            // nothing ---
        }

        /// <summary>
        /// Visually the card is parented to the slot's tooltip target, so this needs a slot; the
        /// index argument is not used.
        /// </summary>
        void ICardContainer.AddVisual(BaseCard card, int index)
        {
            card.transform.SetParent(Slot.TooltipTarget);
        }

        /// <summary>
        /// Detaching moves the card to the scene root.
        /// </summary>
        void ICardContainer.RemoveVisual(BaseCard card)
        {
            card.transform.SetParent(null);
        }

        int ICardContainer.LogicalIndex(BaseCard card)
        {
            // in a slot, our index is always 0
            return (this.card == card) ? 0 : -1;
        }

        int ICardContainer.VisualIndex(BaseCard card)
        {
            // in a slot, our index is always 0
            return (this.card == card) ? 0 : -1;
        }

        void ICardContainer.Select(BaseCard card, SelectionController selector)
        {
        }

        void ICardContainer.Unselect(BaseCard card, SelectionController selector)
        {
        }

        bool ICardContainer.SelectNext(int dir)
        {
            return false;
        }

        /// <summary>
        /// With a slot, the card takes the slot's tooltip target pose; without one it takes the
        /// modifier's own pose. Scale is always one.
        /// </summary>
        void ICardContainer.GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            if (Slot != null)
            {
                this.Slot.GetTooltipTargetPositionAndRotation(out pos, out rot);
            }
            else
            {
                pos = transform.position;
                rot = transform.rotation;
            }

            sca = Vector3.one;
        }

        /// <summary>
        /// Placeholders take the modifier's pose and a fixed scale.
        /// </summary>
        void ICardContainer.GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            pos = transform.position;
            rot = transform.rotation;
            sca = new Vector3(70, 55, 1);
        }

        Transform ICardContainer.PlaceholderParent
        {
            get { return transform; }
        }

        #endregion

        // this is the reason why client has to re-calculate
        // actionable state of modifiers when sync'ing with server
        public bool CanActivate
        {
            get
            {
                // False unless the owner may take normal turn actions and the state modifier
                // exists and can activate. It is worked out from SGame on every read, so it
                // follows the latest synced state.
                bool canActivate = false;
                if (GameController.CanPerformNormalTurnActions(player.Index))
                {
                    SGame sgame = SceneSingleton<GameController>.Instance.SGame;
                    SPlayerModifier sartifact = sgame.GetEntity<SPlayerModifier>(Iid);
                    canActivate = sartifact != null && sartifact.CanActivate(sgame);
                }

                return canActivate;
            }
        }

        /// <summary>
        /// Replaces the card's abilities when there is a card, then rebuilds persistent effects
        /// from the current abilities.
        /// </summary>
        public void OverwriteAbilities(SAbilities source)
        {
            if (Card != null)
                Card.OverwriteAbilities(source);

            FxUtil.UpdatePersistentFx(this, Abilities.GetAbilities(CardData), ref persistentFxs);
        }

        /// <summary>
        /// Does nothing unless the presentation is active and the artifact is non-null.
        /// </summary>
        public static void SequenceModifyDurability(
            SGame sgame,
            SPlayerModifier sartifact,
            int delta,
            int dur,
            Presentation presentation)
        {
            // Player index, IIDs, slot index and max durability are read now, not when the queued
            // step runs. The step runs on the player's PlayerModifiers channel for 0.5 seconds.
            if (presentation.IsActive &&
                sartifact != null)
            {
                int playerIndex = sartifact.GetPlayerIdx(sgame);
                IID playerIid = sgame.GetPlayer(playerIndex).Iid;
                IID artifactIid = sartifact.Iid;
                int slotIndex = sartifact.SlotIndex;
                int maxdur = sartifact.MaxDurability;

                const float kLength = 0.5f;
                presentation.Sequence(playerIid, PresentationChannel.PlayerModifiers, 0, kLength,
                    () =>
                    {
                        if (!XDebug.Verify(
                                GameController.Instance.Players.IsValidIdx(playerIndex)))
                            return;

                        var player = GameController.GetPlayer(playerIndex);
                        if (player != null)
                        {
                            if (XDebug.Verify(
                                    player.PlayerModifierSlots != null))
                            {
                                if (XDebug.Verify(
                                        player.PlayerModifierSlots.IsValidIdx(slotIndex)))
                                {
                                    if (XDebug.Verify(
                                            player.PlayerModifiers != null))
                                    {
                                        if (XDebug.Verify(
                                                player.PlayerModifiers.IsValidIdx(slotIndex)))
                                        {
                                            var modifier = player.GetPlayerModifier(slotIndex);
                                            // Walks the chain at the slot while entries have
                                            // cards, and updates only the modifier whose IID
                                            // matches. A negative delta plays the damage effect, a
                                            // positive one plays the repair effect when that
                                            // prefab exists, and zero plays none. For example,
                                            // delta -2 with dur 3 shows "3" with the damage
                                            // effect.
                                            while (modifier != null && modifier.HasCard)
                                            {
                                                if (modifier.Iid == artifactIid)
                                                {
                                                    modifier.UpdateDurability(dur, maxdur);
                                                    if (delta < 0)
                                                    {
                                                        FxRoot.PlayFromPrefab(
                                                            GlobalSingleton<GameDatabase>.Instance.prefabs
                                                                .ArtifactDamageFx,
                                                            new FxParams(modifier, modifier));
                                                    }
                                                    else if (delta > 0 &&
                                                             GlobalSingleton<GameDatabase>.Instance.prefabs
                                                                 .ArtifactRepairFx != null)
                                                    {
                                                        FxRoot.PlayFromPrefab(
                                                            GlobalSingleton<GameDatabase>.Instance.prefabs
                                                                .ArtifactRepairFx,
                                                            new FxParams(modifier, modifier));
                                                    }
                                                }

                                                modifier = modifier.SubEntity as PlayerModifier;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Skipped when the presentation is inactive or the list is null or empty. The queued step
        /// checks the player index and the player's slots and modifier list before touching any
        /// modifier.
        /// </summary>
        public static void SequenceDestroyPlayerModifier(
            SGame sgame,
            int playerIndex,
            List<SPlayerModifier.PlayerModifierToDestroy> toDestroy,
            bool banish,
            Presentation presentation,
            bool playGenericDestroyFx = false)
        {
            if (presentation.IsActive && toDestroy != null &&
                toDestroy.Count > 0)
            {
                IID playerIid = sgame.GetPlayer(playerIndex).Iid;

                const float kLength = 0.5f;
                presentation.Sequence(playerIid, PresentationChannel.PlayerModifiers, 0, kLength,
                    () =>
                    {
                        if (!XDebug.Verify(
                                GameController.Instance.Players.IsValidIdx(playerIndex)))
                            return;

                        var player = GameController.GetPlayer(playerIndex);

                        if (!XDebug.Verify(
                                player != null && player.PlayerModifierSlots != null && player.PlayerModifiers != null
                            ))
                            return;

                        // Each entry is found by IID and must belong to this player. Only active
                        // and enabled modifiers get the "0" durability text and the optional
                        // generic destroy effect, but every matched modifier is then banished or
                        // sent to the graveyard with the entry's abilities.
                        foreach (var modifierToDestroy in toDestroy)
                        {
                            var modifier = SceneSingleton<GameController>.Instance.TryGetObject<PlayerModifier>(modifierToDestroy.iid);

                            if (XDebug.Verify(
                                    modifier != null && modifier.Iid == modifierToDestroy.iid))
                            {
                                if (XDebug.Verify(
                                        modifier.PlayerIdx == playerIndex))
                                {
                                    if (modifier.isActiveAndEnabled)
                                    {
                                        if (modifier.HasDurability)
                                            modifier.DurabilityText.text = "0";

                                        if (playGenericDestroyFx)
                                        {
                                            FxRoot.PlayFromPrefab(GlobalSingleton<GameDatabase>.Instance.prefabs
                                                    .ArtifactDestroyFx,
                                                new FxParams(modifier, modifier));
                                        }
                                    }

                                    if (banish)
                                        modifier.BanishFromGame();
                                    else
                                        modifier.SendToGraveyard(modifierToDestroy.abilities);
                                }
                            }
                        }

                        // Remaining modifiers are shifted once, after every entry has been
                        // handled.
                        player.ShiftPlayerModifiers();
                    });
            }
        }

        /// <summary>
        /// Returns after a verify report when the player or the presentation is null, and does
        /// nothing while the presentation is inactive.
        /// </summary>
        public static void SequenceAddPlayerModifier(
            IID iid,
            IID cardIid,
            SPlayer splayer,
            int slotIndex,
            Presentation presentation)
        {
            if (!XDebug.Verify(
                    splayer != null && presentation != null))
                return;

            if (presentation.IsActive)
            {
                int playerIndex = splayer.Index;

                const float kDelay = 0.1f;

                // Blocks the player's PlayerModifiers channel and every channel of the card for
                // 0.1 seconds, then queues the step under the new modifier's IID.
                presentation.Block(splayer.Iid, PresentationChannel.PlayerModifiers, 0, kDelay);
                presentation.Block(cardIid, PresentationChannel.All, 0, kDelay);

                presentation.Sequence(iid, PresentationChannel.All, 0, kDelay,
                    () =>
                    {
                        if (XDebug.Verify(
                                GameController.Instance.Players.IsValidIdx(playerIndex)))
                        {
                            var player = GameController.GetPlayer(playerIndex);
                            var card = SceneSingleton<GameController>.Instance.GetObject<BaseCard>(cardIid);

                            if (XDebug.Verify(
                                        player != null))
                            {
                                if (XDebug.Verify(
                                        card != null))
                                {
                                    // The modifier is attached only once the player index is valid
                                    // and both the player and the card object exist when the step
                                    // runs.
                                    player.SetPlayerModifier(iid, cardIid, slotIndex);
                                }
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Before removal, a Card is recorded in the tracker as banished, using its owner index for
        /// both player arguments and the all-players revealed flags.
        /// </summary>
        public void BanishFromGame()
        {
            if (card != null)
            {
                var cardd = card as Card;
                if (cardd != null)
                {
                    GameController.TrackCard(cardd.OwnerIndex, cardd.OwnerIndex, cardd.Iid, cardd.CardGuid, cardd.BurnState,
                        cardd.CardFlags, SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
                }
            }

            RemoveFromGame();
        }

        /// <summary>
        /// Removes both effect lists, takes the modifier off its player, then removes a Card from
        /// the game. Other card types get only the first two steps.
        /// </summary>
        public void RemoveFromGame()
        {
            FxUtil.RemoveAllFxs(ref persistentFxs);
            FxUtil.RemoveAllFxs(ref hoverFxs);

            if (Player != null)
                Player.DestroyPlayerModifier(this);

            if (card != null)
            {
                var cardd = card as Card;
                if (cardd != null)
                {
                    cardd.RemoveFromGame();
                }
            }
        }

        /// <summary>
        /// Hides the tooltip, detaches this modifier as the card's container and, unless the card
        /// is zoom-locked, shows it at the modifier's position so it leaves from the slot.
        /// </summary>
        private void removeCard()
        {
            ShowCardTooltip(false);

            if (!card.ZoomLocked)
            {
                card.ShowCard(1f, false);
                card.SetPosition(transform.position);
            }

            card.SetContainerZoomAware(null);
        }

        /// <summary>
        /// Does the same teardown as RemoveFromGame. For a Card it then applies the given
        /// abilities, which also refreshes persistent effects, detaches the card and sends it to
        /// the graveyard.
        /// </summary>
        public void SendToGraveyard(SAbilities abilities)
        {
            FxUtil.RemoveAllFxs(ref persistentFxs);
            FxUtil.RemoveAllFxs(ref hoverFxs);

            if (Player != null)
                Player.DestroyPlayerModifier(this);

            if (card != null)
            {
                var cardd = card as Card;
                if (cardd != null)
                {
                    OverwriteAbilities(abilities);
                    removeCard();

                    cardd.SendToGraveyard();
                }
            }
        }

        /// <summary>
        /// Takes the modifier off its player and shifts the rest before the card is shown again.
        /// Slot, player and card must all be set.
        /// </summary>
        public void ReturnFromPlay(SAbilities postReturnAbilities)
        {
            int slotIndex = this.Slot.SlotIndex;

            this.ShowCardTooltip(false);
            this.Player.DestroyPlayerModifier(this);
            this.Player.ShiftPlayerModifiers();
            
            // A zoom-locked card is left where it is; otherwise it is shown at full value and
            // placed at the modifier's position.
            if (!this.card.ZoomLocked)
            {
                if (XDebug.Verify(
                        this.card.gameObject != null))
                {
                    this.card.ShowCard(1f);
                    this.card.SetPosition(this.transform.position);
                }
            }

            // The post-return abilities are applied before Setup, so the card is set up with them,
            // and the container link is cleared last.
            OverwriteAbilities(postReturnAbilities);

            this.Card.Setup();
            this.Card.SetContainerZoomAware(null, 0);
        }

        // cards are stolen by one player but "belong" to the other player
        public static void StealArtifact(int oldControllerIndex, int newControllerIndex, int slotIndex, IID iid,
            SAbilities abilities, bool action, int energy, IID newSubEntityIid, IID subPlayerModifierIid, SAbilities subPlayerModifierAbilities)
        {
            // Returns with no changes, after a verify report, unless the moved modifier and both
            // controllers exist and the modifier currently belongs to the old controller.
            Player oldController = GameController.GetPlayer(oldControllerIndex);
            Player newController = GameController.GetPlayer(newControllerIndex);
            PlayerModifier oldSlotArtifact = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>(iid);
            PlayerModifier newSubArtifact = SceneSingleton<GameController>.Instance.TryGetObject<PlayerModifier>(newSubEntityIid);

            if (XDebug.Verify(
                    oldSlotArtifact != null && oldController != null && newController != null &&
                    oldSlotArtifact.PlayerIdx == oldControllerIndex))
            {
                PlayerModifier cloneArtifact = null;
                // A valid sub-modifier IID names the clone that stays behind: it is activated and
                // given its abilities, then takes over the old slot.
                if (subPlayerModifierIid.IsValid)
                {
                    cloneArtifact = SceneSingleton<GameController>.Instance.GetObject<PlayerModifier>(subPlayerModifierIid);
                    if (cloneArtifact != null)
                    {
                        cloneArtifact.SetActive(true);
                        cloneArtifact.OverwriteAbilities(subPlayerModifierAbilities);
                    }
                }

                // If the new controller already has a modifier to stack under the moved one, the
                // target slot is cleared first.
                if (newSubArtifact != null)
                    newController.SetPlayerModifier(null, slotIndex);

                var oldSlotIndex = oldSlotArtifact.Slot.SlotIndex;
                // The old slot is emptied, the moved modifier is placed in the new slot, and the
                // old slot is refilled with the clone (or null) before the old controller's
                // modifiers shift. For example, A holding clone C, stolen into slot 2, leaves C in
                // A's old slot and A in slot 2.
                oldController.SetPlayerModifier(null, oldSlotIndex);
                newController.SetPlayerModifier(oldSlotArtifact, slotIndex);
                oldController.SetPlayerModifier(cloneArtifact, oldSlotIndex);
                oldController.ShiftPlayerModifiers();

                // Action flag, energy, abilities and the action indicators of the moved modifier's
                // player are refreshed after the move.
                oldSlotArtifact.UpdateHasAction(action);
                oldSlotArtifact.UpdateEnergy(energy);
                oldSlotArtifact.Player.UpdateCreatureActionIndicators();
                oldSlotArtifact.Player.UpdatePlayerModifierActionIndicators();
                oldSlotArtifact.OverwriteAbilities(abilities);

                // The old chain is cut, and any modifier already at the target slot becomes the
                // moved modifier's hidden child, so the stack count is recomputed last.
                oldSlotArtifact.SubEntity = null;
                if (newSubArtifact != null)
                {
                    oldSlotArtifact.SubEntity = newSubArtifact;
                    newSubArtifact.transform.SetParent(oldSlotArtifact.transform);
                    newSubArtifact.SetActive(false);
                }
                
                oldSlotArtifact.UpdateStackCount();
            }
        }

        /// <summary>
        /// Created lazily under CombatPreviewTarget on first use and reused for every later
        /// preview.
        /// </summary>
        private TypogenicText combatPreviewText;
        private MeshRenderer combatPreviewSymbol;

        /// <summary>
        /// Compares the before and after states of this modifier.
        /// </summary>
        public void ShowCombatPreview(
            SGame beforeSGame,
            SPlayerModifier before,
            SGame afterSGame,
            SPlayerModifier after,
            bool showPositive,
            bool stealthCreatureExists)
        {
            // The stealth case shows the unknown text but does not return, so the checks below
            // still run.
            if (stealthCreatureExists)
            {
                ShowCombatPreviewText(Localization.Get("CombatPreviewUnknown"));
            }
            else if (after.HasCard)
            {
                // A card that ends in its owner's hand shows the bounce symbol and stops there.
                SPlayer player = afterSGame.GetPlayer(after.SCard.owner);
                if (player != null &&
                    player.hand.Contains(after.SCard))
                {
                    ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.CombatPreviewBounce);
                    return;
                }
            }

            if (after.IsAlive)
            {
                int delta;

                // A changed card GUID means the artifact turned into something else, shown with
                // the transform symbol.
                if (before.SCard.CardData.guid != after.SCard.CardData.guid)
                {
                    ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.Transform);
                    return;
                }

                // Losses always show and gains only with showPositive; no change shows nothing.
                // For example, 5 → 3 shows "-2", and 5 → 7 shows "+2" only when showPositive is
                // set. A modifier that is not alive shows the death symbol.
                delta = after.Durability - before.Durability;

                if (delta < 0 || (delta > 0 && showPositive))
                    ShowCombatPreviewText((delta > 0 ? "+" : "") + delta);
            }
            else
            {
                ShowCombatPreviewSymbol(GlobalSingleton<GameDatabase>.Instance.uiData.Death);
            }
        }

        private void ShowCombatPreviewText(string text)
        {
            var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CombatPreviewText;
            if (combatPreviewText == null)
            {
                combatPreviewText = Object.Instantiate(prefab, CombatPreviewTarget, false);
            }
            combatPreviewText.gameObject.layer = Layers.AboveOverlay;
            combatPreviewText.Text = text;
            combatPreviewText.ComputeTypogenicTextHeight(out float size);
            // The text is placed at the prefab's position, lifted by half its measured height
            // along its rotated up axis.
            combatPreviewText.transform.localPosition = prefab.transform.position + combatPreviewText.transform.localRotation * (size / 2 * Vector3.up);
            combatPreviewText.gameObject.SetActive(true);

            // The last argument is false when HideCombatPreview ran in this same frame, so a hide
            // followed by a show in one frame is told apart from a fresh show.
            LerpToggle.TryEnable(combatPreviewText.GetComponent<LerpToggleTypogenic>(), true,
                combatPreviewDisableFrame != Time.frameCount);
        }

        /// <summary>
        /// Creates the symbol under CombatPreviewTarget once, then returns the same renderer every
        /// time.
        /// </summary>
        private MeshRenderer GetOrCreateCombatPreviewSymbol()
        {
            var prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.CombatPreviewSymbol;
            if (combatPreviewSymbol == null)
            {
                combatPreviewSymbol = Object.Instantiate(prefab, CombatPreviewTarget, false);
            }
            return combatPreviewSymbol;
        }
        
        /// <summary>
        /// Each symbol shares one renderer, and only its material changes between bounce, transform
        /// and death.
        /// </summary>
        private void ShowCombatPreviewSymbol(Material material)
        {
            combatPreviewSymbol = GetOrCreateCombatPreviewSymbol();
            combatPreviewSymbol.gameObject.layer = Layers.AboveOverlay;
            combatPreviewSymbol.material = material;

            LerpToggle.TryEnable(combatPreviewSymbol.GetComponent<LerpToggleMesh>(), true,
                combatPreviewDisableFrame != Time.frameCount);

            combatPreviewSymbol.gameObject.SetActive(true);
        }

        /// <summary>
        /// Hides whichever preview objects exist and records the frame for the next show.
        /// </summary>
        public void HideCombatPreview()
        {
            combatPreviewText.SetActiveIfNotNull(false);
            combatPreviewSymbol.SetActiveIfNotNull(false);
            combatPreviewDisableFrame = Time.frameCount;
        }

        /// <summary>
        /// Falls back to "UnknownPlayerModifier" and an invalid GUID when there is no card.
        /// </summary>
        public override string ToString()
        {
            string cardName = "UnknownPlayerModifier";
            GUID cardGuid = GUID.Invalid;
            if (card != null)
            {
                cardName = card.Name;
                cardGuid = card.CardGuid;
            }

            return string.Format("PlayerModifier({0}[{1}])@{2}",
                cardName, cardGuid, iid);
        }
    }
}
