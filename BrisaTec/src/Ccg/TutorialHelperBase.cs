/*
 * Shared base for tutorial helpers that holds the tutorial player and animator. It triggers the
 * animator's Trigger parameter, doing nothing when no animator is set.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public abstract class TutorialHelperBase : MonoBehaviour, TutorialHelper
	{
		/// <summary>
		/// Parameter names are hashed once into IDs that all helpers share.
		/// </summary>
		protected static readonly int AnimatorParamShow = Animator.StringToHash("Show");
		protected static readonly int AnimatorParamTrigger = Animator.StringToHash("Trigger");

		/// <summary>
		/// The interface's gameObject is satisfied by the MonoBehaviour's own object.
		/// </summary>
		GameObject TutorialHelper.gameObject => base.gameObject;
		public bool HideTutorial { get; set; }

		protected Player TutorialPlayer;
		protected Animator HelperAnimator;

		public void ResetAnimationTrigger()
		{
			if (XDebug.Verify(HelperAnimator))
				HelperAnimator.ResetTrigger(AnimatorParamTrigger);
		}

		public void TriggerAnimation()
		{
			if (XDebug.Verify(HelperAnimator))
				HelperAnimator.SetTrigger(AnimatorParamTrigger);
		}
	}
}
