/*
 * Shows a titled progress bar that fills from a start value to an end value after a delay, firing
 * Animator triggers when the fill starts and stops, and hides itself after a delay. Show and Hide
 * cancel each other's pending work: Show stops a queued hide, and Hide stops the fill, snaps the
 * bar to the stored end value and starts the delayed deactivation. The stored Coroutine fields
 * keep at most one fill and one hide running.
 */
using System.Collections;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardsControllerMiscProgress : MonoBehaviour
	{
		public ProgressBar ProgressBar;
		public Animator Animator;
		public float ProgressBarFillDelay = 1.0f;
		public float ProgressBarFillTime = 2.0f;
		public float HideDelay = 1.0f;

		public TextMeshProUGUI TitleText;

		private Coroutine progressBarFillCoroutine;
		private Coroutine hideCoroutine;
		private int progressStart;
		private int progressEnd;

		public void Show(string titleText, int progressStart, int progressEnd, int progressMax)
		{
			UITextUtility.VerifySetText(TitleText, titleText);
			MonoBehaviourUtil.SafeStopCoroutine(this, ref hideCoroutine);
			gameObject.SetActive(true);

			if (XDebug.Verify(this.ProgressBar != null))
			{
				// The clamped values are kept in fields so that Hide can snap the bar to the end
				// value even when the fill is stopped midway.
				this.progressStart = progressStart = XMath.Clamp(progressStart, 0, progressMax);
				this.progressEnd = progressEnd = XMath.Clamp(progressEnd, 0, progressMax);

				this.ProgressBar.MaximumValue = progressMax;
				this.ProgressBar.CurrentValue = progressStart;

				MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref progressBarFillCoroutine, progressBarUpdateRoutine(progressStart, progressEnd, ProgressBarFillTime));
			}
		}

		public void Hide()
		{
			MonoBehaviourUtil.SafeStopCoroutine(this, ref progressBarFillCoroutine);
			this.ProgressBar.CurrentValue = progressEnd;
			Animator.SetTrigger("Hide");
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref hideCoroutine, hideRoutine());
		}

		private IEnumerator hideRoutine()
		{
			yield return new WaitForSeconds(HideDelay);
			gameObject.SetActive(false);
		}

		private IEnumerator progressBarUpdateRoutine(int progressStart, int progressEnd, float fillTime)
		{
			var waitForSeconds = new WaitForSeconds(ProgressBarFillDelay);
			yield return waitForSeconds;

			Animator.SetTrigger("ProgressStart");

			if (fillTime > 0.0f)
			{
				var startTime = Time.time;
				var endTime = startTime + fillTime;

				while (endTime > Time.time)
				{
					var diff = progressEnd - progressStart;
					var timerFactor = (Time.time - startTime) / fillTime;
					ProgressBar.CurrentValue = (diff * timerFactor) + progressStart;
					yield return null;
				}
			}

			ProgressBar.CurrentValue = progressEnd;

			// ProgressStopFull is chosen only when the clamped end equals the maximum; an end of
			// 10 out of 10 triggers it, while 9 out of 10 triggers ProgressStop.
			if (ProgressBar.CurrentValue == ProgressBar.MaximumValue)
			{
				Animator.SetTrigger("ProgressStopFull");
			}
			else
			{
				Animator.SetTrigger("ProgressStop");
			}
		}
	}
}
