/*
 * Swaps the material on Target's Image to match the XButton state on the same object, listening to
 * its OnStateTransitionEvent while enabled. The button is looked up in Awake; OnEnable subscribes
 * and applies the current state at once, and OnDisable unsubscribes.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Util
{
	/// <summary>
	/// Handy-dandy component to attach to an XButton to apply material transitions for when it transitions in and out of a selection state.
	/// </summary>
	public class XButtonMaterialTransition : MonoBehaviour
	{
		private XButton Button;
		public GameObject Target;
		public Material NormalMaterial, HighlightedMaterial, PressedMaterial, DisabledMaterial;

		void Awake()
		{
			Button = GetComponent<XButton>();
		}

		void OnEnable()
		{
			if(XDebug.Verify(Button != null))
			{
				Button.OnStateTransitionEvent.AddListener(onStateTransition);
				// Applies the current state right away, since no transition event may arrive until
				// the state next changes.
				onStateTransition(Button.CurrentSelectionState);
			}
		}

		void OnDisable()
		{
			if (XDebug.Verify(Button != null))
			{
				Button.OnStateTransitionEvent.RemoveListener(onStateTransition);
			}
		}

		private void onStateTransition(XButton.EState selectionState)
		{
			if (XDebug.Verify(Button != null))
			{
				switch (selectionState)
				{
					case XButton.EState.Normal:
						setMaterial(NormalMaterial);
						break;
					case XButton.EState.Highlighted:
						setMaterial(HighlightedMaterial);
						break;
					case XButton.EState.Pressed:
						setMaterial(PressedMaterial);
						break;
					case XButton.EState.Disabled:
						setMaterial(DisabledMaterial);
						break;
				}
			}
		}

		/// <summary>
		/// Only an Image on Target is changed; a Target without one is left alone, and a null
		/// material is assigned as given.
		/// </summary>
		private void setMaterial(Material material)
		{
			if (XDebug.Verify(Target != null))
			{
				UnityEngine.UI.Image image = Target.GetComponent<UnityEngine.UI.Image>();
				if (image != null)
				{
					image.material = material;
				}
			}
		}
	}
}
