/*
 * Displays a card played as an enchantment on a board lane. Init binds it to its card, player and
 * lane, sets up the masked lane art, registers it with GameController and the player's lane, and
 * starts the persistent ability effects. A State value gates input: zooming, selection and
 * tooltips act only while IdleInPlay, and the pointer handlers go through the front player's
 * SelectionController. The class is also the container for its one card and places it with the
 * lane's enchantment pose. It leaves play through ReturnFromPlay, RemoveFromGame or
 * SendToGraveyard, and each of these clears the effects and adds its Iid to PendingDestruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
[RequireComponent(
  typeof(HighlightSelector))
]
public class LaneEnchantment :
  Entity,
  IEntity,
  ICardContainer,
  ISelectableObject,
  IZoomableObject, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler
{
  /// <summary>
  /// Renderer for the lane art. SetupArt sets its sorting order, material and textures, and the
  /// fade coroutine animates the alpha of its first material.
  /// </summary>
  public MeshRenderer art;
  public MeshCollider meshCollider;

  private IID iid;
  private Player player;
  private Card card;

  /// <summary>
  /// GetCardPosition falls back to previousLane when this is null, so the card can still be placed
  /// after the enchantment has left its lane.
  /// </summary>
  public Lane lane = null;
  public Lane previousLane = null;

  /// <summary>
  /// Starts at IdleInPlay, so a new enchantment accepts selection, zoom and tooltips until SetState
  /// moves it out of that state.
  /// </summary>
  private State state = State.IdleInPlay;

  /// <summary>
  /// Effect roots kept in step with the card's abilities by FxUtil, which gets this list by ref.
  /// Each exit path empties it through RemoveAllFxs.
  /// </summary>
  private List<FxRoot> persistentFxs;

  public HighlightSelector HighlightSelector { get; private set; }

  public override IEntity IEntity
  {
    get { return this; }
  }

  /// Enchantment unique ID
  public IID Iid
  {
    get { return iid; }
  }

  /// Debug descriptive string
  public string Desc
  {
    get { return string.Format("{0} [{1}]", Name, Iid); }
  }

  public int PlayerIdx
  {
    get { return player.Index; }
  }

  public bool HasCard
  {
    get { return true; }
  }

  public BaseCard Card
  {
    get { return card; }
  }

  public GUID CardGuid
  {
    get
    {
      // Gives GUID.Invalid once RemoveLogical has cleared the card.
      return card != null ? card.CardGuid : GUID.Invalid;
    }
  }

  public CardData CardData
  {
    get { return card?.CardData; }
  }

  private void Awake()
  {
    HighlightSelector = GetComponent<HighlightSelector>();

    Init();
  }

  public int Lane
  {
    get { return lane?.Index ?? -1; }
  }

  public SAbilities Abilities
  {
    get { return card != null ? card.Abilities : default(SAbilities); }
  }

  public ActionTarget.Type ActionTargetType
  {
    get { return ActionTarget.Type.LaneEnchantment; }
  }

  public ActionTarget BuildActionTarget()
  {
    return ActionTarget.BuildLaneEnchantment(this);
  }

  public MonoBehaviour ToMonoBehaviour()
  {
    return this;
  }

  public Transform Transform
  {
    get { return transform; }
  }

  public string Name
  {
    get { return Card?.Name; }
  }

  public Player Controller
  {
    // Controller and Owner resolve the same player, looked up by the index of the player passed to
    // Init. No separate owner is stored.
    get { return GameController.GetPlayer(PlayerIdx); }
  }

  public Player Owner
  {
    get { return GameController.GetPlayer(PlayerIdx); }
  }

  public bool HasEffectFlag(CardEffectFlagSet flag)
  {
    return Card != null && Card.HasEffectFlag(flag);
  }

  public int GetCachedValue(CardEffect.EffectCache cacheIndex)
  {
    // With no card, the default is read from EffectCacheDefaults at the enum's integer value.
    return Card ? Card.GetCachedValue(cacheIndex) : CardEffect.EffectCacheDefaults[(int)cacheIndex];
  }

  private void EnableCollider(bool value)
  {
    meshCollider.enabled = value;
  }

  /// Initialize the card with its data.
  public void Init(IID iid, Card card, Player player, Lane lane)
  {
    // The card, iid and player must be assigned before SetupArt, because it reads card.artMesh and
    // Owner (through player.Index).
    this.iid = iid;
    this.card = card;
    this.player = player;

    // Registers this as the card's zoom-aware container. ReturnFromPlay undoes this by passing
    // null.
    card.SetContainerZoomAware(this);

    // Update with the blended scale value if needed
    updateBlended();

    SetupArt(card.CardData, lane);

    EnableCollider(true);

    GameController.AddEntity(this);

    // Joins the player's lane only when both a player and a lane are given. The rest of the setup
    // runs either way.
    if (player != null && lane != null)
      player.AddEnchantmentToLane(this, lane);
    
    TargetableObject targetableObject = GetComponent<TargetableObject>();
    if (XDebug.Verify(targetableObject != null))
      targetableObject.SetTargetState = setTargetState;

    FxUtil.UpdatePersistentFx(this, Abilities.GetAbilities(CardData), ref persistentFxs);
  }

  public void OnDestroy()
  {
    CardTooltipController.Hide(this);

    // Counterpart of AddEntity in Init. The entity is unregistered by its Iid.
    GameController.RemoveEntity(Iid);
  }

  public bool IdleInPlay
  {
    get { return state == State.IdleInPlay; }
  }

  public bool Targeting
  {
    get { return state == State.Targeting; }
  }

  public bool ActivatingAbility
  {
    get { return state == State.ActivatingAbility; }
  }

  public bool Dying
  {
    get { return state == State.Dying; }
  }

  public bool Alive
  {
    // False in Dying and in GoingToGraveyard. ReturningFromPlay still counts as alive.
    get { return !Dying && state != State.GoingToGraveyard; }
  }

  public bool Zoomed
  {
    // While idle, this is exactly the negation of CanBeZoomed, so a click toggles between Zoom and
    // Unzoom.
    get { return IdleInPlay && (card.Zooming || card.Zoomed || card.Unzooming); }
  }
  
  /// @pre state != state
  public void SetState(State state)
  {
    this.state = state;

    // Any state other than IdleInPlay hides the tooltip, so a removal or targeting change during a
    // hover does not leave it showing.
    if (state != State.IdleInPlay)
      ShowCardTooltip(false);
  }

  public void SetupArt(CardData carddata, Lane lane)
  {
    // Lane.index=0 -> 2, 1 -> 4, 2 -> 6
    art.sortingOrder = (lane.Index * 2) + 2;

    // By default the texture already on the card's own art mesh is reused. It is replaced below
    // only when the lane framing resolves to other art.
    Texture2D artTexture  = (Texture2D)card.artMesh.material.mainTexture;

    GUID artFramingId;
    bool maskFlipX = lane.EnchantmentMaskFlipX;
    if (this.Owner.IsOnFrontTeam)
    {
      // The front team frames the art from the token. The back team uses the backtoken framing and
      // falls back to the token when that is invalid.
      artFramingId = ArtDatabase.Instance.GetSpecialLaneFraming(carddata.token, lane.Index, false);
      art.material = GameDatabase.Instance.uiData.LaneEnchFrontCardArtMaterial;
    }
    else
    {
      artFramingId = ArtDatabase.Instance.GetSpecialLaneFraming(carddata.backtoken, lane.Index, true);
      if (!artFramingId.IsValid)
        artFramingId = carddata.token;

      art.material = GameDatabase.Instance.uiData.LaneEnchBackCardArtMaterial;
      // The back team flips the mask on X relative to the lane setting and also on Y, as set
      // below.
      maskFlipX = !maskFlipX;
    }

    // Check if we need to reload the texture. Try to avoid this for spell enchantments
    ArtData spellArt = ArtDatabase.Instance.GetArtDataFromFraming(carddata.art, carddata.name);
    ArtData foundArt = ArtDatabase.Instance.GetArtDataFromFraming(artFramingId, carddata.name);
    // A texture is loaded only when the framing picked above maps to different ArtData than the
    // card's own art.
    if (spellArt != foundArt)
      artTexture = CardUtil.LoadTexture(artFramingId, ArtTextureQuality.Default);

    art.material.SetTexture("_MainTex", artTexture);

    art.material.SetTexture("_MaskTex", lane.EnchantmentMask);
    art.material.SetFloat("_MaskFlipX", maskFlipX ? 1f : 0f);
    art.material.SetFloat("_MaskFlipY", Owner.IsOnFrontTeam ? 0f : 1f);

    ArtDatabase.Instance.SetMaterialOffsetScale(
      art.material,
      artTexture,
      artFramingId,
      GameDatabase.Instance.uiData.LaneEnchArtInverseAspectRatio
    );

    art.transform.localRotation = lane.GetReadingOrientation();
  }

  public void AddLogical (BaseCard card) { }
  public void AddVisual(BaseCard card, int index)
  {
    // Only one slot exists, so the index is ignored and the card is simply parented to the
    // enchantment.
    card.transform.SetParent(transform);
  }
  public void RemoveLogical (BaseCard card)
  {
    // Clears the card whatever card is passed. Card-based members then fall back to null, default
    // abilities or GUID.Invalid.
    this.card = null;
  }
  public void RemoveVisual (BaseCard card)
  {
    card.transform.SetParent(null);
  }
  public void Select (BaseCard card, SelectionController selector) { }
  public void Unselect (BaseCard card, SelectionController selector) { }
  public bool SelectNext (int dir) { return false; }

  public int LogicalIndex (BaseCard card)
  {
    // Single-slot container: the held card is at index 0, and any other card gives -1.
    return card == Card ? 0 : -1;
  }
  public int VisualIndex (BaseCard card)
  {
    return card == Card ? 0 : -1;
  }

  public Transform PlaceholderParent { get { return transform; } }

  public bool IsZoomed { get { return Zoomed; } }

  public bool CanBeZoomed()
  {
    return IdleInPlay && !card.Zooming && !card.Zoomed && !card.Unzooming;
  }

  public bool CanBeUnzoomed()
  {
    return Zoomed;
  }

  public bool IsSelectable(SelectionController controller)
  {
    // While a targeting pass runs, the enchantment can be selected only if it is a valid target
    // for that pass.
    return IdleInPlay && (!TargetingController.Instance.IsTargeting || TargetingController.Instance.IsValidTarget(this));
  }

  void ISelectableObject.OnSelected (SelectionController controller)
  {
    HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, true);
  }

  void ISelectableObject.OnUnselected (SelectionController controller)
  {
    HighlightSelector.EnableFlags(HighlightStyleFlags.Selected, false);

    // Losing selection while zoomed also ends the CardZoom modal state, so the zoom does not
    // outlive the selection.
    if (IsZoomed)
      ModalStates.Instance.Clear(ModalState.CardZoom);
  }

  private void setTargetState(TargetableObject.TargetStateT targetState)
  {
    // Example: Targetable with TargetingDarken active gives AboveOverlay. Targetable without the
    // darken, or not targetable, gives Default.
    int layer = (targetState == TargetableObject.TargetStateT.Targetable || targetState == TargetableObject.TargetStateT.Targeted) &&
                ModalStates.Instance.IsActive(ModalState.TargetingDarken) ? Layers.AboveOverlay : Layers.Default;

    // Only set layer if not already set, as SetLayerRecursively walks the entire gameobject tree (potentially wasteful)
    if (gameObject.layer != layer)
      CcgUtil.SetLayerRecursively(gameObject, layer);
  }

  // Zoom, Unzoom and AltZoom follow the CardZooming paradigm, without the CardController reference
  public void Zoom()
  {
    card.SetActive(true);
    // The card starts from the enchantment's pose, rotated by the lane reading orientation just as
    // GetCardPosition does, before zooming.
    card.SetPosition(transform.position);
    card.transform.rotation = transform.rotation * lane.GetReadingOrientation();
    card.Zoom();
  }

  public void Unzoom(BaseCard card)
  {
    if (XDebug.Verify(card != null))
      card.Unzoom(Layers.Default, true, delegate () { card.GoIdleInPlay(); });
  }

  public void Unzoom()
  {
    // BoardController detects when selection controller device owner unzooms card to zoom into it, and does not clear the unzoom to prevent stacking
    ModalStates.Instance.Clear(ModalState.CardZoom);
  }

  public void AltZoom()
  {
    // BoardController detects LaneEnchantment card zoom behaviour and does nothing
    card.AltZoom();
  }

  public Transform CardTooltipTarget
  {
    get { return this.transform; }
  }

  private void ShowCardTooltip(bool show)
  {
    if (show)
      CardTooltipController.ShowDelayed(this, CardTooltipTarget, Card, false, () => !Zoomed);
    else
      CardTooltipController.Hide(this);
  }

  // IPointerEnterHandler Implementation
  public void OnPointerEnter(PointerEventData eventData)
  {
    // Gives up before a game exists or when there is no front player. The same guard is used by
    // the other pointer handlers.
    if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
      return;

    // Select:
    SelectionController.FrontPlayer.TrySelect(this);

    // Tooltip:
    if (IdleInPlay && SelectionController.FrontPlayer.SelectedObject == this)
      ShowCardTooltip(true);
  }

  // IPointerExitHandler Implementation
  public void OnPointerExit(PointerEventData eventData)
  {
    if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
      return;

    // While zoomed, leaving the pointer keeps the selection and the tooltip.
    if (!Zoomed)
    {
      // Unselect:
      SelectionController.FrontPlayer.Unselect(this);

      // Tooltip:
      ShowCardTooltip(false);
    }
  }

  // IPointerDownHandler Implementation


  public void OnPointerDown(PointerEventData eventData)
  {
    if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
      return;

    // Select:
    SelectionController.FrontPlayer.TrySelect(this);
  }

  // IPointerClickHandler Implementation
  public void OnPointerClick(PointerEventData eventData)
  {
    if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null)
      return;

    // isPlayersTurn is true only when the controller may take normal turn actions and has its UI
    // enabled.
    bool isPlayersTurn = GameController.CanPerformNormalTurnActions(Controller.Index) && Controller.IsUiEnabled;
    bool isPlayersTurnAndNotTargeting = isPlayersTurn && ModalStates.Instance.Mode != ModalState.Targeting;
    // Stays 0 unless the event is a left click or first tap. The toggle below needs a result of 2,
    // so other input never zooms.
    int doubleClickResult = 0;

    if (InputController.IsLMBOrTap0(eventData))
    {
      float threshold = InputNormalizer.DoublePressTimeSensitivity;
      doubleClickResult = SelectionController.FrontPlayer.CheckDoubleClick(this, threshold);
    }

    // Zoom toggles only on a non-right-button event whose double-click check returned 2.
    if (!InputController.IsRMB(eventData) && 
        !(isPlayersTurnAndNotTargeting && doubleClickResult == 1) && 
        doubleClickResult == 2)
    {
      if (CanBeZoomed())
        Zoom();
      else if (CanBeUnzoomed())
        Unzoom();
    }
  }

  public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
  {
    // The current lane is preferred. previousLane covers the card after removal, and with neither,
    // identity values are returned.
    Lane lane = this.lane ?? this.previousLane;
    if (XDebug.Verify(lane))
    {
      lane.GetEnchantmentPosition(out pos, out rot, out sca);
      // The lane's enchantment rotation is combined with the reading orientation, matching the
      // rotation used in Zoom.
      rot = rot * lane.GetReadingOrientation();
    }
    else
    {
      pos = Vector3.zero;
      rot = Quaternion.identity;
      sca = Vector3.one;
    }
  }

  public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
  {
    XDebug.Verify(placeholder.card);
    // A placeholder is placed exactly like the card it holds.
    GetCardPosition(placeholder.card, out pos, out rot, out sca);
  }

  public void OverwriteAbilities(SAbilities source)
  {
    if (Card != null)
      Card.OverwriteAbilities(source);
    // Effects are refreshed even without a card, and are then built from the default abilities.
    FxUtil.UpdatePersistentFx(this, Abilities.GetAbilities(CardData), ref persistentFxs);
  }

  public void ReturnFromPlay(SAbilities postReturnAbilities)
  {
    ShowCardTooltip(false);

    SetState(State.ReturningFromPlay);

    FxUtil.RemoveAllFxs(ref persistentFxs);

    Controller.RemoveEnchantmentFromLane(this);

    // move back to the hand and then zoom back to the controller
    if (!card.ZoomLocked)
    {
      // A zoom-locked card keeps its position. Otherwise it is shown and moved to the enchantment
      // before it returns.
      card.ShowCard(1f, false);
      card.SetPosition(transform.position);
    }

    card.OverwriteAbilities(postReturnAbilities);
    // Setup is called with null after the return abilities are applied.
    card.Setup(null);

    card.SetContainerZoomAware(null);

    // Unlike the other exits, destruction is scheduled at once, with no fade.
    GameController.Instance.PendingDestruction.Add(Iid);
    GameController.Instance.ScheduleForDestruction(gameObject);
  }

  public void BanishFromGame()
  {
    if (this.Card != null)
    {
      var card = this.Card as Card;
      // Only a concrete Card is recorded as banished. Removal from the game follows in either
      // case.
      if (card != null)
      {
        GameController.TrackCard(card.OwnerIndex, card.OwnerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags,
          GameController.Instance.SGame.AllPlayersRevealedFlags, CardTracker.TrackedZone.Banished);
      }
    }

    RemoveFromGame();
  }

  /// Remove the enchantment from the game
  public void RemoveFromGame()
  {
    // The card is removed first. The enchantment then fades out, and the object is destroyed when
    // the fade ends.
    if (card != null)
      card.RemoveFromGame();

    FxUtil.RemoveAllFxs(ref persistentFxs);

    // LaneEnchantment death animation: Fade out

    SetState(State.Dying);
    // From here on the enchantment cannot be hit by the pointer, is selected by no player and sits
    // in no lane.
    EnableCollider(false);
    SelectionController.AllPlayersUnselect(this);
    Controller.RemoveEnchantmentFromLane(this);
    // The Iid is marked pending at once, while the object itself lasts until the fade callback.
    GameController.Instance.PendingDestruction.Add(iid);

    StartFadeAnimation(false, delegate ()
    {
      GameController.Instance.ScheduleForDestruction(gameObject);
    });
  }

  /// Mark the enchantment and send it to the graveyard
  public void SendToGraveyard()
  {
    FxUtil.RemoveAllFxs(ref persistentFxs);

    SetState(State.Dying);
    // Passes through Dying and ends in GoingToGraveyard. Dying then reads false, while Alive stays
    // false.
    SetState(State.GoingToGraveyard);
    EnableCollider(false);
    SelectionController.AllPlayersUnselect(this);
    // A caller that already took it off its lane (GameSimulator's destroy) keeps previousLane,
    // which places the card before it goes to the graveyard.
    if (lane != null)
      Controller.RemoveEnchantmentFromLane(this);

    GameController.Instance.PendingDestruction.Add(iid);

    // Fade out the card:
    StartFadeAnimation(false, delegate ()
    {
      // The card reaches the graveyard only once the fade has finished.
      card.SendToGraveyard(); // Push the card to graveyard:

      GameController.Instance.ScheduleForDestruction(gameObject);
    });
  }

  public void StartFadeAnimation(bool fadeInOrOut, Action endFn = null)
  {
    StartCoroutine(AnimateFadeCoroutine(fadeInOrOut, endFn));
  }

  private IEnumerator AnimateFadeCoroutine(bool fadeInOrOut, Action endFn)
  {
    float startTime = Time.time;

    while (true)
    {
      Material material = art.materials[0];

      // Determine animation period
      float t = (Time.time - startTime) / GameDatabase.Instance.uiData.LaneEnchFadePeriod;
      // Example: with a period of 0.5, t is 0.5 after 0.25 s, giving alpha 0.5 when fading out.
      // The clamp keeps t at 1 once time runs past the end.
      t = XMath.Clamp(t, 0f, 1f);

      // Determine transparency
      float alpha = (fadeInOrOut ? t : 1f - t);
      material.SetFloat("_AlphaT", alpha);

      // End loop on final frame (when the animation is completed)	
      if (t == 1f)
        break;

      yield return null;
    }

    if (endFn != null)
      endFn();
  }

  private void updateBlended()
  {
    GameDatabase.UIData uiData = GameDatabase.Instance.uiData;
    // The scale is set once in Init from the blending flag in the UI data.
    art.transform.localScale = uiData.LaneEnchIsBlending ? uiData.LaneEnchBlendedScale :
                                                           uiData.LaneEnchUnblendedScale;
  }

  /// <summary>
  /// SetState moves between these states. Only IdleInPlay allows selection, zoom and tooltips.
  /// </summary>
  public enum State
  {
    IdleInPlay,
    Targeting,
    ActivatingAbility,
    Dying,
    ReturningFromPlay,
    GoingToGraveyard,
  }
}
}
