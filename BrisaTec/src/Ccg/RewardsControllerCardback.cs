/*
 * Looks up a cardback record by GUID and puts its GUID into the background or trim slot of a new
 * DeckCardback. It sets the matching localized caption and passes the result to CardUtil to draw
 * on the Art renderer.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardsControllerCardback : MonoBehaviour
	{
		public Renderer Art;

		public TextMeshProUGUI TextMesh;

		public void SetCardback(GUID cardbackguid)
		{
			if (!XDebug.Verify(Art != null))
			{
				return;
			}
			var cardback = new DeckCardback();
			var data = MTSingleton<WorldDatabase>.Instance.GetCardbacks().Get(cardbackguid);
			if (XDebug.Verify(data != null))
			{
				// trim or cardback?
				if (data.Type == CardbackType.Background)
				{
					cardback.CardbackBackground = data.Guid;

					if (XDebug.Verify(TextMesh != null))
					{
						TextMesh.text = Localization.Get("RewardCardback");
					}
				}
				else if (data.Type == CardbackType.Trim)
				{
					cardback.CardbackTrim = data.Guid;

					if (XDebug.Verify(TextMesh != null))
					{
						TextMesh.text = Localization.Get("RewardCardTrim");
					}
				}

				// This runs for any record type, so a type that is neither Background nor Trim
				// draws a DeckCardback with neither slot set here and leaves the caption
				// unchanged.
				CardUtil.SetupCardbackRewardDisplay(cardback, Art);
			}
		}
	}
}
