/*
 * Holds one revealed chest reward: its label, a Hide trigger on its Animator, and public methods
 * that run the caller's callback and destroy the wrapper. Hide only fires the trigger; the object
 * is destroyed only in OnHidden.
 */
using BrisaTec.Ccg;
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CrucibleChestRewardWrapper : MonoBehaviour
	{
		private static readonly int animatorParamHide = Animator.StringToHash("Hide");

		public Transform Reward;
		public TypogenicText Text;
		public Animator Animator;

		private Action onAnimated;

		public void Initialize(Transform reward, string text, int quantity, Action onAnimated)
		{
			Reward = reward;
			// A quantity of 3 gives text + "×3"; only exactly 1 drops the suffix, so 0 shows "×0".
			if (quantity != 1)
			{
				Text.Text = text + "×" + quantity;
			}
			else
			{
				Text.Text = text;
			}
			this.onAnimated = onAnimated;
		}

		public void Hide()
		{
			if (XDebug.Verify(Animator != null))
			{
				Animator.SetTrigger(animatorParamHide);
			}
		}

		public void OnAnimated()
		{
			if (onAnimated != null)
			{
				onAnimated();
			}
		}

		public void OnHidden()
		{
			Destroy(gameObject);
		}
	}
}
