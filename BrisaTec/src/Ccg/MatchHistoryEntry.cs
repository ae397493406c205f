/*
 * Fills one row of a player's match history and builds the context objects that its controls pass
 * back to the owning PlayerProfileDetailsPanel. SetData must run first. It stores the panel, row
 * index and game id, picks the one-opponent or two-versus-two layout, writes names, portraits,
 * rank, result and age, and wires the Watch button. Name clicks, row hover and Watch all call back
 * into that stored panel. MatchEntryContext carries a match's type, id, result and time.
 * PlayerEntryContext adds one player and looks up mob portraits and localized names through
 * WorldDatabase.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class MatchHistoryEntry : XPanel, IPointerEnterHandler, IPointerExitHandler
	{
		public Image		Background;
		public Image		Border;
		public Button		Watch;
		public Text			MatchType;
		public GameObject	OnePanel;
		public RawImage		Portrait;
		public Text			Player;
		public Text			Guild;
		public Text			Rank;
		public GameObject	TwoPanel;
		public RawImage		PortraitP;
		public Text			PlayerP;
		public RawImage		PortraitE1;
		public Text			PlayerE1;
		public RawImage		PortraitE2;
		public Text			PlayerE2;
		public Text			Age;
		public Text			Result;
		public Image		ResultIcon;

		public Color		BackgroundColor0		= Color.gray;
		public Color		BackgroundColor1		= Color.black;
		public Color		MatchHistoryNameColor	= Color.yellow;
		public Color		MatchHistoryNameHighlightColor	= Color.white;


		public DBID	GameId { get; private set; }
		public int	Index { get; private set; }

		/// <summary>
		/// Stored by SetData and used for text colors and by the click, hover and Watch callbacks.
		/// </summary>
		PlayerProfileDetailsPanel panel;

		/// <summary>
		/// Null or empty match data is rejected before any state is touched, so a failed call
		/// leaves the previous row contents in place.
		/// </summary>
		public void SetData(PlayerProfileDetailsPanel panel, int index, DBID me, MatchEntry data, bool canReplay, bool showBorder)
		{
			var isValid						= (data != null && data.Players != null && data.Players.Length != 0);
			if (!XDebug.Verify(isValid))
				return;

			this.panel					= panel;
			Index						= index;
			GameId						= data.GameId;

			if (XDebug.Verify(Background != null))
				Background.color		= (index % 2) == 0 ? BackgroundColor0: BackgroundColor1;
			if (XDebug.Verify(Border != null))
				Border.gameObject.SetActive(showBorder);

			var isTwoHG				= (data.MatchType == Ccg.MatchType.TwoHG);
			if (XDebug.Verify(OnePanel != null))
				OnePanel.SetActive(!isTwoHG);
			if (XDebug.Verify(TwoPanel != null))
				TwoPanel.SetActive(isTwoHG);

			// Finds the viewer among the players. If the viewer is absent, seat 0 is treated as
			// the viewer, so the opponent lookups below still have a reference seat.
			int myIndex			= Array.FindIndex(data.Players, ii => ii.Id == me);
			if (myIndex < 0)
				myIndex					= 0;

			var matchType			= data.MatchType;
			// A Versus match is labeled Ranked when the viewer has positive RP. Only the shown
			// label changes; data.MatchType is left as it is.
			if ((matchType == Ccg.MatchType.Versus) && (data.Players[myIndex].RP > 0))
				matchType				= Ccg.MatchType.Ranked;

			if (XDebug.Verify(this.MatchType != null))
				this.MatchType.text	= getMatchTypeText(matchType);

			if (isTwoHG)
			{
				if (XDebug.Verify(data.Players.Length == 4))
				{
					// Seats 0-1 and 2-3 are paired. For myIndex 0 the partner is 1 and the enemies
					// are 2 and 3. For myIndex 3 the partner is 5-3 = 2 and the enemies are 0 and
					// 1.
					int playerIndex		= (myIndex / 2) == 0 ? 1-myIndex : 5-myIndex;
					setPlayer(PlayerP, PortraitP, null, data, playerIndex);
					playerIndex				= (myIndex / 2) == 0 ? 2: 0;
					setPlayer(PlayerE1, PortraitE1, null, data, playerIndex);
					++playerIndex;
					setPlayer(PlayerE2, PortraitE2, null, data, playerIndex);
				}
			}
            else if (XDebug.Verify(data.Players.Length == 2))
            {
                if (XDebug.Verify(Player != null && Guild != null))
                {
                    // In the single-opponent view the guild line is hidden, and the name text is
                    // widened to the panel's LongNameWidth to fill the freed space.
                    Guild.gameObject.SetActive(false);
                    var rectTransform       = Player.GetComponent<RectTransform>();
                    if (XDebug.Verify(rectTransform != null))
                        rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, panel.LongNameWidth);
                }
                // With two players the opponent is the other seat: myIndex 0 gives 1, and myIndex
                // 1 gives 0.
                int playerIndex             = 1-myIndex;
			    setPlayer(Player, Portrait, Rank, data, playerIndex);
            }

			var matchEntry		= new MatchEntryContext(matchType, data.GameId, data.Result, data.Time);
			setResultAndAge(Result, Age, matchEntry);

			setWatch(Watch, matchEntry, me);
		}

		/// <summary>
		/// Builds a PlayerEntryContext for one seat and fills in its name, which is clickable
		/// through onClickPlayer, and its portrait. It also fills the rank when a rank Text is
		/// passed; the two-versus-two rows pass null for rank.
		/// </summary>
		void setPlayer(Text text, RawImage pic, Text rank, MatchEntry data, int playerIndex)
		{
			if (!XDebug.Verify(data != null && data.Players != null && playerIndex >= 0 && playerIndex <= data.Players.Length))
				return ;

			var playerEntry	= new PlayerEntryContext(data.MatchType, data.GameId, data.Result, data.Time, data.Players[playerIndex]);
			if (XDebug.Verify(text != null))
				SetPlayerName(text, playerEntry, onClickPlayer, MatchHistoryNameColor, MatchHistoryNameHighlightColor);

			if (XDebug.Verify(pic != null))
				SetPlayerPortrait(pic, playerEntry, onClickPlayer);

            SetPlayerRank(rank, playerEntry);
		}

		//
		// vvv Public statics useful for elsewhere.
		//
		public static void SetPlayerName(Text text, PlayerEntryContext playerEntry
		                               , Action<PlayerEntryContext, RectTransform, PointerEventData> onClick
									   , Color color, Color highlilightColor)
		{
			if (!XDebug.Verify(text != null && playerEntry != null))
				return;

			text.text					= playerEntry.LocalizedName;
			text.color					= color;
			SetContextMenu(text, playerEntry, onClick, color, highlilightColor);
		}

		/// <summary>
		/// Handlers are only set when onClick is given and the text is a NestedScrollText. Outside
		/// the main menu, the text stops catching raycasts and its handlers are cleared. Inside the
		/// main menu, hover swaps between the two colors and a click reports the entry along with
		/// the text's RectTransform.
		/// </summary>
		public static void SetContextMenu(Text text, PlayerEntryContext playerEntry
										  , Action<PlayerEntryContext, RectTransform, PointerEventData> onClick
										  , Color color, Color highlilightColor)
		{
			if (onClick != null)
			{
				bool	isMainMenu	= MainMenu2.IsInstantiated;
				var		nsText		= text as NestedScrollText;
				if (XDebug.Verify(nsText != null))
				{
					nsText.raycastTarget		= isMainMenu;
					if (isMainMenu)
					{
						nsText.onPointerEnter	= (data) =>
						{
							text.color			= highlilightColor;
						};
						nsText.onPointerExit	= (data) =>
						{
							text.color			= color;
						};
						nsText.onPointerClick	= (data) =>
						{
							onClick(playerEntry, text.GetComponent<RectTransform>(), data);
						};
					}
					else
					{
						nsText.onPointerEnter	= null;
						nsText.onPointerExit	= null;
						nsText.onPointerClick	= null;
					}
				}
			}
		}

		void onClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
		{
			// Only the context button opens the panel's player menu; other clicks do nothing.
			if (InputNormalizer.IsContextButtonClicked(data))
				if (XDebug.Verify(panel != null))
					panel.OnClickMatchHistoryPlayer(playerEntry, clickedTransform, data);
		}

		public static void SetPlayerPortrait(RawImage rawImage, PlayerEntryContext playerEntry, Action<PlayerEntryContext, RectTransform, PointerEventData> onClick)
		{
			if (XDebug.Verify(rawImage != null && playerEntry != null))
			{
				// Portrait returns a mob's own portrait first. If loading yields no texture, the
				// image keeps its previous texture.
				var tex					= CardUtil.LoadTexture(playerEntry.Portrait, ArtTextureQuality.Default);
				if (XDebug.Verify(tex != null))
					rawImage.texture		= tex;
			}
		}

        public static void SetPlayerRank(Text rank, PlayerEntryContext playerEntry)
        {
            if (rank != null)
            {
                if (XDebug.Verify(playerEntry != null))
                {
				    Color color;
				    string rankString;
                    // A negative RP means no rank, so the text is emptied and grayed. Otherwise
                    // both tier and level come from RP and select the color and the short code.
                    if (playerEntry.RP >= 0)
                    {
				        var rankTier        = Ranking.GetRankTierFromRP(playerEntry.RP);
				        var rankLevel       = Ranking.GetRankLevelFromRP(playerEntry.RP);
				        color                   = Ranking.GetRankColor(rankTier);
				        rankString              = Ranking.GetRankCode(rankTier, rankLevel);
				    }
                    else
                    {
				        color                   = Color.gray;
				        rankString              = "";
                    }
					rank.text					= rankString;
					rank.color					= color;
                }
            }
        }

		void setResultAndAge(Text result, Text age, MatchEntryContext matchEntry)
		{
			var isValid			= (Result != null && Age != null);
			if (XDebug.Verify(isValid))
			{
				// int.MinValue marks a match still in progress. No result is shown, and the age
				// line shows the in-progress string instead of a time.
				if (matchEntry.Result == int.MinValue)
				{
					result.text			= "—";
					result.color		= Color.yellow;
					age.text			= Localization.Get("inprogress");
					age.color			= panel.GrayText;
				}
				else
				{
					// A result of 0 is a tie. A result at or beyond -10000 or 10000 shows plain
					// lose or win text instead of a number.
					if (matchEntry.Result == 0)
					{
						result.text			= "—";
						result.color		= panel.TieTextColor;
					}
					else if (matchEntry.Result <= -10000)
					{
						result.text			= Localization.Get("loseResult");
						result.color		= panel.LoseTextColor;
					}
					else if (matchEntry.Result >= 10000)
					{
						result.text			= Localization.Get("winResult");
						result.color		= panel.WinTextColor;
					}
					else
					{
						// Other non-zero results print as tenths with a sign. For example, 25
						// gives +2.5, and -37 gives -3.7 because -37/10 = -3 and -37%10 = -7, each
						// made positive.
						result.text		= string.Format("{0}{1}.{2}", (matchEntry.Result > 0 ? "+" : "-"), XMath.Abs(matchEntry.Result / 10), XMath.Abs(matchEntry.Result % 10));
						Result.color	= ((matchEntry.Result > 0) ? panel.WinTextColor : panel.LoseTextColor);
					}

					age.text			= RankedPanel.getAgeString(matchEntry.Time, null);
					age.color			= panel.GrayText;
				}
			}
		}

		void setWatch(Button watchButton, MatchEntryContext matchEntry, DBID me)
		{
			if (XDebug.Verify(watchButton != null))
			{
				// Watch is enabled only for a valid game id while the main menu exists. Listeners
				// are removed before the new one is added, so a reused row keeps a single handler.
				// A click disables the button before asking the panel to start watching, which
				// blocks repeat clicks.
				bool		isValid			= (matchEntry.GameId != DBID.Invalid) && MainMenu2.IsInstantiated;
				var			colors								= Watch.colors;
				colors.normalColor									= Color.yellow;
				colors.disabledColor								= Color.gray;
				Watch.colors										= colors;
				Watch.interactable									= isValid;
				Watch.onClick.RemoveAllListeners();
				Watch.onClick.AddListener(() =>
											{
												if (XDebug.Verify(isActiveAndEnabled && panel != null))
												{
													Watch.interactable						= false;
													panel.OnClickContextWatch(matchEntry, me);
												}
											});
			}
		}

		/// <summary>
		/// Maps each listed match type to a short label; any other type, such as None, shows "?".
		/// </summary>
		string getMatchTypeText(MatchType matchType)
		{
			switch (matchType)
			{
			case Ccg.MatchType.Demo:	return "D";
			case Ccg.MatchType.Story:	return "S";
			case Ccg.MatchType.Practice:return "PR";
			case Ccg.MatchType.Brawl:	return "BR";
			case Ccg.MatchType.Gauntlet:return "G";
			case Ccg.MatchType.Versus:	return "Vs";
			case Ccg.MatchType.Ranked:	return "RK";
			case Ccg.MatchType.Arena:	return "A";
			case Ccg.MatchType.TwoHG:	return "2v2";
			case Ccg.MatchType.Puzzle:	return "PZ";
			case Ccg.MatchType.Trials:	return "TR";
			case Ccg.MatchType.Tourney:	return "T";
			}
			return "?";
		}

		/// <summary>
		/// Row hover is forwarded to the panel along with this entry.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(panel != null))
				panel.OnPointerEnter(this, eventData);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (XDebug.Verify(panel != null))
				panel.OnPointerExit(this, eventData);
		}
	}

	/// <summary>
	/// Holds a match's type, id, result and time; the Watch button hands this to the panel.
	/// </summary>
	public class MatchEntryContext
	{
		public MatchType	MatchType;
		public DBID			GameId;
		public int			Result;
		public DateTime		Time;

		public MatchEntryContext(MatchType matchType, DBID gameId, int result, DateTime time)
		{
			this.MatchType		= matchType;
			GameId				= gameId;
			Result				= result;
			Time				= time;
		}
	}

	public class PlayerEntryContext : MatchEntryContext
	{
		public string	Name;
		public DBID		Id;
		public GUID		Pic;
		public int		RP;

		public PlayerEntryContext(MatchType matchType, DBID matchId, int matchResult, DateTime time, BaseMatchEntry.Player player)
			: base(matchType, matchId, matchResult, time)
		{
			// Both match-based constructors relabel Versus as Ranked when the player's RP is zero
			// or more.
			if (matchType == MatchType.Versus && player.RP >= 0)
				this.MatchType	= MatchType.Ranked;
			Name			= player.Name;
			Id				= player.Id;
			Pic				= player.Pic;
			RP				= player.RP;
		}

		/// <summary>
		/// Builds an entry from a ladder row, using the Ranked type, no game id, a zero result and
		/// the row's Last time.
		/// </summary>
		public PlayerEntryContext(LeagueInfo.LadderEntry player)
			: base(MatchType.Ranked, DBID.Invalid, 0, player.Last)
		{
			Name			= player.Name;
			Id				= player.Id;
			Pic				= player.Pic;
			RP				= player.RP;
		}

		public PlayerEntryContext(MatchType matchType, DBID matchId, int matchResult, DateTime time, LeagueInfo.LadderEntry player)
			: base(matchType, matchId, matchResult, time)
		{
			if (matchType == MatchType.Versus && player.RP >= 0)
				this.MatchType	= MatchType.Ranked;
			Name			= player.Name;
			Id				= player.Id;
			Pic				= player.Pic;
			RP				= player.RP;
		}

		/// <summary>
		/// Builds an entry for an account outside any match, using type None and no game id.
		/// </summary>
		public PlayerEntryContext(DBID accountId, string name, GUID pic, int rp, DateTime time)
			: base(MatchType.None, DBID.Invalid, 0, time)
		{
			Id				= accountId;
			Name			= name;
			Pic				= pic;
			RP				= rp;
		}

		public bool IsMob
		{
			get
			{
				return Id.IsMob;
			}
		}

		public GUID Portrait
		{
			get
			{
				// For a mob id, Pic is looked up in WorldDatabase and the mob's portrait is used.
				// If no mob is found, Pic itself is returned.
				if (IsMob)
				{
					var mob			= MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
					if (mob != null)
						return mob.portrait;
				}
				return Pic;
			}
		}

		public GUID MobGuid
		{
			get
			{
				// Returns Pic only when it names a known mob; otherwise returns GUID.Invalid.
				if (IsMob && MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic) != null)
					return Pic;
				return GUID.Invalid;
			}
		}

		public string LocalizedName
		{
			get
			{
				// Prefers the mob's localized name key, then the stored Name, and falls back to an
				// empty string, so the result is never null.
				if (IsMob)
				{
					var mob			= MTSingleton<WorldDatabase>.Instance.TryGetMob(Pic);
					if (mob != null && mob.NameKey != null)
						return Localization.Get(mob.NameKey);
				}
				if (Name != null)
					return Name;
				return "";
			}
		}
	}
}
