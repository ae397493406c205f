/*
 * Shows the player's card collection as a vertically scrolling grid and drives it from keyboard,
 * controller, mouse wheel and pointer events. A static copy of the collection is either handed in
 * by ShowCardCollection before the scene loads or fetched from the client controller in Start, and
 * OnDestroy clears it. Once the copy exists, filters run asynchronously and their results refresh
 * the count labels, the no-match text and the auto-unmake button. Zooming a card disables
 * scrolling and registers a card-zoom modal state; OnUnzoomed re-enables scrolling and reselects
 * under the pointer. Crafting from the info panel feeds back through UpdateCard, which re-reads
 * the owned count from the client controller.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using Caldavo;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardCollectionUi : CardScrollUi, IEditorCardContainer, IBeginDragHandler, IEndDragHandler {
		/// <summary>
		/// Distance from either end of the scroll range within which updateScrollButtonVisibility
		/// turns the matching scroll button's toggle off.
		/// </summary>
		public float ScrollButtonFadeThreshold = 30f;

		public Transform zoomTarget;
		public CardFilters filters;
		public Text cardCount;
		public ParticleSystem newCardVfx;
		public TypogenicText NoMatchText;
		public Button ScrollUpButton;
		public Button ScrollDownButton;
		public LerpToggleBase ScrollUpButtonLerpToggle;
		public LerpToggleBase ScrollDownButtonLerpToggle;
		public CardInfoPanel CardInfoPanel;
		public CraftingPanel CraftingPanel;
		public MObject HoverSound;
		public ProxyButton AutoUnmakeButton;
		public AutoUnmakePanel AutoUnmakePanel;

		/// <summary>
		/// Static so ShowCardCollection can set it before this scene's instance exists; it always
		/// holds a clone, so flag and count edits here stay off the source list.
		/// </summary>
		private static CardList s_collection;
		/// <summary>
		/// Set only in Awake, and only when the scene was opened in card-collection mode.
		/// </summary>
		private static CardCollectionUi instance;
		/// <summary>
		/// Last filter result, kept so UpdateCardCount(null) can refresh filter counts without
		/// running a new filter.
		/// </summary>
		private CardFilterResult cardFilterResult;
		private Canvas canvas;
		private CanvasGroup canvasGroup;
		/// <summary>
		/// Non-null from Zoom until OnUnzoomed; while set, selection is disabled and a second zoom
		/// is refused.
		/// </summary>
		private BaseEditorCard zoomedCard;
		private BaseEditorCard lastClickCard;
		/// <summary>
		/// True after keyboard or controller navigation, which stops pointer hover and exit from
		/// changing the selection; any mouse movement sets it back to false.
		/// </summary>
		private bool keyboardActivated;
		private bool dragging;
		/// <summary>
		/// True when a grid drag began with no mouse axis motion; while true, hovering a card plays
		/// the sound but does not select it.
		/// </summary>
		private bool touchDrag;
		private float lastClickTime;
		/// <summary>
		/// Per-axis repeat accumulators for handleJoystickDirection; zero means the axis is back
		/// inside its dead zone.
		/// </summary>
		private float controllerDpadX;
		private float controllerDpadY;
		private float controllerLeftStickX;
		private float controllerLeftStickY;
		/// <summary>
		/// Non-zero while the trigger is held past its threshold, so one press zooms or unzooms
		/// only once.
		/// </summary>
		private float controllerLRTrigger;
		private const int downloadBufferSize = 4096;

		public static CardCollectionUi Instance
		{
			get { return instance; }
		}

		public static bool IsInstantiated
		{
			get { return instance != null; }
		}

		public bool KeyboardActive
		{
			get { return keyboardActivated; }
		}

		public override bool IsDragging
		{
			get { return dragging; }
		}

		public bool IsTouchDrag
		{
			get { return touchDrag; }
		}

		public bool Interactable
		{
			get 
			{
				// Update handles input only while this is true, and the canvas group stays
				// non-interactable until the collection has loaded.
				return Application.isFocused && canvasGroup.interactable;
			}
		}

		public bool IsDraggingCard
		{
			get
			{			
				return false;
			}
		}

		public ParticleSystem NewCardVfx
		{
			get { return newCardVfx; }
		}

		public BaseEditorCard SelectedCard
		{
			get { return selectedCard; }
		}
		
		public CardList Cards
		{
			get { return s_collection; }
		}

		public static void ShowCardCollection(CardList collection)
		{
			// A null collection fails the check and the scene is not loaded.
			if (XDebug.Verify(collection != null))
			{
				s_collection = collection.Clone();
				GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.CardCollection;
				GlobalSingleton<ClientController>.Instance.LoadScene("CardCollection");
			}
		}

		private void Awake()
		{
			// In any other mode the object switches itself off, and instance keeps its previous
			// value.
			if (GlobalSingleton<CollectionSceneParameters>.Instance.Mode != CollectionSceneParameters.CollectionMode.CardCollection)
			{
				gameObject.SetActive(false);
				return;
			}
			instance = this;
		}

		private void Start()
		{
			ClientController.ApplicationInitialize();
			canvas = GetComponentInParent<Canvas>();
			canvasGroup = GetComponentInParent<CanvasGroup>();
			container = this;
			// Input stays blocked until onCollectionLoaded makes the group interactable again.
			canvasGroup.interactable = false;
			keyboardActivated = false;
			Init(this, RectTransform.Axis.Vertical);
			TopBar.Init("Title_Collection", true, NavButtonType.Back, new UnityAction(OnBackButtonPressed), new Action(EscapeKeyHandler));

			if (NoMatchText != null)
			{
				NoMatchText.Text = "";
			}

			if (XDebug.Verify(ScrollUpButton != null && ScrollDownButton != null))
			{
				// Existing listeners are removed first, so only the paging handlers remain on each
				// button.
				ScrollUpButton.onClick.RemoveAllListeners();
				ScrollUpButton.onClick.AddListener(() => pagePrev());
				ScrollDownButton.onClick.RemoveAllListeners();
				ScrollDownButton.onClick.AddListener(() => pageNext());
			}

			ProxyButton.VerifySetButtonInteractable(AutoUnmakeButton, false);

			// No collection was handed in, so it is requested; the callback ignores its argument
			// and clones the controller's stored collection instead.
			if (s_collection == null)
			{
				GlobalSingleton<ClientController>.Instance.RetrieveCollection((CardList collection) =>
				{
					if (XDebug.Verify(GlobalSingleton<ClientController>.Instance.HasCollection))
					{
						s_collection = GlobalSingleton<ClientController>.Instance.Collection.Clone();
						onCollectionLoaded();
					}
				});
			}
			else
			{
				onCollectionLoaded();
			}

			if (this.CraftingPanel != null)
			{
				CraftingPanel.ResetUndo();
			}

			SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();
		}

		/// <summary>
		/// A card missing from the list still gets an info object with count zero and owned, new
		/// and gallery flags false; null comes back only for a null collection. Gallery access also
		/// needs the client controller to exist.
		/// </summary>
		public static EditorCardInfo getEditorCardInfo(CardList collection, GUID cardguid)
		{
			if (collection == null)
			{
				return null;
			}

			EditorCardInfo info = new EditorCardInfo(cardguid, 0u, false, false, false);
			uint count;
			bool isNew;
			if (collection.GetCardInfo(cardguid, out count, out isNew))
			{
				info.Count = info.CountInCollection = count;
				info.isNew = isNew;
				info.isOwned = true;
				info.allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);
			}
			return info;
		}

		public bool IsSelectionEnabled()
		{
			if (ModalStates.Instance.IsSelectionDisabled() || zoomedCard != null)
			{
				return false;
			}
			return true;
		}

		protected override void onCardAdded(BaseEditorCard card)
		{
			base.onCardAdded(card);
			EditorCard editorCard = card as EditorCard;
			if (editorCard != null)
			{
				editorCard.ShowPipCount(editorCard.Count, 0u, 0u);
			}
		}

		/// <summary>
		/// Static with an explicit target because the filter finishes asynchronously; the scene
		/// check keeps a destroyed view from being updated.
		/// </summary>
		private static void filterCompleteCallback(CardCollectionUi ui, CardFilterResult results)
		{
			if (ui.ExistsInScene())
			{
				ui.UpdateCardCount(results);
			}
		}

		private void onCollectionLoaded()
		{
			if (XDebug.Verify(s_collection != null))
			{
				canvasGroup.interactable = true;
				filters.InitButtons(ToggleFilter, s_collection, null, false);
				// A local copy is captured so the info lambda keeps using this list even after
				// OnDestroy nulls the static field.
				CardList collection = s_collection;
				ApplyFilterAsyncCancellingPrevious(
					(GUID guid) => getEditorCardInfo(collection, guid),
					filters.GetFilterInfo(),
					(CardFilterResult results) => filterCompleteCallback(this, results));
				resizeContent(true);
			}
			// These run even when the collection check above fails.
			updateScrollButtonVisibility();
			updateAutoUnmakeButton();
			ProxyButton.VerifySetButtonClickHandler(AutoUnmakeButton, new UnityAction(autoUnmake));
		}

		public float GetCanvasScaleFactor()
		{
			if (canvas == null)
			{
				return 1f;
			}
			return canvas.scaleFactor;
		}

		private void Update()
		{
			if (Interactable)
			{
				base.Update();
				handleKeyboardInput();
				handleJoystickInput();
				handleMouseInput();
			}
		}

		private void directionArrowHelper(BaseEditorCard card)
		{
			keyboardActivated = true;
			if (card != null)
			{
				Select(card);
				if (!IsFullyInView(card))
				{
					ScrollToTarget(card, false);
				}
			}
		}

		/// <summary>
		/// Steps |dir| cards from LastSelectedCard and stops early at an edge where no next card
		/// exists. For example, dir -3 with row true moves up to three rows up. With nothing
		/// currently selected, no stepping happens and the last selected card is simply selected
		/// again.
		/// </summary>
		private void selectInDirection(int dir, bool row, bool wrap = true)
		{
			if (!IsSelectionEnabled())
			{
				return;
			}

			BaseEditorCard card = LastSelectedCard;
			if (selectedCard != null)
			{
				for (int i = 0; card != null && i < XMath.Abs(dir); i++)
				{
					BaseEditorCard next = dir < 0 ? GetPrevCard(card, row, wrap) : GetNextCard(card, row, wrap);
					if (next == null)
					{
						break;
					}
					card = next;
				}
			}
			directionArrowHelper(card);
		}

		/// <summary>
		/// Works as a repeat accumulator. Pushing past the dead zone from rest sets ±100 and moves
		/// at once; holding adds delta*sensitivity each frame. After each move the register drops
		/// by 100 but keeps a magnitude of at least 1, because zero means a fresh press. Example:
		/// delta 1, sensitivity 20 gives 100 (move, then 1), 21, 41, 61, 81, 101 (move, then 1).
		/// </summary>
		private void handleJoystickDirection(string name, bool row, float delta, ref float register, float deadzone, float sensitivity)
		{
			if (!IsSelectionEnabled())
			{
				return;
			}

			if (delta < -deadzone)
			{
				register = register == 0f ? -100f : register + delta * sensitivity;
				if (register <= -100f)
				{
					selectInDirection(-1, row, false);
					register = XMath.Min(-1f, register + 100f);
				}
			}
			else if (delta > deadzone)
			{
				register = register == 0f ? 100f : register + delta * sensitivity;
				if (register >= 100f)
				{
					selectInDirection(1, row, false);
					register = XMath.Max(1f, register - 100f);
				}
			}
			else
			{
				register = 0f;
			}
		}

		private void handleLeftRightTriggerZoom()
		{
			// Any axis value of exactly zero rearms the trigger. A negative press zooms an idle
			// selected card or unzooms a zoomed one; a positive press only unzooms.
			float trigger = Input.GetAxis("LRTrigger");
			if (trigger == 0f)
			{
				controllerLRTrigger = 0f;
				return;
			}

			float sensitivity = GlobalSingleton<GameDatabase>.Instance.uiData.LRTriggerSensitivity;
			if (trigger < -sensitivity && controllerLRTrigger == 0f)
			{
				controllerLRTrigger = trigger;
				if (selectedCard != null)
				{
					if (selectedCard.IsIdle)
					{
						Zoom(selectedCard);
						return;
					}
					if (selectedCard.Zoomed || selectedCard.Zooming)
					{
						Unzoom();
					}
				}
			}
			else if (trigger > sensitivity && controllerLRTrigger == 0f)
			{
				controllerLRTrigger = trigger;
				if (selectedCard != null && (selectedCard.Zoomed || selectedCard.Zooming))
				{
					Unzoom();
				}
			}
		}

		private void handleJoystickInput()
		{
			GameDatabase.UIData uiData = GlobalSingleton<GameDatabase>.Instance.uiData;
			handleJoystickDirection("DpadX", false, Input.GetAxis("DpadX"), ref controllerDpadX, 0f, uiData.DPadSensitivityX);
			// DpadY is negated before use while LeftStickY is not. In either case a negative delta
			// selects the previous row and a positive delta the next.
			handleJoystickDirection("DpadY", true, -Input.GetAxis("DpadY"), ref controllerDpadY, 0f, uiData.DPadSensitivityY);
			handleJoystickDirection("LeftStickX", false, Input.GetAxis("LeftStickX"), ref controllerLeftStickX, uiData.LeftStickDeadZone, uiData.LeftStickSensitivityX);
			handleJoystickDirection("LeftStickY", true, Input.GetAxis("LeftStickY"), ref controllerLeftStickY, uiData.LeftStickDeadZone, uiData.LeftStickSensitivityY);
			handleLeftRightTriggerZoom();
		}

		private void OnGUI()
		{
			// Only wheel events matter here. While a card is zoomed, the wheel unzooms instead of
			// scrolling, and during the unzoom animation it is ignored.
			if (Event.current.type != EventType.ScrollWheel)
			{
				return;
			}

			if (selectedCard != null)
			{
				if (selectedCard.Zoomed || selectedCard.Zooming)
				{
					Unzoom();
					return;
				}
				if (selectedCard.Unzooming)
				{
					return;
				}
			}

			// The wheel moves by one cell height in normalized units. Example: DenormalizedHeight
			// 1000, CellHeight 200, position 0.5 gives (500 - 200) / 1000 = 0.3, clamped to at
			// least 0.
			if (Input.GetAxis("Mouse ScrollWheel") < 0f)
			{
				if (DenormalizedHeight > 0f)
				{
					float position = scrollrect.verticalNormalizedPosition * DenormalizedHeight - CellHeight;
					ScrollToTarget(XMath.Max(0f, position / DenormalizedHeight), false);
				}
				return;
			}

			if (Input.GetAxis("Mouse ScrollWheel") > 0f)
			{
				if (DenormalizedHeight > 0f)
				{
					float position = scrollrect.verticalNormalizedPosition * DenormalizedHeight + CellHeight;
					ScrollToTarget(XMath.Min(1f, position / DenormalizedHeight), false);
				}
				return;
			}

			// With a zero wheel axis, the event's own delta scrolls instead, scaled by frame time
			// and grid height; Max(GridHeight, 1) avoids dividing by zero on an empty grid.
			if (!IsScrolling)
			{
				float step = -Event.current.delta.y * Time.deltaTime * (500f / XMath.Max(GridHeight, 1));
				scrollrect.verticalNormalizedPosition = XMath.Clamp(scrollrect.verticalNormalizedPosition + step, 0f, 1f);
			}
		}

		private void handleMouseInput()
		{
			if (!IsSelectionEnabled())
			{
				return;
			}

			if (Input.GetAxis("Mouse X") != 0f || Input.GetAxis("Mouse Y") != 0f)
			{
				keyboardActivated = false;
			}
		}

		private void handleKeyboardInput()
		{
			// While the search field has focus, keys belong to it and no navigation happens.
			if (filters != null && filters.IsSearchFieldFocused)
			{
				return;
			}

			if (Input.GetKeyUp(KeyCode.Return) && selectedCard != null)
			{
				// Return zooms only when no zoom is active or pending; otherwise it unzooms a
				// zoomed or zooming card.
				if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && zoomedCard == null && selectedCard.IsIdle)
				{
					Zoom(selectedCard);
				}
				else if (selectedCard.Zoomed || selectedCard.Zooming)
				{
					Unzoom();
				}
			}

			if (Input.GetKeyUp(KeyCode.LeftArrow))
			{
				selectInDirection(-1, false, true);
			}
			if (Input.GetKeyUp(KeyCode.RightArrow))
			{
				selectInDirection(1, false, true);
			}
			if (Input.GetKeyUp(KeyCode.UpArrow))
			{
				selectInDirection(-1, true, true);
			}
			if (Input.GetKeyUp(KeyCode.DownArrow))
			{
				selectInDirection(1, true, true);
			}
			// Paging jumps a page less one row, at least two rows: PageHeight 5 moves 4 rows and
			// PageHeight 1 moves 2. Paging fires on key down, unlike the arrows, which fire on
			// release.
			if (Input.GetKeyDown(KeyCode.PageUp))
			{
				selectInDirection(-XMath.Max(PageHeight - 1, 2), true, true);
			}
			if (Input.GetKeyDown(KeyCode.PageDown))
			{
				selectInDirection(XMath.Max(PageHeight - 1, 2), true, true);
			}
		}

		public override void OnScroll(Vector2 vec)
		{
			base.OnScroll(vec);
			updateScrollButtonVisibility();
		}

		private void updateScrollButtonVisibility()
		{
			// Button visibility is frozen while a card is zoomed.
			if (ModalStates.Instance.IsActive(ModalState.CardZoom))
			{
				return;
			}

			if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
			{
				// Scrolling counts only when the content is more than 20 units taller than the
				// viewport. The negated anchored y serves as the offset. Example: content 1000,
				// viewport 400, threshold 30 turns the up toggle on while the offset is below 570
				// and the down toggle on while it is above 30.
				bool scrollable = Content.rect.height > ScrollRect.viewport.rect.height + 20f;
				ScrollUpButtonLerpToggle.IsOn = scrollable && -Content.anchoredPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
				ScrollDownButtonLerpToggle.IsOn = scrollable && -Content.anchoredPosition.y > ScrollButtonFadeThreshold;
			}
		}

		/// <summary>
		/// A null argument reuses the stored filter result for the counts and leaves the no-match
		/// text unchanged.
		/// </summary>
		public void UpdateCardCount(CardFilterResult results = null)
		{
			if (cardCount != null)
			{
				cardCount.text = s_collection.Count.ToString();
			}

			CardList collection = s_collection;
			if (results != null)
			{
				cardFilterResult = results;
			}
			filters.UpdateCounts(cardFilterResult, (GUID guid) => getEditorCardInfo(collection, guid));

			if (results != null && NoMatchText != null)
			{
				bool noMatch = results.MatchingCards.Count == 0;
				NoMatchText.Text = noMatch ? Localization.Get("NoFilterMatch") : "";
			}
			updateAutoUnmakeButton();
		}

		public void ToggleFilter()
		{
			if (s_collection == null)
			{
				return;
			}

			// The scroll position is saved so the grid can return to it after the refilter
			// finishes.
			float scrollPosition = scrollrect.verticalNormalizedPosition;
			CardList collection = s_collection;
			ApplyFilterAsyncCancellingPrevious(
				(GUID guid) => getEditorCardInfo(collection, guid),
				filters.GetFilterInfo(),
				(CardFilterResult results) =>
				{
					if (this.ExistsInScene())
					{
						scrollrect.verticalNormalizedPosition = scrollPosition;
						UpdateCardCount(results);
					}
				});
		}

		/// <summary>
		/// The previous card is unselected, unfocused and snapped back to its grid position. While
		/// a drag or scroll velocity is active, the new card is not selected, so nothing stays
		/// selected. Passing null only deselects.
		/// </summary>
		public override void Select(BaseEditorCard card)
		{
			if (selectedCard != null && selectedCard != card)
			{
				BaseEditorCard previous = selectedCard;
				selectedCard = null;
				previous.Unselect();
				previous.Unfocus();
				previous.transform.localPosition = CalcGridPosition(previous);
				if (!SlugMode)
				{
					MSound hoverOff = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff;
					if ((object)hoverOff != null)
					{
						hoverOff.Play2D(0f, -1f, 1f, 0f);
					}
				}
			}

			if (IsDragging || HasVelocity)
			{
				return;
			}

			selectedCard = card;
			SetLastSelectedCard(card);
			if (card != null)
			{
				card.Select();
				card.Focus();
				if (!SlugMode)
				{
					card.transform.localPosition = CalcGridPosition(card);
					MSound hoverOn = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn;
					if ((object)hoverOn != null)
					{
						hoverOn.Play2D(0f, -1f, 1f, 0f);
					}
				}
			}
		}

		public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
		{
			if (!IsSelectionEnabled())
			{
				return;
			}

			MSound hoverOn = GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn;
			if ((object)hoverOn != null)
			{
				hoverOn.Play2D(0f, -1f, 1f, 0f);
			}

			if (IsTouchDrag)
			{
				return;
			}

			// Hover selects only in pointer mode and only idle cards.
			if (!KeyboardActive && card.IsIdle)
			{
				Select(card);
			}
		}

		public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
		{
			// Leaving a card clears the selection only in pointer mode. It also always marks the
			// card as no longer new in the local copy.
			if (selectedCard == card && !keyboardActivated && card.IsIdle)
			{
				Select(null);
			}
			if (s_collection != null)
			{
				s_collection.SetCardIsNew(card.Guid, false);
			}
		}

		public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
		{
			if (selectedCard != card)
			{
				Select(card);
			}
		}

		public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
		{
		}

		public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
		{
			if (eventData.button == PointerEventData.InputButton.Left)
			{
				// A second left click on the same card within the double-press window zooms it.
				if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == card)
				{
					Zoom(card);
					ClearDoubleClick();
				}
				lastClickTime = Time.time;
				lastClickCard = card;
			}
		}

		private void ClearDoubleClick()
		{
			lastClickTime = float.NegativeInfinity;
			lastClickCard = null;
		}

		/// <summary>
		/// Card drag events are forwarded to the scroll rect, so dragging over a card scrolls the
		/// grid.
		/// </summary>
		public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnInitializePotentialDrag(eventData);
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			CardTooltipCollection.HideAll();
			dragging = true;
			// No mouse axis motion at drag start is taken as a touch drag.
			touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0f);
		}

		public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnBeginDrag(eventData);
			CardTooltipCollection.HideAll();
			dragging = true;
			touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0f);
		}

		public void OnDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnDrag(eventData);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			touchDrag = false;
			dragging = false;
			selectCardUnderPointer();
		}

		public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
		{
			scrollrect.OnEndDrag(eventData);
			dragging = false;
			selectCardUnderPointer();
		}

		public void UpdateCard(GUID cardGuid)
		{
			// An invalid guid, or a card not currently in the grid, is ignored.
			if (cardGuid == GUID.Invalid)
			{
				return;
			}

			EditorCard card = FindCard(cardGuid) as EditorCard;
			if (card != null)
			{
				UpdateCard(card);
			}
		}

		public void UpdateCard(EditorCard card)
		{
			if (!XDebug.Verify(card != null))
			{
				return;
			}

			// The count is read from the client controller's collection and written into the local
			// copy, then the card's ownership and gallery flags follow from whether that count is
			// non-zero.
			uint count = GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(card.Guid);
			s_collection.SetCardCount(card.Guid, count, false);
			card.Count = count;
			card.IsOwned = count != 0u;
			card.Phantom = false;
			card.AllowGallery = card.IsOwned;
			card.Setup(true, false);
			// Refreshes the labels and the auto-unmake button using the last filter result.
			UpdateCardCount(null);
		}

		/// <summary>
		/// Passed to the info panel in Zoom, so crafting in that panel refreshes the zoomed card.
		/// </summary>
		private void craftingUpdate(EditorCard card)
		{
			if (XDebug.Verify(card != null && s_collection != null))
			{
				UpdateCard(card.Guid);
			}
		}

		private void onGallery(bool showGallery)
		{
			// The info panel fades out while the gallery is shown and back in when it closes.
			if (XDebug.Verify(this.CardInfoPanel != null && this.CraftingPanel != null))
			{
				this.CardInfoPanel.FadeInOut(!showGallery);
			}
		}

		private void Zoom(BaseEditorCard baseCard)
		{
			// Only one zoom at a time; later requests are dropped until OnUnzoomed.
			if (ModalStates.Instance.IsActive(ModalState.CardZoom) || zoomedCard != null)
			{
				return;
			}

			DisableScrolling();
			zoomedCard = baseCard;
			// The modal state carries an Unzoom(baseCard) callback, which Unzoom() and the escape
			// handling go through.
			ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => Unzoom(baseCard));

			EditorCard editorCard = baseCard as EditorCard;
			if (editorCard != null)
			{
				editorCard.HideCount();
			}

			// Once the zoom completes, the count is shown and the info panel is set up, in
			// crafting mode when the crafting filter toggle is on.
			base.Zoom(baseCard, zoomTarget, this.CardInfoPanel, (BaseEditorCard zoomed, bool done) =>
			{
				EditorCard zoomedEditorCard = zoomed as EditorCard;
				if (zoomedEditorCard != null)
				{
					zoomedEditorCard.OnGalleryFn = onGallery;
					if (XDebug.Verify(this.CardInfoPanel != null && this.CraftingPanel != null))
					{
						zoomedEditorCard.ShowCount(zoomedEditorCard.Count);
						bool crafting = filters != null && filters.filterCrafting.isOn;
						this.CardInfoPanel.Init(zoomedEditorCard, crafting, this.CraftingPanel, craftingUpdate);
						this.CardInfoPanel.Show(false);
					}
				}
			});
		}

		private void Unzoom()
		{
			// Clears the card-zoom modal state instead of unzooming the card directly.
			ModalStates.Instance.Clear(ModalState.CardZoom, null);
		}

		public override void Unzoom(BaseEditorCard basecard)
		{
			base.Unzoom(basecard);
			EditorCard editorCard = basecard as EditorCard;
			if (editorCard != null)
			{
				editorCard.HideCount();
			}

			if (XDebug.Verify(this.CardInfoPanel != null))
			{
				this.CardInfoPanel.Hide(false);
				if (XDebug.Verify(this.CraftingPanel != null))
				{
					this.CraftingPanel.ClearCard();
				}
			}
		}

		/// <summary>
		/// Runs after the unzoom finishes. Clearing zoomedCard here re-enables selection and zoom,
		/// and the pointer selection is then refreshed.
		/// </summary>
		public void OnUnzoomed(BaseEditorCard card)
		{
			EditorCard editorCard = card as EditorCard;
			if (editorCard != null)
			{
				editorCard.ShowPipCount(editorCard.Count, 0u, 0u);
			}
			zoomedCard = null;
			EnableScrolling();
			selectCardUnderPointer();
		}

		public void OnBackButtonPressed()
		{
			// New-card flags are cleared before the scene is left.
			GlobalSingleton<ClientController>.Instance.ClearNewCards();
			GlobalSingleton<ClientController>.Instance.LoadLastScene();
		}

		public void EscapeKeyHandler()
		{
			if (!Application.isFocused)
			{
				return;
			}
			// Escape closes a modal first, then a filter state, and leaves the scene only when
			// neither took it.
			if (ModalStates.TryEscape())
			{
				return;
			}
			if (filters != null && filters.TryEscape())
			{
				return;
			}
			OnBackButtonPressed();
		}

		public void OnDestroy()
		{
			// Clearing the static copy makes the next visit either receive a collection from
			// ShowCardCollection or fetch one in Start.
			s_collection = null;
			instance = null;
		}

		private bool hasCardsToAutoUnmake()
		{
			// Below player level 1 the button stays disabled.
			if (GlobalSingleton<ClientController>.Instance.PlayerLevel < 1)
			{
				return false;
			}

			if (XDebug.Verify(s_collection != null))
			{
				foreach (KeyValuePair<GUID, CardList.CardInfo> entry in s_collection)
				{
					CardList.CardInfo info = entry.Value;
					CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(info.CardGuid, "");
					// True as soon as any deck-valid card is owned beyond its rarity's deck
					// maximum; for example, owning 3 copies where the rarity allows 2 enables the
					// button.
					if (XDebug.Verify(cardData != null)
						&& cardData.IsValidInDeck(GlobalSingleton<ClientController>.Instance.GameSettings)
						&& info.Count > GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
					{
						return true;
					}
				}
			}
			return false;
		}

		private void updateAutoUnmakeButton()
		{
			ProxyButton.VerifySetButtonInteractable(AutoUnmakeButton, hasCardsToAutoUnmake());
		}

		private void autoUnmake()
		{
			if (XDebug.Verify(this.AutoUnmakePanel != null))
			{
				this.AutoUnmakePanel.Show(this, false);
			}
		}
	}
}
