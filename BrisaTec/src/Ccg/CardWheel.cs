/*
 * Presents a set of cards in a scrollable wheel above the overlay, lets the player hover, target
 * or toggle them, and reports the outcome when the wheel closes. Callers configure it while
 * Inactive, usually ClearValues then the setup properties and handlers, and then call Show; init
 * copies and reparents the cards, registers the modal state and enters AnimatingIn. Update polls
 * checkReady until the cards have settled, then switches to Active, shows the buttons and fires
 * OnAnimatedIn. Clicks go through OnPointerClick, which updates selectedCards according to
 * TargetingMode and raises SelectionChanged. Every close path ends in CloseNoClearModal, which
 * copies the working lists into resultCards and resultSelectedCards, raises OnClose, clears
 * everything and returns to Inactive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Caldavo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    public class CardWheel : MonoBehaviour, ICardContainer, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        public float Interval = 235f;
        /// <summary>
        /// Duration in seconds handed to CardScroll.RepositionCard for each card's move into the
        /// wheel during Show.
        /// </summary>
        public float AnimateInTime = .3f;
        public float RearrangeTime = .1f;
        public Canvas Canvas;
        public CardWheelScroll CardScroll;
        public RectTransform Background;
        public RectTransform TitleBackground;
        public RectTransform ButtonBackground;
        public Vector3 CardScale = new Vector3(192, 192, 100);
        public float Side = 1;
        public float RMult = 0.5f;
        public float XSplay = 2;
        public float ZSplay = 0.5f;
        /// <summary>
        /// Compared against the squared scroll velocity in Update, so 0.01 snaps speeds below 0.1
        /// to zero when the pointer is not dragging.
        /// </summary>
        public float VelocityThreshold = 0.01f;
        public int ReferenceWidth = 1600;
        public int ReferenceHeight = 1000;
        public int IdealWidth = 1600;
        public TypogenicText TitleTextTypogenic;
        public Text LeftLabel;
        public Text RightLabel;
        /// <summary>
        /// Seconds waited between starting each card's move when Show is called with delay set;
        /// unused otherwise.
        /// </summary>
        public float AnimateBetweenCardDelay;
        public ProxyButton OkayButton;
        public ProxyButton CancelButton;
        public ProxyButton Custom0Button;
        public ProxyButton Custom1Button;
        public ProxyButton Custom2Button;
        /// <summary>
        /// Iterated only by HideButtons to switch the buttons off; ShowButtons chooses which
        /// buttons to turn on from ControlFlags rather than from this sequence.
        /// </summary>
        public IEnumerable<ProxyButton> Buttons
        {
            get
            {
                yield return OkayButton;
                yield return CancelButton;
                yield return Custom0Button;
                yield return Custom1Button;
                yield return Custom2Button;
                yield return Custom2Button;
                yield break;
            }
        }
        /// <summary>
        /// Consulted by OnPointerClick in Single and Toggle modes before a card is selected; a null
        /// delegate lets every wheel card be targeted. ClearValues resets it to null.
        /// </summary>
        public Func<Card, string> CanTarget;
        /// <summary>
        /// ErrorText and the three values after it drive showError, which sets the color and then
        /// animates the alpha away.
        /// </summary>
        public TypogenicText ErrorText;
        public float ErrorTextFadeSec;
        public float ErrorTextFadeDelaySec;
        public Color ErrorTextColor;
        /// <summary>
        /// The validators are read only when ShowButtons or the matching On...ValidatorChanged
        /// method runs, so a caller whose condition changes must call that method to update the
        /// button.
        /// </summary>
        public Func<bool> IsOkayValid;
        public Func<bool> IsCustom0Valid;
        public Func<bool> IsCustom1Valid;
        public Func<bool> IsCustom2Valid;
        /// <summary>
        /// Set between OnBeginDrag and OnEndDrag; while true, Update leaves small scroll velocities
        /// alone so the scroll view can finish the drag.
        /// </summary>
        private bool isDragging;
        private TargetingMode targetingMode;
        /// <summary>
        /// Bit flags that decide which buttons ShowButtons turns on; Cancel also shows the cancel
        /// button.
        /// </summary>
        private CardWheelControlFlags controlFlags;
        /// <summary>
        /// Copies made in CloseNoClearModal just before OnClose; both are set back to null right
        /// after the event.
        /// </summary>
        private List<Card> resultSelectedCards;
        private List<Card> resultCards;
        /// <summary>
        /// Last mouse position Update saw; checkReady reuses it to apply the hover as soon as the
        /// wheel becomes Active, before the pointer moves again.
        /// </summary>
        private Vector3 lastPointerPosition;
        /// <summary>
        /// Filter passed to Show; AddCard ignores cards it rejects. Null accepts every card, and
        /// close resets it to null.
        /// </summary>
        private Func<Card, bool> sourceFilter;
        /// <summary>
        /// Canvas on Background, found in Start; OnModalStatesChanged always includes it among the
        /// canvases it moves to the default layer.
        /// </summary>
        private Canvas backgroundCanvas;
        /// <summary>
        /// Flags for the current close, stored before OnClose is raised and passed to handlers in
        /// SelectionEventArgs.
        /// </summary>
        private CardWheelControlFlags CloseReason;
        /// <summary>
        /// Set by rearrange and cleared by checkReady once no unlocked card is animating; while
        /// set, hover updates are skipped.
        /// </summary>
        private bool rearranging;
        /// <summary>
        /// Time.time when init ran; the modal click action compares against it to recognise a click
        /// right after opening.
        /// </summary>
        private float initTime;
        /// <summary>
        /// Last screen size ScaleWidth applied; both start at zero, so the first call with a
        /// non-zero screen always resizes the canvas.
        /// </summary>
        protected int screenWidth;
        protected int screenHeight;
        public TargetingMode TargetingMode
        {
            get
            {
                return this.targetingMode;
            }
            set
            {
                // Setup properties only change while Inactive; a failed Verify leaves the old
                // value in place and does not throw.
                if (!Verify(Inactive, "Must be setup before adding cards"))
                {
                    return;
                }
                this.targetingMode = value;
            }
        }
        public CardWheelControlFlags ControlFlags
        {
            get
            {
                return this.controlFlags;
            }
            set
            {
                if (!Verify(Inactive, "Must be setup before adding cards"))
                {
                    return;
                }
                this.controlFlags = value;
            }
        }
        /// <summary>
        /// Raised for click-driven selection changes only while ControllingPlayer exists and has
        /// its UI enabled; ClearValues drops all handlers.
        /// </summary>
        public event EventHandler<CardWheelSelectionChangedArgs> SelectionChanged;
        /// <summary>
        /// Live selection in the order cards were picked; Single mode keeps at most one entry,
        /// Toggle mode any number.
        /// </summary>
        private readonly List<Card> selectedCards = new List<Card>();
        /// <summary>
        /// Only filled between the snapshot and the clear in CloseNoClearModal, so outside an
        /// OnClose handler this is null; use InternalSelectedCardCount for the live selection.
        /// </summary>
        public IEnumerable<Card> SelectedCards
        {
            get
            {
                return this.resultSelectedCards;
            }
        }
        public Card SelectedCardFirst
        {
            get
            {
                if (this.resultSelectedCards == null || this.resultSelectedCards.Count <= 0)
                {
                    return null;
                }
                return this.resultSelectedCards[0];
            }
        }
        public int SelectedCardCount
        {
            get
            {
                if (this.resultSelectedCards == null)
                {
                    return 0;
                }
                return this.resultSelectedCards.Count;
            }
        }
        /// <summary>
        /// Reads the live list, so unlike SelectedCardCount it is valid while the wheel is open.
        /// </summary>
        public int InternalSelectedCardCount
        {
            get
            {
                return this.selectedCards.Count;
            }
        }
        /// <summary>
        /// Checks the close-time copy, so it returns false outside an OnClose handler even for a
        /// selected card.
        /// </summary>
        public bool IsSelected(Card card)
        {
            return this.resultSelectedCards != null && this.resultSelectedCards.Contains(card);
        }
        /// <summary>
        /// Working list in wheel order; each card's index is the slot passed to SetVisualContainer
        /// and CardScroll. It is null until the first Show and empty, not null, after a close.
        /// </summary>
        internal List<Card> cards;
        /// <summary>
        /// Like SelectedCards, this is non-null only during OnClose; CardCount throws a
        /// NullReferenceException if read at any other time.
        /// </summary>
        public IEnumerable<Card> Cards
        {
            get
            {
                return this.resultCards;
            }
        }
        public int CardCount
        {
            get
            {
                return this.resultCards.Count;
            }
        }
        /// <summary>
        /// Reports false while Inactive or AnimatingOut even though cards may still hold entries
        /// during OnClose.
        /// </summary>
        public bool IsInCardWheel(Card card)
        {
            return IsActive && cards.IndexOf(card) >= 0;
        }
        public bool IsDragging
        {
            get
            {
                return this.isDragging;
            }
        }
        private bool overlayEnabled = true;
        public bool OverlayEnabled
        {
            get
            {
                return this.overlayEnabled;
            }
        }
        /// <summary>
        /// When false, ModalState becomes CardWheelModal and TryCancel does nothing, so only the
        /// buttons can close the wheel.
        /// </summary>
        private bool overlayClickCancels = true;
        /// <summary>
        /// Setting null or an empty string hides TitleBackground; any other text shows it.
        /// </summary>
        public string TitleTextLocalized
        {
            get
            {
                return this.TitleTextTypogenic.Text;
            }
            set
            {
                this.TitleTextTypogenic.Text = value;
                if (Verify(this.TitleBackground != null))
                {
                    this.TitleBackground.gameObject.SetActive(!string.IsNullOrEmpty(value));
                }
            }
        }
        /// <summary>
        /// One-shot: raiseOnClose sets it to null after invoking it, so handlers must be added
        /// again before each Show.
        /// </summary>
        public event EventHandler<CardWheel.SelectionEventArgs> OnClose;
        /// <summary>
        /// Also one-shot, cleared by raiseOnAnimatedIn; its arguments always carry the Cancel flag.
        /// </summary>
        public event EventHandler OnAnimatedIn;
        /// <summary>
        /// Called for each card just before its animate-in move starts, in wheel order.
        /// </summary>
        public Action<Card> OnBeginAnimateCard;
        public bool OverlayClickCancels
        {
            get
            {
                return this.overlayClickCancels;
            }
            set
            {
                if (!Verify(Inactive, "Must be setup before adding cards"))
                {
                    return;
                }
                this.overlayClickCancels = value;
            }
        }
        /// <summary>
        /// Hover, the double-click check and the zoom layer fix all go through the controlling
        /// player's selection controller.
        /// </summary>
        private SelectionController SelectionController
        {
            get
            {
                return ControllingPlayer.SelectionController;
            }
        }
        /// <summary>
        /// Set from Show and read by CloseOnSoftReset.
        /// </summary>
        public CardWheelType CardWheelType { get; private set; }
        /// <summary>
        /// ClearValues resets this to the GameController's FrontPlayer; button clicks, targeting
        /// clicks, validators and selection events all require it to be non-null with its UI
        /// enabled.
        /// </summary>
        public Player ControllingPlayer;
        /// <summary>
        /// True only inside init's card loop.
        /// </summary>
        private bool initializing;
        public bool IsActive
        {
            get
            {
                return state == State.Active || state == State.AnimatingIn;
            }
        }
        private bool AnimatingIn
        {
            get
            {
                return this.state == State.AnimatingIn;
            }
        }
        public bool Active
        {
            get
            {
                return this.state == State.Active;
            }
        }
        private bool AnimatingOut
        {
            get
            {
                return this.state == State.AnimatingOut;
            }
        }
        public bool Inactive
        {
            get
            {
                return this.state == State.Inactive;
            }
        }
        /// <summary>
        /// Lifecycle is Inactive, then AnimatingIn in init, Active in checkReady, AnimatingOut in
        /// CloseNoClearModal and Inactive again at the end of that same call, so AnimatingOut only
        /// lasts while OnClose runs.
        /// </summary>
        private CardWheel.State state;
        /// <summary>
        /// Derived from OverlayClickCancels, which can only change while Inactive, so init and
        /// Close register and clear the same state.
        /// </summary>
        private ModalState ModalState
        {
            get
            {
                if (!OverlayClickCancels)
                {
                    return ModalState.CardWheelModal;
                }
                return ModalState.CardWheel;
            }
        }
        /// <summary>
        /// Container handed to Show; it is stored here and not read elsewhere in this class.
        /// </summary>
        public ICardContainer Source { get; private set; }
        /// <summary>
        /// Explicit interface member that exposes the component's own transform to ICardContainer
        /// callers.
        /// </summary>
        Transform ICardContainer.transform
        {
            get
            {
                return base.transform;
            }
        }
        /// <summary>
        /// CardScroll needs its owner before Start or any Show call can lay out cards.
        /// </summary>
        private void Awake()
        {
            if (!Verify(CardScroll != null))
            {
                return;
            }
            CardScroll.Init(this);
        }
        private void Start()
        {
            // The wheel stays hidden until the first Show has supplied cards.
            if (cards == null)
            {
                gameObject.SetActive(false);
            }
            if (!Verify(Background != null))
            {
                return;
            }
            this.backgroundCanvas = Background.GetComponent<Canvas>();
        }
        /// <summary>
        /// Runs in order: damp leftover scroll, follow screen resizes, wait for settling cards,
        /// then poll pointer hover and scroll-to-cancel. The early returns mean input is ignored
        /// while unfocused or while a card is zoomed.
        /// </summary>
        private void Update()
        {
            if (!this.isDragging && CardScroll != null && CardScroll.velocity.sqrMagnitude < this.VelocityThreshold)
            {
                CardScroll.velocity = Vector2.zero;
            }
            // ScaleWidth only returns true when the screen size has changed, so cards are re-laid
            // out only on a resize.
            if (ScaleWidth() && Verify(CardScroll != null) && cards != null)
            {
                CardScroll.Rearrange();
            }
            // While cards are still moving into place, pointer hover and scroll input are ignored;
            // checkReady switches to Active once every card that is not zoom-locked has stopped
            // animating.
            if (this.rearranging || AnimatingIn)
            {
                if (!checkReady())
                {
                    return;
                }
            }
            if (!Application.isFocused)
            {
                return;
            }
            if (ModalStates.Instance.IsActive(ModalState.CardZoom))
            {
                return;
            }
            // Hover is recomputed only when the mouse has moved since the previous frame.
            var vector = Input.mousePosition;
            if (this.lastPointerPosition != vector)
            {
                this.lastPointerPosition = vector;
                OnPointerMove(vector);
            }
            // A negative scroll-wheel axis (scrolling down) counts as a request to dismiss,
            // subject to OverlayClickCancels and to every card having reached the wheel state.
            if (Input.GetAxis("Mouse ScrollWheel") < 0f)
            {
                TryCancel();
            }
        }
        /// <summary>
        /// Returns true when no unlocked card is animating. On the first such frame after Show, it
        /// applies the hover under the last pointer position, shows the buttons and fires
        /// OnAnimatedIn once.
        /// </summary>
        private bool checkReady()
        {
            // Zoom-locked cards are skipped, so a card held in a zoom cannot keep the wheel from
            // becoming Active.
            foreach (var card in this.cards)
            {
                if (!card.ZoomLocked && card.Animating)
                {
                    return false;
                }
            }
            this.rearranging = false;
            if (AnimatingIn)
            {
                this.state = State.Active;
                UpdateFromMousePosition(this.lastPointerPosition);
                ShowButtons();
                raiseOnAnimatedIn();
            }
            return true;
        }
        /// <summary>
        /// Requires Inactive, which the setup setters below also check. Resets setup values to
        /// their defaults and drops all handlers, so it is meant to run before configuring the next
        /// Show.
        /// </summary>
        public void ClearValues()
        {
            if (!Verify(this.state == State.Inactive, "Invalid state: {0}. Expected Inactive", this.state))
            {
                return;
            }
            TargetingMode = TargetingMode.None;
            ControlFlags = CardWheelControlFlags.None;
            OverlayClickCancels = true;
            TitleTextLocalized = string.Empty;
            // Button captions go back to the localized defaults, which undoes any custom text from
            // the previous use.
            OkayButton.Text = Localization.Get("OK");
            CancelButton.Text = Localization.Get("Cancel");
            ErrorText.Text = "";
            IsOkayValid = null;
            IsCustom0Valid = null;
            IsCustom1Valid = null;
            IsCustom2Valid = null;
            CanTarget = null;
            this.selectedCards.Clear();
            ControllingPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;
            OnClose = null;
            SelectionChanged = null;
            OnAnimatedIn = null;
            OnBeginAnimateCard = null;
            this.sourceFilter = null;
            if (!Verify(LeftLabel != null && RightLabel != null))
            {
                return;
            }
            LeftLabel.gameObject.SetActive(false);
            RightLabel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Requires Inactive. Moves the given cards under the scroll content on the overlay layer
        /// and enters AnimatingIn. The card list is copied, so later changes to the caller's
        /// sequence have no effect.
        /// </summary>
        private bool init(CardWheelType wheelType, ICardContainer source, Func<Card, bool> sourceFilter, IEnumerable<Card> cards)
        {
            // Returns false without side effects when the wheel is not Inactive or CardScroll is
            // missing, which is how Show refuses to reopen an open wheel.
            var result = false;
            if (!Verify(this.state == State.Inactive && CardScroll != null))
            {
                return result;
            }
            Source = source;
            gameObject.SetActive(true);
            this.initTime = Time.time;
            SceneSingleton<GameController>.Instance.SoftReset(GameController.SoftResetStyle.CardWheel);
            // OnOverlayEnd is handed to the modal system with the state; it closes the wheel if
            // the overlay ends while the wheel is still open.
            ModalStates.Instance.Set(ModalState, this, OnOverlayEnd);
            // The click action reports true only within the double-click window after opening,
            // which keeps the click that opened the wheel from also triggering the overlay action.
            ModalStates.Instance.SetClickAction(ModalState.CardWheel, delegate
            {
                return Time.time - this.initTime < GameDatabase.UiData.DoubleClickTimeSensitivity;
            });
            CardWheelType = wheelType;
            this.state = State.AnimatingIn;
            this.sourceFilter = sourceFilter;
            // New list built from the sequence, so the caller's collection is read once here.
            this.cards = new List<Card>(cards);
            this.selectedCards.Clear();
            this.resultCards = null;
            this.resultSelectedCards = null;
            // Each opening starts scrolled to the first card.
            CardScroll.horizontalNormalizedPosition = 0f;
            // Buttons stay hidden while cards animate in; checkReady calls ShowButtons once they
            // have settled.
            HideButtons();
            // Brings the canvas size up to date before layout; it returns false and does nothing
            // when the screen size is unchanged.
            ScaleWidth();
            // Unsubscribed in CloseNoClearModal, so every successful init must end in a close to
            // avoid stacking handlers.
            ModalStates.Instance.Changed += OnModalStatesChanged;
            // The flag makes AddCard calls that come back from SetVisualContainer during setup
            // return early instead of re-adding or rearranging.
            this.initializing = true;
            for (var i = 0; i < this.cards.Count; i++)
            {
                var card = this.cards[i];
                card.BeginAnimating();
                // The loop index becomes the card's slot, the same index the animate-in methods
                // pass to RepositionCard.
                card.SetVisualContainer(this, i);
                card.transform.SetParent(CardScroll.content);
                card.SetLayer(Layers.AboveOverlay);
                card.SetCastsShadows(true);
                card.UpdateCastableHighlight();
            }
            // Sized once, after every card is under the scroll content.
            CardScroll.SetSize();
            this.initializing = false;
            if (ControllingPlayer != null)
            {
                // Castable highlights in the controlling player's hand are refreshed after the
                // cards have moved.
                ControllingPlayer.Hand.UpdateCastableHighlights();
            }
            result = true;
            return result;
        }
        /// <summary>
        /// Resizes the canvas to the visible area of the camera at this depth, and only when the
        /// screen size changes. Example: an orthographic size of 5 at canvas scale 1 on a 1600x1000
        /// screen gives a height of 10 and a width of 10*1600/1000 = 16.
        /// </summary>
        private bool ScaleWidth()
        {
            // Skips when nothing changed or when the screen reports a zero size; the zero check
            // also keeps the width calculation below from dividing by zero.
            if (!Verify(Canvas != null) || (this.screenWidth == Screen.width && this.screenHeight == Screen.height) || Screen.width == 0 || Screen.height == 0)
            {
                return false;
            }
            var camera = this.Canvas.worldCamera;
            if (!Verify(camera != null))
            {
                return false;
            }
            this.screenWidth = Screen.width;
            this.screenHeight = Screen.height;
            float canvasHeight;
            if (camera.orthographic)
            {
                canvasHeight = camera.orthographicSize * 2f;
            }
            else
            {
                // The visible height of a perspective frustum at distance z is 2*z*tan(fov/2).
                canvasHeight = 2f * base.transform.localPosition.z * Mathf.Tan(0.5f * camera.fieldOfView * Mathf.Deg2Rad);
            }
            // Dividing by the canvas scale turns world units into canvas units.
            canvasHeight /= this.Canvas.transform.localScale.x;
            // Width follows the screen aspect; e.g. a height of 10 on a 1920x1080 screen gives
            // 10*1920/1080, about 17.8.
            var canvasWidth = canvasHeight * this.screenWidth / this.screenHeight;
            var component = this.Canvas.GetComponent<RectTransform>();
            if (Verify(component != null))
            {
                component.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, canvasWidth);
                component.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, canvasHeight);
            }
            // Logs the new canvas size on each resize.
            Log(string.Format("{0}x{1}", canvasWidth, canvasHeight));
            return true;
        }
        /// <summary>
        /// A null or empty label hides that label; with the default null rightLabel, a one-argument
        /// call shows only the left label.
        /// </summary>
        public void SetLeftRightLabels(string leftLabel, string rightLabel = null)
        {
            if (Verify(this.LeftLabel != null))
            {
                if (!string.IsNullOrEmpty(leftLabel))
                {
                    this.LeftLabel.gameObject.SetActive(true);
                    this.LeftLabel.text = leftLabel;
                }
                else
                {
                    this.LeftLabel.gameObject.SetActive(false);
                }
            }
            if (!Verify(this.RightLabel != null))
            {
                return;
            }
            if (!string.IsNullOrEmpty(rightLabel))
            {
                this.RightLabel.gameObject.SetActive(true);
                this.RightLabel.text = rightLabel;
                return;
            }
            this.RightLabel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Picks a localization key suffix from the target range. For example, min=max=1 gives
        /// "Single", min=max=3 gives "Multi", 1..3 gives "Range", 0..3 gives "Max" and max 0 gives
        /// "None". If the suffixed key is missing, it falls back to rootKey formatted with min and
        /// max.
        /// </summary>
        public void SetInstructions(string rootKey, GUID cardguid, int targetsMin, int targetsMax)
        {
            // rootKey is required, as every chosen key and the fallback format are built from it.
            if (!Verify(!string.IsNullOrEmpty(rootKey)))
            {
                return;
            }
            var instructionKey = rootKey;
            var formatArgs = new List<object>();
            var cardNamePrefix = "";
            // GUID.Invalid means no card name, so the title has no prefix.
            if (cardguid != GUID.Invalid)
            {
                // The card's name key is localized and followed by a colon and space, for example
                // "Name: " before the instruction.
                var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "");
                if (Verify(cardData != null))
                {
                    cardNamePrefix = Localization.Get(cardData.name) + ": ";
                }
            }
            // In the "None" case the title is set here and then overwritten below, with the
            // card-name prefix added when the key exists.
            if (targetsMax == 0)
            {
                instructionKey = rootKey + "None";
                TitleTextLocalized = Localization.Get(rootKey + "None");
            }
            else if (targetsMin == targetsMax)
            {
                if (targetsMax == 1)
                {
                    instructionKey = rootKey + "Single";
                    formatArgs.Add(targetsMin);
                }
                else
                {
                    instructionKey = rootKey + "Multi";
                    formatArgs.Add(targetsMin);
                }
            }
            else if (targetsMin > 0)
            {
                instructionKey = rootKey + "Range";
                formatArgs.Add(targetsMin);
                formatArgs.Add(targetsMax);
            }
            else
            {
                instructionKey = rootKey + "Max";
                formatArgs.Add(targetsMax);
            }
            // The suffixed key is used only when it exists; the result of the lookup is discarded
            // and only its presence matters.
            if (Localization.TryGet(instructionKey, out _))
            {
                TitleTextLocalized = cardNamePrefix + Localization.GetFormatted(instructionKey, formatArgs.ToArray());
                return;
            }
            // Fallback formats rootKey with {0} as min and {1} as max; e.g. 1..3 with no Range key
            // formats rootKey with 1 and 3.
            TitleTextLocalized = cardNamePrefix + Localization.GetFormatted(rootKey, new object[]
            {
                targetsMin,
                targetsMax
            });
        }
        /// <summary>
        /// Does nothing, not even the open sound, when init refuses. With delay set, cards start
        /// one after another instead of together.
        /// </summary>
        public void Show(CardWheelType wheelType, ICardContainer source, IEnumerable<Card> cards, Func<Card, bool> sourceFilter = null, bool delay = false)
        {
            if (!init(wheelType, source, sourceFilter, cards))
            {
                return;
            }
            var gameplayCardWheelOpen = GlobalSingleton<AudioData>.Instance.GameplayCardWheelOpen;
            if (gameplayCardWheelOpen != null)
            {
                gameplayCardWheelOpen.Play2D();
            }
            if (!delay)
            {
                animateInOverFixedTime();
                return;
            }
            StartCoroutine(animateInOverFixedTimeDelay());
        }
        /// <summary>
        /// Removing the last card closes the wheel as a cancel.
        /// </summary>
        public void RemoveCard(Card card)
        {
            // The card's animation is stopped and its face re-enabled before it leaves both lists.
            restoreCard(card);
            this.selectedCards.Remove(card);
            this.cards.Remove(card);
            if (this.cards.Count > 0)
            {
                // Remaining cards close the gap; rearrange sets the flag that holds hover back
                // until they settle.
                rearrange();
                return;
            }
            // Cancel goes through the normal close, so OnClose handlers see an empty Cards list
            // and the Cancel flag.
            Cancel();
        }
        /// <summary>
        /// Returns whether the card belongs to the wheel. A card already parented to the content,
        /// or rejected by sourceFilter, is left as it is. Zoom-locked cards are added to the list
        /// but keep their current placement.
        /// </summary>
        public bool AddCard(Card card)
        {
            // Membership is read before any change so the result reflects whether the card was
            // already in the wheel.
            var isInWheel = IsInCardWheel(card);
            if (this.initializing)
            {
                // During init the loop owns placement, so a call coming back from
                // SetVisualContainer only reports membership.
                return isInWheel;
            }
            // A card already in the list and under the content needs no work.
            if (isInWheel && card.transform.parent == CardScroll.content)
            {
                return isInWheel;
            }
            // A rejected card is not added; the return value still reports whether it was already
            // present.
            if (this.sourceFilter != null && !this.sourceFilter(card))
            {
                return isInWheel;
            }
            // A card already in the list keeps its slot; a new card goes at the end.
            var cardIndex = isInWheel ? this.cards.IndexOf(card) : this.cards.Count;
            if (!isInWheel)
            {
                this.cards.Add(card);
            }
            // A zoom-locked card is still listed and reported as true, but keeps its current
            // parent and layer until it is unzoomed.
            if (!card.ZoomLocked)
            {
                // Any running path animation is cut off before the card is placed in the wheel.
                AnimPath.Cancel(card.gameObject, true);
                card.SetVisualContainer(this, cardIndex);
                card.transform.SetParent(CardScroll.content);
                card.SetLayer(Layers.AboveOverlay);
                card.SetCastsShadows(true);
                card.UpdateCastableHighlight();
                rearrange();
            }
            return true;
        }
        /// <summary>
        /// Sets the flag before laying out, so the next Update routes through checkReady and waits
        /// for the cards to settle.
        /// </summary>
        private void rearrange()
        {
            this.rearranging = true;
            if (Verify(CardScroll != null) && cards != null)
            {
                CardScroll.SetSize();
                CardScroll.Rearrange();
            }
        }
        /// <summary>
        /// Starts every card moving at once; the delayed variant staggers them by
        /// AnimateBetweenCardDelay each.
        /// </summary>
        private void animateInOverFixedTime()
        {
            // All cards start together here; each completion callback moves its card into the
            // CardWheel state.
            for (var i = 0; i < this.cards.Count; i++)
            {
                var card = this.cards[i];
                if (OnBeginAnimateCard != null)
                {
                    OnBeginAnimateCard(card);
                }
                // The lambda captures the loop's card, so each callback updates its own card.
                CardScroll.RepositionCard(this.cards[i], i, AnimateInTime, true, delegate
                {
                    onAnimateInCardComplete(card);
                });
            }
        }
        /// <summary>
        /// Runs as a coroutine started by Show; e.g. 4 cards with a delay of 0.05 start at 0, 0.05,
        /// 0.1 and 0.15 seconds, and the loop also waits once more after the last card.
        /// </summary>
        private IEnumerator animateInOverFixedTimeDelay()
        {
            for (var i = 0; i < this.cards.Count; i++)
            {
                var card = this.cards[i];
                if (OnBeginAnimateCard != null)
                {
                    OnBeginAnimateCard(card);
                }
                CardScroll.RepositionCard(this.cards[i], i, AnimateInTime, true, delegate
                {
                    onAnimateInCardComplete(card);
                });
                yield return new WaitForSeconds(AnimateBetweenCardDelay);
            }
            yield break;
        }
        /// <summary>
        /// Called from each card's animate-in completion callback.
        /// </summary>
        private void onAnimateInCardComplete(Card card)
        {
            card.SetState(CardState.CardWheel);
        }
        /// <summary>
        /// Dismisses only when overlay clicks are allowed and no card is still on its way in, so
        /// the wheel never closes mid-animation.
        /// </summary>
        public void TryCancel()
        {
            // Skipped entirely for modal wheels, where OverlayClickCancels is false.
            if (!OverlayClickCancels)
            {
                return;
            }
            var allCardsArrived = true;
            if (this.cards != null)
            {
                foreach (var card in this.cards)
                {
                    if (!card.CardWheel)
                    {
                        allCardsArrived = false;
                        break;
                    }
                }
            }
            if (allCardsArrived)
            {
                Cancel();
            }
        }
        /// <summary>
        /// No-op when already closing or closed; otherwise closes with only the Cancel flag.
        /// </summary>
        public void Cancel()
        {
            if (this.state == State.AnimatingOut || this.state == State.Inactive)
            {
                return;
            }
            Close(CardWheelControlFlags.Cancel);
        }
        /// <summary>
        /// Same as Cancel but adds HardClose, so OnClose handlers can tell a forced close from a
        /// player cancel.
        /// </summary>
        public void HardClose()
        {
            if (this.state == State.AnimatingOut || this.state == State.Inactive)
            {
                return;
            }
            Close(CardWheelControlFlags.Cancel | CardWheelControlFlags.HardClose);
        }
        /// <summary>
        /// All button and cancel routes end here, and this one clears the modal state afterwards.
        /// </summary>
        private void Close(CardWheelControlFlags closeReason)
        {
            if (this.state == State.AnimatingOut || this.state == State.Inactive)
            {
                return;
            }
            // The modal is cleared after closing; OnOverlayEnd may then run, but it finds the
            // state already Inactive and only refreshes the hand highlights.
            CloseNoClearModal(closeReason);
            ModalStates.Instance.Clear(ModalState, null);
        }
        /// <summary>
        /// Takes BaseCard so RemoveVisual can pass any card; null is ignored.
        /// </summary>
        private void restoreCard(BaseCard card)
        {
            if (card == null)
            {
                return;
            }
            AnimPath.Cancel(card.gameObject, true);
            card.IsFaceDisabled = false;
            card.UpdateFaceActive();
        }
        /// <summary>
        /// Closes the wheel without clearing the modal, for OnOverlayEnd, which runs when the modal
        /// is already ending.
        /// </summary>
        private void CloseNoClearModal(CardWheelControlFlags closeReason)
        {
            if (this.state == State.AnimatingOut || this.state == State.Inactive)
            {
                return;
            }
            var gameplayCardWheelClose = GlobalSingleton<AudioData>.Instance.GameplayCardWheelClose;
            if (gameplayCardWheelClose != null)
            {
                gameplayCardWheelClose.Play2D();
            }
            this.state = State.AnimatingOut;
            CloseReason = closeReason;
            // Only cards still visually owned by the wheel lose the Targetable highlight; cards
            // already handed elsewhere keep theirs.
            foreach (var card in this.cards)
            {
                restoreCard(card);
                if (card.VisualContainer == this)
                {
                    card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
                }
            }
            // Snapshot the working lists before raising OnClose so handlers can read Cards and
            // SelectedCards; both are cleared to null right after the event, so reading them later
            // returns null.
            this.resultCards = new List<Card>(this.cards);
            this.resultSelectedCards = new List<Card>(this.selectedCards);
            // Canvases are restored before handlers run, in case the wheel closes during a card
            // zoom or the settings menu.
            RestoreOverriddenCanvasSortingLayers();
            ModalStates.Instance.Changed -= OnModalStatesChanged;
            // raiseOnClose runs while state is still AnimatingOut, so a handler that calls Show
            // again fails init's Inactive check; the state only becomes Inactive at the end of
            // this method.
            raiseOnClose();
            // Clearing after the event means handlers see the full lists, and later readers see
            // empty working lists and null results.
            this.cards.Clear();
            this.resultCards = null;
            this.selectedCards.Clear();
            this.resultSelectedCards = null;
            this.sourceFilter = null;
            // Deactivating the object stops any running animate-in coroutine, since Unity halts
            // coroutines on an inactive GameObject.
            gameObject.SetActive(false);
            this.state = State.Inactive;
        }
        /// <summary>
        /// Called by the modal system when this wheel's modal state ends.
        /// </summary>
        private void OnOverlayEnd()
        {
            switch (this.state)
            {
                case State.AnimatingIn:
                case State.Active:
                    // Reached when the overlay ends from outside, so the modal is already being
                    // cleared and only the wheel itself is closed here.
                    CloseNoClearModal(CardWheelControlFlags.Cancel);
                    break;
                case State.Inactive:
                    break;
                case State.AnimatingOut:
                    break;
                default:
                    break;
            }
            // Hand highlights are refreshed on every overlay end, whatever state the wheel was in.
            if (!Verify(ControllingPlayer != null))
            {
                return;
            }
            ControllingPlayer.Hand.UpdateCastableHighlights();
        }
        /// <summary>
        /// The wheel only holds cards visually; logical membership requests are logged as errors
        /// and ignored.
        /// </summary>
        void ICardContainer.AddLogical(BaseCard card)
        {
            LogError("CardWheel is not a logical contianer");
        }
        void ICardContainer.RemoveLogical(BaseCard card)
        {
            LogError("CardWheel is not a logical contianer");
        }
        /// <summary>
        /// Placeholders go under the same scroll content as the cards.
        /// </summary>
        public Transform PlaceholderParent
        {
            get
            {
                return this.CardScroll.content;
            }
        }
        /// <summary>
        /// Requires the card to already name this wheel as its visual container; reparenting keeps
        /// the world position before the whole wheel is laid out again.
        /// </summary>
        void ICardContainer.AddVisual(BaseCard card, int index)
        {
            if (!Verify(card.VisualContainer == this))
            {
                return;
            }
            card.transform.SetParent(CardScroll.content, true);
            rearrange();
        }
        /// <summary>
        /// Detaches the card to the scene root, keeping its world position, after stopping its
        /// animation and restoring its face. The cards list is not changed here.
        /// </summary>
        void ICardContainer.RemoveVisual(BaseCard card)
        {
            if (!Verify(card != null))
            {
                return;
            }
            restoreCard(card);
            card.transform.SetParent(null, true);
        }
        /// <summary>
        /// Hover only plays a sound here; selectedCards is changed by clicks, not by hover.
        /// </summary>
        void ICardContainer.Select(BaseCard card, SelectionController selector)
        {
            var gameplayCardHoverOn = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn;
            if (gameplayCardHoverOn == null)
            {
                return;
            }
            gameplayCardHoverOn.Play2D();
        }
        /// <summary>
        /// Stepping to the next card is not supported, so it always reports false.
        /// </summary>
        bool ICardContainer.SelectNext(int dir)
        {
            return false;
        }
        void ICardContainer.Unselect(BaseCard card, SelectionController selector)
        {
            var gameplayCardHoverOff = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff;
            if (gameplayCardHoverOff == null)
            {
                return;
            }
            gameplayCardHoverOff.Play2D();
        }
        /// <summary>
        /// The pose comes from CardScroll for the card's index in cards; a card not in the list, or
        /// not a Card, gives index -1.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            CardScroll.GetCardPosition(this.cards.IndexOf(card as Card), out pos, out rot, out sca);
        }
        /// <summary>
        /// A placeholder takes the pose of the card it stands for.
        /// </summary>
        public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
        {
            Verify(placeholder.card != null);
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }
        /// <summary>
        /// Always -1, since the wheel holds no logical order.
        /// </summary>
        public int LogicalIndex(BaseCard card)
        {
            return -1;
        }
        /// <summary>
        /// -1 when cards is still null, when the card is not a Card or when it is not listed;
        /// callers use this as the membership test.
        /// </summary>
        public int VisualIndex(BaseCard card)
        {
            return this.cards?.IndexOf(card as Card) ?? -1;
        }
        /// <summary>
        /// After the unzoom completes, the card goes back to the wheel state, casts shadows again
        /// and drops its placeholder.
        /// </summary>
        public void Unzoom(BaseCard baseCard)
        {
            var card = baseCard as Card;
            if (!Verify(card != null))
            {
                return;
            }
            card.Unzoom(Layers.AboveOverlay, false, delegate
            {
                card.SetState(CardState.CardWheel);
                card.SetCastsShadows(true);
                card.DestroyPlaceholder();
            });
        }
        /// <summary>
        /// Hands the wheel's cards back without closing the wheel or raising events. A copy is
        /// iterated so list changes during the loop do not disturb it.
        /// </summary>
        public void RemoveAll(CardState returnState, bool returnSelected = true, bool returnRest = true)
        {
            if (this.cards != null)
            {
                foreach (var card in new List<Card>(this.cards))
                {
                    if (card.VisualContainer == this)
                    {
                        card.SetState(returnState);
                        if (returnRest)
                        {
                            // With returnRest, each card returns to its logical container at its
                            // logical index, or index 0 when it has none; otherwise its visual
                            // container is cleared.
                            var index = card.LogicalContainer?.LogicalIndex(card) ?? 0;
                            card.SetVisualContainer(card.LogicalContainer, index);
                        }
                        else
                        {
                            card.SetVisualContainer(null, 0);
                        }
                    }
                }
                this.cards.Clear();
            }
            this.selectedCards.Clear();
        }
        /// <summary>
        /// Invoked once per close, then cleared so a handler is not called again on the next close.
        /// </summary>
        private void raiseOnClose()
        {
            if (OnClose != null)
            {
                OnClose(this, new CardWheel.SelectionEventArgs(CloseReason));
            }
            OnClose = null;
        }
        /// <summary>
        /// Runs once per Show, from checkReady when the wheel first becomes Active.
        /// </summary>
        private void raiseOnAnimatedIn()
        {
            if (OnAnimatedIn != null)
            {
                OnAnimatedIn(this, new CardWheel.SelectionEventArgs(CardWheelControlFlags.Cancel));
            }
            OnAnimatedIn = null;
        }
        /// <summary>
        /// Hover is ignored until the wheel is Active and settled.
        /// </summary>
        private void OnPointerMove(Vector3 position)
        {
            if (this.state != State.Active || this.rearranging)
            {
                return;
            }
            UpdateFromMousePosition(position);
        }
        /// <summary>
        /// A wheel card under the pointer becomes the hovered object; anything else clears the
        /// hover.
        /// </summary>
        private void UpdateFromMousePosition(Vector3 position)
        {
            var cardFromScreenPosition = getCardFromScreenPosition(position);
            if (cardFromScreenPosition != null && this.cards.Contains(cardFromScreenPosition))
            {
                SelectionController.TrySelect(cardFromScreenPosition);
                return;
            }
            SelectionController.Clear();
        }
        /// <summary>
        /// The ray is cast from the current mouse position, not from the position argument. Hits on
        /// cards outside the wheel still count for distance, so a nearer foreign card hides the
        /// wheel card behind it and null is returned.
        /// </summary>
        private Card getCardFromScreenPosition(Vector3 position)
        {
            // RaycastAll returns hits in no set order, so the loop below tracks the nearest one
            // itself.
            var hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(Input.mousePosition), float.MaxValue);
            if (hits == null)
            {
                return null;
            }
            var nearestDistance = float.MaxValue;
            Card result = null;
            foreach (var raycastHit in hits)
            {
                var componentInParent = raycastHit.transform.GetComponentInParent<Card>();
                if (componentInParent != null)
                {
                    // A card outside the wheel is kept as a null result with its distance, so it
                    // still blocks wheel cards behind it.
                    if (VisualIndex(componentInParent) < 0)
                    {
                        componentInParent = null;
                    }
                    if (raycastHit.distance < nearestDistance)
                    {
                        result = componentInParent;
                        nearestDistance = raycastHit.distance;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Adds the card to the live selection with the Targetable highlight and a sound, but
        /// raises no event; SelectAndRaise adds the event.
        /// </summary>
        private void Select(Card card)
        {
            if (!Verify(VisualIndex(card) >= 0))
            {
                Log("CardWheel.Select() card not in wheel: {0}", card);
                return;
            }
            this.selectedCards.Add(card);
            card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, true);
            var gameplayCardSelectOn = GlobalSingleton<AudioData>.Instance.GameplayCardSelectOn;
            if (gameplayCardSelectOn == null)
            {
                return;
            }
            gameplayCardSelectOn.Play2D();
        }
        /// <summary>
        /// Fails early for cards not in the wheel, so Select's own check only repeats it.
        /// </summary>
        private void SelectAndRaise(Card card)
        {
            if (!Verify(VisualIndex(card) >= 0))
            {
                Log("CardWheel.SelectAndRaise() card not in wheel: {0}", card);
                return;
            }
            Select(card);
            RaiseSelectionAdded(card);
        }
        /// <summary>
        /// Removes the card and its highlight without a membership check; removing an unselected
        /// card is harmless for the list.
        /// </summary>
        private void Unselect(Card card)
        {
            this.selectedCards.Remove(card);
            card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
            var gameplayCardSelectOff = GlobalSingleton<AudioData>.Instance.GameplayCardSelectOff;
            if (gameplayCardSelectOff == null)
            {
                return;
            }
            gameplayCardSelectOff.Play2D();
        }
        private void UnselectAndRaise(Card card)
        {
            Unselect(card);
            RaiseSelectionRemoved(card);
        }
        /// <summary>
        /// Drops every highlight and empties the selection without sound or event; Single mode
        /// raises its own events afterwards.
        /// </summary>
        private void Clear()
        {
            foreach (var card in this.selectedCards)
            {
                card.HighlightSelector.EnableFlags(HighlightStyleFlags.Targetable, false);
            }
            this.selectedCards.Clear();
        }
        /// <summary>
        /// Shows the message at full color for the fade-delay time, then fades the alpha to zero
        /// over ErrorTextFadeSec.
        /// </summary>
        private void showError(string error)
        {
            // Color is set at full strength first, so a new error restarts the fade from fully
            // visible.
            this.ErrorText.Text = error;
            this.ErrorText.SetColor(this.ErrorTextColor);
            var errorTextColor = this.ErrorTextColor;
            errorTextColor.a = 0f;
            // The first node holds full color for ErrorTextFadeDelaySec and the second fades for
            // ErrorTextFadeSec; e.g. 1 and 0.5 leave the text invisible 1.5 seconds after the
            // error.
            AnimPath.Animate(this.ErrorText.gameObject, new[]
            {
                new AnimPath.Node(this.ErrorTextColor, this.ErrorText.transform.localScale, this.ErrorTextFadeDelaySec),
                new AnimPath.Node(errorTextColor, this.ErrorText.transform.localScale, this.ErrorTextFadeSec)
            }, null, AnimPath.PathFlags.Default);
        }
        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks before the first Show are ignored.
            if (this.cards == null)
            {
                return;
            }
            Card card = null;
            // A click that ends a drag of the scroll view is not treated as a selection.
            if (eventData.dragging)
            {
                return;
            }
            card = getCardFromScreenPosition(eventData.position);
            if (card == null)
            {
                return;
            }
            if (VisualIndex(card) < 0)
            {
                Log("Clicked a card that isn't in the wheel.");
                return;
            }
            // None only supports double-click zoom; DragSingle and unknown modes ignore clicks.
            switch (this.TargetingMode)
            {
                case TargetingMode.None:
                    TryDoubleClickZoom(eventData);
                    return;
                case TargetingMode.Single:
                {
                    // A second click of a double click zooms and is not treated as a new target.
                    if (TryDoubleClickZoom(eventData))
                    {
                        return;
                    }
                    if (ControllingPlayer == null)
                    {
                        return;
                    }
                    if (!ControllingPlayer.IsUiEnabled)
                    {
                        return;
                    }
                    // Checks whether more than one card was selected before the single-target
                    // click. If so, listeners get a reset instead of a remove/add pair, because
                    // Clear drops all previous selections.
                    var hadSeveralSelected = this.selectedCards.Count > 1;
                    // The first selected card is kept so listeners can be told it was replaced.
                    var previousSelected = (this.selectedCards.Count > 0) ? this.selectedCards[0] : null;
                    string targetError;
                    // CanTarget returns null to allow the target; any other string is the error
                    // message to show.
                    if (this.CanTarget == null || (targetError = this.CanTarget(card)) == null)
                    {
                        // Example: A selected, click B gives Remove(A) then Add(B); clicking A
                        // again gives Remove(A) then Add(A), since Clear drops it first.
                        Clear();
                        Select(card);
                        if (hadSeveralSelected)
                        {
                            RaiseSelectionReset();
                            return;
                        }
                        if (previousSelected != null)
                        {
                            RaiseSelectionRemoved(previousSelected);
                        }
                        RaiseSelectionAdded(card);
                        return;
                    }
                    if (targetError == null)
                    {
                        return;
                    }
                    showError(targetError);
                    return;
                }
                case TargetingMode.Toggle:
                    {
                        // Selection toggling is skipped while a card is zoomed, but a double click
                        // can still zoom or unzoom.
                        if (!ModalStates.Instance.IsActive(ModalState.CardZoom))
                        {
                            if (ControllingPlayer == null)
                            {
                                return;
                            }
                            if (!ControllingPlayer.IsUiEnabled)
                            {
                                return;
                            }
                            // Clicking a selected card removes it; a new card is added only if
                            // CanTarget allows it, otherwise the error is shown.
                            if (this.selectedCards.Contains(card))
                            {
                                UnselectAndRaise(card);
                            }
                            else
                            {
                                string targetError;
                                if (this.CanTarget == null || (targetError = this.CanTarget(card)) == null)
                                {
                                    SelectAndRaise(card);
                                }
                                else
                                {
                                    showError(targetError);
                                }
                            }
                        }
                        // Runs even when toggling was skipped, so a zoomed card can still be
                        // unzoomed with a double click.
                        TryDoubleClickZoom(eventData);
                        return;
                    }
                case TargetingMode.DragSingle:
                    return;
                default:
                    return;
            }
        }
        /// <summary>
        /// Returns true only on the second click of a double click on a wheel card. The click is
        /// then used up by zoom or unzoom even if neither applies.
        /// </summary>
        private bool TryDoubleClickZoom(PointerEventData eventData)
        {
            // Needs the GameController and a front player, because the double-click count is kept
            // per player.
            if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null)
            {
                return false;
            }
            var cardFromScreenPosition = getCardFromScreenPosition(eventData.position);
            // VisualIndex returns -1 for null, so a click on empty space or a foreign card never
            // counts.
            if (VisualIndex(cardFromScreenPosition) < 0)
            {
                return false;
            }
            var doublePressTimeSensitivity = InputNormalizer.DoublePressTimeSensitivity;
            if (SelectionController.FrontPlayer.CheckDoubleClick(cardFromScreenPosition, doublePressTimeSensitivity) == 2)
            {
                if (cardFromScreenPosition.CanBeZoomed())
                {
                    cardFromScreenPosition.Zoom();
                }
                else if (cardFromScreenPosition.CanBeUnzoomed())
                {
                    cardFromScreenPosition.Unzoom();
                }
                return true;
            }
            return false;
        }
        public void OnPointerDown(PointerEventData eventData)
        {
        }
        public void OnPointerUp(PointerEventData eventData)
        {
        }
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
        }
        /// <summary>
        /// Only the drag flag is tracked; scrolling itself is left to the scroll view.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            this.isDragging = true;
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            this.isDragging = false;
        }
        public void OnDrag(PointerEventData eventData)
        {
        }
        /// <summary>
        /// Saved canvas settings, filled when a zoom or settings menu opens and emptied on restore.
        /// </summary>
        private readonly List<CardWheel.OverriddenCanvasSortingLayer> OverriddenCanvasSortingLayers = new List<CardWheel.OverriddenCanvasSortingLayer>();
        /// <summary>
        /// Puts back each saved layer, sorting layer and camera, then forgets them, so a second
        /// call does nothing.
        /// </summary>
        private void RestoreOverriddenCanvasSortingLayers()
        {
            foreach (var overriddenCanvasSortingLayer in this.OverriddenCanvasSortingLayers)
            {
                var canvas = overriddenCanvasSortingLayer.Canvas;
                canvas.sortingLayerID = overriddenCanvasSortingLayer.OriginalSortingLayer;
                canvas.gameObject.layer = overriddenCanvasSortingLayer.OriginalLayer;
                canvas.worldCamera = overriddenCanvasSortingLayer.OriginalCamera;
            }
            this.OverriddenCanvasSortingLayers.Clear();
        }
        /// <summary>
        /// Wheels of type Unknown or LibraryZoom survive a soft reset; every other type is closed.
        /// </summary>
        public bool CloseOnSoftReset()
        {
            // Read by the soft reset logic outside this class.
            return this.CardWheelType != CardWheelType.Unknown && this.CardWheelType != CardWheelType.LibraryZoom;
        }
        /// <summary>
        /// While a card zoom or the settings menu is open, the wheel's canvases are moved to the
        /// default layer and camera so they draw beneath it. The original values are saved and put
        /// back when the state clears or the wheel closes.
        /// </summary>
        private void OnModalStatesChanged(object sender, ModalStateChangedArgs args)
        {
            var state = args.State;
            // Only a card zoom or the settings menu moves the wheel's canvases.
            if (state == ModalState.CardZoom || state == ModalState.SettingsMenu)
            {
                if (args.Set)
                {
                    // The HashSet keeps a canvas that meets more than one condition from being
                    // saved twice, which would otherwise restore it twice.
                    var canvasesToOverride = new HashSet<Canvas>();
                    foreach (var canvas in GetComponentsInChildren<Canvas>(true))
                    {
                        if (canvas.overrideSorting || canvas.isRootCanvas || canvas == this.backgroundCanvas)
                        {
                            canvasesToOverride.Add(canvas);
                        }
                    }
                    foreach (var canvas in canvasesToOverride)
                    {
                        this.OverriddenCanvasSortingLayers.Add(new CardWheel.OverriddenCanvasSortingLayer(canvas));
                        canvas.gameObject.layer = Layers.Default;
                        canvas.sortingLayerName = "Default";
                        canvas.worldCamera = Camera.main;
                    }
                    // After the canvases, the whole wheel hierarchy moves to the default layer
                    // too.
                    CcgUtil.SetLayerRecursively(gameObject, Layers.Default);
                }
                else
                {
                    // On clear, the hierarchy goes back to AboveOverlay before the saved canvas
                    // values are restored.
                    CcgUtil.SetLayerRecursively(gameObject, Layers.AboveOverlay);
                    RestoreOverriddenCanvasSortingLayers();
                }
            }
            // Runs on both set and clear of a card zoom, so the hovered card stays on AboveOverlay
            // even after the hierarchy moves to the default layer.
            if (args.State == ModalState.CardZoom)
            {
                var card = this.SelectionController.SelectedObject as Card;
                if (card != null)
                {
                    card.SetLayer(Layers.AboveOverlay);
                }
            }
        }
        /// <summary>
        /// Also hides the button background, which ShowButtons turns back on only if some button is
        /// shown.
        /// </summary>
        private void HideButtons()
        {
            if (Verify(this.ButtonBackground != null))
            {
                this.ButtonBackground.gameObject.SetActive(false);
            }
            foreach (var proxyButton in this.Buttons)
            {
                proxyButton.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Buttons are turned on in the order Ok, Custom0, Custom1, Custom2 and then Cancel. Each
        /// validator is refreshed so its interactable state matches the current player and
        /// selection.
        /// </summary>
        private void ShowButtons()
        {
            // Starts from all hidden so buttons from a previous configuration do not stay on.
            HideButtons();
            var anyButtonShown = false;
            var list = new List<ProxyButton>();
            if ((this.ControlFlags & CardWheelControlFlags.Ok) != CardWheelControlFlags.None)
            {
                list.Add(this.OkayButton);
                OnOkayValidatorChanged();
                anyButtonShown = true;
            }
            if ((this.ControlFlags & CardWheelControlFlags.Custom0) != CardWheelControlFlags.None)
            {
                list.Add(this.Custom0Button);
                OnCustom0ValidatorChanged();
                anyButtonShown = true;
            }
            if ((this.ControlFlags & CardWheelControlFlags.Custom1) != CardWheelControlFlags.None)
            {
                list.Add(this.Custom1Button);
                OnCustom1ValidatorChanged();
                anyButtonShown = true;
            }
            if ((this.ControlFlags & CardWheelControlFlags.Custom2) != CardWheelControlFlags.None)
            {
                list.Add(this.Custom2Button);
                OnCustom2ValidatorChanged();
                anyButtonShown = true;
            }
            if ((this.ControlFlags & CardWheelControlFlags.Cancel) != CardWheelControlFlags.None)
            {
                list.Add(this.CancelButton);
                anyButtonShown = true;
            }
            if (anyButtonShown)
            {
                if (Verify(this.ButtonBackground != null))
                {
                    this.ButtonBackground.gameObject.SetActive(true);
                }
            }
            // Buttons are activated after their validators have set interactable, in the order
            // they were added.
            for (var i = 0; i < list.Count; i++)
            {
                list[i].gameObject.SetActive(true);
            }
        }
        /// <summary>
        /// Each button handler first requires a controlling player with its UI enabled, then closes
        /// with that button's flag.
        /// </summary>
        public void OnOkayClicked()
        {
            if (!(this.ControllingPlayer != null) || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            Close(CardWheelControlFlags.Ok);
        }
        /// <summary>
        /// Cancel ignores OverlayClickCancels, so the cancel button also closes modal wheels.
        /// </summary>
        public void OnCancelClicked()
        {
            if (!(this.ControllingPlayer != null) || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            Cancel();
        }
        public void OnCustom0Clicked()
        {
            if (!(this.ControllingPlayer != null) || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            Close(CardWheelControlFlags.Custom0);
        }
        public void OnCustom1Clicked()
        {
            if (!(this.ControllingPlayer != null) || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            Close(CardWheelControlFlags.Custom1);
        }
        public void OnCustom2Clicked()
        {
            if (!(this.ControllingPlayer != null) || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            Close(CardWheelControlFlags.Custom2);
        }
        public void OnOkayValidatorChanged()
        {
            // A null validator means always valid; the button is still disabled when there is no
            // controlling player or the UI is disabled.
            this.OkayButton.Instance.interactable = (this.ControllingPlayer != null && this.ControllingPlayer.IsUiEnabled && (this.IsOkayValid == null || this.IsOkayValid()));
        }
        /// <summary>
        /// Same rule as the Okay validator, applied to the first custom button.
        /// </summary>
        public void OnCustom0ValidatorChanged()
        {
            this.Custom0Button.Instance.interactable = (this.ControllingPlayer != null && this.ControllingPlayer.IsUiEnabled && (this.IsCustom0Valid == null || this.IsCustom0Valid()));
        }
        public void OnCustom1ValidatorChanged()
        {
            this.Custom1Button.Instance.interactable = (this.ControllingPlayer != null && this.ControllingPlayer.IsUiEnabled && (this.IsCustom1Valid == null || this.IsCustom1Valid()));
        }
        public void OnCustom2ValidatorChanged()
        {
            this.Custom2Button.Instance.interactable = (this.ControllingPlayer != null && this.ControllingPlayer.IsUiEnabled && (this.IsCustom2Valid == null || this.IsCustom2Valid()));
        }
        /// <summary>
        /// Sent when a single-target click replaces more than one earlier selection.
        /// </summary>
        private void RaiseSelectionReset()
        {
            RaiseSelectionChanged(CardWheelSelectionChangedArgs.Reset());
        }
        private void RaiseSelectionRemoved(Card card)
        {
            if (this.ControllingPlayer == null || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            var cardIndex = VisualIndex(card);
            if (!Verify(cardIndex >= 0))
            {
                LogWarning("RaiseSelectionRemoved() invalid card index: {0}", cardIndex);
            }
            RaiseSelectionChanged(CardWheelSelectionChangedArgs.Remove(card, cardIndex));
        }
        /// <summary>
        /// Both selection notifications are dropped while the player's UI is disabled. The local
        /// selection has still changed, so listeners can fall out of step.
        /// </summary>
        private void RaiseSelectionAdded(Card card)
        {
            if (this.ControllingPlayer == null || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            var cardIndex = VisualIndex(card);
            if (!Verify(cardIndex >= 0))
            {
                LogWarning("RaiseSelectionAdded() invalid card index: {0}", cardIndex);
                return;
            }
            RaiseSelectionChanged(CardWheelSelectionChangedArgs.Add(card, cardIndex));
        }
        /// <summary>
        /// The UI check is repeated here because RaiseSelectionReset calls this directly.
        /// </summary>
        private void RaiseSelectionChanged(CardWheelSelectionChangedArgs args)
        {
            if (this.ControllingPlayer == null || !this.ControllingPlayer.IsUiEnabled)
            {
                return;
            }
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, args);
            }
        }
        /// <summary>
        /// Carries the close flags to OnClose handlers; OnAnimatedIn always receives Cancel here.
        /// </summary>
        public class SelectionEventArgs : EventArgs
        {
            public readonly CardWheelControlFlags SelectionControlFlags;
            public SelectionEventArgs(CardWheelControlFlags selectionControlFlags)
            {
                this.SelectionControlFlags = selectionControlFlags;
            }
        }
        /// <summary>
        /// Saves a canvas's layer, sorting layer and camera so they can be restored after a zoom or
        /// menu overlay.
        /// </summary>
        private struct OverriddenCanvasSortingLayer
        {
            /// <summary>
            /// Values captured at construction, before the canvas is moved, so restoring returns it
            /// exactly to its earlier setup.
            /// </summary>
            public readonly Canvas Canvas;
            public readonly int OriginalSortingLayer;
            public readonly int OriginalLayer;
            public readonly Camera OriginalCamera;
            public OverriddenCanvasSortingLayer(Canvas canvas)
            {
                this.Canvas = canvas;
                this.OriginalLayer = canvas.gameObject.layer;
                this.OriginalSortingLayer = canvas.sortingLayerID;
                this.OriginalCamera = canvas.worldCamera;
            }
        }
        /// <summary>
        /// Order matches the lifecycle; IsActive covers AnimatingIn and Active.
        /// </summary>
        private enum State
        {
            Inactive,
            AnimatingIn,
            Active,
            AnimatingOut
        }
    }
}
