/*
 * Panel that shows a localized hand label with the player's name, starts hidden, and hides or
 * shows immediately as minimized changes.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PartnerHandLabel : XPanel
	{
		public Text Text;
		
		public void Init(Player player)
		{
			if (XDebug.Verify(Text != null))
			{
				Text.text = Localization.GetFormatted("PlayerHandLabel", player.Name);
			}

			gameObject.SetActive(false);
		}

		public void UpdateMinimized(bool minimized)
		{
			if (minimized)
			{
				Hide(true);
			}
			else
			{
				Show(true);
			}
		}
	}
}
