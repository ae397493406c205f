/*
 * A three-state selectable that steps through None, Unmake and Make on a left click or submit, and
 * ignores input while inactive or not interactable. Every state change goes through Set, which
 * stores the state, redraws the visuals through PlayEffect and then raises onValueChanged.
 * PlayEffect fades in the background for the current state, fades out the other two, plays that
 * state's sound, swaps the symbol graphics and refreshes the tooltip if it is open. The pointer
 * handlers add hover and press sounds and show the localized tooltip for the current state.
 */
using Caldavo;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	[RequireComponent(typeof(RectTransform))]
	public class CraftingToggle : Selectable, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, ISubmitHandler, ICanvasElement {
		public class ToggleEvent : UnityEvent<bool> {}
		
		public enum ToggleTransition
		{
			None,
			Fade
		}
		
		/// <summary>
		/// With None, state changes snap the backgrounds at once (a duration of 0). With Fade, they
		/// cross-fade over 0.1 seconds.
		/// </summary>
		public CraftingToggle.ToggleTransition toggleTransition = CraftingToggle.ToggleTransition.Fade;

		public Graphic BackgroundNone = null;
		public Graphic BackgroundUnmake = null;
		public Graphic BackgroundMake = null;
		public Graphic SymbolUnmake = null;
		public Graphic SymbolMake = null;

		public MObject HoverSound = null;
		public MObject PressSound = null;
		public MObject ToggleNoneSound = null;
		public MObject ToggleUnmakeSound = null;
		public MObject ToggleMakeSound = null;

		public string MouseOverNone = null;
		public string MouseOverUnmake = null;
		public string MouseOverMake = null;

		public CraftingToggle.ToggleEvent onValueChanged = new CraftingToggle.ToggleEvent();

		/// <summary>
		/// The state is serialized, so a value set in the inspector is what Start and OnEnable
		/// first draw.
		/// </summary>
		[SerializeField] private CraftingToggleState m_state = CraftingToggleState.None;
		public CraftingToggleState State
		{
			get { return m_state; }
			// Assigning the current value does nothing, because Set returns early on an unchanged
			// state.
			set { Set(value); }
		}

		protected CraftingToggle() {}

		#region Overrides

		/// <summary>
		/// See ICanvasElement.Rebuild
		/// </summary>
		public virtual void Rebuild(UnityEngine.UI.CanvasUpdate executing) {}
	
		protected override void Start() {
			// The first draw is instant whatever the transition setting is, so the toggle never
			// fades in from a wrong state.
			PlayEffect(true);
		}
		
		protected override void OnEnable() {
			base.OnEnable ();
			PlayEffect(true);
		}
		
		protected override void OnDisable() {
			base.OnDisable();
		}

		#endregion

		/// <summary>
		/// Get the next state
		/// </summary>
		private CraftingToggleState getNextState()
		{
			// The states form a cycle. For example, Unmake gives Make and Make gives None.
			switch(m_state)
			{
				case CraftingToggleState.None: return CraftingToggleState.Unmake;
				case CraftingToggleState.Unmake: return CraftingToggleState.Make;
				case CraftingToggleState.Make: return CraftingToggleState.None;
			}
			// Any value outside the three named states moves to Unmake.
			return CraftingToggleState.Unmake;
		}

		public void ToggleNext()
		{
			if ( !IsActive() || !IsInteractable() )
				return;

			Set(getNextState());
		}

		/// <summary>
		/// Set the value.
		/// </summary>
		/// <param name="value">The new value.</param>
		private void Set(CraftingToggleState value) {
			Set(value, true);
		}

		/// <summary>
		/// Set the value.
		/// </summary>
		/// <param name="value">The new value.</param>
		/// <param name="sendCallback">If true will send events.</param>
		private void Set(CraftingToggleState value, bool sendCallback) {
			if (m_state == value)
				return;

			m_state = value;

			// The redraw is instant only when toggleTransition is None.
			PlayEffect( toggleTransition == CraftingToggle.ToggleTransition.None );

			// Always send event when state change.
			if (sendCallback)
				onValueChanged.Invoke(true);
		}

		private void PlayEffect(Graphic graphic, MObject sound, bool show, bool instant)
		{
			if (graphic == null)
				return;

			// The last argument makes the fade ignore the time scale, so it still runs while the
			// game time is paused.
			graphic.CrossFadeAlpha(show ? 1f : 0f, instant ? 0f : 0.1f , true);

			// Only the shown graphic plays its sound, so one call plays at most one state sound.
			// If the graphic is unassigned, the early return also skips the sound.
			if (show && sound != null)
				sound.Play2D(0f, -1f, 1f, 0f);
		}

		private void PlayEffect(bool instant)
		{
			PlayEffect(BackgroundNone, ToggleNoneSound, m_state == CraftingToggleState.None, instant);
			PlayEffect(BackgroundUnmake, ToggleUnmakeSound, m_state == CraftingToggleState.Unmake, instant);
			PlayEffect(BackgroundMake, ToggleMakeSound, m_state == CraftingToggleState.Make, instant);

			// The symbols change only when both are assigned. None shows the Unmake symbol in
			// white, Unmake shows it in black, and Make shows only the Make symbol in black.
			if(SymbolUnmake != null && SymbolMake != null)
			{
				switch(m_state)
				{
				case CraftingToggleState.None:
					SymbolMake.gameObject.SetActive(false);
					SymbolUnmake.gameObject.SetActive(true);
					SymbolUnmake.color = Color.white;
					break;
				case CraftingToggleState.Unmake:
					SymbolMake.gameObject.SetActive(false);
					SymbolUnmake.gameObject.SetActive(true);
					SymbolUnmake.color = Color.black;
					break;
				case CraftingToggleState.Make:
					SymbolMake.gameObject.SetActive(true);
					SymbolMake.color = Color.black;
					SymbolUnmake.gameObject.SetActive(false);
					break;
				}
			}

			// Passing false refreshes the text only when the tooltip is already visible, so an
			// open tooltip follows a state change.
			updateTooltip(false);
		}

		private void updateTooltip( bool show )
		{
			if ( !show && !TooltipManager<UITooltip>.IsTooltipVisible( gameObject ) )
				return;

			string mouseOverString = null;

			switch(m_state)
			{
				case CraftingToggleState.None: mouseOverString = MouseOverNone; break;
				case CraftingToggleState.Unmake: mouseOverString = MouseOverUnmake; break;
				case CraftingToggleState.Make: mouseOverString = MouseOverMake; break;
			}

			// A null or empty string for the current state shows nothing and leaves any open
			// tooltip as it is.
			if ( !string.IsNullOrEmpty( mouseOverString ) )
				TooltipManager<UITooltip>.ShowTooltip( gameObject, new Vector3( 0f, 32f, -1f ), tooltip => tooltip.SetValues( Localization.Get( mouseOverString ), TextAnchor.MiddleCenter ) );
		}

		#region Interfaces

		public override void OnPointerEnter(PointerEventData eventData) {
			// When the toggle is not interactable, the base call is skipped, so the hover state
			// and sound do not change.
			if ( !IsInteractable() )
				return;

			base.OnPointerEnter( eventData );

			HoverSound?.Play2D();

			updateTooltip( true );
		}

		public override void OnPointerExit(PointerEventData eventData) {
			if ( !IsInteractable() )
				return;

			base.OnPointerExit( eventData );

			TooltipManager<UITooltip>.HideTooltip( gameObject );
		}

		public override void OnPointerDown(PointerEventData eventData) {
			if ( !IsInteractable() )
				return;

			base.OnPointerDown( eventData );

			PressSound?.Play2D();
		}
		
		public override void OnPointerUp(PointerEventData eventData) {
			if ( !IsInteractable() )
				return;

			base.OnPointerUp( eventData );
		}

		/// <summary>
		/// React to clicks.
		/// </summary>
		public virtual void OnPointerClick(PointerEventData eventData) {
			// Right and middle clicks are ignored.
			if (eventData.button != PointerEventData.InputButton.Left)
				return;

			ToggleNext();
		}

		/// <summary>
		/// React to key presses
		/// </summary>
		public virtual void OnSubmit(BaseEventData eventData) {
			ToggleNext();
	    }

		#endregion

		#region ICanvasElement

		public void LayoutComplete() {
		}

		public void GraphicUpdateComplete() {
		}
	
		Transform ICanvasElement.transform {
            get { return transform; }
	    }

		#endregion
	}
}
