/*
 * Fills one ranked-ladder row from a LeagueInfo.LadderEntry. SetData stores the owning
 * RankedPanel, which supplies the row colours, gray text colour and movement sprites. It then
 * writes each UI element once XDebug.Verify confirms the element is assigned. Name and portrait
 * are set through MatchHistoryEntry helpers with onClickPlayer as their click callback, which
 * forwards context clicks to the stored panel, so SetData must run before the row can be clicked.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class RankedLadderEntry : XPanel {

		[Header("Root Controls")]
		public Image Background;
		public Image SelfIndicator;
		public Image	Movement;

		[Header("Player Stats")]
		public Text	Num;			// Number of entry
		public RawImage	Portrait;	// Player portrait

		// Player Data - RawImage Portrait, Color color, Text name
		public Text Name;
		public Text Guild;
		public Text Rank;
		public Text RP;
		public Text Peak;
		public Text WinLoss;
		public Text Streak;
		public Text	Last;

        private RankedPanel panel;
		public void SetData(RankedPanel panel, int index, RankTier tier, LeagueInfo.LadderEntry data) {
            this.panel = panel;
			if (XDebug.Verify(Background != null)) {
				// Rows alternate by index parity to give stripes: even indices use Background0 and
				// odd indices use Background1.
				Background.color = (index % 2 == 0) ? panel.Background0 : panel.Background1;
			}
			if (XDebug.Verify(SelfIndicator != null)) {
				bool isSelf = (data.Id == ClientController.Instance.AccountId);
				SelfIndicator.gameObject.SetActive(isSelf);
			}
			var rankColor = Ranking.GetRankColor(tier);
			if (XDebug.Verify(panel != null && Movement != null)) {
				int movement = data.PrevRP;
				// Integer division truncates toward zero before the multiply, so RP changes from
				// -9 to +9 count as even. For example, RP 1234 with PrevRP 1220 gives 14, then 10,
				// which is an upward move, while a change of -15 gives -10, which is a drop.
				int movementRank = (data.RP - movement) / 10 * 10;
				if (movementRank < 0) {
					if (XDebug.Verify(panel.MovementUp != null)) {
						// A drop reuses the up-arrow sprite, mirrored vertically by a -1 Y scale
						// and tinted with ColorDown.
						Movement.sprite = panel.MovementUp;
						Movement.color = panel.ColorDown;
						RectTransform rt = Movement.GetComponent<RectTransform>();
						if (XDebug.Verify(rt != null)) {
							rt.localScale = new Vector3(1, -1, 1);
						}
					}
				} else if (movementRank == 0) {
					if (XDebug.Verify(panel.MovementEven != null)) {
						Movement.sprite = panel.MovementEven;
						Movement.color = panel.ColorEven;
					}
				} else {
					if (XDebug.Verify(panel.MovementUp != null)) {
						Movement.sprite = panel.MovementUp;
						Movement.color = panel.ColorUp;
						RectTransform rt = Movement.GetComponent<RectTransform>();
						if (XDebug.Verify(rt != null)) {
							// Resetting the Y scale restores an arrow that an earlier SetData call
							// on this entry flipped for a drop.
							rt.localScale = new Vector3(1, 1, 1);
						}
					}
				}
			}
			if (XDebug.Verify(Num != null)) {
				Num.text = (index + 1).ToString();
				Num.color = panel.GrayText;
			}
			var entryCtx = new PlayerEntryContext(data);
			MatchHistoryEntry.SetPlayerName(Name, entryCtx, onClickPlayer, rankColor, rankColor);
			MatchHistoryEntry.SetPlayerPortrait(Portrait, entryCtx, onClickPlayer);
			if (XDebug.Verify(Guild != null)) {
				Guild.text = "";
				Guild.color = panel.GrayText;
			}
			if (XDebug.Verify(Rank != null)) {
				// The code and level come from RP itself, while the colour comes from the tier
				// argument.
				Rank.text = Ranking.GetRankCode(Ranking.GetRankTierFromRP(data.RP), Ranking.GetRankLevelFromRP(data.RP));
				Rank.color = rankColor;
			}
			if (XDebug.Verify(RP != null)) {
				// Subtracts (tier − 1) × 10000, clamps to 0–9999, then shows digits from the
				// remainder. With tier value 2 and RP 13456, 3456 gives 456 / 10 = 45 and 6, shown
				// as "45.6"; {0:00} pads single digits, so 5 becomes "05".
				int rpOneLevel = XMath.Clamp(data.RP - (((int)tier - 1) * 10000), 0, 9999);
				RP.text = string.Format("{0:00}.{1}", (rpOneLevel % 1000) / 10, rpOneLevel % 10);
				RP.color = panel.GrayText;
			}
			if (XDebug.Verify(Peak != null)) {
			    // Taking the larger of Peak and RP keeps the peak from showing below the current
			    // rank.
			    int peakRP = XMath.Max(data.Peak, data.RP);
			    RankTier peakTier = Ranking.GetRankTierFromRP(peakRP);
				Peak.text = Ranking.GetRankCode(peakTier, Ranking.GetRankLevelFromRP(peakRP));
				Peak.color = Ranking.GetRankColor(peakTier);
			}
			if (XDebug.Verify(WinLoss != null)) {
				WinLoss.text = string.Format("{0}-{1}-{2}", data.W, data.L, data.T);
				WinLoss.color = panel.GrayText;
			}

			if (XDebug.Verify(Streak != null)) {
				if(data.S > 0) {
					Streak.text = string.Format("+{0}", data.S);
					Streak.color = Color.green;
				} else if(data.S < 0) {
					// A losing streak shows its negative length in red.
					Streak.text = data.S.ToString();
					Streak.color = Color.red;
				} else {
					Streak.text = "-";
					Streak.color = panel.GrayText;
				}
			}

			if (XDebug.Verify(Last != null)) {
				Last.text = RankedPanel.getAgeString(data.Last, "online");
				Last.color = panel.GrayText;
			}
		}
		private void setPlayer(Text nameText, RawImage portrait, LeagueInfo.LadderEntry data, Color color) {
		}

		/// <summary>
		/// Serves as the click callback for both name and portrait, and relies on the panel stored
		/// by SetData.
		/// </summary>
		private void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data) {
			// If the player context button (e.g. right-click) was used, show the context panel for this player
			if (InputNormalizer.IsContextButtonClicked(data)  && MainMenu2.IsInstantiated) {
				if (XDebug.Verify(panel != null)) {
					panel.OnClickPlayer(playerEntry, clickedTransform, data);
				}
			}
		}
	}
}
