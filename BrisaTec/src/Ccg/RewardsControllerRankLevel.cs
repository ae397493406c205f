/*
 * Shows a change in rank points: it feeds the new tier and rank level to the Animator, flags
 * whether the tier rose, and writes a gained or lost caption with the new rank code.
 */
using TMPro;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class RewardsControllerRankLevel : MonoBehaviour
	{
		public Animator Animator; 
		public TMP_Text Text;
		public float HideDelay = 1.0f;

		public void Show(int oldrp, int newrp)
		{
			var oldTier = Ranking.GetRankTierFromRP(oldrp);
			var newTier = Ranking.GetRankTierFromRP(newrp);
			var rankLevel = Ranking.GetRankLevelFromRP(newrp);

			if (XDebug.Verify(Animator != null))
			{
				Animator.SetBool("PromotedTier", newTier > oldTier);
				Animator.SetInteger("Color", (int)newTier);
				Animator.SetInteger("Rank", rankLevel);
				Animator.SetTrigger("BeginAnim");
			}

			if (XDebug.Verify(Text != null))
			{
				// Equal points count as gained, so only a drop in points shows the LostRank text.
				if (newrp >= oldrp)
				{
					Text.text = Localization.GetFormatted("GainedRank", Ranking.GetRankCode(newTier, rankLevel));
				}
				else
				{
					Text.text = Localization.GetFormatted("LostRank", Ranking.GetRankCode(newTier, rankLevel));
				}
			}
		}

		public void Hide()
		{
			Animator.SetTrigger("Hide");
		}
	}
}
