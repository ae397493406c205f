using UnityEngine;
using Caldavo;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
	public class XToggle : Toggle
	{
		/// Play when the toggle has been turned ON.
		public MObject ToggleOnSound;
		/// Play when the toggle has been turned OFF.
		public MObject ToggleOffSound;

		/// Plays anytime the toggle is pressed while interactable.
		///
		/// If the Toggle does not have a clickable Graphic component, this will do nothing, and OnPointerClick / OnPointerEnter will not be fired.
		public MObject PressSound;

		/// Play whenever the mouse pointer moves onto any clickable Graphic component within the
		///  Toggle
		public MObject HoverSound;

		/// <summary>
		/// Hashed once and shared, so updateState doesn't rehash the parameter name on every
		/// change.
		/// </summary>
		private static readonly int AnimatorParamToggled = Animator.StringToHash("Toggled");

		/// The image that we want to change to ON/OFF images. Can add more images later if we need,
		///  but for now we just need the one
		public Image Icon;

		/// Automatically sets canvasGrup.blocksRaycasts
		public bool AutoUpdateInteractable = false;
		CanvasGroup CanvasGroup;

		protected override void Awake()
		{
			base.Awake();

			CanvasGroup = GetComponent<CanvasGroup>();

			this.onValueChanged.AddListener(onValueChangedCallback);
		}

		private void updateState()
		{
			// The animator is only driven while active. OnEnable calls this again, so a change
			// made while disabled still shows when the toggle is enabled again.
			if (animator != null && isActiveAndEnabled)
			{
				animator.SetBool(AnimatorParamToggled, isOn);
			}

			if (AutoUpdateInteractable)
			{
				// Without a CanvasGroup the interactable update is skipped entirely.
				if(XDebug.Verify(CanvasGroup != null))
				{
					// An ON toggle stops taking pointer input. Deselecting it keeps selection from
					// resting on an object that no longer accepts input.
					CanvasGroup.blocksRaycasts = !isOn;
					if (isOn && UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == gameObject)
					{
						UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
					}
				}
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			updateState();
		}
		private void onValueChangedCallback(bool value)
		{
			updateState();
		}

		/// Play the click / pressed sound, then call mono behaviour version of On Pointer Click
		public override void OnPointerClick (PointerEventData eventData) {

			// Captured before base runs, because listeners fired by the click may change
			// interactable. Base flips isOn, so the isOn read below is the new state.
			bool interactableOrig = interactable;

			// pointer click will kick off the element if it should
			base.OnPointerClick(eventData);

			// base checks for !interactable and bails. Manually check for this,  because cards are
			//  still clickable when they're "not-interactable"
			if (interactableOrig)
			{
				if (isOn)
					ToggleOnSound?.Play2D();
				else
					ToggleOffSound?.Play2D();
			}
		}

		/// base.OnPointerDown interactable test don't work with cards. we don't think we need this for the
		///  other things we're using this for, but maybe look into this later to see if there's a more
		///  sophisticated way of handling it.
		public override void OnPointerDown(PointerEventData eventData)
		{
			// The sound plays before base handles the press, and only while interactable.
			if(interactable == true)
				PressSound?.Play2D();

			base.OnPointerDown(eventData);
		}

		/// Don't think we really need this either, so just filtering through to make future changes easier
		public override void OnPointerUp(PointerEventData eventData)
		{
			base.OnPointerUp(eventData);
		}

		/// Play the hover sound, then call base version of On Pointer Enter
		public override void OnPointerEnter(PointerEventData eventData)
		{
			if (interactable == true)
				HoverSound?.Play2D();

			base.OnPointerEnter(eventData);
		}

	}
}
