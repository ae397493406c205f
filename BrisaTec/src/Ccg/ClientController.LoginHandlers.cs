/*
 * Applies server messages and settings changes to the client's player state and connection state.
 * Settings changes update the crash reporter, rebuild the set of disabled match types and reload
 * the English_US string tables. The handlers return a bool and change playerData, ConnectionState,
 * LoginInfo and the reliable-message buffer. A login response moves the connection into LoggedIn
 * or a failure state, and a reconnect response restores LoggedIn only after the reliable buffer
 * has been brought back in step. A full player-data message overwrites playerData field by field
 * and ends by notifying listeners through onPlayerDataReset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using DBID = BrisaTec.DBID;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{
		/// <summary>
		/// Walks every change in the batch. Language tables to reload go into a dictionary keyed by
		/// language that is only created when first needed, so several hash changes in one batch
		/// lead to a single load for each language.
		/// </summary>
		void OnGameSettingsChanged(object sender, SettingsChangedArgs args)
		{
			// update the crash reporter host in case it changes per environment

			BrisaTec.Util.GlobalSingleton<ClientCrashReporter>.Instance.SetErrorReportHost(GameSettings.CrashReportHost);
			BrisaTec.Util.GlobalSingleton<ClientCrashReporter>.Instance.SetEnvironment(GameSettings.Environment);

			//if the enabled game modes change, parse the enums and use them for the disabled match types
			GameSettings newSettings = GameSettings;
			Dictionary<string, DirtyLanguageTableRecord> dictDirtyLanguages = null;

			foreach (SettingChanged change in args.Changes)
			{
				// A Reset whose path is empty counts as a change to every setting, so all three
				// branches below run for it.
				bool isResetableReference = ((change.ChangeType == SettingChangedType.Reset) && (change.Path == string.Empty));

				if (isResetableReference || change.Path.StartsWith("DisabledGameModes"))
				{
					// The cached string is compared first, so the set is only rebuilt when the
					// text really differs, even if several changes in the batch touch
					// DisabledGameModes.
					if (disabledMatchTypeStr != GameSettings.DisabledGameModes)
					{
						disabledMatchTypeStr = GameSettings.DisabledGameModes;
						DisabledMatchTypes = new HashSet<MatchType>();

						if (!string.IsNullOrEmpty(disabledMatchTypeStr))
						{
							// Split() with no arguments splits on whitespace, so match type names
							// are separated by spaces, tabs or newlines and then trimmed before
							// parsing.
							string[] matchTypeSplit = disabledMatchTypeStr.Split();
							foreach (string matchString in matchTypeSplit)
							{
								MatchType matchEnum;
								if (EnumUtil.TryParse<MatchType>(matchString.Trim(), out matchEnum))
								{
									DisabledMatchTypes.Add(matchEnum);
								}
								else
								{
									// A name that does not parse is logged and skipped, and the
									// rest of the list is still applied.
									XDebug.LogWarning("Failed to parse disabled match type: " + matchString);
								}
							}
						}

						if (DisabledMatchTypes.Count == 0)
						{
							// An empty set is stored as null, so readers of DisabledMatchTypes
							// must treat null as "no match types disabled".
							DisabledMatchTypes = null;
						}
					}
				}

				if (isResetableReference || change.Path == "RemoteGameDataEnabled")
				{
					// When remote data is on, the English_US record is queued for an HTTP load
					// after the loop. When it is off, the tables are reloaded at once with false.
					if (newSettings.RemoteGameDataEnabled)
					{
						DictionaryExtensions.GetOrCreate(ref dictDirtyLanguages)["English_US"] =
							new DirtyLanguageTableRecord("English_US",
								newSettings.English_US_StringTableHash,
								newSettings.English_US_WorldStringsHash,
								newSettings.English_US_ServerStringsHash);
					}
					else
					{
						Localization.Instance.LoadStringTables(newSettings.RemoteGameDataEnabled);
					}
				}

				if (isResetableReference || change.Path == "English_US_StringTableHash"
										 || change.Path == "English_US_WorldStringsHash"
										 || change.Path == "English_US_ServerStringsHash")
				{
					// This writes the same key as the RemoteGameDataEnabled branch, so a reset or
					// several hash changes in one batch still leave only one English_US entry.
					DictionaryExtensions.GetOrCreate(ref dictDirtyLanguages)["English_US"] =
							new DirtyLanguageTableRecord("English_US",
								newSettings.English_US_StringTableHash,
								newSettings.English_US_WorldStringsHash,
								newSettings.English_US_ServerStringsHash);
				}

			}

			// Queued records are only loaded if remote data is enabled once the whole batch is
			// done. A hash change that arrives while remote data is off is collected but never
			// loaded.
			if (dictDirtyLanguages != null && newSettings.RemoteGameDataEnabled)
			{
				foreach (DirtyLanguageTableRecord langRecord in dictDirtyLanguages.Values)
				{
					Localization.Instance.LoadFromHttp(HttpAccessFactory.Get(),
						newSettings.GameDataUrlBase,
						langRecord.Language,
						langRecord.BaseHash,
						langRecord.WorldHash,
						langRecord.ServerHash,
						true);
				}
			}

			// Runs after every settings change, whichever settings changed.
			refreshDailyRewards();
		}


		/// <summary>
		/// Stores the player count carried in the ping before the ping tracker handles the message,
		/// and returns the tracker's result.
		/// </summary>
		private bool handlePingMessage(PingMessage_FeCl message)
		{
			LastReportedPlayerCount = message.Pl;
			return ping.Receive(message);
		}

		private bool handleSeqAckMessage(SeqAckMessage message)
		{
			// Acknowledgements go straight to the reliable buffer, which decides whether the
			// message was accepted.
			return netMessageReliableBuffer.Receive(message);
		}
		private bool handleForcedLogout(ForcedLogout message)
		{
			// AllowAutoConnect is cleared before ForceDisconnect runs, so any code that reacts to
			// the disconnect already sees it as false.
			AllowAutoConnect = false;
			ForceDisconnect();
			return true;
		}

		/// <summary>
		/// Casts the message to the payload type T of the target field. If the payload type
		/// differs, the verify fails, the field keeps its old value and false is returned, so the
		/// caller does not notify listeners.
		/// </summary>
		private bool handlePropertyChangeMessage<T>(PropertyChange_FeCl baseMessage, ref T value)
		{
			var typedMessage = baseMessage as PropertyChange_FeCl<T>;
			if (!XDebug.Verify(typedMessage != null))
			{
				return false;
			}

			value = typedMessage.Value;
			return true;
		}

		private bool handleUnmakeCardMessage(UnmakeCard_FeCl message)
		{
			if (!XDebug.Verify(message != null))
			{
				return false;
			}

			// A negative count is ignored, yet the message is still reported as handled. The
			// non-negative check makes the cast to uint keep the value.
			if (message.Count >= 0)
			{
				Collection.SetCardCount(message.CardGuid, (uint)message.Count, false);
				// Removing copies clears the card's "new" mark, while handleMakeCardMessage sets
				// it. Decks are revalidated after each count change.
				Collection.SetCardIsNew(message.CardGuid, false);
				validateDecks();
			}
			return true;
		}

		private bool handleMakeCardMessage(MakeCard_FeCl message)
		{
			if (!XDebug.Verify(message != null))
			{
				return false;
			}

			if (message.Count >= 0)
			{
				Collection.SetCardCount(message.CardGuid, (uint)message.Count, false);
				// Making copies marks the card as new. Otherwise this matches the unmake handler.
				Collection.SetCardIsNew(message.CardGuid, true);
				validateDecks();
			}
			return true;
		}

		/// <summary>
		/// Dispatches on the property kind. Simple values are stored through the generic helper,
		/// and listeners are notified only when the store succeeded. A null message skips the
		/// switch and still returns true. An unknown property logs a warning and returns false.
		/// </summary>
		private bool handlePropertyChangeMessage(PropertyChange_FeCl message)
		{
			if (XDebug.Verify(message != null))
			{
				switch (message.Property)
				{
					case Property.Gold:
						if (handlePropertyChangeMessage(message, ref playerData.Gold))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Gold);
						}
						break;
					case Property.PveBonusEarnedToday:
						if (handlePropertyChangeMessage(message, ref playerData.PveBonusEarnedToday))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PveBonusEarnedToday);
						}
						break;
					case Property.PvpBonusEarnedToday:
						if (handlePropertyChangeMessage(message, ref playerData.PvpBonusEarnedToday))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PvpBonusEarnedToday);
						}
						break;
					case Property.PersistentBonusEarnedToday:
						if (handlePropertyChangeMessage(message, ref playerData.PersistentBonusEarnedToday))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PersistentBonusEarnedToday);
						}
						break;
					case Property.PersistentBonus:
						if (handlePropertyChangeMessage(message, ref playerData.PersistentBonus))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.PersistentBonus);
						}
						break;
					case Property.DailyWins:
						if (handlePropertyChangeMessage(message, ref playerData.DailyWins))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.DailyWins);
						}
						break;
					case Property.Essence:
						if (handlePropertyChangeMessage(message, ref playerData.Essence))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Essence);
						}
						break;
					case Property.Mythril:
						// The Mythril property is stored in the Premium field of playerData.
						if (handlePropertyChangeMessage(message, ref playerData.Premium))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Premium);
						}
						break;
					case Property.Experience:
						{
							// The server sends the new total, not an increment, so the delta is
							// worked out here. For example, a stored 120 and a received 150 give
							// 30, which is passed to AddXpAndCheckPlayerLevel. That call updates
							// Level and Experience through their references.
							var newExpValue = message as PropertyChange_FeCl<int>;

							if (!XDebug.Verify(newExpValue != null))
							{
								return false;
							}

							int oldXp = playerData.Experience;

							// Track if this xp is a delta to our xp value or just a sync
							int deltaXp = newExpValue.Value - oldXp;
							
							// A delta of zero or less is ignored: experience is never lowered by
							// this message, and listeners are not notified.
							if (deltaXp > 0)
							{
								MTSingleton<WorldDatabase>.Instance.AddXpAndCheckPlayerLevel(ref playerData.Level, ref playerData.Experience, ref deltaXp);
								PropertyChangeHandler.Activate(message.Property, playerData.Experience);
							}
						}
						break;
					case Property.Maat:
						{
							var newMaatValue = message as PropertyChange_FeCl<int>;

							if (!XDebug.Verify(newMaatValue != null))
							{
								return false;
							}

							int oldMaat = playerData.Maat;

							// Track if this maat is a delta to our maat value or just a sync
							int deltaMaat = newMaatValue.Value - oldMaat;

							// Unlike experience, any non-zero delta is applied, negative ones
							// included. For example, a stored 50 and a received 40 pass -10 to
							// AddAndCheckMaat.
							if (deltaMaat != 0)
							{
								MTSingleton<WorldDatabase>.Instance.AddAndCheckMaat(ref playerData.Maat, ref deltaMaat);
								PropertyChangeHandler.Activate(message.Property, playerData.Maat);
							}
						}
						break;
					case Property.Emblems:
						if (handlePropertyChangeMessage(message, ref playerData.Emblems))
						{
							PropertyChangeHandler.Activate(message.Property, playerData.Emblems);
						}
						break;
					case Property.RP:
						//this handles RP for all ranking types, but it's always just referring to the primary one
						var rpValue = message as PropertyChange_FeCl<int>;
						if (!XDebug.Verify(rpValue != null))
						{
							return false;
						}
						// RP is only applied when the player has a ranking for the current season.
						// Otherwise false is returned and nothing changes.
						if (!XDebug.Verify(Ranking.HasRanking(PlayerData.Ranking, CurrentSeason)))
						{
							return false;
						}
						int primaryRP = rpValue.Value;
						// Only the first ranking entry is written. OnUpdateRanking runs after the
						// write so that derived ranking state follows the new value.
						playerData.Ranking.Data[0].RP = primaryRP;
						playerData.OnUpdateRanking();

						PropertyChangeHandler.Activate(message.Property, primaryRP);
						break;
					case Property.MMR:
						var mmrValue = message as PropertyChange_FeCl<int>;

						if (!XDebug.Verify(mmrValue != null))
						{
							return false;
						}

						int newMmr = mmrValue.Value;
						// MMR is written straight into the ranking object with no season check,
						// unlike RP.
						playerData.Ranking.MMR = newMmr;

						PropertyChangeHandler.Activate(message.Property, newMmr);
						break;
					default:
						XDebug.LogWarning("Unhandled property type: {0}", message.Property);
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A null message is reported as handled (true). Without a daily mission collection there
		/// is nothing to update, so it also returns true.
		/// </summary>
		private bool handleDailyMissionProgressUpdate(DailyMissionProgressUpdate_FeCl message)
		{
			// verify response is well-formed
			if (!XDebug.Verify(message != null))
			{
				return true;
			}
			return !HasDailyMissionCollection || DailyMissionCollection.HandleDailyMissionProgressUpdate(message);
		}

		/// <summary>
		/// Same pattern as the progress update: true when the message is null or there is no
		/// collection, otherwise the collection's own result.
		/// </summary>
		private bool handleDailyMissionsAdded(DailyMissionsAdded_FeCl message)
		{
			// verify response is well-formed
			if (!XDebug.Verify(message != null))
			{
				return true;
			}
			return !HasDailyMissionCollection || DailyMissionCollection.HandleDailyMissionsAdded(message);
		}

		/// <summary>
		/// Same pattern again for removed missions.
		/// </summary>
		private bool handleDailyMissionsRemoved(DailyMissionsRemoved_FeCl message)
		{
			// verify response is well-formed
			if (!XDebug.Verify(message != null))
			{
				return true;
			}
			return !HasDailyMissionCollection || DailyMissionCollection.HandleDailyMissionsRemoved(message);
		}

		/// <summary>
		/// Replaces the whole mission collection from the message's state, instead of merging it.
		/// The panel is then rebuilt only if one is present in the scene.
		/// </summary>
		private bool handleDailyMissionsReset(DailyMissionsReset_FeCl message)
		{
			if (!XDebug.Verify(playerData != null))
			{
				return true;
			}

			setDailyMissionCollection(message.DailyMissionStateCollection);

			// refresh the panel UI, if it exists
			if (DailyMissionsPanel.Instance.ExistsInScene())
			{
				DailyMissionsPanel.Instance.Reinitialize();
			}
			return true;
		}

		/// <summary>
		/// With no achievement collection the update is skipped and counts as handled.
		/// </summary>
		private bool handleAchievementProgressUpdate(AchievementProgressUpdate_FeCl message)
		{
			// verify response is well-formed
			if (!XDebug.Verify(message != null))
			{
				return true;
			}
			return (AchievementCollection == null || AchievementCollection.HandleAchievementProgressUpdate(message));
		}


		/// <summary>
		/// Each event fires only when its value really changed, and only after the new value is
		/// stored, so handlers read the updated text.
		/// </summary>
		private bool handleGreetingsMessage(GreetingsMessage message)
		{
			if (LoginAlert != message.LoginAlert)
			{
				LoginAlert = message.LoginAlert;
				if (LoginAlertChanged != null) LoginAlertChanged.Invoke(this, EventArgs.Empty);
			}
			if (ServerAnnouncement != message.ServerAnnouncement)
			{
				ServerAnnouncement = message.ServerAnnouncement;
				if (ServerAnnouncementChanged != null) { ServerAnnouncementChanged.Invoke(this, EventArgs.Empty); }
			}

			return true;
		}

		/// <summary>
		/// Acts on the server's result string. A two-factor reply only changes the connection state
		/// and waits. "Login OK" fills the player identity, updates the persisted login info and
		/// finishes the login. An invalid token clears the saved token. Any other result fails the
		/// connection. Without login parameters the client disconnects.
		/// </summary>
		private bool handleLoginResponseMessage(LoginResponseMessage message)
		{
			if (!XDebug.Verify(loginParams != null))
			{
				Disconnect();
				return false;
			}

			if (String.Compare(message.Result, "Login TFA") == 0)
			{
				ConnectionState = ConnectionState.LoggingInTFA;
			}
			else if (String.Compare(message.Result, "Login OK") == 0)
			{
				ConnectionState = ConnectionState.LoggedIn;
				playerData.AccountId = message.Id;
				setPlayerName(message.Name);
				playerData.Portrait = message.Portrait;

				// A zero reconnect token is only logged; it is still stored on the next line.
				XDebug.Verify(message.ReconnectToken != 0, "handleLoginResponseMessage() reconnect token is 0");
				ReconnectToken = message.ReconnectToken;
				if (!XDebug.Verify(LoginInfo != null))
				{
					LoginInfo = new PersistedLoginInfo();
				}
				// A password login remembers the email. A token login keeps whatever email is
				// already stored. Every other login action clears it.
				if (loginParams.LoginAction == LoginParameters.ELoginAction.LoginWithPassword)
				{
					LoginInfo.Email = loginParams.Email;
				}
				else if (loginParams.LoginAction != LoginParameters.ELoginAction.LoginWithToken)
				{
					LoginInfo.Email = null;
				}
				if (RememberMe == true)
				{
					// Only fields that pass validation are copied, so an invalid id, portrait or
					// empty name leaves the saved value as it was.
					if (XDebug.Verify(message.Id.IsValid))
					{
						LoginInfo.AccountId = message.Id;
					}
					if (XDebug.Verify(message.Portrait.IsValid))
					{
						LoginInfo.Portrait = message.Portrait;
					}
					if (XDebug.Verify(!String.IsNullOrEmpty(message.Name)))
					{
						LoginInfo.PlayerName = message.Name;
					}
					// The token used for this login is preferred. Otherwise the server's
					// validation token is used if it is not empty. If neither is available, the
					// saved token stays unchanged.
					if (loginParams.LoginAction == LoginParameters.ELoginAction.LoginWithToken
						&& !String.IsNullOrEmpty(loginParams.Token))
					{
						LoginInfo.Token = loginParams.Token;
					}
					else
					{
						if (!String.IsNullOrEmpty(message.ValidationToken))
						{
							LoginInfo.Token = message.ValidationToken;
						}
					}
					SaveLoginInfo();
				}
				else
				{
					// Without RememberMe the persisted info is cleared except for the email that
					// was just set above.
					ClearLoginInfoExceptEmail();
				}
				LogToServer(LogLevel.Event, "Graphics Device={0}", SystemInfo.graphicsDeviceName);


				connectAndLoginSuccess();
			}

			else if (String.Compare(message.Result, "Login InvalidToken") == 0)
			{
				XDebug.Log("Login InvalidToken");
				// The state drops back to Connected, and the rejected token is cleared and saved
				// before the failure is reported, so a later attempt cannot reuse it.
				ConnectionState = ConnectionState.Connected;
				LoginInfo.Token = null;
				SaveLoginInfo();
				connectAndLoginFail(ConnectionState.ConnectFailed, "InvalidToken");
			}
			else
			{
				XDebug.LogError("Unhandled login response {0}", message.Result);
				connectAndLoginFail(ConnectionState.ConnectFailed, "UnexpectedResponse");
			}
			return true;
		}

		/// <summary>
		/// Only valid while a reconnect is in progress. "Reconnect Pending" keeps waiting and
		/// returns true. Any status other than "Reconnect OK" fails the reconnect with that status
		/// as the reason.
		/// </summary>
		private bool handleReconnectResponseMessage(ReconnectResponseMessage message)
		{
			if (!XDebug.Verify(ConnectionState == ConnectionState.LoggingInReconnect))
			{
				return false;
			}

			if (String.Compare(message.Status, "Reconnect Pending") == 0)
			{
				return true;
			}

			if (String.Compare(message.Status, "Reconnect OK") != 0)
			{
				reconnectFailed(message.Status);
				return false;
			}

			// Acknowledged messages up to AckSeq are dropped first. If the buffer rejects the
			// sequence, the reconnect fails rather than resending.
			if (!netMessageReliableBuffer.RemoveAcknowledgedReliableMessages(message.AckSeq))
			{
				reconnectFailed("Net message sequence error");
				return false;
			}

			XDebug.Verify(message.ReconnectToken != 0, "handleReconnectResponseMessage() reconnect token is 0");
			// Unacknowledged messages are resent before the state becomes LoggedIn.
			netMessageReliableBuffer.ResendUnacknowledgedMessages(clientConnection);

			ConnectionState = ConnectionState.LoggedIn;
			ReconnectToken = message.ReconnectToken;


			// Match queue activity flags are cleared on every successful reconnect.
			MatchQueueActivityFlags = 0;


			if (OnReconnectSuccess != null)
				OnReconnectSuccess(message);

			return true;
		}

		private void setCollection(CardList collection)
		{
			if (XDebug.Verify(collection != null))
			{
				playerData.Collection = collection;
				// The cached count is taken from the collection itself, with its Count cast to
				// int.
				playerData.CardsInCollection = (int)collection.Count;
			}
		}

		private void setDecklist(DeckList decklist)
		{
			if (XDebug.Verify(decklist != null))
			{
				// The retrieved deck cache is cleared before the list is replaced, so decks from
				// an earlier list are not reused.
				playerData.RetrievedDecks.Clear();
				playerData.DeckList = decklist;
				if (playerData.DeckList.Decks != null)
				{
					foreach (Deck deck in playerData.DeckList.Decks)
					{
						XDebug.Verify(deck.Dbid != DBID.Invalid); // Don't call HasDeck with an invalid deck because it logs an assert
					}
				}
				playerData.CurrentDeck = decklist.Equipped;

				// If the equipped deck is valid but not loaded yet, it is requested from the
				// server.
				if (decklist.Equipped != DBID.Invalid && !HasDeck(decklist.Equipped))
				{
					RetrieveDeck(decklist.Equipped);
				}
			}
		}

		private void setInventory(Inventory inventory)
		{
			if (XDebug.Verify(inventory != null))
			{
				playerData.Inventory = inventory;
			}
		}
		private void setMissionState(MissionState missionState)
		{
			if (XDebug.Verify(missionState != null))
			{
				playerData.Missions = missionState;
			}
		}

		private void setGauntletState(GauntletState gauntletState)
		{
			if (XDebug.Verify(gauntletState != null))
			{
				// PostReceiveFixup runs before the state is assigned, so playerData never holds
				// the state before fixup.
				gauntletState.PostReceiveFixup();
				playerData.GauntletState = gauntletState;
			}
		}

		private void setArenaState(ArenaState arenaState)
		{
			if (XDebug.Verify(arenaState != null))
			{
				// Same order as for the gauntlet state: fixup first, then assignment.
				arenaState.PostReceiveFixup();
				playerData.ArenaState = arenaState;
			}
		}

		private void setDailyMissionCollection(SDailyMissionStateCollection collection)
		{
			if (XDebug.Verify(collection != null))
			{
				// Wraps the server state in a new client collection, replacing any earlier one.
				DailyMissionCollection = new CDailyMissionCollection(collection);
			}
		}

		private void setAchievementCollection(List<AchievementState> collection)
		{
			if (XDebug.Verify(collection != null))
			{
				// Likewise replaces any earlier achievement collection.
				AchievementCollection = new CAchievementCollection(collection);
			}
		}

		/// <summary>
		/// Overwrites playerData from a full snapshot. A snapshot for another account is rejected
		/// with a warning. Sub-objects such as decks, collection and inventory are only replaced
		/// when the message includes them, so missing ones keep their earlier values.
		/// </summary>
		private bool handlePlayerDataMessage(PlayerDataMessage message)
		{
			//load from playerData message
			if (!XDebug.Verify(message.Data != null))
			{
				return false;
			}

			if (!XDebug.VerifyWarn(message.Data.AccountId == AccountId))
			{
				return false;
			}

			setPlayerName(message.Data.Name);
			playerData.Email = message.Data.Email;

			// The portrait is only taken if the art database knows its framing. Otherwise the
			// previous portrait stays.
			if (XDebug.VerifyWarn(ArtDatabase.Instance.ContainsFraming(message.Data.Portrait)))
			{
				playerData.Portrait = message.Data.Portrait;
			}

			XDebug.VerifyWarn(message.Data.Level >= 0 && message.Data.Level <= MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel);
			playerData.Difficulty = message.Data.Difficulty;
			// Out-of-range levels only raise a warning and are then clamped to 1 through
			// MaxPlayerLevel. For example, a level of 0 passes the warning check but is stored as
			// 1.
			playerData.Level = Mathf.Clamp(message.Data.Level, 1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel);
			playerData.Experience = message.Data.Experience;
			playerData.Maat = message.Data.Maat;
			playerData.Ranking = message.Data.Ranking;
			playerData.Gold = message.Data.Gold;
			playerData.Premium = message.Data.Premium;
			playerData.Emblems = message.Data.Emblems;
			playerData.WeeklyChestSeed = message.Data.WeeklyChestSeed;
			playerData.WeeklyChestLastOpen = message.Data.WeeklyChestLastOpen;
			playerData.WeeklyChestEnergyTimestamp = message.Data.WeeklyChestEnergyTimestamp;
			playerData.LastBonusRefreshTime = message.Data.LastBonusRefreshTime;
			playerData.PveBonusEarnedToday = message.Data.PveBonusEarnedToday;
			playerData.PvpBonusEarnedToday = message.Data.PvpBonusEarnedToday;
			playerData.PersistentBonusEarnedToday = message.Data.PersistentBonusEarnedToday;
			playerData.PersistentBonus = message.Data.PersistentBonus;
			playerData.Essence = message.Data.Essence;
			playerData.CardsInCollection = message.Data.CardsInCollection;
			playerData.Flags = message.Data.Flags;
			playerData.CardCompletion = message.Data.CardCompletion;
			playerData.GuestRegisterToken = message.Data.GuestRegisterToken;
			playerData.InProgressGuid = message.Data.InProgressGuid;
			playerData.InProgressPuzzleGuid = message.Data.InProgressPuzzleGuid;

			playerData.PuzzleProgress = message.Data.PuzzleProgress;
			playerData.ClaimedLevelRewards = message.Data.ClaimedLevelRewards;
			playerData.ClaimedMaatRewards = message.Data.ClaimedMaatRewards;

			playerData.StoreSkuToLimitedOfferData = message.Data.StoreSkuToLimitedOfferData;

			// Missing hints or user settings are replaced by fresh defaults, and OnReceive runs on
			// whichever settings object ends up stored.
			playerData.Hints = message.Data.Hints ?? new SHints();
			playerData.FavoriteCard = message.Data.FavoriteCard;
			playerData.FavoriteCardback = message.Data.FavoriteCardback;

			playerData.DailyWins = message.Data.DailyWins;

			playerData.UserSettings = message.Data.UserSettings ?? new UserSettings();
			playerData.UserSettings.OnReceive();

			if (XDebug.VerifyWarn(message.Data.PlayerModifiers != null))
			{
				playerData.PlayerModifiers = message.Data.PlayerModifiers;
			}

			if (message.Data.DeckList != null)
			{
				setDecklist(message.Data.DeckList);
			}
			if (message.Data.Collection != null)
			{
				setCollection(message.Data.Collection);
			}
			if (message.Data.Inventory != null)
			{
				setInventory(message.Data.Inventory);
			}
			if (message.Data.Missions != null)
			{
				setMissionState(message.Data.Missions);
			}
			if (message.Data.GauntletState != null)
			{
				setGauntletState(message.Data.GauntletState);
			}
			if (message.Data.DailyMissionStateCollection != null)
			{
				setDailyMissionCollection(message.Data.DailyMissionStateCollection);
			}
			if (message.Data.AchievementStateCollection != null)
			{
				setAchievementCollection(message.Data.AchievementStateCollection);
			}
			if (message.Data.MatchHistory != null)
			{
				playerData.MatchHistory = message.Data.MatchHistory;
				// The new match history is handed to the social manager as soon as it is stored.
				updatePlayerDataMatchHistory();
			}

			playerData.PlayerSurvey = message.Data.PlayerSurvey;

			playerData.PlayStats = message.Data.PlayStats;
			playerData.UnlockedPlayerPortraits = message.Data.UnlockedPlayerPortraits;
			playerData.UnlockedCardbacks = message.Data.UnlockedCardbacks;
			playerData.LinkedOAuthProviders = message.Data.LinkedOAuthProviders;

			if (!playerData.IsGuestAccount)
			{
				// The flag is set for a non-guest account and is never cleared here.
				HasRegisteredLoggedIn = true;
			}
			// notify listeners that PlayerData properties have been reset
			onPlayerDataReset();
			return true;
		}

		/// <summary>
		/// A null or empty name is ignored with a warning, and both the stored name and the crash
		/// reporter username keep their previous value.
		/// </summary>
		void setPlayerName(string name)
		{
			if (XDebug.VerifyWarn(!string.IsNullOrEmpty(name)))
			{
				playerData.Name = name;
				BrisaTec.Util.GlobalSingleton<ClientCrashReporter>.Instance.SetUsername(name);
			}
		}

		void updatePlayerDataMatchHistory()
		{
			if (XDebug.Verify(playerData != null && playerData.MatchHistory != null))
			{
				BrisaTec.Util.GlobalSingleton<ClientSocialManager>.Instance.ProcessMatchHistory(playerData.MatchHistory);
			}
		}

		private bool handleGetMatchHistory(GetMatchHistoryMessage_FeCl message)
		{
			// History for any other account is ignored but still counts as handled.
			if (message.Account == AccountId)
			{
				if (XDebug.Verify(message.MatchHistory != null))
				{
					playerData.MatchHistory = message.MatchHistory;
					updatePlayerDataMatchHistory();
				}
			}
			return true;
		}

		/// <summary>
		/// A message without a collection returns false. Otherwise the collection and the cached
		/// card count are replaced.
		/// </summary>
		private bool handleCollectionDataMessage(CollectionDataMessage message)
		{
			if (!XDebug.Verify(message.Collection != null))
			{
				return false;
			}
			setCollection(message.Collection);
			return true;
		}
	}
}
