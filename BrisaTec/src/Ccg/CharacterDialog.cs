/*
 * Drives a character speech box. Show fills in the portrait and text and sets the animator's Show
 * bool, while Hide clears that bool and runs a callback once hidden. ChangeText defers new text
 * behind the Change Text trigger until OnChangeTextTrigger copies it into the label. The clickable
 * area accepts raycasts only while the advance indicator is shown with clickable set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class CharacterDialog : MonoBehaviour {
		public Texture portrait {
			get {
				if (DialogPortrait != null) {
					return DialogPortrait.texture;
				}
				return null;
			}
		}
		public Animator DialogAnimator;
		public RawImage DialogPortrait;
		public Text DialogText;
		public LerpToggleCanvasGroup AdvanceIndicatorLerp;
		public GameObject ClickableArea;

		/// <summary>
		/// Text waiting for OnChangeTextTrigger. Together with ChangeTextTriggered, it stays set
		/// until that method runs or Show resets it.
		/// </summary>
		string PendingDialogText;
		bool ChangeTextTriggered;

		public bool Shown {
			get;
			private set;
		}

		private static readonly int AnimatorParamChangeText = Animator.StringToHash("Change Text");
		private static readonly int AnimatorParamShow = Animator.StringToHash("Show");

		public event EventHandler OnClickEvent;
		Action onHideComplete;

		void Awake() {
			if (XDebug.Verify(AdvanceIndicatorLerp != null)) {
				AdvanceIndicatorLerp.gameObject.SetActive(false);
			}
			setClickable (false);
		}

		public void SetDuration(float duration) {
		}

		public void Click() {
			if (OnClickEvent != null) {
				OnClickEvent(this, EventArgs.Empty);
			}
		}

		void setClickable(bool clickable) {
			if (XDebug.Verify (ClickableArea != null)) {
				TouchableGraphic touchableGraphic = ClickableArea.GetComponent<TouchableGraphic> ();
				if (XDebug.Verify (touchableGraphic != null)) {
					touchableGraphic.raycastTarget = clickable;
				}
			}
		}

		public void ChangeText(String text) {
			PendingDialogText = text;

			// The trigger is set only once per pending change. Further calls before
			// OnChangeTextTrigger runs just overwrite PendingDialogText, so the last string wins.
			if (!ChangeTextTriggered) {
				DialogAnimator.SetTrigger(AnimatorParamChangeText);
				ChangeTextTriggered = true;
			}
		}

		public void ShowAdvanceIndicator(bool clickable = true) {
			if (XDebug.Verify(AdvanceIndicatorLerp != null)) {
				AdvanceIndicatorLerp.ClearOnLerpComplete();
				AdvanceIndicatorLerp.gameObject.SetActive(true);
				AdvanceIndicatorLerp.IsOn = true;
			}
			setClickable (clickable);
		}

		public void HideAdvanceIndicator() {
			if (XDebug.Verify(AdvanceIndicatorLerp != null)) {
				// The indicator object is deactivated only after the fade-out completes.
				// ShowAdvanceIndicator clears this callback, so a quick re-show is not switched
				// off by it.
				AdvanceIndicatorLerp.SetIsOnWithComplete(false, (sender, args) => {
					AdvanceIndicatorLerp.gameObject.SetActive(false);
				});
			}
			setClickable (false);
		}

		public void Show(GUID framing, string text, float duration) {
			var portraitData = CardUtil.LoadTexture(framing, ArtTextureQuality.Default);
			var uvRect = ArtDatabase.Instance.GetUVRect (framing, portraitData, 1f, false);
			Show(portraitData, uvRect, text, duration);
		}

		public void SetPortrait(UnityEngine.Texture2D portrait, Rect uvRect) {
			if (XDebug.Verify(DialogPortrait != null)) {
				DialogPortrait.texture = portrait;
				DialogPortrait.uvRect = uvRect;
			}
		}

		public void Show(Texture2D portrait, Rect uvRect, string text, float duration) {
			SetPortrait(portrait, uvRect);
			Show(text, duration);
		}

		public void Show(string text, float duration = 0f) {
			XDebug.Verify(onHideComplete == null);
			onHideComplete = null;

			Shown = true;
			gameObject.SetActive(true);

			if (XDebug.Verify(DialogText != null)) {
				DialogText.text = text;
			}

			if (XDebug.Verify(DialogAnimator != null)) {
				// Drops any change left over from an earlier showing, so a late
				// OnChangeTextTrigger cannot overwrite the text just set.
				PendingDialogText = "";
				DialogAnimator.ResetTrigger(AnimatorParamChangeText);
				ChangeTextTriggered = false;
				DialogAnimator.SetBool(AnimatorParamShow, true);
			}

			SetDuration(duration);
		}

		void OnChangeTextTrigger() {
			if (ChangeTextTriggered) {
				if (XDebug.Verify(DialogText != null)) {
					DialogText.text = PendingDialogText;
				}

				PendingDialogText = "";
				ChangeTextTriggered = false;
			}
		}

		void OnHideTrigger() {
			onHidden();
		}

		void onHidden() {
			gameObject.SetActive(false);
			if (onHideComplete != null) {
				// The callback is cleared before it runs, so it may call Show or Hide again
				// without failing their check that no hide callback is pending.
				var hideCallback = onHideComplete;
				onHideComplete = null;
				hideCallback();
			}
		}

		public void Hide(bool immediate = false, Action hideComplete = null) {
			XDebug.Verify(Shown);
			XDebug.Verify(onHideComplete == null);

			Shown = false;

			// An inactive object does not wait on the animator, so the hide finishes at once and
			// the callback runs before Hide returns.
			if (!gameObject.activeSelf) {
				immediate = true;
			}

			onHideComplete = hideComplete;

			DialogAnimator.SetBool(AnimatorParamShow, false);

			if (immediate) {
				onHidden();
			}
		}
	}
}
