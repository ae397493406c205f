using System.Collections.Generic;
using System;
using System.IO;
using BrisaTec.Ccg;
using BrisaTec.Util;

using Screen = UnityEngine.Screen;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using Transform = UnityEngine.Transform;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using UnityEngine.Purchasing;

#if StandAlone
#endif

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		private ClientServerConnection clientConnection = new ClientServerConnection(BrisaTec.Util.Json.OptionFlags.DoNotMask | BrisaTec.Util.Json.OptionFlags.Transmit);
		private NetMessageReliableBuffer netMessageReliableBuffer = new NetMessageReliableBuffer();

		private List<NetMessage> crucibleNetMessages = new List<NetMessage>();
		private StandaloneCrucibleContext crucibleContext = new StandaloneCrucibleContext();

		private Ping ping = new Ping();

		[NonSerialized]
		public Rng Rng = new Rng(Rng.GetClockSeed());

		private SceneStack sceneStack = new SceneStack();
		public PanelStack PanelStack = new PanelStack();

		public PersistedLoginInfo LoginInfo = new PersistedLoginInfo();
		[NonSerialized]
		private PlayerData playerData = new PlayerData();

		[NonSerialized]
		public HashSet<GUID> PuzzleCompleted = new HashSet<GUID>();

		private class MatchMakingData
		{
			public DBID matchSessionId;
			public long matchQueueEnterTime;
			public MatchType matchType;
			public DBID matchGroupId;
			public DBID matchDeckId;
			public DBID onDeckGameId;
			public long onDeckExpiry;
			public bool allowAutoReady;
			public bool localPlayerReady;
			public int playerCount;
			public int readyCount;
		}

		private class GameData
		{
			public	DBID	GameId;
			public	ReplayType ReplayType;
		}

		private MatchMakingData matchMakingData = new MatchMakingData();
		private GameData	gameData = new GameData();

		private ResponseTable responseTable = new ResponseTable();
		public MessageResponseTable DefaultMessageHandler = new MessageResponseTable();
		public MessageResponseTable MessageHandler = new MessageResponseTable();
		private PropertyChangeResponseTable PropertyChangeHandler = new PropertyChangeResponseTable();

		//////////////////////////////////////////////////////////////////////////////

		#region [Local User Login]

		public class LoginParameters
		{
			public enum ELoginPhase
			{
				FetchingSiteConfig,
				Connecting,
				Connected,
				VersionCheck,
				Authenticating,
				AwaitingTFA,
				CreatingGuestAccount,
				Failed,
			}

			public enum ELoginAction
			{
				None,
				LoginWithPassword,
				LoginWithToken,
				LoginAsGuest,
				LoginWithOAuth,
				CreateGuestAccount,
				Reconnect,
			}

			// Reconnect
			public long Start, LastConnectAttempt;

			public long Timeout = 20000;
			
			public string ServerAddress;

			public ELoginAction LoginAction;

			// For AccountId and LoginWithPassword
			public DBID AccountId;
			public DBID GuestAccount = DBID.Invalid;

			public	string	Email;
			public	byte[]	Password;
			public	string	Token;
			public	string	GuestPassword;

			public ulong ReconnectToken;
			public bool Reconnect;

			// For OAuth login
			public	OAuthProvider	OAuthProvider;
			public	string			OAuthUserId;

			// Callback(s)
			public Action<ELoginPhase> PhaseUpdate;
			public Action OnSuccess;
			public Action<LoginParameters, string> OnFail;
			public Action OnTFA;

			public static LoginParameters LoginWithPassword(string email, byte[] password, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail, Action onTFA)
				{ return new LoginParameters() { LoginAction = ELoginAction.LoginWithPassword, Email = email, Password = password, PhaseUpdate = phaseUpdate, OnSuccess = onSuccess, OnFail = onFail, OnTFA = onTFA }; }

			public static LoginParameters LoginWithToken(DBID accountId, string token, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
				{ return new LoginParameters() { LoginAction = ELoginAction.LoginWithToken, AccountId = accountId, Token = token, PhaseUpdate = phaseUpdate, OnSuccess = onSuccess, OnFail = onFail }; }

			public static LoginParameters LoginAsGuest(DBID accountId, string password, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
				{ return new LoginParameters() { LoginAction = ELoginAction.LoginAsGuest, GuestAccount = accountId, GuestPassword = password, PhaseUpdate = phaseUpdate, OnSuccess = onSuccess, OnFail = onFail }; }

			public static LoginParameters CreateGuestAccount(Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
				{ return new LoginParameters() { LoginAction = ELoginAction.CreateGuestAccount, PhaseUpdate = phaseUpdate, OnSuccess = onSuccess, OnFail = onFail }; }

			public static LoginParameters LoginReconnect()
				{ return new LoginParameters{ LoginAction = ELoginAction.Reconnect, AccountId = XDebug.Verify(ClientController.Instance.LoginInfo != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 1394) ? ClientController.Instance.LoginInfo.AccountId : DBID.Invalid, ReconnectToken = ClientController.Instance.ReconnectToken, Reconnect = true
					, OnFail = delegate(LoginParameters lp, string err) { ClientController.Instance.onReconnectFailed("Timeout"); } }; }

			public static LoginParameters LoginOAuth(OAuthProvider oauthProvider, string code, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
				{ return new LoginParameters() { LoginAction = ELoginAction.LoginWithOAuth, OAuthProvider = oauthProvider, Token = code, PhaseUpdate = phaseUpdate, OnSuccess = onSuccess, OnFail = onFail }; }

			// Gateway
			public static LoginParameters LoginWithAccountIdAndToken(DBID accountId, string token, Action<ELoginPhase> phaseUpdate, Action onSuccess, Action<LoginParameters, string> onFail)
				{ return new LoginParameters() { LoginAction = ELoginAction.LoginWithToken, AccountId = accountId, Token = token, PhaseUpdate = phaseUpdate, OnSuccess = onSuccess, OnFail = onFail }; }

			// Attempt # (specifically for story loads which to create a guest upon DB failure)
			public int Attempt;
		}
		#endregion // Local User Login

		//////////////////////////////////////////////////////////////////////////////

		#region [Social]

		public bool TournamentsEnabled { get { return false; } }

		public void ClaimDailyMissionReward(GUID dailyMissionGuid, MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			ulong sequenceId = RegisterMessageHandler(behaviour, callback);
			Send(new DailyMissionClaim_ClFe(sequenceId, dailyMissionGuid));
		}

		public void HandleStandaloneDailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount)
		{
			if (XDebug.Verify(IsStandAlone, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9609))
			{
				var dailyMissionCollection = LocalPlayerSave.DailyMissionCollection;
				if (dailyMissionCollection != null)
				{
					foreach (var dailyMission in dailyMissionCollection.DailyMissions)
					{
						if (dailyMission.Guid == dailyMissionGuid)
						{
							DailyMissionData data = MTSingleton<DailyMissionDatabase>.Instance.Get(dailyMissionGuid);

							dailyMission.CurrentValue += incrementAmount;
							if (dailyMission.IsComplete == false && dailyMission.CurrentValue >= data.Threshold)
								dailyMission.IsComplete = true;

							SaveLocal();

							// Get around HandleMessage restrictions...
							MonoBehaviourUtil.DoNextFrame(this, () =>
							{
								handleDailyMissionProgressUpdate(new DailyMissionProgressUpdate_FeCl(dailyMission.Guid, dailyMission.CurrentValue, dailyMission.IsComplete));
							});
						}
					}
				}
			}
		}
		#endregion // Social

		#region [Achievements]

		public void ClaimAchievementReward(GUID achievementGuid, MonoBehaviour behaviour, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			ulong sequenceId = RegisterMessageHandler(behaviour, callback);
			if (!IsStandAlone)
			{
				Send(new AchievementRewardClaim_ClFl(sequenceId, achievementGuid));
			}
		}
		#endregion

		#region [Rewards]

		public bool GetPlayerFlag(PlayerDataStatusFlags flag)
		{
			return PlayerData.GetFlag(flag);
		}

		public bool HasNewCards()
		{
			if (GetPlayerFlag(PlayerDataStatusFlags.HasNewCards))
				return true;
			else if (!HasCollection)
				return false;

			foreach (var kvp in Collection)
			{
				if (kvp.Value.IsNew)
					return true;
			}
			return false;
		}
		#endregion // Rewards

		#region [Hints]

		public void ClearHintState()
		{
			if (XDebug.Verify(SHints != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9693))
			{
				SHints.Clear();
			}
			if (GameController.IsInstantiated)
			{
				GameController.Instance.Hints.Clear();
			}

			if (IsStandAlone)
			{
				SaveLocal();
			}
			else
			{
				Send(new SetHintMessage(null));
			}
		}

		public void SetHint(Hint hint)
		{
			if (!XDebug.Verify(SHints != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9714))
				return;

			int count;
			if (SHints.Add(hint, out count))
			{
				if (IsStandAlone)
				{
					SaveLocal();
				}
				else
				{
					Send(new SetHintMessage(hint, count));
				}
			}
		}
		#endregion // Hints

		public bool RankedModeUnlocked { get { return HasPlayerData && (ClientController.Instance.PlayerLevel >= Globals.RankedUnlockLevel); } }

		//////////////////////////////////////////////////////////////////////////////

		#region [Save Game]

		private void resetSaveState(bool resetGauntlet = false)
		{
			BrawlGameInProgress = StoryGameInProgress = PuzzleGameInProgress = false;
			if (resetGauntlet)
			{
				GauntletInProgress = false;
				if (IsStandAlone && !IsMob)
				{
					if (GauntletState != null)
						GauntletState.Reset("reset save state");
				}
				else
				{
					GauntletState = null;
				}
				ArenaInProgress = false;
				ArenaState = null;
			}
		}

		public void ResetInProgressGames(MonoBehaviour behaviour, Action callback)
		{
			if (loadLocal())
			{
				resetSaveState(true);
				SaveLocal();
				callback?.Invoke();
			}
			else
			{
				ulong sequenceId = RegisterMessageHandler(behaviour, delegate(NetMessage msg, ResponseTable.CallbackContext t)
				{
					callback?.Invoke();
				});
				Send(new ResetSaveStateMessage(sequenceId, MatchType.None));
			}
		}

		#endregion

		//////////////////////////////////////////////////////////////////////////////

		#region [Brawler]

		public MissionData GetStoryGameInProgress()
		{
			if (!StoryGameInProgress)
				return null;

			GUID missionGuid = GUID.Invalid;
			if (IsStandAlone)
			{
				if (SavedGameState == null)
					return null;

				GameSetup gameSetup = SavedGameState.GameSetup;
				if (!XDebug.Verify(gameSetup != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9810))
					return null;

				if (!XDebug.Verify(gameSetup.MatchType == MatchType.Story, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9814))
					return null;

				if (!XDebug.Verify(gameSetup.MissionGuid == ClientController.Instance.InProgressGuid, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9818))
					return null;

				missionGuid = gameSetup.MissionGuid;
			}
			else
			{
				missionGuid = ClientController.Instance.InProgressGuid;
			}

			if (missionGuid == GUID.Invalid)
				return null;

			MissionData story = MTSingleton<WorldDatabase>.Instance.GetMission(missionGuid);
			if (!XDebug.Verify(story != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9833))
				return null;

			if (!XDebug.Verify(!story.Hide, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9835))
				return null;
			
			// Assuming this is a story guid we should have this mission in the client's mission database but we may not.
			if (story.DevOnly)
				return null;

			return story;
		}

		public static string GameSavePath
		{
			get { return FileSystem.PersistentDataPath + "/Save"; }
		}

		public static bool StandAloneSaveAdapter(SGame sgame, GameHistory history)
		{ return true; }

		public static GameRecord LoadGameState(string filepath)
		{
			string data = FileSystem.ReadAllText(filepath);
			if ((data == null) || (data.Length <= 0))
				return null;

			GameRecord gameRecord = GameRecord.Parse(data, Json.OptionFlags.PerformVersioning);
			return gameRecord;
		}
		#endregion // Brawler

		//////////////////////////////////////////////////////////////////////////////

		#region [Social]
		private Dictionary<DBID, LeagueCacheEntry> leagueCache = new Dictionary<DBID, LeagueCacheEntry>();

		public void CacheLeagueData(DBID leagueId, uint sequenceId, LeagueInfo leagueInfo)
		{
			if (!XDebug.Verify(leagueInfo != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9900))
				return;

			LeagueCacheEntry entry;
			if (leagueCache.TryGetValue(leagueId, out entry))
			{
				entry.SequenceId = sequenceId;
				entry.LeagueInfo = leagueInfo;
			}
			else
			{
				entry = new LeagueCacheEntry();
				entry.SequenceId = sequenceId;
				entry.LeagueInfo = leagueInfo;

				leagueCache.Add(leagueId, entry);

				ClientSocialManager.Instance.ProcessLeagueInfo(leagueInfo);
			}
		}

		public uint GetLeagueSequenceId(DBID leagueId)
		{
			LeagueCacheEntry cacheEntry;
			if (!leagueCache.TryGetValue(leagueId, out cacheEntry))
				return 0;

			return cacheEntry.SequenceId;
		}

		public LeagueInfo GetLeagueData(DBID leagueId)
		{
			LeagueCacheEntry cacheEntry;
			leagueCache.TryGetValue(leagueId, out cacheEntry);
			return (cacheEntry != null ? cacheEntry.LeagueInfo : null);
		}

		public void HandleJoinLeague(int seasonIndex, DBID leagueId, string leagueName, int rp)
		{
			CurrentSeason = seasonIndex;
			if (XDebug.Verify(HasPlayerData, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 9954))
			{
				if (PlayerData.Ranking == null)
					PlayerData.Ranking = new Ranking();

				PlayerData.Ranking.JoinLeague(seasonIndex, leagueId, leagueName, rp);
			}
		}

		//////////////////////////////////////////////////////////////////////////////

		public ulong RegisterErrorMessageHandler(bool expectResponse = false, Action<NetMessage, ResponseTable.CallbackContext> optionalHandler = null)
		{
			return RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
			{
#region Error Decoding
				EMessage emessage = untypedResponse.EMessage;
				switch (emessage)
				{
					case EMessage.Error:
						{
							ErrorMessage errorMessage = untypedResponse as ErrorMessage;
							string error = (errorMessage != null ? errorMessage.Error : "Cast error");
							XDebug.Verify(false, "Error={0}", error, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10019);
							break;
						}
					default:
						{
							if (optionalHandler != null)
							{
								optionalHandler(untypedResponse, callbackContext);
							}
							else if (expectResponse)
							{
								XDebug.Verify(false, "Unexpected response", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10029);
							}
							break;
						}
				}
#endregion
			});
		}

		private partial class StandaloneCrucibleContext : ISCrucibleContext
		{
			public int Gold
			{
				get { return ClientController.Instance.LocalPlayerSave.Gold; }
				set { ClientController.Instance.localUpdateGold(value); ClientController.Instance.SaveLocal(); }
			}

			public int Level
			{
				get { return ClientController.Instance.LocalPlayerSave.Level; }
			}

			public Inventory Inventory
			{
				get { return ClientController.Instance.LocalPlayerSave.Inventory; }
			}

			public IPlayerData IPlayerData
			{
				get { return ClientController.Instance.PlayerData; }
			}

			public IServerSettings IServerSettings
			{
				get { return MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings; }
			}
		}

		private void clearData()
		{
			seasonInfo = null;
		}
		#endregion

		//////////////////////////////////////////////////////////////////////////////

		#region [Profile]
		public PlayerProfileData GetPlayerProfileData()
		{
			loadLocal();
			if (!HasPlayerData)
				return null;

			PlayerProfileData playerProfileData = new PlayerProfileData();
			playerProfileData.Id = this.AccountId;
			playerProfileData.Name = this.PlayerName;
			playerProfileData.Pic = this.Portrait;
			playerProfileData.Level = this.PlayerLevel;
			playerProfileData.XP = this.Experience;
			playerProfileData.Maat = this.Maat;
			playerProfileData.Wins = playerData.PlayStats.Wins;
			playerProfileData.Ranking = playerData.Ranking;
			if (Collection != null)
				playerProfileData.Cards = PlayerProfileData.GetCollectionCompletionCount(Collection);
			else
				playerProfileData.Cards = playerData.CardCompletion;

			playerProfileData.MatchHistory = MatchHistory;
			playerProfileData.FavoriteCard = FavoriteCard;

			return playerProfileData;
		}

		public void ShowPlayerProfile(PlayerProfileDetailsPanel prefab, MonoBehaviour parent, Transform parentTransform, DBID playerId, EPanel panel, ModalState modalState, bool clearHistory, bool pushed, bool immediate = false, string page = null, float scrollPos = 1f, PlayerProfileData profileData = null)
		{
			ParamGuard paramGuard;
			if (XDebug.Verify(prefab != null && parent != null && parentTransform != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10078))
			{
				paramGuard = default(ParamGuard);
				if (!XDebug.Verify(parentTransform != null, paramGuard, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10080))
					return;

				bool mob = playerId.IsMob;
				if (playerId == this.AccountId)
				{
					profileData = GetPlayerProfileData();
					PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parentTransform, panel, modalState, clearHistory, profileData, pushed, immediate, page, scrollPos);
					return;
				}

				if (mob)
				{
					paramGuard = default(ParamGuard);
					if (XDebug.Verify(profileData != null, paramGuard, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10097))
					{
						PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parentTransform, panel, modalState, clearHistory, profileData, pushed, immediate, page, scrollPos);
						return;
					}
				}

				paramGuard = default(ParamGuard);
				if (XDebug.Verify(!ClientController.Instance.IsStandAlone, paramGuard, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10102))
				{
					ulong sequenceId = RegisterMessageHandler(parent, delegate(NetMessage untypedMessage, ResponseTable.CallbackContext tok)
					{
						GetPlayerProfile_FeCl response = untypedMessage as GetPlayerProfile_FeCl;
						if (XDebug.Verify(response != null && response.Data != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10107))
						{
							PlayerProfileDetailsPanel.InstantiateAndShow(prefab, parentTransform, panel, modalState, clearHistory, response.Data, pushed, immediate, page, scrollPos);
						}
					});
					Send(new GetPlayerProfile_ClFe(sequenceId, playerId));
				}
			}
		}

		public GUID FavoriteCard											{ get { return XDebug.Verify(playerData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10124) ? playerData.FavoriteCard : new GUID(71156249580506694ul); } set { if (XDebug.Verify(playerData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10132)) { playerData.FavoriteCard = value; } } }
		public DeckCardback FavoriteCardback								{ get { return (HasPlayerData ? playerData.FavoriteCardback : new DeckCardback()); } }
		#endregion // Profile

		//////////////////////////////////////////////////////////////////////////////

		#region [Loopback]

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		[System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
		internal void LoopbackSend(NetMessage message)
		{
		}

		[System.Diagnostics.Conditional("UNITY_EDITOR")]
		[System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
		public void LoopbackSend(List<NetMessage> messages)
		{
		}
		#endregion // Loopback

		#region [Crafting]

		/// <summary>
		/// The gallery is offered for owned cards.
		/// </summary>
		public bool AllowGallery(GUID cardGuid)
		{
			return HasCollection && Collection.GetCardInfo(cardGuid, out uint count, out bool isNew);
		}

		public uint GetApplicableWildCardCount(CardData carddata)
		{
			CardList cards = Collection;
			if (!XDebug.Verify(carddata != null && cards != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10244))
				return 0;

			GUID wild = MTSingleton<CardDatabase>.Instance.GetWildCardToCraft(carddata);
			if (wild == GUID.Invalid)
				return 0;
			return cards.GetCardCount(wild);
		}

		// for decrementing usage of highest applicable wildcard
		public bool DecrementApplicableWildCardCount(CardData carddata, out GUID wildGuid)
		{
			CardList cards = Collection;
			if (!XDebug.Verify(carddata != null && cards != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10260))
			{
				wildGuid = GUID.Invalid;
				return false;
			}

			wildGuid = MTSingleton<CardDatabase>.Instance.GetWildCardToCraft(carddata);
			if (wildGuid == GUID.Invalid)
				return false;

			if (!cards.RemoveCard(wildGuid, 1))
				return false;

			return true;
		}


		public int GetMakeAmount(CardData cardData)
		{
			RarityData rarityData = MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
			if (!XDebug.Verify(rarityData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10281))
				return 0;

			float[] mults = GameSettings.CraftingMakeMultipliers;
			float makeToScrapMult = (mults != null && mults.Length > (int)cardData.rarity) ? mults[(int)cardData.rarity] : 0.0f;
			return XMath.Max((int)(rarityData.make * makeToScrapMult), 0);
		}

		public int GetUnmakeAmount(CardData cardData)
		{
			RarityData rarityData = MTSingleton<WorldDatabase>.Instance.GetRarityData(cardData.rarity);
			if (!XDebug.Verify(rarityData != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10295))
				return 0;

			//unmake mults
			float[] mults = GameSettings.CraftingUnmakeMultipliers;
			float unmakeToScrapMult = (mults != null && mults.Length > (int)cardData.rarity) ? mults[(int)cardData.rarity] : 0.0f;
			if (cardData.type == CardType.Wild)
			{
				float[] wildMults =  GameSettings.CraftingUnmakeWildMultipliers;
				unmakeToScrapMult *=  (wildMults != null && wildMults.Length > (int)cardData.rarity) ? wildMults[(int)cardData.rarity] : 1.0f;
			}
			return XMath.Max((int)(rarityData.unmake * unmakeToScrapMult), 0);
		}
		#endregion // Crafting

		#region Apple test

		public void SetIsSignedUpForMobileNotifications(bool isSignedUpForMobileNotifications, Action<string> callback)
		{
			if (IsStandAlone)
			{
				XDebug.LogError("Not supported", default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10316);
				return;
			}

			ulong sequenceId = RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
			{
				if (untypedResponse is SuccessMessage)
				{
					PlayerData.IsSignedUpForMobileNotifications = isSignedUpForMobileNotifications;

					callback?.Invoke(null);
				}
				else
				{
					XDebug.LogWarning("Unhandled response: {0}", untypedResponse, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10329);
					callback?.Invoke("InternalError");
				}
			});
			Send(new SetIsSignedUpForMobileNotifications_ClFe(sequenceId, isSignedUpForMobileNotifications));
		}
		#endregion Apple test


		/// Tooltips
		public void SetShowAbilityTooltip(GUID guid, bool value)
		{
			if (XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10341))
			{
				PlayerData.UserSettings.SetShowTooltip(guid, value);
			}
		}

		public bool GetShowAbilityTooltip(GUID guid)
		{
			if (!XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10350)) return true;
			return PlayerData.UserSettings.GetShowTooltip(guid);
		}

		public void SaveAbilityTooltipSettings()
		{
			if (!XDebug.Verify(PlayerData != null && PlayerData.UserSettings != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\ClientController.cs", 10360))
				return;
			if (PlayerData.UserSettings.CalculateCRC() == PlayerData.UserSettings.LastSavedCRC)
				return;

			if (IsStandAlone)
			{
				SaveLocal();
			}
			else
			{
				Send(new SetUserSettingsMessage(PlayerData.UserSettings));
			}
		}

		public static void UpdateTimeScale()
		{
			float timeScale = 1.0f;

			if (GameRecorder.IsInstantiated)
				timeScale *= GameRecorder.Instance.TimeScale;

			if (GameController.IsInstantiated)
				timeScale *= GameController.Instance.TimeScale;

			UnityEngine.Time.timeScale = timeScale;
		}
	}
}
