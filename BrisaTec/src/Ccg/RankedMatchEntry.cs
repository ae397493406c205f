/*
 * Fills one ranked match row from an RnkMatchEntry and forwards hover, player context clicks and
 * watch requests to the RankedPanel stored by SetData. SetData records GameId, picks the replay
 * point of view, draws both players through setPlayer, formats result and age, and rebinds the
 * Watch button. setPlayer derives each player's rank code and colours from their RP.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class RankedMatchEntry : XPanel, IPointerEnterHandler, IPointerExitHandler {

		[Header("Root Controls")]
		public Image Background;
		public Image SelfIndicator;
		public Button Watch;
		
		[Header("Player 1")]
		// Player Data - RawImage Portrait, Color color, Text name, guildName, rank
		public RawImage Portrait1;
		public Text Player1;
		public Text Guild1;
		public Text Rank1;

		[Header("Match")]
		// Match Data - Result, winner index, age, gameId
		public Text Result;
		public Image P1Wins;
		public Image P2Wins;

		[Header("Player 2")]
		public RawImage Portrait2;
		public Text Player2;
		public Text Guild2;
		public Text Rank2;
		public Text Age;

		public DBID GameId { get; private set; }

        private RankedPanel panel;
		public void SetData(RankedPanel panel, int index, RankTier tier, RnkMatchEntry data) {
            this.panel = panel;
			GameId = data.GameId;
			// The point of view defaults to the first player's id, or DBID.Invalid when there are
			// no players. The loop below, which runs when SelfIndicator is assigned, replaces it
			// with the local account's id when that account played in the match.
			DBID pov = (data.Players != null && data.Players.Length > 0) ? data.Players[0].Id : DBID.Invalid;
			if (XDebug.Verify(Background != null)) {
				Background.color = (index % 2 == 0) ? panel.Background0 : panel.Background1;
			}
			if (XDebug.Verify(SelfIndicator != null)) {
				bool isSelf = false;
				foreach (BaseMatchEntry.Player player in data.Players) {
					if (player.Id == ClientController.Instance.AccountId) {
						isSelf = true;
						pov = player.Id;
						break;
					}
				}
				SelfIndicator.gameObject.SetActive(isSelf);
			}

			if (XDebug.Verify(data.Players != null && data.Players.Length >= 2)) {
				setPlayer(Player1, Portrait1, Guild1, Rank1, data, 0);
				setPlayer(Player2, Portrait2, Guild2, Rank2, data, 1);
			}
			if (XDebug.Verify(Result != null && Age != null && P1Wins != null && P2Wins != null)) {
				// int.MinValue marks a match without a result: both win icons are hidden and Age
				// shows the in-progress text instead of an age.
				if(data.Result == int.MinValue) {
					Result.text = Localization.Get("resultPending");
					Result.color = Color.yellow;
					
					
					Age.text = Localization.Get("inprogress");
					Age.color = panel.GrayText;

					P1Wins.gameObject.SetActive(false);
					P2Wins.gameObject.SetActive(false);
				} else {
					// Magnitudes of 10000 or more show as "0"; other values are read in tenths.
					// For example, -37 gives abs(-3) and abs(-7), shown as "3.7", with P2Wins
					// shown because the sign is negative; 125 gives "12.5" with P1Wins shown.
					if(data.Result <= -10000 || data.Result >= 10000) {
						Result.text = "0";
						Result.color = Color.yellow;
					} else if(data.Result == 0) {
						Result.text = Localization.Get("tieResult");
						Result.color = panel.GrayText;
					} else {
						Result.text = string.Format("{0}.{1}", XMath.Abs(data.Result / 10), XMath.Abs(data.Result % 10));
						Result.color = Color.yellow;
					}

					P1Wins.gameObject.SetActive(data.Result > 0);
					P2Wins.gameObject.SetActive(data.Result < 0);
					Age.text = RankedPanel.getAgeString(data.Time);
					Age.color = panel.GrayText;
				}
			}
			if (XDebug.Verify(Watch != null)) {
				bool permittedToWatch =  ClientController.Instance.IsLoggedIn && GameId != DBID.Invalid;
				// ColorBlock is a struct, so the modified copy must be assigned back to
				// Watch.colors for the changes to apply.
				var colors = Watch.colors;
				colors.normalColor = Color.yellow;
				colors.disabledColor = panel.GrayText;
				Watch.colors = colors;
				Watch.interactable = permittedToWatch;
				// Clearing listeners keeps repeated SetData calls on this entry from stacking
				// several watch handlers.
				Watch.onClick.RemoveAllListeners();
				Watch.onClick.AddListener(() => {
					// Disabling the button first stops further clicks from sending more WatchMatch
					// requests.
					Watch.interactable = false;
					if (XDebug.Verify(panel != null)) {
						panel.WatchMatch(new MatchEntryContext(MatchType.Versus, GameId, data.Result, data.Time), pov);
					}
				});
			}
		}
		private void setPlayer(Text nameText, RawImage portrait, Text guildText, Text rankText, RnkMatchEntry data, int playerIndex) {
			if(!XDebug.Verify(nameText != null && data != null && data.Players != null && playerIndex >= 0 && playerIndex < data.Players.Length)) { return; }
			Color rankColor = Color.gray;
			string rankCode = "";
			
			// A negative RP leaves the rank code empty and the colour gray; mob players get a
			// colour but no code.
			if(data.Players[playerIndex].RP >= 0) {
				RankTier rankTier = Ranking.GetRankTierFromRP(data.Players[playerIndex].RP);
				int rankLevel = Ranking.GetRankLevelFromRP(data.Players[playerIndex].RP);
				rankColor = Ranking.GetRankColor(rankTier);
				rankCode = data.Players[playerIndex].IsMob ? "" : Ranking.GetRankCode(rankTier, rankLevel);
			}
			// NOTE lightening rank color for use on name
			Color lightRankColor = new Color(XMath.Clamp(rankColor.r * 1.2f, 0.0f, 1.0f), XMath.Clamp(rankColor.g * 1.2f, 0.0f, 1.0f), XMath.Clamp(rankColor.b * 1.2f, 0.0f, 1.0f), 1.0f);
			var entryCtx = new PlayerEntryContext(MatchType.Versus, data.GameId, data.Result, data.Time, data.Players[playerIndex]);
			// lightRankColor scales each channel by 1.2 and clamps at 1, e.g. 0.5 becomes 0.6 and
			// 0.9 becomes 1.0. It goes to SetPlayerName as the second colour.
			MatchHistoryEntry.SetPlayerName(nameText, entryCtx, onClickPlayer, rankColor, lightRankColor);
			MatchHistoryEntry.SetPlayerPortrait(portrait, entryCtx, onClickPlayer);
			// Assigned after SetPlayerName, so the name's final text colour is rankColor whatever
			// that helper set.
			nameText.color = rankColor;

			if (XDebug.Verify(guildText != null)) {
				guildText.text = "";
				guildText.color = panel.GrayText;
			}
		
			if (XDebug.Verify(rankText != null)) {
				rankText.text = rankCode;
				rankText.color = rankColor;
			}
		}

		private void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data) {
			// If the player context button (e.g. right-click) was used, show the context panel for this player
			if (InputNormalizer.IsContextButtonClicked(data) && MainMenu2.IsInstantiated) {
				if (XDebug.Verify(panel != null)) {
					panel.OnClickPlayer(playerEntry, clickedTransform, data);
				}
			}
		}
		public void OnPointerEnter(PointerEventData eventData) {
			if (XDebug.Verify(panel != null)) {
				panel.OnPointerEnter(this, eventData);
			}
		}

		public void OnPointerExit(PointerEventData eventData) {
			if (XDebug.Verify(panel != null)) {
				panel.OnPointerExit(this, eventData);
			}
		}
	}
}
