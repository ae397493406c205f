/*
 * Keeps one player's graveyard pile in sync between a logical list of cards and what is drawn: the
 * list order is the pile order, with the highest index as the top card. Add moves a card in with
 * an optional arcing animation, and finishAdd then marks it idle, reports it to the card tracker
 * and calls UpdateStack. UpdateStack shows only the top idle card, hides the other idle cards,
 * raises the Stack transform by pile size and refreshes the count text and tooltip. Clicking an
 * idle, non-empty pile calls Zoom, which opens the shared CardWheel on all cards from the top
 * down. When the wheel closes, the cards still in it go back through Add, and the private state
 * returns to Idle once every card is idle again. Validate cross-checks the list against the
 * simulation's graveyard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caldavo;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class Graveyard : Entity, 
	IEntity,
	IPointerEnterHandler, 
	IPointerExitHandler, 
	IPointerClickHandler,
	IPointerDownHandler,
	IPointerUpHandler, 
	ICardContainer, 
	ISelectableObject,
	IZoomableObject
{
	/// <summary>
	/// Divides the depth of the enclosing box collider in Start to give perCardOff, the height each
	/// card adds to the pile.
	/// </summary>
	public int expectedMaxGraveyardCount = 100;
	
	public Transform      Stack;
	public GameObject     Model;
	public Transform      topCardTarget;
	public Transform CardTooltipTarget;
	[FormerlySerializedAs("newCardHighlight")] public LerpToggle TargetableHighlight;
	public LerpToggle TargetedHighlight;
	public TypogenicText CountText;
	public LerpToggleBase CountLerp;
	
	// height card travels above final destination when adding
	public float moveHeight = 1.0f;
	
	/// <summary>
	/// Assigned only by Init; Desc and PlayerIdx dereference owner, so Init must run before they
	/// are read.
	/// </summary>
	private IID               iid;
	private Player                owner;
	private readonly List<Card> cards = new List<Card>();
	private          State        state;
	/// <summary>
	/// Set on pointer enter (when not targeting) and cleared on exit; UpdateStack and the delayed
	/// tooltip's stillShow check read it.
	/// </summary>
	private		     bool         pointerInside;

	/// <summary>For moving cards from graveyard to another location without visuals indicating the change in zone.</summary>
	private readonly List<Card> tempCards = new List<Card>();

	// For ordering entries in the stack
	private float perCardOff;

	/// <summary>The Stack object has a local position that is just an offset from its parent (the graveyard itself). Since we move Stack around, we need it's base offset to know where to put it.</summary>
	private float stackBaseOffset;
	
	public IID Iid {
		get { return iid; }
	}

	public string Desc
	{
		get { return string.Format("Player[{0}].Boneyard", owner.Index); }
	}
	public int PlayerIdx
	{
		get { return owner.Index; }
	}
	/// <summary>
	/// As an entity the graveyard stands for a whole zone, so the single-card members report no
	/// card, an invalid GUID and no lane.
	/// </summary>
	public bool HasCard
	{
		get { return false; }
	}
	public BaseCard Card
	{
		get { return null; }
	}
	public GUID CardGuid
	{
		get { return GUID.Invalid; }
	}
	public CardData CardData
	{
		get { return null; }
	}
	public int Lane
	{
		get { return -1; }
	}
	public ActionTarget.Type ActionTargetType
	{
		get { return ActionTarget.Type.Graveyard; }
	}
	public ActionTarget BuildActionTarget()
	{
		return ActionTarget.BuildGraveyard(this);
	}
	public SAbilities Abilities
	{
		get { return default(SAbilities); }
	}
	public MonoBehaviour ToMonoBehaviour()
	{
		return this;
	}
	public Transform Transform
	{
		get { return transform; }
	}

	Transform ICardContainer.transform
	{
		get { return transform; }
	}

	public override IEntity IEntity => this;

	public const float DefaultAddTime = -1.0f;

	/// <summary>
	/// Returns the RectTransform of the modal selection canvas on the sibling TargetableObject, or
	/// null when either is missing.
	/// </summary>
	public RectTransform PointerHitRect {
		get {
			var targetableObject = GetComponent<TargetableObject>();
			if (XDebug.Verify(targetableObject != null)) {
				if (XDebug.Verify(targetableObject.modalSelectionCanvas != null)) {
					var rect = targetableObject.modalSelectionCanvas.GetComponent<RectTransform>();
					XDebug.Verify(rect != null);
					return rect;
				}
			}
			return null;
		}
	}

	public int CardCount
	{
		get { return cards.Count; }
	}

	public Player Owner
	{
		get { return owner; }
	}

	public List<Card> Cards
	{
		get { return cards; }
	}

	private bool Zoomed
	{
		get { return state == State.Zoomed; }
	}

	private bool Zooming
	{
		get { return state == State.Zooming; }
	}

	private bool Unzooming
	{
		get { return state == State.Unzooming; }
	}

	private bool Idle
	{
		get { return state == State.Idle; }
	}

	/// <summary>
	/// Returns the shared wheel only while this graveyard is its Source, so a wheel opened by
	/// another container counts as null here.
	/// </summary>
	public CardWheel CardWheel
	{
		get {
			if (GameController.Instance == null) {
				return null;
			}
			var cardWheel = GameController.Instance.CardWheel;
			if (cardWheel == null || !ReferenceEquals(cardWheel.Source, this)) {
				return null;
			}
			return cardWheel;
		}
	}

	private bool IsCardWheelActive
	{
		get { return CardWheel != null && CardWheel.IsActive; }
	}
	
	/// <summary>
	/// Sets owner and iid before the base Init and the first UpdateStack, then registers with
	/// GameController and routes target-state changes to setTargetState.
	/// </summary>
	public void Init(Player player, IID iid)
	{
		owner = player;
		this.iid = iid;

		Init();
		
		// updates the stack even though empty
		UpdateStack();

		GameController.AddEntity(this);
		
		var targetableObject = GetComponent<TargetableObject>();
		if (XDebug.Verify(targetableObject != null)) {
			targetableObject.SetTargetState = setTargetState;
		}
	}
	
	private void Start()
	{
		// Stack's resting local height, captured before UpdateStack starts moving it.
		stackBaseOffset = Stack.transform.localPosition.y;
		
		var scaleFactor = 0.25f;
		var enclosingBox = GetComponentInChildren<BoxCollider>(true);
		if (XDebug.Verify(enclosingBox != null)) {
			scaleFactor = enclosingBox.size.z;
		}
		// With a box depth of 0.25 and the default 100, each card lifts the pile by 0.0025; the
		// 0.25 fallback is used if no BoxCollider is found.
		perCardOff = scaleFactor / expectedMaxGraveyardCount;

		if (CountLerp != null) {
			// Once the count display finishes fading out, its GameObject is deactivated;
			// ShowCardTooltip reactivates it before turning it back on.
			CountLerp.OnLerpComplete += (obj, args) => {
				var ltb = obj as LerpToggleBase;
				if (ltb != null && ltb.IsLerpComplete && !ltb.IsOn) {
					ltb.SetGameObjectActive(false);
				}
			};
			
			CountLerp.IsOn = false;
		}
	}
	
	public bool Contains(Card card)
	{
		return Cards.IndexOf( card ) >= 0;
	}

	/// <summary>
	/// Returns the length of the animation's final leg, or 0 when the card is zoom-locked or placed
	/// instantly. A card already in the list or marked ephemeral keeps its logical container.
	/// </summary>
	public float Add(Card card, float time = DefaultAddTime)
	{
		if (!Contains(card) && !card.IsEphemeral) {
			card.SetLogicalContainer(this);
		}

		// A zoom-locked card still joins the graveyard logically above, but none of the visual
		// steps that follow are applied to it.
		if (card.ZoomLocked)
			return 0.0f;
		
		SelectionController.AllPlayersUnselect(card);
		
		// Cards entering the graveyard are revealed to every player, using the same flags for both
		// reveal arguments.
		var reveal = GameController.Instance.SGame.AllPlayersRevealedFlags;
		card.SetReveal(
			reveal, 
			reveal, 
			false,
			null);
		if (!card.IsEphemeral) {
			card.SetVisualContainer(this, CardCount);
		}

		card.ShowTooltips(false, false);
		card.UpdateCastableHighlight();
		
		// DefaultAddTime (-1) is a sentinel that selects the configured GraveyardAddTimeSec;
		// passing 0 or less skips the animation.
		if ( time == DefaultAddTime ) {
			time = GameDatabase.Instance.uiData.GraveyardAddTimeSec;
		}
		
		const int factor = 2; // apex of jump at 1/factor time into animation
		
		var padTime = 0.0f;
		if (time > 0.0f) {
			card.BeginAnimating();
			// Distance is clamped to 0.01 because it is used as a divisor for both the lift and
			// the leg time.
			var distance = Mathf.Max(0.01f, Vector3.Magnitude(card.transform.position - topCardTarget.transform.position));
			var t = time; // (f - f/d) + ((f/d) / distancePerSubTime)*d == f
			// Example: time 0.6 and distance 3 give (0.6 - 0.2) / 2 = 0.2, so the first leg lasts
			// 0.2 s and the second 0.4 s. At a distance of 1 or less the result drops to 0 or
			// below and the 0.05 floor applies.
			var subTime  = Mathf.Max(0.05f, (t - t/distance)/factor);
			var pt = 0.5f;
			var start = Vector3.Lerp(card.transform.position, topCardTarget.transform.position, pt);
			var startR = Quaternion.Slerp(card.transform.rotation, topCardTarget.transform.rotation, pt);
			// The waypoint sits halfway along the path, raised by moveHeight minus
			// moveHeight/distance; with moveHeight 1 and distance 3 that is about 0.667. The lift
			// shrinks as the move gets shorter.
			start.y += moveHeight - (moveHeight / distance);
			padTime = subTime*2;
			AnimPath.Node[] path = {
				new AnimPath.Node(start, startR, subTime*1, AnimPath.FieldFlags.None),
				new AnimPath.Node(topCardTarget.transform.position, topCardTarget.transform.rotation, padTime, AnimPath.FieldFlags.None)
			};

			// finishAdd runs only when the path completes, so the card is not yet idle in the
			// graveyard while it is in flight.
			AnimPath.Animate(card.gameObject, path, () => {
				finishAdd(card);
			});
			var gcToGraveyardUiSound = GlobalSingleton<AudioData>.Instance.GameplayCardToGraveyard;
			if(gcToGraveyardUiSound != null) {
				gcToGraveyardUiSound.Play(transform);
			}
		} else {
			card.SetPosition(topCardTarget.transform.position);
			card.transform.rotation = topCardTarget.transform.rotation;	
			finishAdd(card);
		}
		return padTime;
	}

	void finishAdd(Card card)
	{
		// If GameController is no longer active, the card is left in whatever state it had.
		if (!GameController.IsActive) {
			return;
		}
		
		// Ephemeral cards only pass through the graveyard visually and are then banished instead
		// of being stored.
		if (card.IsEphemeral) {
			card.BanishFromGame();
			return;
		}
		
		card.SetState(CardState.IdleInGraveyard);
		GameController.TrackCard( card.Owner.Index, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Graveyard );	
		
		bool updateStack = true;
		var cardWheel = CardWheel;
		// While this graveyard's wheel is open, the wheel may take the card, in which case the
		// stack is left untouched so the card stays in the wheel instead of being parked on the
		// pile.
		if (cardWheel != null && CardWheel.IsActive && cardWheel.AddCard(card)) {
			updateStack = false;
		}

		if (updateStack) {
			UpdateStack();
		}
	}

	/// <summary>
	/// Returns the highest-index card that is idle in the graveyard, skipping cards still animating
	/// or zoomed, or null if there is none.
	/// </summary>
	Card getTopCard()
	{
		for (var i = cards.Count-1; i >= 0; i--) {
			var card = cards[i];
			if (XDebug.Verify(card != null) && card.IdleInGraveyard) {
				XDebug.Verify(!card.ZoomLocked && !AnimPath.IsAnimating(card.gameObject));
				return card;
			}
		}
		return null;
	}

	void UpdateStack()
	{
		var numActive = 0;
		Card activeCard = null;
		// Scans from the top down: the first idle card found is shown, and every lower idle card
		// is deactivated. Non-idle cards are counted out and left alone.
		for (var i = cards.Count-1; i >= 0; i--) {
			var card = cards[i];
			if (!XDebug.Verify(card != null) || !card.IdleInGraveyard) {
				continue;
			}
			
			++numActive;
			if ( activeCard == null ) {
				activeCard = card;
			} else {
				card.gameObject.SetActive(false);
			}
		}

		if (XDebug.Verify(Model != null)) {
			// The pile mesh appears only when more than one idle card exists; a lone card is shown
			// by itself.
			Model.SetActive(numActive > 1);
		}
		
		// Example: 5 cards, all idle, gives min(4, 5) = 4, so Stack sits at its base plus 4 *
		// perCardOff.
		var totalOff = stackBaseOffset + Mathf.Min(cards.Count - 1, numActive) * perCardOff;
		Stack.localPosition = new Vector3(Stack.localPosition.x, totalOff, Stack.localPosition.z);
		
		if (activeCard != null) {
			activeCard.gameObject.SetActive(true);
			activeCard.RefreshCardText();
			activeCard.SetPosition(topCardTarget.transform.position);
			activeCard.transform.rotation = topCardTarget.transform.rotation;
		}
		setTooltipCard(activeCard);
		
		// The zoom state returns to Idle only once every card is idle in the graveyard again, for
		// example after the last card comes back from the wheel.
		if (numActive == CardCount) {
			state = State.Idle;
		}

		if (XDebug.Verify(CountText != null)) {
			CountText.Text = CardCount.ToString();
		}
		
		// refresh our tooltip now that the card changed
		if ( pointerInside ) {
			ShowCardTooltip(true, true);
		}
	}
	
	public Transform PlaceholderParent {
		get { return transform; }
	}

	/// <summary>
	/// Only adds a card that is not already listed, so repeated calls keep one entry per card;
	/// non-Card arguments are rejected.
	/// </summary>
	public void AddLogical(BaseCard baseCard)
	{
		var card = baseCard as Card;
		if (!XDebug.Verify(card != null)) {
			return;
		}

		if (!cards.Contains(card)) {
			cards.Add(card);
		}
	}
	
	public void AddVisual(BaseCard baseCard, int index)
	{
		var card = baseCard as Card;
		if (!XDebug.Verify(card != null)) {
			return;
		}
		// Reparents the card while keeping its world position, so any animation in progress is not
		// displaced; scale and layer are reset for display on the pile.
		card.transform.SetParent(transform, worldPositionStays: true);
		card.transform.localScale = Vector3.one;
		card.SetLayer(Layers.Default);
	}
	
	public void RemoveLogical(BaseCard baseCard)
	{
		var card = baseCard as Card;
		if (!XDebug.Verify(card != null)) {
			return;
		}

		// Removes only when this graveyard is the card's logical container, and UpdateStack runs
		// only if a card was actually removed.
		if (XDebug.Verify(card.LogicalContainer == this)) {
			if (cards.Remove(card)) {
				UpdateStack();
			}
		}

		// cards can be removed from the Graveyard when added to the card wheel...
		if (card.IsInCardWheel()) {
			var cardWheel = CardWheel;
			if (XDebug.Verify(cardWheel != null)) {
				cardWheel.RemoveCard(card);
			}
		}
	}

	public void RemoveVisual(BaseCard card)
	{
		var visPar = card.VisualContainer;
		if (XDebug.Verify(visPar == this)) {
			// Detaches the card to the scene root, undoing the reparenting done in AddVisual.
			card.transform.SetParent( null ); // we reparent our cards as we add them to the stack
		}
	}

	public bool TryRemove(Card card)
	{
		// Presence is checked before the container is cleared, so the result reflects membership
		// at the time of the call.
		var wasPresent = cards.IndexOf(card) >= 0;
		card.SetContainerZoomAware(null);
		return wasPresent;
	}

	public void Bounce(Card card)
	{
		TryRemove(card);
		
		if (!card.ZoomLocked) {
			card.SetPosition(topCardTarget.transform.position);
			card.transform.localRotation = topCardTarget.transform.rotation;
			card.ShowCard(1);
		}
		
		// Runs even for zoom-locked cards; only the repositioning and ShowCard are skipped for
		// them.
		card.Setup(null);
	}
	
	public void Select(BaseCard card, SelectionController selector)
	{
	}

	public void Unselect(BaseCard card, SelectionController selector)
	{
	}

	public bool SelectNext( int dir )
	{
		return false;
	}

	public int LogicalIndex(BaseCard baseCard)
	{
		var card = baseCard as Card;
		if (!XDebug.Verify(card != null)) {
			return -1;
		}
		
		// Logical and visual order are the same here: both are the index in cards, or -1 if the
		// card is absent.
		return cards.IndexOf( card );
	}
	
	public int VisualIndex(BaseCard baseCard)
	{
		var card = baseCard as Card;
		if (!XDebug.Verify(card != null)) {
			return -1;
		}
		
		return cards.IndexOf( card );
	}

	public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		// Reports origin, identity rotation and unit scale for every card; cards are placed
		// directly at topCardTarget elsewhere in the class.
		pos = Vector3.zero;
		rot = Quaternion.identity;
		sca = Vector3.one;
	}

	public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		XDebug.Verify( placeholder.card != null );
		GetCardPosition( placeholder.card, out pos, out rot, out sca );		
	}

	public bool IsZoomed
	{
		get { return Zoomed; }
	}

	///////////
	//
	// IZoomableObject
	//

	// These objects appear to be zoomed while in the CardWheel
	public bool CanBeZoomed()
	{
		// Zooming needs at least one card and a fully settled pile, so the pile cannot be zoomed
		// again while cards are still returning from the wheel.
		return state == State.Idle && CardCount > 0;
	}

	public bool CanBeUnzoomed()
	{
		return state == State.Zooming || state == State.Zoomed;
	}
	
	public bool IsSelectable(SelectionController controller)
	{
		// while targeting we can select a graveyard to target it, but we won't zoom it
		return !TargetingController.Instance.IsTargeting || TargetingController.Instance.IsValidTarget(Owner);
	}
	
    public void OnSelected(SelectionController controller)
    {
		return; // we actually don't care since we don't zoom until we are clicked...
    }
	
    public void OnUnselected(SelectionController controller)
    {
		return; // we actually don't care since we don't zoom until we are clicked...
    }

	public void Zoom()
	{
		// The pile tooltip is hidden before the wheel opens, so it does not float over it.
		ShowCardTooltip(false, true);
		
		var cardWheel = GameController.Instance.CardWheel;
		if (Idle && cards.Count > 0 && cardWheel != null && !cardWheel.IsActive ) {
			state = State.Zooming;
	
			if (XDebug.Verify(Model != null)) {
				Model.SetActive(false);
			}

			foreach (var card in cards) {
				// UpdateStack deactivated every idle card except the top one, so all of them are
				// reactivated before being handed to the wheel.
				card.SetActive(true);
				card.ShowTooltips(false, false);
			}

			cardWheel.ClearValues();
			cardWheel.TitleTextLocalized = Localization.Get("Graveyard");
			cardWheel.TargetingMode = TargetingMode.None;
			cardWheel.OnAnimatedIn += OnZoomed;
			cardWheel.OnClose += UnzoomCardWheel;
			cardWheel.SetLeftRightLabels(Localization.Get("GraveyardTop"), null);
			// Reversing the list shows the top of the pile first, matching the GraveyardTop label
			// placed on the left.
			cardWheel.Show(CardWheelType.GraveyardZoom, this, cards.Reverse<Card>(), null);
		}
	}

	public void OnZoomed(object cardWheel, EventArgs args)
	{
		// Called when the wheel finishes animating in; it promotes Zooming to Zoomed.
		if (XDebug.Verify(Zoomed || Zooming)) {
			state = State.Zoomed;
		}
	}

	private void UnzoomCardWheel(object cardWheelObj, CardWheel.SelectionEventArgs args)
	{
		var cardWheel = CardWheel;
		if (XDebug.Verify(cardWheel != null)) {
			// An empty wheel leaves no card to return, so the state is reset to Idle directly
			// instead of waiting for UpdateStack.
			if ( cardWheel.CardCount <= 0 ) {
				state = State.Idle;
				return;
			}
			
			foreach (var card in cardWheel.Cards)
			{
				// Only cards the wheel still displays are sent back; each is unselected first and
				// then animated in over the wheel's AnimateInTime.
				if (card.VisualContainer == cardWheel && card.gameObject.activeSelf) {
					cardWheel.ControllingPlayer.SelectionController.Unselect(card);
					Add(card, cardWheel.AnimateInTime);
				}
			}
			ShowCardTooltip(false, true);
		}
	}

	public void Unzoom()
	{
		if ( XDebug.Verify( Zoomed || Zooming ) ) {
			state = State.Unzooming;

			// Moves to Unzooming and, if this graveyard's wheel is open, cancels it.
			if (IsCardWheelActive) {
				CardWheel.Cancel();
			}
		}
	}
	
	public void Unzoom(BaseCard baseCard)
	{
		var card = baseCard as Card;
		if (!XDebug.Verify(card != null)) {
			return;
		}

		// if a card is in the card wheel, it probably shouldn't be going directly back to its container...
		if (IsCardWheelActive && card.IsInCardWheel()) {
			CardWheel.Unzoom(card);
			return;
		}
		
		// UpdateStack is passed as the completion callback so the pile is rebuilt once the card
		// settles back into IdleInGraveyard.
		card.Unzoom(CardState.IdleInGraveyard, Layers.Default, false, UpdateStack);
	}

	///////////
	//
	// mouse events
	//

	public void OnPointerEnter(PointerEventData eventData)
	{
		if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null) {
			return;
		}
		
		// we handled the event, don't go to the world...
		SelectionController.FrontPlayer.TrySelect(this);

		// During targeting the graveyard can be selected as a target, but no tooltip is shown and
		// pointerInside stays unset.
		if (!TargetingController.Instance.IsTargeting) {
			pointerInside = true;
			ShowCardTooltip(true, true);
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (!GameController.IsGameValid || SelectionController.FrontPlayer == null) {
			return;
		}
		
		// While zoomed, the selection is kept when the pointer leaves, since the wheel is showing
		// this graveyard's cards.
		if (!Zoomed) {
			SelectionController.FrontPlayer.Unselect(this);
		}

		pointerInside = false;
		
		ShowCardTooltip(false, true);
	}

	public void OnPointerDown(PointerEventData eventData)
	{
	}

	public void OnPointerUp(PointerEventData eventData)
	{
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if (!GameController.IsInstantiated || SelectionController.FrontPlayer == null) {
			return;
		}
		
		// Targeting is read before TrySelect, so a click that selects the graveyard as a target
		// does not also zoom it, even if the selection changes the targeting state.
		var targeting = TargetingController.Instance.IsTargeting;
		SelectionController.FrontPlayer.TrySelect(this);
		if ( !targeting ) {
			Zoom();
		}
	}
	
	private void setTooltipCard(Card card)
	{
		if (card == null) {
			ShowCardTooltip(false, true);
			return;
		}
		
		CardTooltipController.UpdateCard(this, CardTooltipTarget, card);
	}

	public virtual void OnDestroy()
	{
		CardTooltipController.Hide(this, true);
	}
	
	// We request the card is shown even if our state is Zoomed or we can't be zoomed because
	// CardWheel might call this while our state is still Zoomed (even after the cards are back in the Graveyard)
	void ShowCardTooltip(bool show, bool lerp = true)
	{
		BaseCard card = null;
		if (show && CardCount > 0) {
			var topCard = getTopCard();
			card = topCard;
			if (topCard != null) {
				// The tooltip appears after a delay and only if the pointer is still inside, the
				// pile is not zoomed and the pile still has cards.
				CardTooltipController.ShowDelayed(this, CardTooltipTarget, card, stillShow: () => {
					return pointerInside && !Zoomed && CardCount > 0;
				});
			} else {
				// everything is zoomed, so we don't want another tooltip over the wheel...
				CardTooltipController.Hide(this, lerp);
			}
		} else {
			CardTooltipController.Hide(this, lerp);
		}

		// The count display is shown only together with a visible tooltip on a non-empty pile.
		if (CountLerp != null) {
			if ( show && CardCount > 0 ) {
				CountLerp.SetGameObjectActive(true);
				CountLerp.IsOn = true;
			} else {
				CountLerp.IsOn = false;
			}
		}
	}
	
	public void RefreshCardText()
	{
		foreach (var card in cards) {
			card.RefreshCardText();
			CardTooltipController.RefreshCardText(this, card.Iid, card.CardData);
		}
	}

	void setTargetState(TargetableObject.TargetStateT targetState)
	{
		// Without both highlight references, neither the highlights nor the top card's layer are
		// changed.
		if (!XDebug.Verify(TargetableHighlight != null && TargetedHighlight != null)) {
			return;
		}
		
		switch (targetState) {
			case TargetableObject.TargetStateT.None:
				TargetableHighlight.IsOn = false;
				TargetedHighlight.IsOn = false;
				break;
			case TargetableObject.TargetStateT.Targetable:
				TargetableHighlight.IsOn = true;
				TargetedHighlight.IsOn = false;
				break;
			case TargetableObject.TargetStateT.Targeted:
				TargetableHighlight.IsOn = true;
				TargetedHighlight.IsOn = true;
				break;
			default:
				XDebug.LogWarning($"Unhandled target state");
				break;
		}

		// pick target graveyard doesn't display any cards, so don't mess with the top card...
		var topCard = getTopCard();
		if (topCard != null) {
			var drkOn = targetState == TargetableObject.TargetStateT.Targetable ||
			            targetState == TargetableObject.TargetStateT.Targeted;

			// When darkening for targeting is active, a targetable or targeted pile moves its top
			// card above the overlay; otherwise the card goes back to the default layer.
			var layer = drkOn && ModalStates.Instance.IsActive(ModalState.TargetingDarken) ? Layers.AboveOverlay : Layers.Default;
			if (topCard.gameObject.layer != layer) {
				topCard.gameObject.SetLayerRecursively(layer);
			}
		}
	}

	public void AddTempCard(Card card)
	{
		// Temp cards are kept out of cards and parented to topCardTarget with zeroed local
		// transforms, so they sit exactly on the top slot without changing the count.
		tempCards.Add(card);
		
		if (XDebug.Verify(topCardTarget != null)) {
			card.transform.SetParent(topCardTarget);
			card.transform.localPosition = Vector3.zero;
			card.transform.localRotation = Quaternion.identity;
			card.transform.localScale = Vector3.one;
			card.gameObject.SetActive(true);
		}
	}

	public void DestroyTempCards()
	{
		foreach (var card in tempCards) {
			// Entries that Unity has already destroyed compare equal to null and are skipped; the
			// list is cleared in every case.
			if (card != null) {
				Destroy( card.gameObject );
			}
		}

		tempCards.Clear();
	}

	public bool Validate(SGraveyard sgraveyard)
	{
		// Only a count mismatch makes Validate return false. Identity and per-card mismatches
		// found later are reported through Verify, and the method still returns true.
		if (!XDebug.Verify(sgraveyard.Count == CardCount,
			"Player {0} Graveyard count mismatch (Presentation:{1}  SGame:{2})", owner.Desc, CardCount, sgraveyard.Count)) {
			return false;
		}

		var sdic = new Dictionary<IID, SCard>();
		foreach (var sc in sgraveyard.Cards) {
			XDebug.Verify(!sdic.ContainsKey(sc.Iid), "Duplicate card in graveyard:{0} IID:{1}", owner.Desc, sc.Iid);
			sdic.Add(sc.Iid, sc);
		}
		
		var dic = new Dictionary<IID, Card>();
		foreach (var c in Cards) {
			XDebug.Verify(!dic.ContainsKey(c.Iid), "Duplicate card in graveyard:{0} IID:{1}", owner.Desc, c.Iid);
			if (XDebug.Verify(sdic.ContainsKey(c.Iid), "Graveyard mismatch:{0} missing Card:{1}", owner.Desc, c.Desc) ) {
				c.Validate(sdic[c.Iid]);
			}
			dic.Add(c.Iid, c);
		}
		// The second pass covers the reverse direction, catching simulation cards that have no
		// counterpart on the presentation side.
		foreach (var sc in sgraveyard.Cards) {
			if (XDebug.Verify(dic.ContainsKey(sc.Iid), "Graveyard mismatch:{0} missing SCard:{1}", owner.Desc, sc.Desc)) {
				dic[sc.Iid].Validate(sc);
			}
		}

		return true;
	}

	/// <summary>
	/// Idle allows zooming; Zooming lasts until the wheel finishes animating in; Unzooming lasts
	/// until UpdateStack finds every card idle again.
	/// </summary>
	enum State {
		Idle,
		Zooming,
		Zoomed,
		Unzooming
	}
}
}
