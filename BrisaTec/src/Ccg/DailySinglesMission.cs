/*
 * Shows the daily win target, a progress bar of today's wins until the target is met, and a
 * completed message after that. It refreshes on enable and whenever the DailyWins property
 * changes, and it fires the Animator's Update trigger on any refresh after the first that changed
 * the target text or the bar's values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class DailySinglesMission : MonoBehaviour {

		public Text CardsText;
		public ProgressBar Progress;
		public Text CompletedText;
		public Animator Animator;

		const string completedKey = "DailySingles_Completed";

		private void OnEnable()
		{
			updateDisplay(true);
			ClientController.Instance.RegisterPropertyChangeHandler(Property.DailyWins, propertyChangeHandler);
		}

		private void OnDisable()
		{
			// Undoes the registration made in OnEnable, except while the application is quitting.
			if (!(ClientController.HasApplicationQuit))
				ClientController.Instance.UnregisterPropertyChangeHandler(Property.DailyWins, propertyChangeHandler);
		}

		public void propertyChangeHandler(Property property, int value)
		{
			updateDisplay(false);
		}

		private void updateDisplay(bool firstUpdate)
		{
            // Set to true if any client-visible data changes.
            bool changed = false;

            GameSettings gameSettings = ClientController.Instance.GameSettings;
			PlayerData playerData = ClientController.Instance.PlayerData;

			{
				string newText = gameSettings.DailyWinRewards.ToString();
				changed |= CardsText.text != newText;
				CardsText.text = newText;
			}

			// Complete once wins reach the target: 3 wins against a target of 3 hides the bar and
			// shows the completed text.
			bool complete = playerData.DailyWins >= gameSettings.DailyWinRewards;
			Progress.gameObject.SetActive(!complete);
			{
				changed |= !(Progress.MaximumValue == gameSettings.DailyWinRewards);
				Progress.MaximumValue = gameSettings.DailyWinRewards;
				changed |= !(Progress.CurrentValue == playerData.DailyWins);
				Progress.CurrentValue = playerData.DailyWins;
			}

			CompletedText.gameObject.SetActive(complete);
			{
				// This text is not counted in changed, so a change to it alone never fires the
				// animation.
				CompletedText.text = Localization.GetFormatted(completedKey, playerData.DailyWins);
			}

			if (changed && !firstUpdate)
			{
				Animator.SetTrigger("Update");
			}
		}
	}
}
