/*
 * Presents one player's deck on the board: a stacked model whose depth and count label follow
 * Count, the face-down cards known to be in it, and a card-wheel zoom that lays those known cards
 * out. The static Send* and PresentKnownList methods queue steps on a Presentation sequence. When
 * a step runs, it looks up the card by iid and calls one of the AnimateAdd* methods, which stop
 * tracking the card's iid, move it to the top or bottom target and end in finishAdd. finishAdd
 * hands the card to an active card wheel, banishes it, keeps it as a known card or schedules it
 * for destruction, then adjusts Count and releases the presentation node. A four-value state field
 * guards zooming, and SetKnownList calls made while it is not Idle are held in pendingKnownList
 * until SetIdle applies them.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using UnityEngine.EventSystems;
using Caldavo;


namespace BrisaTec.Ccg {

  /// <summary>
  ///   Presentation version of SLibrary. Implements IEntity so GameController can track it.
  /// </summary>
  public class Library : Entity, IEntity, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ICardContainer, ISelectableObject, IZoomableObject {
    // Library stuff
    public float perCardOffs;


    /// <summary>
    /// Shows Count as text; UpdateStack rewrites it on every count change.
    /// </summary>
    public TypogenicText countText;
    /// <summary>
    /// Fades the count label in and out; it is turned on while the count is low or after the
    /// pointer hovers long enough.
    /// </summary>
    public LerpToggle CountTextLerpToggle;

    /// <summary>
    /// Moved along local z as the count falls; its starting z is captured in zBase by Init.
    /// </summary>
    public Transform Stack;

    public Transform TopCardTarget;
    /// <summary>
    /// Spawn point for drawn and known cards and landing point for cards added to the top or
    /// shuffled in; its rotation is used for newly drawn cards.
    /// </summary>
    public Transform DrawTopCardTarget;
    /// <summary>
    /// End point of a bottom insert; BottomTargetSide is derived from it.
    /// </summary>
    public Transform InsertBottomCardTarget;
    
    public Transform CardTooltipTarget;

    /// <summary>
    /// Added to BottomTarget to give a waypoint beside the deck, so bottom inserts pass by the side
    /// before reaching the bottom target.
    /// </summary>
    public Vector3 BottomTargetSideOffset;

    /// <summary>
    /// Local z of Stack at Init, the depth used when the count is at or above fullCardCount.
    /// </summary>
    [NonSerialized] float zBase;

    public GameObject Model;

    /// <summary>
    /// Both highlights are switched only by setTargetState.
    /// </summary>
    public LerpToggle TargetableHighlight;
    public LerpToggle TargetedHighlight;

    
    /// <summary>
    /// Assigned once in Init; Owner, Desc and PlayerIdx read it and would throw if used before
    /// Init.
    /// </summary>
    public Player Player { get; private set; }
    public Player Owner {
      get { return Player; }
    }
    /// <summary>
    /// Set in Init and exposed through Iid.
    /// </summary>
    IID iid;
    public IID Iid {
      get { return iid; }
    }
    public string Desc {
      get { return String.Format( "Player[{0}].Deck", Player.Index ); }
    }

    /// <summary>
    /// Scaled by 0.01 in Init, giving perCardOffs = -0.0066 per missing card.
    /// </summary>
    const float zDelta = -0.66f;
    /// <summary>
    /// Counts above this value are clamped, so the stack never rises above zBase.
    /// </summary>
    const int fullCardCount = 100;
    public int PlayerIdx {
      get { return Player.Index; }
    }

    /// <summary>
    /// As a container the library exposes no single card, so these members return neutral values:
    /// false, null, GUID.Invalid and -1.
    /// </summary>
    public bool HasCard {
      get { return false; }
    }
    public BaseCard Card { get { return null; } }
    public GUID CardGuid { get { return GUID.Invalid; } }
    public CardData CardData { get { return null; } }
    public int Lane {
      get { return -1; }
    }
    public ActionTarget.Type ActionTargetType {
      get { return ActionTarget.Type.Library; }
    }
    public ActionTarget BuildActionTarget() {
      return ActionTarget.BuildLibrary( this );
    }
    public SAbilities Abilities {
      get { return default; }
    }

    public MonoBehaviour ToMonoBehaviour() { return this; }
    public Transform Transform {
      get { return transform; }
    }



    public override IEntity IEntity {
      get { return this; }
    }

    /// <summary>
    /// Cards of this deck that have Card objects, kept inactive while idle in the library; index 0
    /// is what the tooltip shows as the top card.
    /// </summary>
    private readonly List<Card> knownCards = new List<Card>();

    /// <summary>
    /// Returns the live list itself, so changes made by callers affect this library.
    /// </summary>
    public List<Card> KnownCards {
      get {
        return knownCards;
      }
    }

    /// <summary>
    /// Returns the RectTransform of the modal selection canvas on this object's TargetableObject,
    /// or null if either is missing.
    /// </summary>
    public RectTransform PointerHitRect {
      get {
        var targetableObject = GetComponent<TargetableObject>();
        if( XDebug.Verify( targetableObject != null ) &&
            XDebug.Verify( targetableObject.modalSelectionCanvas != null ) ) {
          var hitRect = targetableObject.modalSelectionCanvas.GetComponent<RectTransform>();
          XDebug.Verify( hitRect != null );
          return hitRect;
        }
        return null;
      }
    }

    enum State {
      Idle,
      Zooming,
      Zoomed,
      Unzooming
    }

    /// <summary>
    /// Starts as Idle, the enum's first value.
    /// </summary>
    State state;
    bool Zoomed { get { return state == State.Zoomed; } }
    bool Zooming { get { return state == State.Zooming; } }
    bool Unzooming { get { return state == State.Unzooming; } }

    bool Idle { get { return state == State.Idle; } }

    /// <summary>
    /// Only checks the type; knownCards is filled by SetKnownList, not here.
    /// </summary>
    public void AddLogical( BaseCard baseCard ) {
      XDebug.Verify( baseCard as Card != null );
    }
      
    /// <summary>
    /// Only does work when the card sits in the card wheel bound to this library, removing it from
    /// that wheel.
    /// </summary>
    public void RemoveLogical( BaseCard baseCard ) {
      if( !XDebug.Verify( baseCard as Card != null ) ) {
        return;
      }
      var card = (Card)baseCard;
      if( card.IsInCardWheel() ) {
        CardWheel cardWheel = CardWheel;
        if( XDebug.Verify( cardWheel != null ) ) {
          cardWheel.RemoveCard( card );
        }
      }
    }

    /// <summary>
    /// The index is ignored; the card is reparented keeping its world pose, then given unit scale
    /// and the Default layer.
    /// </summary>
    public void AddVisual( BaseCard baseCard, int index ) {
      var card = baseCard as Card;
      if( !XDebug.Verify( card != null ) ) {
        return;
      }
      card.transform.SetParent( transform, true );
      card.transform.localScale = Vector3.one;
      card.SetLayer( Layers.Default );
    }

    /// <summary>
    /// Detaches the card only if this library is its visual container.
    /// </summary>
    public void RemoveVisual( BaseCard card ) {
      if( XDebug.Verify( card.VisualContainer == this ) ) {
        card.transform.SetParent( null );
      }
    }

    /// <summary>
    /// Both indices are positions in knownCards, and -1 for non-Card input or a card that is not
    /// known.
    /// </summary>
    public int LogicalIndex( BaseCard baseCard ) {
      var card = baseCard as Card;
      if( !XDebug.Verify( card != null ) ) {
        return -1;
      }
      return knownCards.IndexOf( card );
    }
    public int VisualIndex( BaseCard baseCard ) {
      var card = baseCard as Card;
      if( !XDebug.Verify( card != null ) ) {
        return -1;
      }
      return knownCards.IndexOf( card );
    }

    /// <summary>
    /// Selecting cards inside the library has no effect.
    /// </summary>
    public void Select( BaseCard card, SelectionController selector ) {
      // nada
    }
    public void Unselect( BaseCard card, SelectionController selector ) {
      // nada
    }
    /// <summary>
    /// Card-to-card navigation is not supported here; Verify(false) flags any call.
    /// </summary>
    public bool SelectNext( int dir ) {
      XDebug.Verify( false );
      return false;
    }

    public Transform PlaceholderParent {
      get { return transform; }
    }

    /// <summary>
    /// Flags the call through Verify(false) but still writes the draw-target pose, so callers
    /// receive usable values.
    /// </summary>
    public void GetCardPosition( BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca ) {
      XDebug.Verify( false );
      pos = DrawTarget;
      rot = transform.rotation;
      sca = Vector3.one;
    }

    /// <summary>
    /// Forwards to the overload above using the placeholder's card.
    /// </summary>
    public void GetCardPosition( Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca ) {
      XDebug.Verify( false );
      GetCardPosition( placeholder.card, out pos, out rot, out sca );
    }

    /// <summary>
    /// Returns the game-wide card wheel only while its Source is this library, so a wheel opened by
    /// another container reads as null.
    /// </summary>
    public CardWheel CardWheel {
      get {
        if( GameController.Instance == null ) {
          return null;
        }
        var cardWheel = GameController.Instance.CardWheel;
        if( cardWheel == null || cardWheel.Source != this ) {
          return null;
        }
        return cardWheel;
      }
    }

    bool IsCardWheelActive {
      get {
        return CardWheel != null && CardWheel.IsActive;
      }
    }

    /// <summary>
    /// Card total for the deck as set through SetCount; it can exceed KnownCount because only known
    /// cards are instantiated.
    /// </summary>
    public int Count {
      get;
      private set;
    }
    public int KnownCount {
      get { return knownCards.Count; }
    }


    public Vector3 DrawTarget {
      get { return DrawTopCardTarget.position; }
    }
    public Vector3 BottomTarget {
      get { return InsertBottomCardTarget.position; }
    }
    public Vector3 BottomTargetSide {
      get { return BottomTarget + BottomTargetSideOffset; }
    }

    /// <summary>
    /// Order matters: Player and iid are set first, zBase is captured before SetCount so
    /// UpdateStack uses it, and the cardback is applied one frame later through DoNextFrame.
    /// </summary>
    public void Init( Player player, IID iid, int cardsInLibrary ) {
      this.iid = iid;
      Player = player;
      Init();

      if( XDebug.Verify( Stack != null ) ) {
        zBase = Stack.transform.localPosition.z;
      }

      // Example: -0.66 * 0.01 = -0.0066 of local z per card below fullCardCount.
      perCardOffs = zDelta * 0.01f;
      SetCount( cardsInLibrary );
      GameController.AddEntity( this );

      this.DoNextFrame( () => {
        // CardwheelDeck setup
        CardUtil.SetupCardback( Player.SetupData.cardback, Model.GetComponent<Renderer>() );
      } );
      
      // Routes target-state changes from TargetableObject into the two highlights.
      var targetableObject = GetComponent<TargetableObject>();
      if( XDebug.Verify( targetableObject != null ) ) {
        targetableObject.SetTargetState = setTargetState;
      }
    }

    /// <summary>
    /// The single way to change Count, so the stack, label and warning stay in step with it.
    /// </summary>
    public void SetCount( int count ) {
      Count = count;
      UpdateStack();
    }
    /// <summary>
    /// Returns early until Player, the GameController and its SGame exist, so counts set earlier
    /// take effect on a later call.
    /// </summary>
    public void UpdateStack() {
      if( Player == null || !GameController.IsInstantiated || GameController.Instance.SGame == null ) {
        // Not set up yet because we're waiting on known list.
        return;
      }
      // Example: Count 40 gives 100 - 40 = 60 missing cards, so Stack z = zBase - 0.396; Count 150
      // clamps to 100 and gives zBase; a negative Count clamps to 0 and gives zBase - 0.66.
      var scardCount = fullCardCount - XMath.Clamp( Count, 0, fullCardCount );
      if( XDebug.Verify( Model != null ) ) {
        // The model is hidden when Count is zero or negative.
        MonoBehaviourUtil.SetGameObjectActive( Model, Count > 0 );
      }
      Stack.localPosition = new Vector3( 0, 0, zBase + perCardOffs * scardCount );
      countText.Text = Count.ToString();
      // Two thresholds give hysteresis: the low-count label turns on at or below Low and off only
      // above High, and counts in between keep the current state.
      if( Count <= GameDatabase.Instance.uiData.LibraryWarningThresholdLow ) {
        updateShowCountLow( true );
        // An empty deck shows the depletion card in the tooltip when depletion data exists.
        if( Count == 0 && CardDatabase.Instance.DepletionCardData != null ) {
          CardTooltipController.UpdateCard( this, CardTooltipTarget, createDepletionCard() );
        }
      }
      else if( Count > GameDatabase.Instance.uiData.LibraryWarningThresholdHigh ) {
        updateShowCountLow( false );
      }
    }

    /// <summary>
    /// Builds the card from the logic player at this index; returns null if that player is missing.
    /// </summary>
    private SCard createDepletionCard() {
      var splayer = GameController.Instance.SGame.GetPlayer( Player.Index );
      if( !XDebug.Verify( splayer != null ) ) {
        return null;
      }
      return splayer.CreateDepletionCard();
    }

    /// <summary>
    /// While a zoom is running or ending, the list is only stored and SetIdle applies it later;
    /// otherwise the current known cards are replaced.
    /// </summary>
    public void SetKnownList( List<SLibCard> list ) {
      if( !Idle ) {
        pendingKnownList = list;
        return;
      }
      
      clearKnownList();
      if( XDebug.Verify( list != null ) ) {
        foreach( var libCard in list ) {
          var cardData = CardDatabase.Instance.GetCardData( libCard.Guid );
          var card = BrisaTec.Ccg.Card.Instantiate( cardData );
          if( XDebug.Verify( card != null ) ) {
            card.transform.position = DrawTarget;
            card.transform.rotation = transform.rotation;
            // The revealed value is passed for both the revealed and the revealed-stealth
            // arguments.
            card.Init( libCard.iid, cardData, libCard.BurnState, Player.Index, libCard.Flags, libCard.revealed, libCard.revealed, true, false );
            card.SetState( CardState.IdleInLibrary );
            // Tracking happens before ClearIid because it needs the card's iid; afterwards the
            // idle card carries no iid.
            GameController.TrackCard( Owner.Index, PlayerIdx, card.Iid, cardData.guid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library );
            card.ClearIid();
            card.gameObject.SetActive( false );
            
            knownCards.Add( card );
            card.SetContainer( this );
          }
        }
        // The top known card feeds the tooltip; with cards in the deck but none known, the tooltip
        // is hidden, and an empty deck is left to UpdateStack.
        if( knownCards.Count > 0 ) {
          setTooltipCard( knownCards[0] );
        }
        else if( Count > 0 ) {
          setTooltipCard( null );
        }
      }
    }

    /// <summary>
    /// Destroys the old known-card objects, then empties the list in every case.
    /// </summary>
    void clearKnownList() {
      // leave card wheel cards alone
      if( !IsCardWheelActive ) {
        foreach( var card in knownCards ) {
          // If card was in hand, it's been stolen (Sly Griffin), so don't delete it, it's in the wheel
          if( !card.ZoomLocked ) {
            card.SetState( CardState.PendingDestruction );
            GameController.Instance.ScheduleForDestruction( card.gameObject );
          }
        }
      }
      knownCards.Clear();
    }

    /// <summary>
    /// Creates a card at the draw target and assigns this library as its logical container; returns
    /// null when the card data or instantiation fails.
    /// </summary>
    public Card InstantiateCardAtTop( IID iid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, CardTracker.TrackedZone zone, bool addToGame = true, bool decrementCount = false ) {
      var cardData = CardDatabase.Instance.GetCardData( cardGuid );
      if( !XDebug.Verify( cardData != null ) ) {
        return null;
      }
      var card = BrisaTec.Ccg.Card.Instantiate( cardData );
      if( !XDebug.Verify( card != null ) ) {
        return null;
      }
      card.transform.position = DrawTarget;
      card.transform.rotation = DrawTopCardTarget.rotation;
      card.Init( iid, cardData, burnState, Player.Index, flags, revealed, revealedStealth, true, addToGame);
      card.SetLogicalContainer( this );
      // With decrementCount, Count drops by one through SetCount and the card is tracked with zone
      // NoChange.
      if( decrementCount ) {
        SetCount(Count - 1 );
        GameController.TrackCard( Player.Index, Player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.NoChange );
      }
      return card;
    }


    /// <summary>
    /// Plays the draw sound at the library, then instantiates the card at the top with
    /// decrementCount true, so each draw lowers Count by one.
    /// </summary>
    public Card DrawCard( IID iid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags, bool addToGame = true ) {
      var cardDraw = AudioData.Instance.GameplayCardDraw;
      if( cardDraw != null ) {
        cardDraw.Play( transform.position );
      }
      return InstantiateCardAtTop( iid, cardGuid, burnState, revealed, revealedStealth, flags, CardTracker.TrackedZone.Hand, addToGame, true );
    }


    /// <summary>
    /// Captures the iids when the step is queued; the Card object is looked up when the step runs,
    /// and the library used is that of the card's owner.
    /// </summary>
    public static void SendCardToTop( Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength ) {
      if( !presentation.IsActive ) {
        return;
      }
      var playerIid = splayer.Iid;
      var cardIid = scard.Iid;
      PresentationChannel presentationChannel = PresentationChannel.Library;
      PresentationNode pnode = null;
      // The lambda reads the pnode variable, so finishAdd can release the node Sequence returned
      // once the card lands.
      pnode = presentation.Sequence( playerIid, presentationChannel, time, animLength, false, () => {
        var card = GameController.Instance.TryGetObject<Card>( cardIid );
        if( !XDebug.Verify( card != null ) ) {
          XDebug.Log( "Unable to get card iid: {0}", cardIid );
          return;
        }
        card.Owner.Library.AnimateAddCardTop( card, animLength, pnode: pnode );
      } );
    }

    /// <summary>
    /// Same sequencing as SendCardToTop, ending in a bottom insert.
    /// </summary>
    public static void SendCardToBottom( Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength ) {
      if( !presentation.IsActive ) {
        return;
      }
      var playerIid = splayer.Iid;
      var cardIid = scard.Iid;
      PresentationChannel presentationChannel = PresentationChannel.Library;
      PresentationNode pnode = null;
      pnode = presentation.Sequence( playerIid, presentationChannel, time, animLength, false, () => {
        var card = GameController.Instance.TryGetObject<Card>( cardIid );
        if( !XDebug.Verify( card != null ) ) {
          XDebug.Log( "Unable to get card iid: {0}", cardIid );
          return;
        }
        card.Owner.Library.AnimateAddCardBottom( card, animLength, pnode: pnode );
      } );
    }

    /// <summary>
    /// Same sequencing as SendCardToTop, ending in AnimateAddCardShuffled.
    /// </summary>
    public static void SendCardToDeckShuffled( Presentation presentation, SPlayer splayer, SCard scard, float time, float animLength ) {
      if( !presentation.IsActive ) {
        return;
      }
      var playerIid = splayer.Iid;
      var cardIid = scard.Iid;
      PresentationChannel presentationChannel = PresentationChannel.Library;
      PresentationNode pnode = null;
      pnode = presentation.Sequence( playerIid, presentationChannel, time, animLength, false, () => {
        var card = GameController.Instance.TryGetObject<Card>( cardIid );
        if( !XDebug.Verify( card != null ) ) {
          XDebug.Log( "Unable to get card iid: {0}", cardIid );
          return;
        }
        card.Owner.Library.AnimateAddCardShuffled( card, animLength, pnode: pnode );
      } );
    }

    /// <summary>
    /// The front player's known list is read from the logic library when the step is queued and
    /// applied when it runs, through SetKnownList, which may defer it further.
    /// </summary>
    public static void PresentKnownList( Presentation presentation, SPlayer splayer, float time ) {
      if( !presentation.IsActive ) {
        return;
      }
      var playerIid = splayer.Iid;
      var ownerIdx = splayer.Index;
      var frontPlayerIdx = GameController.Instance.FrontPlayerIdx;
      var splayerKnownList = splayer.library.GetKnownList( frontPlayerIdx );
      presentation.Sequence( playerIid, PresentationChannel.Library, time, 0, () => {
        var player = GameController.GetPlayer( ownerIdx );
        if( XDebug.Verify( player != null && player.Library != null ) ) {
          player.Library.SetKnownList( splayerKnownList );
        }
      });
    }
    
    /// <summary>
    /// Cards leaving play lose their iid here: they are tracked into the Library or Banished zone,
    /// removed from the entity registry and cleared. This happens once, because later calls see
    /// IID.Invalid.
    /// </summary>
    public void AnimateAddCardTop( Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null ) {  
      SelectionController.AllPlayersUnselect(card);
      
      if( card.Iid != IID.Invalid ) {
        GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library );
        GameController.RemoveEntity( card.Iid );
        card.ClearIid();
      }
      // A zoom-locked card skips the move and goes straight to finishAdd.
      if( card.ZoomLocked ) {
        finishAdd( card, incrementCount, banish, pnode );
        return;
      }
      card.SetVisualContainer( this );
      // A positive animLength moves the card to the draw target; zero or less snaps it, and
      // finishAdd runs in both cases.
      if( animLength > 0 ) {
        card.BeginAnimating();
        AnimPath.Animate( card.gameObject, DrawTarget, transform.rotation, animLength, () => {
          finishAdd( card, incrementCount, banish, pnode );
        } );
      }
      else {
        card.SetPosition( DrawTarget );
        card.transform.rotation = transform.rotation;
        finishAdd( card, incrementCount, banish, pnode );
      }
    }
    
    /// <summary>
    /// Follows the same route as AnimateAddCardTop; the only difference is that ephemeral cards
    /// keep their current visual container.
    /// </summary>
    public void AnimateAddCardShuffled( Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null ) {
      SelectionController.AllPlayersUnselect(card);
      
      if( card.Iid != IID.Invalid ) {
        GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library );
        GameController.RemoveEntity( card.Iid );
        card.ClearIid();
      }
      if( card.ZoomLocked ) {
        finishAdd( card, incrementCount, banish, pnode );
        return;
      }
      if( !card.IsEphemeral ) {
        card.SetVisualContainer( this );
      }
      if( animLength > 0 ) {
        card.BeginAnimating();
        AnimPath.Animate( card.gameObject, DrawTarget, transform.rotation, animLength, () => {
          finishAdd( card, incrementCount, banish, pnode );
        } );
      }
      else {
        card.SetPosition( DrawTarget );
        card.transform.rotation = transform.rotation;
        finishAdd( card, incrementCount, banish, pnode );
      }
    }
    
    /// <summary>
    /// Same bookkeeping as AnimateAddCardTop, but the card travels by the side waypoint to the
    /// bottom target.
    /// </summary>
    public void AnimateAddCardBottom( Card card, float animLength, bool incrementCount = true, bool banish = false, PresentationNode pnode = null ) {
      SelectionController.AllPlayersUnselect(card);
      
      if( card.Iid != IID.Invalid ) {
        GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, banish ? CardTracker.TrackedZone.Banished : CardTracker.TrackedZone.Library );
        GameController.RemoveEntity( card.Iid );
        card.ClearIid();
      }
      if( card.ZoomLocked ) {
        finishAdd( card, incrementCount, banish, pnode );
        return;
      }
      if( !card.IsEphemeral ) {
        card.SetVisualContainer( this );
      }
      if( animLength > 0 ) {
        card.BeginAnimating();
        // The side node is given animLength * 0.5 and the bottom node animLength, for example 0.2
        // and 0.4 when animLength is 0.4.
        AnimPath.Animate( card.gameObject, new[] { new AnimPath.Node( BottomTargetSide, transform.rotation, animLength * 0.5f ), new AnimPath.Node( BottomTarget, transform.rotation, animLength ) }, () => {
          finishAdd( card, incrementCount, banish, pnode );
        } );
      }
      else {
        card.SetPosition( BottomTarget );
        card.transform.rotation = transform.rotation;
        finishAdd( card, incrementCount, banish, pnode );
      }
    }
    
    /// <summary>
    /// Final step of every add; only the first matching branch below applies.
    /// </summary>
    void finishAdd( Card card, bool incrementCount, bool banish, PresentationNode presentationNode ) {
      // When the game is no longer active, nothing is changed and the presentation node stays
      // unreleased.
      if( !GameController.IsActive ) {
        return;   // Clear(), called on QUIT, will clean up.
      }
      var cardWheel = CardWheel;

      if( cardWheel != null && cardWheel.IsActive ) {
        // When the active wheel takes the card, Count is not raised.
        if( cardWheel.AddCard( card ) ) {
          XDebug.Log( "CardWheel active, setting incrementCount to false!" );
          incrementCount = false;
        }
      }
      else if( banish ) {
        card.BanishFromGame();
        incrementCount = false;
      }
      else if( knownCards.Contains( card ) ) {
        returnKnownCardToLibrary( card );
      }
      else {
        XDebug.Log( "ScheduleForDestruction: {0}", card );
        card.SetState( CardState.PendingDestruction );
        GameController.Instance.ScheduleForDestruction( card.gameObject );
      }
      if( incrementCount ) {
        SetCount( Count + 1 );
      }
      // Releasing the node last lets the presentation sequence continue only after the count is
      // updated.
      if( presentationNode != null ) {
        presentationNode.released = true;
      }
    }

    /// <summary>
    /// The state is set before replaying pendingKnownList, so SetKnownList applies it instead of
    /// storing it again.
    /// </summary>
    void SetIdle() {
      state = State.Idle;
      if( pendingKnownList != null ) {
        SetKnownList( pendingKnownList );
        pendingKnownList = null;
      }
    }

    /// <summary>
    /// Puts a known card back to idle and inactive, and re-tracks it only while it still has a
    /// valid iid and guid.
    /// </summary>
    void returnKnownCardToLibrary( Card card ) {
      card.SetState( CardState.IdleInLibrary );
      if( card.Iid != IID.Invalid && card.CardGuid != GUID.Invalid ) {
        GameController.TrackCard( card.OwnerIndex, PlayerIdx, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.Library );
      }
      card.gameObject.SetActive( false );
      // Refreshes the tooltip when the returned card is the top known card.
      if( card == knownCards[0] ) {
        setTooltipCard( card );
      }
      // The library becomes Idle only when every known card has this library as its visual
      // container again. For example, after an unzoom of five cards, the fifth return triggers
      // SetIdle.
      var waitingOnCards = false;
      foreach( var iterCard in knownCards ) {
        if( iterCard.VisualContainer != this ) {
          waitingOnCards = true;
          break;
        }
      }
      if( !waitingOnCards ) {
        SetIdle();
      }
    }

    /// <summary>
    /// There is no shuffle animation; the node is released at once so the sequence does not wait.
    /// </summary>
    public void AnimateShuffle( PresentationNode pnode = null ) {
      if( pnode != null ) {
        pnode.released = true;
      }
    }

    /// <summary>
    /// A null card hides the tooltip instead of showing an empty one.
    /// </summary>
    void setTooltipCard( Card card ) {
      if( card == null ) {
        ShowCardTooltip( false );
        return;
      }
      
      CardTooltipController.UpdateCard( this, CardTooltipTarget, card );
    }

    /// <summary>
    /// Shows the tooltip after a delay, and the lambdas recheck hover, zoom and count when the
    /// delay ends. With cards but none known, nothing is shown; an empty deck shows the depletion
    /// card.
    /// </summary>
    void ShowCardTooltip(bool show, bool lerp = true) {
      if(show) {
        if (Count > 0) {
          BaseCard cardToShow = null;
          if (knownCards.Count > 0) {
            var topCard = knownCards[0];
            cardToShow = topCard;
            if (topCard != null) {
              CardTooltipController.ShowDelayed(this, CardTooltipTarget, cardToShow, true, () => pointerInside && !Zoomed && Count > 0);
              return;
            }
          }
        }
        else if (CardDatabase.Instance.DepletionCardData != null) {
          CardTooltipController.ShowDelayed(this, CardTooltipTarget, createDepletionCard(), () => pointerInside && Count == 0);
          return;
        }
      }
      else {
        CardTooltipController.Hide(this, lerp);
      }
      
    }
    
    /// <summary>
    /// True between pointer enter and exit; read by the delayed tooltip and the count-label
    /// coroutine.
    /// </summary>
    bool pointerInside = false;
    
    public bool IsZoomed {
      get { return Zoomed; }
    }
    /// <summary>
    /// Zoom requires the Idle state and at least one known card.
    /// </summary>
    public bool CanBeZoomed() {
      return state == State.Idle && KnownCount > 0;
    }
    public bool CanBeUnzoomed() {
      return state == State.Zooming || state == State.Zoomed;
    }
    
    public bool IsSelectable( SelectionController controller ) {
      return true;
    }
    public void OnSelected( SelectionController controller ) {
    }
    public void OnUnselected( SelectionController controller ) {
    }

    /// <summary>
    /// Hides the tooltip, then opens the card wheel only from Idle, with known cards and a wheel
    /// that is not already active. The handlers for animating in and closing are attached here.
    /// </summary>
    public void Zoom() {
      ShowCardTooltip(false);
      var cardWheel = GameController.Instance.CardWheel;
      if( Idle && KnownCount > 0 && cardWheel != null && !cardWheel.IsActive ) {
        state = State.Zooming;
        cardWheel.ClearValues();
        cardWheel.TitleTextLocalized = Localization.Get( "Deck" );
        cardWheel.TargetingMode = TargetingMode.None;
        cardWheel.OnAnimatedIn += OnZoomed;
        cardWheel.OnClose += UnzoomCardWheel;
        cardWheel.SetLeftRightLabels( null, Localization.Get( "LibraryTop" ) );
        // Reverse the codewheel order so zoom is top to bottom
        cardWheel.Show( CardWheelType.LibraryZoom, this, knownCards.Reverse<Card>() );
      }
    }
    /// <summary>
    /// Called when the wheel finishes animating in; moves Zooming to Zoomed.
    /// </summary>
    public void OnZoomed( object cardWheel, EventArgs args ) {
      if( XDebug.Verify( Zoomed || Zooming ) ) {
        state = State.Zoomed;
      }
    }
    
    /// <summary>
    /// On close, an empty wheel returns the library to Idle at once. Otherwise, each card still
    /// visible in the wheel is unselected and moved back to the top without raising Count, since it
    /// never left the count.
    /// </summary>
    void UnzoomCardWheel( object cardWheelObj, CardWheel.SelectionEventArgs args ) {
      var cardWheel = CardWheel;
      if( XDebug.Verify( cardWheel != null ) ) {
        if( cardWheel.CardCount <= 0 ) {
          SetIdle();
          return;
        }
        foreach( var card in cardWheel.Cards ) {
          if( card.VisualContainer == cardWheel && card.gameObject.activeSelf ) {
            cardWheel.ControllingPlayer.SelectionController.Unselect(card);
            AnimateAddCardTop( card, cardWheel.AnimateInTime, false );
          }
        }
      }
    }
    
    /// <summary>
    /// Marks the library as unzooming and cancels the wheel if it is active for this library.
    /// </summary>
    public void Unzoom() {
      if( XDebug.Verify( Zoomed || Zooming ) ) {
        state = State.Unzooming;
        if( IsCardWheelActive ) {
          CardWheel.Cancel();
        }
      }
    }
    
    /// <summary>
    /// A card inside the active wheel is unzoomed by the wheel; any other card is unselected and
    /// unzoomed to IdleInLibrary, and the stack is refreshed afterwards.
    /// </summary>
    public void Unzoom( BaseCard baseCard ) {
      var card = baseCard as Card;
      
      if( XDebug.Verify( card != null ) ) {
        if( IsCardWheelActive && card.IsInCardWheel() ) {
          CardWheel.Unzoom( card );
        }
        else {
          SelectionController.AllPlayersUnselect( card );
          card.Unzoom( CardState.IdleInLibrary, Layers.Default, false, () => UpdateStack() );
        }
      }
    }

    /// <summary>
    /// Compares Count with the logic library's count and reports a mismatch through Verify.
    /// </summary>
    public bool Validate( SLibrary slibrary ) {
      if( !XDebug.Verify( Count == slibrary.Count, "Player {0} Library mismatch (Presentation:{1}  SGame:{2})", Player.Desc, Count, slibrary.Count ) ) {
        return false;
      }
      return true;
    }

    
    /// <summary>
    /// Set on pointer down and compared on click to tell a short press from a long one.
    /// </summary>
    float pointerDownTime;

    /// <summary>
    /// Hovering selects the library. Outside targeting it also shows the tooltip and restarts the
    /// delayed request for the count label.
    /// </summary>
    public void OnPointerEnter( PointerEventData eventData ) {
      if( !GameController.IsInstantiated || SelectionController.FrontPlayer == null ) {
        return;
      }

      SelectionController.FrontPlayer.TrySelect( this );
      if( TargetingController.IsInstantiated && !TargetingController.Instance.IsTargeting ) {
        pointerInside = true;
        ShowCardTooltip( true );
 
        cancelRequestLibraryCountTextDelayed();
        requestLibraryCountTextDelayedCoroutine = StartCoroutine( requestLibraryCountTextDelayed() );
      }
    }
    public void OnPointerExit( PointerEventData eventData ) {
      if( !GameController.IsGameValid || SelectionController.FrontPlayer == null ) {
        return;
      }
      // Selection is kept while zoomed, so leaving the deck does not drop it during a zoom.
      if( !Zoomed ) {
        SelectionController.FrontPlayer.Unselect( this );
      }

      pointerInside = false;
      ShowCardTooltip( false );

      cancelRequestLibraryCountTextDelayed();
      // The count label stays visible while the low-count warning holds it on.
      if( !showCountLow ) {
        hideRequestedLibraryCountText();
      }
    }
    public void OnPointerDown( PointerEventData eventData ) {
      pointerDownTime = Time.time;
    }
    public void OnPointerUp( PointerEventData eventData ) {
    }
    /// <summary>
    /// wasTargeting is read before TrySelect, so the zoom decision uses the targeting state at the
    /// moment of the click.
    /// </summary>
    public void OnPointerClick( PointerEventData eventData ) {
      if( !GameController.IsInstantiated ||  SelectionController.FrontPlayer == null ) {
        return;
      }

      var wasTargeting = TargetingController.Instance.IsTargeting;
      SelectionController.FrontPlayer.TrySelect( this );
      // This compares the time that has passed since the pointer press with the sensitivity value.
      if( !wasTargeting && Time.time - pointerDownTime < GameDatabase.Instance.uiData.DoubleTapTimeSensitivity ) {
        Zoom();
      }
    }

    /// <summary>
    /// Whether the low-count warning currently holds the count label on; changed only by
    /// updateShowCountLow.
    /// </summary>
    bool showCountLow;

    /// <summary>
    /// Acts only on a change of state; both directions use the LibraryTextFadeLow transition time.
    /// </summary>
    void updateShowCountLow( bool showCountLow ) {
      if( this.showCountLow != showCountLow ) {
        this.showCountLow = showCountLow;
        if( showCountLow ) {
          CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeLow;
          CountTextLerpToggle.gameObject.SetActive( true );
          CountTextLerpToggle.IsOn = true;
        }
        else {
          CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeLow;
          setCountTextLerpToggleOff();
        }
      }
    }
    /// <summary>
    /// If the toggle is on with a lerp proportion of about zero, completion is run at once.
    /// Otherwise, the handler is attached and the toggle turned off, so the label is deactivated
    /// after the fade.
    /// </summary>
    void setCountTextLerpToggleOff() {
      if( CountTextLerpToggle.IsOn && Mathf.Approximately( CountTextLerpToggle.ConversionProportion, 0 ) ) {
        onCountTextLerpComplete( false );
      }
      else {
        CountTextLerpToggle.OnLerpComplete += onCountTextLerpComplete;
        CountTextLerpToggle.IsOn = false;
      }
    }

    void onCountTextLerpComplete( object sender, LerpCompleteArgs args ) {
      onCountTextLerpComplete( args.IsOn );
    }
    /// <summary>
    /// Only a completed fade to off detaches the handler and deactivates the label; fades to on
    /// leave both as they are.
    /// </summary>
    void onCountTextLerpComplete( bool isOn ) {
      if( !isOn ) {
        CountTextLerpToggle.OnLerpComplete -= onCountTextLerpComplete;
        CountTextLerpToggle.gameObject.SetActive( false );
      }
    }

    /// <summary>
    /// Shows the count label with the LibraryTextFadeRequested transition time, separate from the
    /// low-count timing.
    /// </summary>
    void requestLibraryCountText() {
      CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeRequested;
      CountTextLerpToggle.gameObject.SetActive( true );
      CountTextLerpToggle.IsOn = true;
    }
    void hideRequestedLibraryCountText() {
      CountTextLerpToggle.TransitionSec = GameDatabase.Instance.uiData.LibraryTextFadeRequested;
      setCountTextLerpToggleOff();
    }

    /// <summary>
    /// Waits the hover delay and shows the label only if the pointer is still inside.
    /// </summary>
    IEnumerator requestLibraryCountTextDelayed() {
      yield return new WaitForSeconds( GameDatabase.Instance.uiData.LibraryTextHoverDelay );
      if( pointerInside ) {
        requestLibraryCountText();
      }
    }


    /// <summary>
    /// Stops any pending hover request through the ref to the coroutine field, so enter and exit
    /// never leave two requests running.
    /// </summary>
    void cancelRequestLibraryCountTextDelayed() {
      MonoBehaviourUtil.SafeStopCoroutine( this, ref requestLibraryCountTextDelayedCoroutine );
    }
    Coroutine requestLibraryCountTextDelayedCoroutine;

    /// <summary>
    /// Refreshes each known card's text and the tooltip copy matched by its iid and data.
    /// </summary>
    public void RefreshCardText() {
      foreach( var card in knownCards ) {
        card.RefreshCardText();
        CardTooltipController.RefreshCardText( this, card.Iid, card.CardData );
      }
    }
    // make sure the tooltip is hidden if the lib is destroyed
    void OnDestroy() {
      CardTooltipController.Hide( this );
    }
    
    /// <summary>
    /// Targeted turns on both highlights, Targetable only the first, and None neither.
    /// </summary>
    void setTargetState( TargetableObject.TargetStateT targetState ) {
      if( !XDebug.Verify( TargetableHighlight != null && TargetedHighlight != null ) ) {
        return;
      }
      switch( targetState ) {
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
        XDebug.LogWarning( "Unhandled target state" );
        break;
      }
    }

    /// <summary>
    /// Set by SetKnownList while not Idle; a newer list replaces an older one, and SetIdle applies
    /// and clears it.
    /// </summary>
    List<SLibCard> pendingKnownList;
  }

}
