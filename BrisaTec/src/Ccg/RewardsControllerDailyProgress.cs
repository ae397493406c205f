/*
 * Animates a daily mission's progress bar from a start value to an end value after a delay, then
 * plays the mission's completion animation if Show was told it is complete. Show clamps the
 * values, seeds the bar and starts the fill coroutine. It also hooks the mission's AnimatedOut
 * event so the fill stops when the mission animates out.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardsControllerDailyProgress : MonoBehaviour
	{
		public float ProgressBarFillDelay = 1.0f;
		public float ProgressBarFillTime = 2.0f;
		public RectTransform DailyMissionContainer;

		private DailyMission dailyMission;
		private ProgressBar progressBar;
		private bool isComplete;

		public void Show(DailyMission dailyMission, int progressStart, int progressEnd, int progressMax, bool isComplete)
		{
			gameObject.SetActive(true);
			this.dailyMission = dailyMission;
			this.isComplete = isComplete;

			if (XDebug.Verify(dailyMission != null))
			{
				progressBar = dailyMission.Progress;
			}

			if (XDebug.Verify(progressBar != null))
			{
				// Both ends are clamped to the range 0 to progressMax; with a max of 10, a start
				// of -2 and an end of 14 become a fill from 0 to 10.
				progressStart = XMath.Clamp(progressStart, 0, progressMax);
				progressEnd = XMath.Clamp(progressEnd, 0, progressMax);

				progressBar.MaximumValue = progressMax;
				progressBar.CurrentValue = progressStart;

				var progressBarFillCoroutine = StartCoroutine(progressBarUpdateRoutine(progressStart, progressEnd, ProgressBarFillTime));

				this.dailyMission.AnimatedOut += (object sender, System.EventArgs args) =>
				{
					MonoBehaviourUtil.SafeStopCoroutine(this, ref progressBarFillCoroutine);
				};
			}
		}

		private IEnumerator progressBarUpdateRoutine(int progressStart, int progressEnd, float fillTime)
		{
			var waitForSeconds = new WaitForSeconds(ProgressBarFillDelay);
			yield return waitForSeconds;

			if (fillTime > 0.0f)
			{
				var startTime = Time.time;
				var endTime = startTime + fillTime;

				while (endTime > Time.time)
				{
					var diff = progressEnd - progressStart;
					// This is linear interpolation: with a start of 2, an end of 8 and a fill time
					// of 2 s, at 0.5 s the factor is 0.25, so the bar shows 6 * 0.25 + 2 = 3.5.
					var timerFactor = (Time.time - startTime) / fillTime;
					progressBar.CurrentValue = (diff * timerFactor) + progressStart;
					yield return null;
				}
			}

			// The loop exits once time passes endTime and may stop short of the end, so the exact
			// end value is set here; a zero or negative fill time jumps straight to this line.
			progressBar.CurrentValue = progressEnd;

			if (isComplete)
			{
				dailyMission.AnimateComplete();
			}
		}
	}
}
