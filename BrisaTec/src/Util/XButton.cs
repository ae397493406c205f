/*
 * Wraps Unity's Selectable as a button that turns pointer, submit and hotkey input into calls on a
 * serialized set of listener lists. Each handler first checks that the button is interactable,
 * then plays a sound, drives the TouchableBorder particle settings and invokes the matching event
 * list. A submit runs the click path too, and a registered hotkey calls Click. Tooltip visibility
 * follows the isOver flag, and the hotkey registration follows the interactable flag, which
 * DoStateTransition watches. Each Set*Action method holds one replaceable listener per event,
 * while AddEvents forwards every event to another InteractableEvents.
 */
using BrisaTec.Ccg;
using Caldavo;
using static BrisaTec.Ccg.InputController;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	public class XButton : Selectable, ISubmitHandler, ISelectHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
	{
		/// <summary>
		/// Set by pointer enter and cleared by pointer exit and OnDisable; it picks the border
		/// settings on pointer up and gates the tooltip.
		/// </summary>
		private bool isOver = false;
		/// <summary>
		/// Mirrors whether a tooltip is currently shown, so ShowTooltip and HideTooltip run only
		/// when visibility actually changes.
		/// </summary>
		private bool isTooltipShowing = false;
		private bool isTooltipShownWhenNotInteractable = false;
		/// <summary>
		/// Interactable value seen at the previous state transition; DoStateTransition compares
		/// against it to detect a flip.
		/// </summary>
		private bool lastInteractable = true;

		/// <summary>
		/// Border particle settings: Normal applies at rest, MouseOver on hover, Press on pointer
		/// down, with the Burst counts emitted once on entry or press.
		/// </summary>
		public float NormalEmissionRate = 5f;
		public float MouseOverEmissionRate = 15f;
		public float MouseOverWidthMultiplier = 1.5f;
		public int MouseOverBurst = 10;

		public float PressEmissionRate = 25f;
		public int PressBurst = 20;

		public Image HotkeyHint;
		public string HotkeyBinding;
		private HotkeyBindingDesc hotkeyBindingDesc;

		public TouchableBorder TouchableBorder;

		public GameObject ClickFx;
		public Vector2 TooltipBias = Vector2.zero;

		//***** Audio *****
		public string Tooltip;
		public MObject HoverSound;
		public MObject PressSound;
		public MObject ReleaseSound;

		/// <summary>
		/// Listener lists that every input handler below invokes; the Set*Action methods and
		/// AddEvents attach their listeners here.
		/// </summary>
		[SerializeField]
		private InteractableEvents events;

		//***** Actions *****
		internal UnityEngine.Events.UnityAction<BaseEventData> submitAction;
		internal UnityEngine.Events.UnityAction<BaseEventData> selectAction;
		internal UnityEngine.Events.UnityAction<BaseEventData> deselectAction;
		internal UnityEngine.Events.UnityAction<PointerEventData> clickAction;
		internal UnityEngine.Events.UnityAction<PointerEventData> pointerDownAction;
		internal UnityEngine.Events.UnityAction<PointerEventData> pointerUpAction;
		internal UnityEngine.Events.UnityAction<PointerEventData> pointerEnterAction;
		internal UnityEngine.Events.UnityAction<PointerEventData> pointerExitAction;

		/// <summary>
		/// Maps Unity's selection state to the public EState; any state not listed here falls to
		/// Normal.
		/// </summary>
		private EState translateSelectionState(SelectionState state)
		{
			switch (state)
			{
				case SelectionState.Disabled:
					return EState.Disabled;
				case SelectionState.Pressed:
					return EState.Pressed;
				case SelectionState.Highlighted:
					return EState.Highlighted;
				case SelectionState.Normal:
					return EState.Normal;
				default:
					return EState.Normal;
			}
		}

		[System.Serializable]
		public class StateTransitionEvent : UnityEvent<EState>
		{ }

		public enum EState
		{
			Normal,
			Highlighted,
			Pressed,
			Disabled
		}

		public EState CurrentSelectionState
		{
			get { return translateSelectionState(currentSelectionState); }
		}

		/// <summary>
		/// Raised from DoStateTransition with the translated state on every visual transition.
		/// </summary>
		public StateTransitionEvent OnStateTransitionEvent;

		/// <summary>
		/// Setting it re-evaluates the tooltip at once, so a hovered, non-interactable button can
		/// show or hide its tooltip without a pointer event.
		/// </summary>
		public bool IsTooltipShownWhenNotInteractable
		{
			get { return isTooltipShownWhenNotInteractable; }
			set
			{
				isTooltipShownWhenNotInteractable = value;
				updateTooltipShowing();
			}
		}

		/// <summary>
		/// Besides the base flag, toggles raycastTarget on the Graphic of this object, so a
		/// non-interactable button stops receiving pointer raycasts. Hotkey refresh happens later,
		/// in DoStateTransition.
		/// </summary>
		public bool Interactable
		{
			get
			{
				return interactable;
			}
			set
			{
				interactable = value;
				Graphic image = GetComponent<Graphic>();
				if (image != null)
				{
					image.raycastTarget = value;
				}
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			// Registers the hotkey, if one is set, now that the button is active.
			refreshHotkeyBinding();
		}

		protected override void OnDisable()
		{
			base.OnDisable();
			// Re-evaluates the hotkey binding for the disabled button, and clears hover so any
			// open tooltip is hidden.
			refreshHotkeyBinding();
			isOver = false;
			updateTooltipShowing();
		}

		/// <summary>
		/// Easy interface to set text on the XButton. Assumes that one of the components that this
		/// dude may encase will have text.
		/// </summary>
		public void SetText(string text)
		{
			// Searches in the order Text, TypogenicText, TextMeshProUGUI and sets only the first
			// one found; with none present the call does nothing.
			Text textComponent = GetComponentInChildren<Text>();
			if (textComponent != null) { textComponent.text = text; return; }
			TypogenicText customTextComponent = GetComponentInChildren<TypogenicText>();
			if (customTextComponent != null) { customTextComponent.Text = text; return; }
			TMPro.TextMeshProUGUI tmpTextComponent = GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if (tmpTextComponent != null) { tmpTextComponent.text = text; return; }
		}

		/// <summary>
		/// Easy interface to set text color on the XButton. Assumes that one of the components that this
		/// dude may encase will have text.
		/// </summary>
		public void SetTextColor(Color color)
		{
			Text textComponent = GetComponentInChildren<Text>();
			if (textComponent != null) { textComponent.color = color; return; }
			TypogenicText customTextComponent = GetComponentInChildren<TypogenicText>();
			// For TypogenicText only the top-left colour is set.
			if (customTextComponent != null) { customTextComponent.ColorTopLeft = color; return; }
			TMPro.TextMeshProUGUI tmpTextComponent = GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if (tmpTextComponent != null) { tmpTextComponent.color = color; return; }
		}
		/// <summary>
		/// NOTE: inputBinding param is a string only because the only important distinct value is whether
		///       it's "" or something. The actual esacape event will be handled generically at a upper level,
		///       but this is used to let the code know that the user intends for this button to have an
		///       escape key response.
		/// </summary>
		public void SetHotkeyBinding(string inputBinding, EGamepadInput gamepadInput)
		{
			// Defaults to a descriptor that triggers on key down.
			SetHotkeyBinding(inputBinding, gamepadInput, new HotkeyBindingDesc() { triggerKeyDown = true });
		}
		public void SetHotkeyBinding(string inputBinding, EGamepadInput gamepadInput, HotkeyBindingDesc hotkeyBindingDesc)
		{
			// The hint sprite is assigned even when the binding string is empty, but
			// refreshHotkeyBinding shows the hint only while the binding is active.
			Sprite hotkeyHintSprite = InputController.GetSpriteForHotkeyHint(gamepadInput);
			if (HotkeyHint != null)
				HotkeyHint.sprite = hotkeyHintSprite;

			HotkeyBinding = inputBinding;
			this.hotkeyBindingDesc = hotkeyBindingDesc;
			refreshHotkeyBinding();
		}
		public void SetHotkeyBinding(string inputBinding)
		{
			SetHotkeyBinding(inputBinding, new HotkeyBindingDesc() { triggerKeyDown = true });
		}
		public void SetHotkeyBinding(string inputBinding, HotkeyBindingDesc hotkeyBindingDesc)
		{
			HotkeyBinding = inputBinding;
			this.hotkeyBindingDesc = hotkeyBindingDesc;
			refreshHotkeyBinding();
		}

		/// <summary>
		/// A binding is active only while the button is active, enabled and interactable and has a
		/// non-empty binding string. The hint object is shown only if the binding is active and a
		/// sprite is assigned. If an InputController exists, the binding is registered or cleared.
		/// </summary>
		private void refreshHotkeyBinding()
		{
			bool isHotkeyBindingActive = isActiveAndEnabled && Interactable && !string.IsNullOrEmpty(HotkeyBinding);
			if (HotkeyHint != null)
			{
				if (isHotkeyBindingActive && (HotkeyHint.sprite != null))
				{
					HotkeyHint.gameObject.SetActive(true);
				}
				else
				{
					HotkeyHint.gameObject.SetActive(false);
				}
			}
			if (InputController.IsInstantiated)
			{
				if (isHotkeyBindingActive)
				{
					// The callback goes through Click, so a hotkey press re-checks the enabled and
					// interactable state before anything fires.
					InputController.Instance.SetHotkeyBinding(this, HotkeyBinding, (v) => { Click(); }, hotkeyBindingDesc);
				}
				else
				{
					InputController.Instance.ClearHotkeyBindings(this);
				}
			}
		}

		/// <summary>
		/// Runs only the click path: click effect and onPointerClick listeners, with no press or
		/// release sounds and no border change.
		/// </summary>
		public void Click()
		{
			if (isActiveAndEnabled && Interactable)
				OnPointerClick(new PointerEventData(EventSystem.current));
		}

		/// <summary>
		/// Replaces the previous listener from this method, leaving other listeners on onSubmit
		/// untouched; passing null just clears it. The other Set*Action methods follow the same
		/// pattern.
		/// </summary>
		public void SetSubmitAction(UnityEngine.Events.UnityAction<BaseEventData> action)
		{
			if (submitAction != null)
			{
				events.onSubmit.RemoveListener(submitAction);
				submitAction = null;
			}
			if (action != null)
			{
				submitAction = action;
				events.onSubmit.AddListener(action);
			}
		}
		public void SetSelectAction(UnityEngine.Events.UnityAction<BaseEventData> action)
		{
			if (selectAction != null)
			{
				events.onSelect.RemoveListener(selectAction);
				selectAction = null;
			}
			if (action != null)
			{
				selectAction = action;
				events.onSelect.AddListener(action);
			}
		}
		public void SetDeselectAction(UnityEngine.Events.UnityAction<BaseEventData> action)
		{
			if (deselectAction != null)
			{
				events.onDeselect.RemoveListener(deselectAction);
				deselectAction = null;
			}
			if (action != null)
			{
				deselectAction = action;
				events.onDeselect.AddListener(action);
			}
		}
		public void SetClickAction(UnityEngine.Events.UnityAction<PointerEventData> action)
		{
			if (clickAction != null)
			{
				events.onPointerClick.RemoveListener(clickAction);
				clickAction = null;
			}
			if (action != null)
			{
				clickAction = action;
				events.onPointerClick.AddListener(action);
			}
		}
		/// <summary>
		/// Builds a new wrapper on each call that ignores the event data, so the stored field is
		/// the only handle that can remove it later.
		/// </summary>
		private static UnityEngine.Events.UnityAction<PointerEventData> TranslateClickAction(UnityEngine.Events.UnityAction action)
		{
			return (ped) => action();
		}
		public void SetClickAction(UnityEngine.Events.UnityAction action)
		{
			if (clickAction != null)
			{
				events.onPointerClick.RemoveListener(clickAction);
				clickAction = null;
			}
			if (action != null)
			{
				clickAction = TranslateClickAction(action);
				events.onPointerClick.AddListener(clickAction);
			}
		}
		public void SetPointerDownAction(UnityEngine.Events.UnityAction<PointerEventData> action)
		{
			if (pointerDownAction != null)
			{
				events.onPointerDown.RemoveListener(pointerDownAction);
				pointerDownAction = null;
			}
			if (action != null)
			{
				pointerDownAction = action;
				events.onPointerDown.AddListener(action);
			}
		}
		public void SetPointerDownAction(UnityEngine.Events.UnityAction action)
		{
			if (pointerDownAction != null)
			{
				events.onPointerDown.RemoveListener(pointerDownAction);
				pointerDownAction = null;
			}
			if (action != null)
			{
				pointerDownAction = TranslateClickAction(action);
				events.onPointerDown.AddListener(pointerDownAction);
			}
		}
		public void SetPointerUpAction(UnityEngine.Events.UnityAction<PointerEventData> action)
		{
			if (pointerUpAction != null)
			{
				events.onPointerUp.RemoveListener(pointerUpAction);
				pointerUpAction = null;
			}
			if (action != null)
			{
				pointerUpAction = action;
				events.onPointerUp.AddListener(action);
			}
		}
		public void SetPointerUpAction(UnityEngine.Events.UnityAction action)
		{
			if (pointerUpAction != null)
			{
				events.onPointerUp.RemoveListener(pointerUpAction);
				pointerUpAction = null;
			}
			if (action != null)
			{
				pointerUpAction = TranslateClickAction(action);
				events.onPointerUp.AddListener(pointerUpAction);
			}
		}

		public static void VerifySetClickAction(XButton button, UnityEngine.Events.UnityAction action)
		{
			if (XDebug.Verify(button != null))
			{
				button.SetClickAction(action);
			}
		}

		public static void VerifySetButtonInteractable(XButton button, bool interactable)
		{
			if (XDebug.Verify(button != null))
			{
				// Writes the base flag directly, so unlike the Interactable setter it leaves the
				// Graphic's raycastTarget as it was.
				button.interactable = interactable;
			}
		}

		public void SetPointerEnterAction(UnityEngine.Events.UnityAction<PointerEventData> action)
		{
			if (pointerEnterAction != null)
			{
				events.onPointerEnter.RemoveListener(pointerEnterAction);
				pointerEnterAction = null;
			}
			if (action != null)
			{
				pointerEnterAction = action;
				events.onPointerEnter.AddListener(action);
			}
		}
		public void SetPointerExitAction(UnityEngine.Events.UnityAction<PointerEventData> action)
		{
			if (pointerExitAction != null)
			{
				events.onPointerExit.RemoveListener(pointerExitAction);
				pointerExitAction = null;
			}
			if (action != null)
			{
				pointerExitAction = action;
				events.onPointerExit.AddListener(action);
			}
		}

		/// <summary>
		/// Removing before adding keeps one copy of the listener; delegates to the same Invoke on
		/// the same event compare equal, so repeated AddEvents with the same source does not
		/// double-forward.
		/// </summary>
		private void addUniqueEventListener(UnityEngine.Events.UnityEvent<BaseEventData> onevent, UnityEngine.Events.UnityAction<BaseEventData> action)
		{
			onevent.RemoveListener(action);
			onevent.AddListener(action);
		}
		private void addUniqueEventListener(UnityEngine.Events.UnityEvent<PointerEventData> onevent, UnityEngine.Events.UnityAction<PointerEventData> action)
		{
			onevent.RemoveListener(action);
			onevent.AddListener(action);
		}
		/// <summary>
		/// Forwards each of this button's events into the matching event of otherEvents.
		/// </summary>
		public void AddEvents(InteractableEvents otherEvents)
		{
			addUniqueEventListener(events.onSubmit, otherEvents.onSubmit.Invoke);
			addUniqueEventListener(events.onSelect, otherEvents.onSelect.Invoke);
			addUniqueEventListener(events.onDeselect, otherEvents.onDeselect.Invoke);
			addUniqueEventListener(events.onPointerClick, otherEvents.onPointerClick.Invoke);
			addUniqueEventListener(events.onPointerDown, otherEvents.onPointerDown.Invoke);
			addUniqueEventListener(events.onPointerUp, otherEvents.onPointerUp.Invoke);
			addUniqueEventListener(events.onPointerEnter, otherEvents.onPointerEnter.Invoke);
			addUniqueEventListener(events.onPointerExit, otherEvents.onPointerExit.Invoke);
		}

		/// <summary>
		/// The base transition runs first, then listeners hear the new state. A change of
		/// interactable is noticed here and triggers a hotkey refresh. For example, going from
		/// interactable to disabled clears the hotkey and hides its hint.
		/// </summary>
		protected override void DoStateTransition(SelectionState state, bool instant)
		{
			bool wasInteractable = lastInteractable;
			base.DoStateTransition(state, instant);
			if (OnStateTransitionEvent != null)
				OnStateTransitionEvent.Invoke(translateSelectionState(state));
			bool isInteractable = interactable;
			lastInteractable = isInteractable;
			if (wasInteractable != isInteractable)
				refreshHotkeyBinding();
		}

		public void OnSubmit(BaseEventData eventData)
		{
			// Forces the pressed look, and FinishSubmit restores the real state after the fade.
			// With a fade duration of zero the coroutine restores it before StartCoroutine
			// returns.
			DoStateTransition(SelectionState.Pressed, instant: false);
			StartCoroutine(FinishSubmit());

			// Keyboard or gamepad submits carry plain BaseEventData, so a PointerEventData is
			// built and keeps the selected object for the click listeners.
			var pointerEventData = eventData as PointerEventData;
			if (pointerEventData == null)
			{
				pointerEventData = new PointerEventData(EventSystem.current);
				pointerEventData.selectedObject = eventData.selectedObject;
			}
			events.onSubmit.Invoke(eventData);
			// Submit listeners run before click listeners, and click listeners fire on submit as
			// well.
			OnPointerClick(pointerEventData);
		}

		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			events.onSelect.Invoke(eventData);
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			base.OnDeselect(eventData);
			events.onDeselect.Invoke(eventData);
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (IsInteractable())
			{
				if (ClickFx != null)
				{
					ClickFx.SetActive(true);
				}
				events.onPointerClick.Invoke(eventData);
			}
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);

			if (IsInteractable())
			{
				PressSound?.Play2D();

				events.onPointerDown.Invoke(eventData);

				// Border effects apply only when no press is recorded or the press belongs to this
				// button, not while another object holds the press.
				if (eventData.pointerPress == null || eventData.pointerPress == gameObject)
				{
					if (TouchableBorder != null)
					{
						TouchableBorder.EmissionRate = PressEmissionRate;
						TouchableBorder.Burst(PressBurst);
					}
				}
			}
		}

		public override void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);

			if (IsInteractable())
			{
				// No release sound when the pointer is released at the end of a drag.
				if (!eventData.dragging)
				{
					ReleaseSound?.Play2D();
				}

				events.onPointerUp.Invoke(eventData);

				if (eventData.pointerPress == null || eventData.pointerPress == gameObject)
				{
					if (TouchableBorder != null)
					{
						// On release the border returns to the hover or rest settings, depending
						// on whether the pointer is still over the button.
						TouchableBorder.WidthMultiplier = isOver ? MouseOverWidthMultiplier : 1;
						TouchableBorder.EmissionRate = isOver ? MouseOverEmissionRate : NormalEmissionRate;
					}
				}
			}
		}

		public override void OnPointerEnter(PointerEventData eventData)
		{
			base.OnPointerEnter(eventData);
			// isOver is set even when the button is not interactable, so
			// IsTooltipShownWhenNotInteractable can still show the tooltip.
			isOver = true;

			if (IsInteractable())
			{
				HoverSound?.Play2D();

				events.onPointerEnter.Invoke(eventData);

				if (eventData.pointerPress == null || eventData.pointerPress == gameObject)
				{
					if (TouchableBorder != null)
					{
						TouchableBorder.WidthMultiplier = MouseOverWidthMultiplier;
						TouchableBorder.EmissionRate = MouseOverEmissionRate;
						TouchableBorder.Burst(MouseOverBurst);
					}
				}
			}

			updateTooltipShowing();
		}

		public override void OnPointerExit(PointerEventData eventData)
		{
			base.OnPointerExit(eventData);
			isOver = false;

			if (IsInteractable())
			{
				events.onPointerExit.Invoke(eventData);

				if (TouchableBorder != null)
				{
					TouchableBorder.WidthMultiplier = 1;
					TouchableBorder.EmissionRate = NormalEmissionRate;
				}

				// Drops the EventSystem selection if this button holds it, so the button does not
				// stay selected after the pointer leaves.
				if (EventSystem.current.currentSelectedGameObject == gameObject)
				{
					EventSystem.current.SetSelectedGameObject(null);
				}
			}

			updateTooltipShowing();
		}

		private void updateTooltipShowing()
		{
			// The tooltip shows only while hovered with a non-empty Tooltip key, and either
			// interactable or allowed when not. The text is localized each time the tooltip is
			// shown.
			bool isInteractableOrShowingWhenNotInteractable = IsInteractable() || IsTooltipShownWhenNotInteractable;
			if (isOver && !string.IsNullOrEmpty(Tooltip) && isInteractableOrShowingWhenNotInteractable)
			{
				if (!isTooltipShowing)
				{
					isTooltipShowing = true;
					TooltipManager<UITooltip>.ShowTooltip(gameObject, TooltipBias, tooltip => tooltip.SetValues(Localization.Get(Tooltip), TextAnchor.MiddleCenter));
				}
			}
			else
			{
				if (isTooltipShowing)
				{
					isTooltipShowing = false;
					TooltipManager<UITooltip>.HideTooltip(gameObject);
				}
			}
		}

		private IEnumerator FinishSubmit()
		{
			// NOTE: the "unscaled" delta time is not affected by slow-motion game logic. since this coroutine
			//       needs to happen regardless, we are ensuring that it is not affected by that.
			float fadeTime = colors.fadeDuration;
			float elapsedTime = 0.0f;

			// Counts unscaled time, so a paused or slowed time scale does not stretch the wait.
			while (elapsedTime < fadeTime)
			{
				elapsedTime += UnityEngine.Time.unscaledDeltaTime;
				yield return null;
			}

			// Re-applies whatever selection state the button holds now, undoing the forced Pressed
			// look from OnSubmit.
			DoStateTransition(currentSelectionState, instant: false);
		}
	}
	// double wrapping of unity UI event types to ensure we can continue to add events to our buttons
	[System.Serializable]
	public class BaseEventDataEvent : UnityEvent<BaseEventData>
	{ }

	/// <summary>
	/// The concrete non-generic subclasses let Unity serialize these event types and show them in
	/// the inspector.
	/// </summary>
	[System.Serializable]
	public class PointerEventDataEvent : UnityEvent<PointerEventData>
	{ }
}
