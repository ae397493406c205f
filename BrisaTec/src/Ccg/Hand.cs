using System;
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Caldavo;

// <summary>
//   Card container for the players hand
// </summary>
namespace BrisaTec.Ccg {
public class Hand : BaseHand, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler {
  public float arcOffset;

  public RectTransform RiffleZone;
  public RectTransform RiffleZoneBounds;
  public RectTransform MinimizedRect;

  private int insertionIdx;
  private bool touchMode;
  private Vector3 previousPointerPosition;
  private Vector3 anchorPosition;
  private Coroutine UpdateAnchorCoroutine;
  private Coroutine MinimizeHideCoroutine;
  public bool IsDraggingCard { get; private set; }

  public bool AutoArrangeHandOverride { get; set; }

  private Vector3 capturePosition;
  private bool riffleMode;
  private Card touchDragCard;
  private float selectionDelay;
  private float enterTime;

  public const float PresentTime = 0.1f;

  public bool touchSimulation = true;

  private TouchableGraphic touchableGraphic;
  private bool minimized;

  private void Awake() {
    XDebug.Verify((touchableGraphic = GetComponent<TouchableGraphic>()) != null);
  }

  // Patches the player hand button with the minimize action
  public void Init(Player player, bool minimized) {
    Init(player);

    updateRiffleZoneHeight();
    // Setup minimize toggle button
    this.minimized = minimized;
    if (player.HandButton != null) {
      player.HandButton.SetClickAction(new UnityAction(minimizeClick));
    }

    // A hand that starts minimized is hidden right away and does not take raycasts.
    if (minimized) {
      if (XDebug.Verify(touchableGraphic != null)) {
        touchableGraphic.raycastTarget = false;
      }
      gameObject.SetActive(false);
    }
  }

  protected override void Start() {
    base.Start();
    insertionIdx = -1;
  }

  private void Update() {
    if (!GameController.IsGameValid) return;
    updateHandDimensions();
    updateRiffleZoneHeight();
    // Detect touch selection
    if (!Application.isFocused) return;  // Don't select if moving out of the window or if another modal dialog is on top.
    if (ModalStates.Instance.IsActive(ModalState.CardZoom)) return;

    if (!IsInteractionAllowed) return;

    Card frontPlayerSelectedCard = FrontPlayerSelectedCard;
    if (frontPlayerSelectedCard != null && frontPlayerSelectedCard.Dragging &&
        frontPlayerSelectedCard.VisualContainer == this) {
      frontPlayerSelectedCard.OnDrag(Input.mousePosition);
    }
    if (!PointerCaptured && !IsPointerInside()) {
      // Reset the selected card if not touching it and it wasn't selected by the player.
      Card selectedCard = FrontPlayerSelectedCard;
      if (selectedCard != null && !selectedCard.IsPointerInside()) {
        tryUnselect();
      }
    } else if (Input.mousePosition != previousPointerPosition) {
      manualSelection = false;
      OnPointerMoved(Input.mousePosition);
      previousPointerPosition = Input.mousePosition;
    }
    // The right button cancels a capture in progress, ending both riffle and drag.
    if (PointerCaptured && Input.GetMouseButtonDown(1)) {
      // Right click cancels everything.
      PointerCaptured = false;
      riffleMode = false;
      CancelDragCard();
      GlobalSingleton<AudioData>.Instance.GameplayCardSelectOff?.Play(Input.mousePosition);
    }

    UpdateTooltips();
  }

  public override void SetSelectionDelay(float delay) {
    this.selectionDelay = Time.time + delay;
  }

  private bool isAtDesiredPosition(Card card) {
    card.VisualContainer.GetCardPosition(card, out var pos, out var rot, out var sca);
    return card.transform.position == pos && card.transform.rotation == rot && card.transform.localScale == sca;
  }

  protected override bool canUnselect(Card card) {
    // Gives a grace period after the pointer enters, so a card selected on entry is not dropped at
    // once.
    return base.canUnselect(card) &&
           Time.time - enterTime >= GlobalSingleton<GameDatabase>.Instance.uiData.UnselectDelay;
  }

  protected override void onAddVisual(Card card, int index) {
    if (!PointerCaptured) {
      FrontCardIdx = index;
    }
    base.onAddVisual(card, index);
  }

  protected override int getCardFanCount() {
    int fanCount = base.getCardFanCount();
    // While a card is dragged outside the hand, with no insertion slot, the fan leaves out its gap
    // so the remaining cards close up.
    if (IsDraggingCard && this.insertionIdx < 0) {
      --fanCount;
    }
    return fanCount;
  }

  protected override void OnIsInteractionAllowedChanged(bool wasInteractionAllowed) {
    base.OnIsInteractionAllowedChanged(wasInteractionAllowed);
    if (wasInteractionAllowed && !IsInteractionAllowed) {
      PointerCaptured = false;
    }
  }

  private void stopUpdateAnchorCoroutine() {
    MonoBehaviourUtil.SafeStopCoroutine(this, ref UpdateAnchorCoroutine);
  }

  IEnumerator updateAnchor() {
    yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.HandAnchorDelay);
    anchorPosition = previousPointerPosition;
    setClampedRiffleZonePosition(previousPointerPosition.y);
    riffleMode = false;
  }

  private void setAnchorPosition(Vector3 position) {
    anchorPosition = position;
  }

  // Moves the riffle zone to the given screen height, clamped to its bounds
  private void setClampedRiffleZonePosition(float y) {
    if (Player == SceneSingleton<GameController>.Instance.FrontPlayer) {
      if (XDebug.Verify(RiffleZoneBounds != null) && XDebug.Verify(RiffleZone != null)) {
        Camera camera = Camera.main;
        Vector3[] boundsCorners = new Vector3[4];
        Vector3[] neutralZoneCorners = new Vector3[4];
        RiffleZoneBounds.GetScreenCorners(camera, boundsCorners);
        RiffleZone.GetScreenCorners(camera, neutralZoneCorners);
        // GetScreenCorners yields the corners in order bottom-left, top-left, top-right,
        // bottom-right, so 0 and 2 are opposite corners.
        float halfHeight = (neutralZoneCorners[2].y - neutralZoneCorners[0].y) / 2;
        // The centre is clamped inward by half the zone height, so the whole zone always stays
        // inside the bounds. If the zone is taller than the bounds, the lower limit ends up above
        // the upper one.
        float finalY = Mathf.Clamp(y, boundsCorners[0].y + halfHeight, boundsCorners[2].y - halfHeight);
        RectTransformUtility.ScreenPointToWorldPointInRectangle(RiffleZoneBounds, new Vector2(0, finalY), camera, out var localPoint);
        // Only the vertical position comes from the pointer. The zone keeps its current horizontal
        // position.
        localPoint.x = RiffleZone.position.x;
        RiffleZone.position = localPoint;
      }
    }
  }

  //moves the riffle zone using the pointer position and the previous pointer position during an update
  private void updateRiffleZone(Vector3 position) {
    if (RiffleZoneBounds == null || RiffleZone == null) {
      return;
    }
    UnityEngine.Camera camera = UnityEngine.Camera.main;
    UnityEngine.Vector3[] neutralZoneCorners = new UnityEngine.Vector3[4];
    RiffleZone.GetScreenCorners(camera, neutralZoneCorners);

    UnityEngine.Vector3 velocity = position - previousPointerPosition;
    float slope = float.PositiveInfinity;
    if (velocity.x != 0) {
      slope = UnityEngine.Mathf.Abs(velocity.y / velocity.x);
    }
    // Maps the pointer's movement angle to a 0..1 weight. Horizontal motion (slope 0) gives 1 and
    // vertical motion (slope infinite, or velocity.x of zero) gives 0, so sideways riffles pull
    // the zone toward the pointer and vertical drags leave it in place.
    float multiplier =  1 - (UnityEngine.Mathf.Atan(slope) / UnityEngine.Mathf.PI) * 2;
    float zoneMidPoint = (neutralZoneCorners[2].y + neutralZoneCorners[0].y ) / 2;
    // The zone moves a fraction of the gap toward the pointer each frame. With the zone midpoint
    // at 100, the pointer at 200, a multiplier of 0.5, a weight of 4 and deltaTime 0.02, the new
    // centre is 100 + 100*0.5*4*0.02 = 104.
    float zoneShift = zoneMidPoint + (position.y - zoneMidPoint) * multiplier * GlobalSingleton<GameDatabase>.Instance.uiData.RiffleZoneAdjustWeight * Time.deltaTime;
    setClampedRiffleZonePosition(zoneShift);
  }

  private void updateRiffleZoneHeight() {
    if (RiffleZone != null) {
      float multiplier = GlobalSingleton<GameDatabase>.Instance.uiData.RiffleZoneHeightMultiplier;
      int threshold = EventSystem.current.pixelDragThreshold;
      // The height scales with the EventSystem drag threshold, so it follows the device's drag
      // sensitivity. For example, a multiplier of 500 with a threshold of 10 gives 50 units, which
      // is then clamped to the height of the bounds.
      float height = multiplier * threshold / 100;
      height = XMath.Clamp(height, 0, XMath.Max(0, RiffleZoneBounds.rect.height));
      RiffleZone.sizeDelta = new UnityEngine.Vector2(RiffleZone.sizeDelta.x, height);
    }
  }

  /// <summary>
  /// Converts a card's list index into its slot in the fan. The dragged card's own slot is removed,
  /// and a gap is opened at insertionIdx. For example, dragging card 1 with insertionIdx 3 maps
  /// index 2 to 1 and index 3 to 3.
  /// </summary>
  protected override int adjustIndexForInsertion(int index) {
    Card frontCard = FrontPlayerSelectedCard;
    if (frontCard != null && VisualContains(frontCard) && IsDraggingCard) {
      int handIndex = GetVisualIndexInHand(frontCard);
      if (handIndex >= 0 && index >= handIndex) {
        index--;
      }
    }
    if (insertionIdx >= 0 && index >= insertionIdx) {
      index++;
    }

    return index;
  }

  public override void GetPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca, bool selected, bool revealed) {
    if (minimized) {
      GetMinimizedPositionInHand(index, out pos, out rot, out sca, selected, revealed);
    } else {
      int count = getCardFanCount();
      float sign = XMath.Sign(arcOffset);
      float rotationZ;
      Vector3 localPos = Vector3.zero;
      if (count > 1) {
        float minx;
        // When the cards fit side by side, the span is just their total width. Otherwise the span
        // is limited to the hand width.
        if (count*cardwidth <= handRect.width) {
          // When arc is invisible enough estimate it as a horizontal line. This is an educated guess too.
          minx = -(count - 1) * cardwidth / 2.0f;
        }
        else {
          // Remove 1 card width from available distribution as there is an edge card on each side could be up to half clipped.
          minx = -(handRect.width - cardwidth) / 2.0f;
        }
        float baseRatio = 1;
        float ofs = arcOffset * baseRatio;
        // The arc's centre sits below (or above) the hand by arcOffset plus half a card height.
        // The card height comes from the card width divided by the aspect ratio. The sign follows
        // arcOffset, so negative offsets flip the arc.
        float ry = ofs + (cardwidth / GlobalSingleton<GameDatabase>.Instance.uiData.CardAspectRatio) / 2.0f * sign;

        // These convert to polar coordinates...
        float angleStart = Mathf.Atan2(ry, minx);
        float angleEnd = Mathf.Atan2(ry, -minx);

        // Let's spread it throughout the span
        var angleRatio = (angleEnd - angleStart) / (count - 1);
        var flip = back ? -1 : 1;

        // Must run before the angle is computed, so that the insertion gap and the dragged card's
        // removal change where every card sits.
        index = adjustIndexForInsertion(index);
        rotationZ = angleStart + angleRatio * index;
        localPos = new Vector3(ofs*Mathf.Cos(rotationZ)*flip, sign*(ofs*Mathf.Sin(rotationZ) - Mathf.Abs(ofs)));
        if (selected) {
          // This will cause the player's opponent's card to pop up perfectly vertically, so we just stash the
          // card underneath until it reveals.
          localPos.y = 0;
        }
      }
      else {
        // One card or none in hand. Reset to half of the arc
        rotationZ = (sign*Mathf.PI/2);
      }

      // Lift all unselected cards out of the way for the top-most selection.
      int indexFromOnTop = Math.Max(count - FrontCardIdx, FrontCardIdx);
      int arrangeIdx = AutoArrangeHandOverride || GlobalSingleton<ClientController>.Instance.AutoArrangeHand
          ? index
          : (indexFromOnTop - Math.Abs(index - FrontCardIdx));  // Selected card goes to the front
      // The extra half step for cards after the selection breaks ties with cards the same distance
      // before it, so the two sides never share the same depth.
      localPos.z += GlobalSingleton<GameDatabase>.Instance.uiData.HandZMagic * cardscale.z * (arrangeIdx + (index > FrontCardIdx ? .5f : 0));  // Cards behind the selection is hidden by default. Considering tooltip, we see them better.
      pos = transform.TransformPoint(localPos);
      if (selected) {
        Camera mainCamera = Camera.main;
        if (Player.IsBackPlayer) {
          pos += (mainCamera.transform.position - Vector3.zero).normalized * GlobalSingleton<GameDatabase>.Instance.uiData.SelectionOffsetBackZ;
        } else {
          pos = mainCamera.ProjectToCameraPlane(pos, Card.GetSelectionCameraPlaneOffset());
          float halfHeight = GlobalSingleton<GameDatabase>.Instance.uiData.CardSize.y / 2;
          // The card is placed so that its bottom edge sits at a fixed viewport height. It is not
          // placed by its centre, so a selected card is never cut off by the bottom of the screen.
          Vector3 bottom = pos + (mainCamera.transform.rotation * Vector3.down) * halfHeight;  // If we rotate card, this place gets outside the screen without a separate correction.
          Vector3 bottomViewportPos = mainCamera.WorldToViewportPoint(bottom);
          bottomViewportPos.y = GlobalSingleton<GameDatabase>.Instance.uiData.SelectionOffsetBottom;
          pos = mainCamera.ViewportToWorldPoint(bottomViewportPos) + (mainCamera.transform.rotation * Vector3.up) * halfHeight;
        }
      }
      rot = getCardRotation(selected, revealed, rotationZ, sign);
      sca = cardscale;
    }
  }

  public void GetMinimizedPositionInHand(int index, out Vector3 pos, out Quaternion rot, out Vector3 sca, bool selected, bool revealed) {
    if (XDebug.Verify(MinimizedRect != null)) {
      pos = MinimizedRect.position;
      rot = MinimizedRect.rotation;
      sca = cardscale;
    }
    else {
      pos = Vector3.zero;
      rot = Quaternion.identity;
      sca = cardscale;
    }
  }

  public override void AdjustCardPositions(bool instant = false) {
    base.AdjustCardPositions(instant);
    float adjustTime = instant ? 0f : GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime;

    Card frontSelectedCard = FrontPlayerSelectedCard;
    if (frontSelectedCard != null && isActiveAndEnabled) {
      StartCoroutine(checkLastFullySelectedCard(adjustTime, SelectedCardStart, frontSelectedCard));
    }

    if (!manualSelection) {
      // Mind 1-frame clickability.
      previousPointerPosition = Vector3.zero;
    }
  }

  /// <summary>
  /// Sets touchDragCard only if the same selection is still in effect once the adjust animation has
  /// finished. A changed SelectedCardStart or a different front card means the selection was
  /// replaced in the meantime.
  /// </summary>
  IEnumerator checkLastFullySelectedCard(float adjustTime, float selectedCardStart, Card selectedCard) {
    yield return new WaitForSeconds(adjustTime);
    Card frontSelectedCard = FrontPlayerSelectedCard;
    if (SelectedCardStart == selectedCardStart && frontSelectedCard == selectedCard && selectedCard.IdleInHand) {
      touchDragCard = selectedCard;
    }
  }

  public void OnPointerEnter(PointerEventData eventData) {
    if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null) return;
    // Ignores entering while a press that started on another object is still held.
    if (eventData.pointerPress != null && eventData.pointerPress != touchableGraphic.gameObject) return;
    touchMode = Input.touchCount > 0;
    enterTime = Time.time;
    Vector2 pointerPosition = eventData.position;
    CardTooltipController.HideAll();
    previousPointerPosition = pointerPosition;

    if (IsInteractionAllowed && Time.time > selectionDelay) {
      // Begin card selection if clicking on a card
      Card currentSelectedCard = FrontPlayerSelectedCard;

      if (currentSelectedCard!=null && currentSelectedCard.Dragging) {
        return;
      }

      Card touchedCard = null;
      if (touchMode) {
        if (getCardFromIntersectionXY(pointerPosition) != null) {
          touchedCard = getCardFromLocalXY(getLocalPointerPosition(pointerPosition));
        }
      } else if (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, pointerPosition, Camera.main)) {
        touchedCard = getCardFromLocalXY(getLocalPointerPosition(pointerPosition));
      }
      if (touchedCard != null) {
        if (touchedCard.IdleInHand || touchedCard.Adjusting) {
          if (touchedCard != currentSelectedCard) {
            trySelect(SelectionController.FrontPlayer, touchedCard);
          }
        }
      }
      // The card under the pointer when it entered becomes the card that a later drag will use,
      // even if the pointer drifts over a neighbour.
      touchDragCard = FrontPlayerSelectedCard;
    }
    raiseOnPointerEvent(new PointerEventArgs(PointerEventType.Enter, eventData));
  }

  public void OnPointerExit(PointerEventData eventData) {
    if (!GameController.IsGameValid) return;
    raiseOnPointerEvent(new PointerEventArgs(PointerEventType.Exit, eventData));
  }

  void OnPointerMoved(Vector3 pointerPosition) {
    if (!GameController.IsGameValid) return;
    if (SelectionController.FrontPlayer == null) return;

    if (!IsInteractionAllowed) return;

    stopUpdateAnchorCoroutine();
    Card selectedCard = FrontPlayerSelectedCard;
    if (selectedCard != null && selectedCard.Dragging && selectedCard.VisualContainer == this) {
      updateInsertionIndex(selectedCard, pointerPosition);
      return;
    }
    Card touchedCard = null;
    if (touchMode) {
      if (riffleMode) {
        // Riffle mode = last touch was in the neutral zone
        // If we are over a card, apply it else, even if we are not over a card, apply the previously selected card so we don't get a null card while actively playing a riffle gesture.
        // This pass acts like a filter, we need to go further to filter out if we are over a playable card or if we are in the neutral zone (make it so we can't do riffle if we are over a card that can't be dragged)
        touchedCard = getCardFromLocalXY(getLocalPointerPosition(pointerPosition));
        // Keeps the current card while a riffle gesture passes over gaps between cards, so the
        // selection does not flicker to none.
        if (touchedCard == null && PointerCaptured && VisualContains(selectedCard)) {
          touchedCard = selectedCard;
        }
      } else {
        // Last touch was over a card, normal hand mode
        if (VisualContains(selectedCard)) {
          touchedCard = selectedCard;
        }
      }
    } else {
      // Drag mode, will always keep the same card selected even if it's moved to the neutral zone
      // Because the riffle gesture only works with touch, this will work for the pc client
      if (PointerCaptured) {
        touchedCard = selectedCard;
      } else if (RectTransformUtility.RectangleContainsScreenPoint(rectTransform, pointerPosition, Camera.main)) {
        if (selectedCard != null) {
          touchedCard = getCardFromLocalXY(getLocalPointerPosition(pointerPosition));
        } else {
          touchedCard = getCardFromIntersectionXY(pointerPosition);
        }
      }
    }

    if (touchedCard != null) {
      if (touchMode) {
        // Select card if touch move occurs over a card
        if (touchedCard != selectedCard && Time.time > selectionDelay) {
          trySelect(SelectionController.FrontPlayer, touchedCard);
          return;
        }

        //If touch down then check against a threshold to see if we are entering either a riffle or a drag
        if (PointerCaptured) {
          Vector3 distance = pointerPosition - anchorPosition;
          int threshold = EventSystem.current.pixelDragThreshold;
          // If the pointer hasn't moved past the threshold then it doesn't count as a drag or riffle
          if (distance.sqrMagnitude > (threshold*threshold)) {
            updateRiffleZone(pointerPosition);
            // the distance is enough to considered a drag or a riffle, now check if it is in the riffle zone or if it needs to take the crossover decision path
            int index = getCardIndexFromLocalXY(getLocalPointerPosition(pointerPosition));
            if (isInRiffleZone(pointerPosition) && index >= 0 && index < Count) {
              //is in neutral zone(is an actual limit), enter riffle mode
              float absx = Math.Abs(distance.x);
              float absy = Math.Abs(distance.y);
              // If the Touch has a sidways slope before reaching he neutral zone then drag
              if (absx > 0 && absy/absx < GlobalSingleton<GameDatabase>.Instance.uiData.RiffleSlope) {
                //It's a riffle no matter the card indexes
                riffleMode = true;
                // After HandAnchorDelay the anchor is reset to the pointer and riffle mode ends,
                // so a pause starts a new gesture.
                UpdateAnchorCoroutine = StartCoroutine(updateAnchor());
              }
            } else {  //is in card zone or works as if, is a drag
              //If we clicked on one card, started dragging and the mouse is exactly the same
              if (touchDragCard != null && VisualContains(touchDragCard)) {
                // A drag always uses the card first pressed, not the card under the pointer, which
                // may have shifted.
                touchedCard = touchDragCard;
              }
              if (touchedCard != selectedCard) {
                trySelect(SelectionController.FrontPlayer, touchedCard);
              }
              if (VisualContains(touchedCard) && IsPlayable) {
                onBeginDragCard(touchedCard);
              }
            }
          }
        }
      } else {
        // Select card if touch move occurs over a card
        if (touchedCard != selectedCard && Time.time > selectionDelay) {
          trySelect(SelectionController.FrontPlayer, touchedCard);
          return;
        }
        if (PointerCaptured) {
          Vector3 distance = pointerPosition - anchorPosition;
          int threshold = EventSystem.current.pixelDragThreshold;
          if (distance.sqrMagnitude > (threshold*threshold) && VisualContains(touchedCard) && IsPlayable) {
            // Dragging done on card
            onBeginDragCard(touchedCard);
          }
        }
      }
    }
  }

  bool isInRiffleZone(Vector3 position) {
    if (RiffleZone != null) {
      UnityEngine.Vector3[] neutralZoneCorners = new UnityEngine.Vector3[4];
      RiffleZone.GetScreenCorners(UnityEngine.Camera.main, neutralZoneCorners);

      //invert x axis because 0,0 screen coordinates are bottom left ..  invert x and y axis because the box z transform is inverted in this this object
      return position.x >= neutralZoneCorners[0].x && position.x <= neutralZoneCorners[2].x && position.y >= neutralZoneCorners[0].y && position.y <= neutralZoneCorners[2].y;
    }
    return false;
  }

  //given a local position return the index on the insertion position
  protected int getInsertionIndexFromLocalXY(Vector2 pos) {
    // Uses the logical card count, not the fan count. This gives count+1 possible gaps, and the
    // result is clamped to 0..count.
    int count = cards.Count;
    if (count == 0) {
      return 0;
    }

    float minx;
    if (count*cardwidth <= handRect.width) {
      // When arc is invisible enough estimate it as a horizontal line. This is an educated guess too.
      minx = -(count*cardwidth)/2.0f;
    }
    else {
      // Remove 1 card width from available distribution as there is an edge card on each side
      // could be up to half clipped.
      minx = -handRect.width/2.0f;
    }
    float baseRatio = 1;
    float ofs = arcOffset*baseRatio;
    float ry = ofs + (cardwidth / GlobalSingleton<GameDatabase>.Instance.uiData.CardAspectRatio)/2.0f*XMath.Sign(ofs);

    // These convert to polar coordinates...
    float angleStart = Mathf.Atan2(ry, minx);
    float angleEnd = Mathf.Atan2(ry, -minx);

    // Let's spread it throughout the span
    var angleRatio = (angleEnd - angleStart) / count;

    return Mathf.Clamp(Mathf.RoundToInt((Mathf.Atan2(pos.y + ry, pos.x) - angleStart)/angleRatio - 0.5f), 0, count);
  }

  //given a local position return the index on the card list
  protected int getCardIndexFromLocalXY(Vector2 pos) {
    int count = getCardFanCount();
    if (count == 0) {
      return -1;
    }

    float minx;
    if (count * cardwidth <= handRect.width) {
      // When arc is invisible enough estimate it as a horizontal line. This is an educated guess too.
      minx = -(count * cardwidth) / 2.0f;
    }
    else {
      // Remove 1 card width from available distribution as there is an edge card on each side
      // could be up to half clipped.
      minx = -handRect.width / 2.0f;
    }
    float baseRatio = 1;
    float ofs = arcOffset * baseRatio;
    float ry = ofs + (cardwidth / GlobalSingleton<GameDatabase>.Instance.uiData.CardAspectRatio) / 2.0f * XMath.Sign(ofs);

    // These convert to polar coordinates...
    float angleStart = Mathf.Atan2(ry, minx);
    float angleEnd = Mathf.Atan2(ry, -minx);

    // Let's spread it throughout the span
    var angleRatio = (angleEnd - angleStart) / count;

    // The result is not clamped and can be -1 or count or more, so callers must check the range.
    return Mathf.RoundToInt((Mathf.Atan2(pos.y + ry, pos.x) - angleStart) / angleRatio - 0.5f);
  }

  //given a local position, return the card at that position if it can be clicked
  protected Card getCardFromLocalXY(Vector2 pos) {
    int index = getCardIndexFromLocalXY(pos);
    if (index >= 0 && index < VisualCount) {
      Card card = GetVisualCard(index);
      // Cards still being drawn into the hand cannot be picked.
      if (card == null || card.Drawing) {
        return null;
      }
      return card;
    }
    return null;
  }

  public void OnPointerDown(PointerEventData eventData) {
    if (!GameController.IsGameValid || SelectionController.FrontPlayer == null) return;
    if (eventData.button != PointerEventData.InputButton.Left || !IsInteractionAllowed) return;

    Vector2 pointerPosition = eventData.position;
    PointerCaptured = true;
    riffleMode = false;
    capturePosition = eventData.position;
    setAnchorPosition(eventData.position);
    setClampedRiffleZonePosition(eventData.position.y);

    // Begin card selection if clicking on a card
    Card currentSelectedCard = FrontPlayerSelectedCard;
    Card touchedCard = null;

    if (touchMode) {
      if (getCardFromIntersectionXY(pointerPosition) != null) {
        touchedCard = getCardFromLocalXY(getLocalPointerPosition(pointerPosition));
      }
      // Once a card has been touched, process it as a card move, not a selection
      if (currentSelectedCard != touchedCard) {
        tryUnselect();
        currentSelectedCard = FrontPlayerSelectedCard; //get new selected card
      }
    } else {
      touchedCard = getCardFromLocalXY(getLocalPointerPosition(capturePosition));
    }

    if (touchedCard != null) {
      if (touchedCard.IdleInHand || touchedCard.Adjusting) {
        if (touchedCard != currentSelectedCard) {
          trySelect(SelectionController.FrontPlayer, touchedCard);
        }
      }
    }
    touchDragCard = FrontPlayerSelectedCard;
  }

  public void OnPointerUp(PointerEventData eventData) {
    if (eventData.button == PointerEventData.InputButton.Left && IsInteractionAllowed) {
      PointerCaptured = false;
      Card selectedCard = FrontPlayerSelectedCard;
      if (selectedCard != null) {
        if (selectedCard.Dragging) {
          // Dispatch OnPointerUp to the card
          Hand containerHand = selectedCard.LogicalContainer as Hand;
          if (containerHand != null) {
            // A card that is dragged between hands is finished by the hand that owns it logically.
            // That hand handles the drop and the reorder.
            if (containerHand == this) {
              onEndDragCard(selectedCard);
            } else {
              // Possibility of card moving from player hand to ally hand or vice versa.
              containerHand.OnPointerUp(eventData);
            }
          }
        } else {
          // Card is not being dragged, it is considered a click. Dispatch it to
          // the click handler.
          OnPointerClick(selectedCard);
        }
        GlobalSingleton<AudioData>.Instance.GameplayCardSelectOff?.Play(eventData.position);
      }
    }
  }

  void OnPointerClick(Card card) {
    if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null) return;
    if (SelectionController.FrontPlayer.CheckDoubleClick(card, InputNormalizer.DoublePressTimeSensitivity) == 2) {
      if (card.CanBeZoomed()) {
        card.Zoom();
      }
      else if (card.Zoomed || card.Unzooming) {
        card.Unzoom();
      }
    }
  }

  public override void CancelDragCard() {
    Card selectedCard = FrontPlayerSelectedCard;
    XDebug.Log($"{this} CancelDragCard {selectedCard} dragging: {(selectedCard != null ? selectedCard.Dragging : false)} parentTransform: {selectedCard?.transform?.parent}");
    // Only a card whose transform is a child of this hand is cancelled here. The drop action is
    // cleared first, so ending the drag puts the card back in the hand and does not play it.
    if (selectedCard != null && selectedCard.Dragging && selectedCard.transform.parent == transform) {
      // An error can occur if suddenly we jump out the hand, so prevent that.
      // Hadn't set up a BeforeDrop action. Supposed to be a generic function.
      selectedCard.SetDropAction(null);
      onEndDragCard(selectedCard);
      PointerCaptured = false;
    }
  }

  void onBeginDragCard(Card card) {
    // Only cards in the visual hand list can be dragged.
    if (GetVisualIndexInHand(card) < 0) return;  // We can't drag like deck/discard cards, this is valid only for hand cards
    if (!card.OnBeginDrag()) return;
    // The drag counts as started only once the card-dragging modal state is active.
    if (ModalStates.Instance.IsActive(ModalState.CardDragging)) {
      IsDraggingCard = true;
      GlobalSingleton<AudioData>.Instance.GameplayCardUnsnap?.Play(card.transform.position);
      card.ShowTooltips(false);
      AdjustCardPositions();  // Raises height of the selection spot early. So hand fades when card starts hovering the player zone, not when it stops.
    }
  }

  void onEndDragCard(Card card) {
    // The insertion index is kept before it is reset, because the reorder below needs the slot
    // that was chosen.
    int oldInsertionIdx = insertionIdx;
    stopUpdateAnchorCoroutine();
    insertionIdx = -1;
    IsDraggingCard = false;
    if (card.IsInHand) {
      if (card.DropAction == null) {
        GlobalSingleton<AudioData>.Instance.GameplayCardSnap?.Play(card.transform.position);
        int handIndex = GetVisualIndexInHand(card);
        // A reorder command is issued only when a slot was chosen and it differs from the card's
        // current place.
        if (oldInsertionIdx >= 0 && handIndex != oldInsertionIdx) {
          GamePerformer.Instance.Perform(new HandCardMove(card, oldInsertionIdx), true);
        }
      }
      card.OnEndDrag();
    }

    raiseOnPointerEvent(new PointerEventArgs(PointerEventType.EndDrag, null));
  }

  void updateInsertionIndex(Card card, Vector3 position) {
    if (!IsPointerInside()) {
      if (insertionIdx != -1) {
        GlobalSingleton<AudioData>.Instance.GameplayCardShift?.Play(card.transform.position);
        insertionIdx = -1;
        AdjustCardPositions();
      }
      return;
    }
    int newInsertionIdx = getInsertionIndexFromLocalXY(getLocalPointerPosition(position));
    ManaBarDropZone manaBarDropZone = Player.ManaBar.dropZone;
    if (manaBarDropZone != null) {
      Image manaBarDropZoneImage = manaBarDropZone.gameObject.GetComponent<Image>();
      // Pointing at the mana bar drop zone cancels the insertion gap, so the hand closes up while
      // the card is aimed at the bar.
      if (manaBarDropZoneImage != null && manaBarDropZoneImage.Raycast(position, Camera.main)) {
        newInsertionIdx = -1;
      }
    }
    if (newInsertionIdx != insertionIdx) {
      GlobalSingleton<AudioData>.Instance.GameplayCardShift?.Play(card.transform.position);
      insertionIdx = newInsertionIdx;
      AdjustCardPositions();
    }
  }

  void minimizeClick() {
    // The ally's hand is set to the opposite state, so only one of the two hands is expanded at a
    // time.
    SetMinimized(!minimized);
    Player allyPlayer = SceneSingleton<GameController>.Instance.GetAlliedPlayer(Player.Index);
    if (XDebug.Verify(allyPlayer != null && allyPlayer.Hand!=null)) {
      Hand hand = allyPlayer.Hand as Hand;
      if (hand!=null) {
        hand.SetMinimized(!minimized);
      }
    }
  }

  public void SetMinimized(bool value) {
    // The object is activated first, because a hand hidden by the delayed coroutine must be active
    // to animate and to run coroutines.
    gameObject.SetActive(true);
    minimized = value;
    if (XDebug.Verify(touchableGraphic != null)) {
      touchableGraphic.raycastTarget = !minimized;
    }

    var partnerHandLabel = Player.PartnerHandLabel;
    if (partnerHandLabel != null && Player.Index!=SceneSingleton<GameController>.Instance.FrontPlayerIdx) {
      partnerHandLabel.UpdateMinimized(minimized);
    }
    AdjustCardPositions();
    if (value) {
      // Hide the hand delayed if the user likes to keep the hand minimized for a long time.
      MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref MinimizeHideCoroutine, onHideOnMinimized());
    }
  }

  IEnumerator onHideOnMinimized() {
    yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime);
    // Checks again after the delay, because the hand may have been expanded or disabled in the
    // meantime.
    if (minimized && isActiveAndEnabled) {
      gameObject.SetActive(false);
    }
    MinimizeHideCoroutine = null;
  }
}
}
