using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	using static XDebug;

	/// <summary>
	/// A story tile whose border colour, art material and animator trigger all follow from Invalid,
	/// then Selected, then the Highlighted state, in that order of priority.
	/// </summary>
	public class StorySlug : MonoBehaviour, ISlug
	{
		// UnityEngine.MonoBehaviour
		//
		// Each direct GameObject and Transform property access
		// calls back into the Unity world, so cache them.
		public GameObject GameObject => gameObject;
		public Transform Transform => transform;

		// Animator trigger hashes
		private static readonly int AnimatorTriggerSelected = Animator.StringToHash("Selected");
		private static readonly int AnimatorTriggerInvalid = Animator.StringToHash("Invalid");
		private static readonly int AnimatorTriggerHighlighted = Animator.StringToHash("Highlighted");
		private static readonly int AnimatorTriggerNormal = Animator.StringToHash("Normal");
		private static readonly int AnimatorTriggerDisabled = Animator.StringToHash("Disabled");

		// Currently selected highlight color
		public Color BorderColorSelected = new Color(0, 0, 0, 0);
		// Currently moused-over highlight color
		public Color BorderColorHighlight = new Color(0, 0, 0, 0);
		// Unselected highlight color
		public Color BorderColorNormal = new Color(0, 0, 0, 0);
		// Invalid highlight color
		public Color BorderColorInvalid = new Color(0, 0, 0, 0);

		// If we're highlighted, returns true.  If not, returns false.
		private bool Highlighted => _State == SlugState.Highlighted;

		private SlugState _State = SlugState.Normal;
		public SlugState State {
			get => _State;
			set{ _State = value; onUpdateState();}
		}

		private bool _Selected;
		public bool Selected {
			get => _Selected;
			set { _Selected = value; onUpdateState(); }
		}

		private bool _Invalid;
		public bool Invalid {
			get => _Invalid;
			set { _Invalid = value; onUpdateState(); }
		}

		// Figures out and sets the correct animation states.
		// Used when 'Invalid' or 'Selected'.
		public Animator animator;
		
		/// <summary>
		/// All five triggers are reset first so that a trigger set earlier but not yet consumed
		/// cannot fire after the state has changed. Nothing is set when the animator is missing or
		/// inactive.
		/// </summary>
		private void updateAnimationState()
		{
			// Set any animation state that needs to be set.
			if (animator != null && animator.isActiveAndEnabled) {
				// Reset our various animator states
				animator.ResetTrigger(AnimatorTriggerSelected);
				animator.ResetTrigger(AnimatorTriggerInvalid);
				animator.ResetTrigger(AnimatorTriggerDisabled);
				animator.ResetTrigger(AnimatorTriggerNormal);
				animator.ResetTrigger(AnimatorTriggerHighlighted);

				// Some are prioritized.
				if (Invalid)
					animator.SetTrigger(AnimatorTriggerInvalid);
				else if (Selected)
					animator.SetTrigger(AnimatorTriggerSelected);
				else if (Highlighted)
					animator.SetTrigger(AnimatorTriggerHighlighted);
				else
					switch (_State) {
						case SlugState.Disabled: animator.SetTrigger(AnimatorTriggerDisabled); break;
						case SlugState.Normal: animator.SetTrigger(AnimatorTriggerNormal); break;
					}
			}
		}

		/// <summary>
		/// Runs on every State, Selected or Invalid assignment and on enable, so each setter
		/// repaints the whole tile. The three border graphics take only the RGB values, and each
		/// keeps its own alpha.
		/// </summary>
		protected virtual void onUpdateState()
		{
			updateAnimationState();
			//
			Color borderColor;
			// Pick a border color
			if (Invalid)
				borderColor = BorderColorInvalid;
			else if (Selected)
				borderColor = BorderColorSelected;
			else if (Highlighted)
				borderColor = BorderColorHighlight;
			else
				borderColor =BorderColorNormal;

			// Set border color, preserve alpha
			if (Verify(Border != null)) Border.color = new Color(borderColor.r, borderColor.g, borderColor.b, Border.color.a);
			if (Verify(BorderGlow != null)) BorderGlow.color = new Color(borderColor.r, borderColor.g, borderColor.b, BorderGlow.color.a);
			if (Verify(BorderGlowInner != null)) BorderGlowInner.color = new Color(borderColor.r, borderColor.g, borderColor.b, BorderGlowInner.color.a);

			// ArtImage is used without a check here, so it must be assigned before any state
			// setter or OnEnable runs.
			if (Invalid)
				ArtImage.material = UnavailableMaterial;
			else if (Selected)
				ArtImage.material = SelectedMaterial;
			else
				ArtImage.material = AvailableMaterial;
		}

		// StorySlug
		// 
		// Top-level sprite for this slug.
		public XRawImage ArtImage;
		public Image Check;
		public Graphic Border;
		public Graphic BorderGlow;
		public Graphic BorderGlowInner;
		
		public Material SelectedMaterial;
		public Material AvailableMaterial;
		public Material UnavailableMaterial;

		///////
		// Index into the Stories panel that we 'represent'
		public int Index { get { return index; } }
		// Story panel we're associated with
		public MissionData MissionData { get { return missionData; } }
		public bool Complete { get { return complete; } }
		public bool InProgress { get { return inprogress; } }
		/// <summary>
		/// A tile counts as available when it is either complete or in progress. Anything else is
		/// shown as Invalid.
		/// </summary>
		public bool Available => complete || inprogress;

		private StoryPanel storyPanel;
		private int index;
		private MissionData missionData;
		private bool complete;
		private bool inprogress;
		
		/// <summary>
		/// The fields are stored before Invalid is assigned, because that assignment triggers
		/// onUpdateState, which reads them. missionData must not be null, since its framing is read
		/// before any check.
		/// </summary>
		public void Init(StoryPanel container, int index, MissionData missionData, bool complete, bool inprogress)
		{
			// Set up the refs first
			storyPanel = container;
			this.index = index;
			this.missionData = missionData;
			this.complete = complete;
			this.inprogress = inprogress;

			Texture2D texture = CardUtil.LoadTexture(missionData.StoryPanelFraming);
			if (Verify(ArtImage != null)) {
				RectTransform rect = ArtImage.GetComponent<RectTransform>();
				ArtImage.texture = texture;
				// The aspect ratio is taken from the image's current rect. A zero height gives an
				// infinite or NaN ratio.
				ArtImage.uvRect = ArtDatabase.Instance.GetUVRect(missionData.StoryPanelFraming, texture, rect.rect.width / rect.rect.height);
			}

			if (Verify(Check != null))
				Check.gameObject.SetActive(complete);

			Invalid = !Available;
		}

		/// <summary>
		/// Reapplies the state when the tile is enabled, because updateAnimationState does nothing
		/// while the animator is inactive.
		/// </summary>
		private void OnEnable()
		{
			onUpdateState();
		}

		public void OnPointerClick(PointerEventData eventData)
		{
		}
	}
}
