/*
 * Confirmation popup for rerolling a daily mission: Initialize locks the missions panel, shows the
 * popup and sets a modal state with OnCancel as its end callback. Rerolling and clicking the
 * full-screen overlay both clear that modal state; OnCancel unlocks the panel and lerps the popup
 * off, destroying the object when that lerp completes.
 */
using UnityEngine;
using System;

namespace BrisaTec.Ccg {
	public class DailyMissionRerollConfirmation : MonoBehaviour
	{
		public LerpToggleBase LerpToggle;

		private DailyMissionsPanel Panel;
		private DailyMission DailyMission;
		private CanvasGroup PanelCanvasGroup;

		public void Initialize(DailyMissionsPanel panel, DailyMission dailyMission)
		{
			this.Panel = panel;
			this.DailyMission = dailyMission;
			this.PanelCanvasGroup = Panel.GetComponent<CanvasGroup>();
			if (PanelCanvasGroup != null) {
				// Blocks input and raycasts to the panel underneath while the popup is open.
				PanelCanvasGroup.interactable = false;
				PanelCanvasGroup.blocksRaycasts = false;
			}

			gameObject.SetActive(true);

			FullScreenOverlay.Instance.OnPointerClickEvent += OnFullScreenOverlayClick;
			ModalStates.Instance.Set(ModalState.DailyMissionRerollConfirmation, endfn: OnCancel);

			LerpToggle.IsOn = true;
		}

		public void OnRerollClicked()
		{
			Panel.Reroll(DailyMission);
			ModalStates.Instance.Clear(ModalState.DailyMissionRerollConfirmation);
		}

		void OnFullScreenOverlayClick(object sender, EventArgs args)
		{
			FullScreenOverlay.Instance.OnPointerClickEvent -= OnFullScreenOverlayClick;
			ModalStates.Instance.Clear(ModalState.DailyMissionRerollConfirmation);
		}

		void OnCancel()
		{
			LerpToggle.OnLerpComplete += OnLerpComplete;
			LerpToggle.IsOn = false;

			if (PanelCanvasGroup != null)
			{
				PanelCanvasGroup.interactable = true;
				PanelCanvasGroup.blocksRaycasts = true;
			}
		}

		void OnLerpComplete (object sender, LerpCompleteArgs args)
		{
			// Unsubscribes before the object is destroyed so the toggle keeps no handler pointing
			// at it.
			LerpToggle.OnLerpComplete -= OnLerpComplete;
			Destroy(gameObject);
		}
	}
}
