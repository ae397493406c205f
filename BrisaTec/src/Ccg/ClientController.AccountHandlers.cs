/*
 * Handles server messages about decks, inventory, game-mode state, account status, social data,
 * ranked data, replays and matchmaking. Each handler copies the payload into playerData/PlayerData
 * or a controller field, then notifies a UI or manager singleton, or loads the combat scene.
 * Handlers return false when a verification or precondition fails and true otherwise, which
 * includes many cases where the message is ignored. The deck list must arrive before single decks,
 * because the deck handlers reject input until it exists. Game start, resume and replay all call
 * SetGameSetup or prepare a record before loading the combat scene with a menu panel to return to.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;

using UnityEngine;
using UnityEngine.SceneManagement;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        /// <summary>
        /// Replaces the whole deck list through setDecklist and logs the equipped deck id with its
        /// name. A null list is reported by XDebug.Verify and rejected with false, which leaves the
        /// previous list in place.
        /// </summary>
        private bool handleDeckListDataMessage(DeckListDataMessage message)
        {
            if (!XDebug.Verify(message.DeckList != null)) return false;
            setDecklist(message.DeckList);
            XDebug.Log("updateLoggedIn(): Received GetDeckList. Equipped:({0}[{1}]).", playerData.DeckList.Equipped, playerData.DeckList.GetDeckName(playerData.DeckList.Equipped));

            return true;
        }
        
        /// <summary>
        /// Stores one full deck and records its id in RetrievedDecks. It needs the deck list
        /// already loaded, because the equipped check below reads it. When the received deck is the
        /// equipped one, it is also exported to disk, so the local file is refreshed whenever the
        /// equipped deck's contents arrive.
        /// </summary>
        private bool handleDeckDataMessage(DeckDataMessage message)
        {
            if (!XDebug.Verify(message.Deck != null)) return false;
            if (!XDebug.Verify(playerData.DeckList != null)) return false;
            XDebug.Log("updateLoggedIn(): Received GetDeck. Equipped:({0}[{1}]). Deck:({2})", playerData.DeckList.Equipped, playerData.DeckList.GetDeckName(playerData.DeckList.Equipped), message.Deck.Dbid);
            playerData.SetDeck(message.Deck);
            playerData.RetrievedDecks.Add(message.Deck.Dbid);

            if (playerData.DeckList.Equipped == message.Deck.Dbid)
            {
                WriteDeckToDisk(message.Deck);
            }
            return true;
        }

        /// <summary>
        /// Exports the deck in human-readable form to LocalData/curdeck.txt under the persistent
        /// data path, creating the directory first. Every call writes to the same fixed file name.
        /// A null deck fails verification and nothing is written.
        /// </summary>
        public void WriteDeckToDisk(Deck? deck)
        {
            if (XDebug.Verify(deck != null))
            {
                string deckDirectory = FileSystem.PersistentDataPath + "/LocalData";
                FileSystem.VerifyDirectoryExists(deckDirectory);
                string deckFilename = deckDirectory + "/curdeck.txt";
                // The null-forgiving operator relies on the Verify check that guards this block.
                string deckString = deck!.ExportHumanReadable();
                FileSystem.WriteAllTextRobust(deckFilename, deckString);
            }
        }

        /// <summary>
        /// Stores every deck in the batch and marks each id as retrieved, like the single-deck
        /// handler but without the equipped-deck export. A null Decks collection returns false
        /// without a verification report, unlike the checks around it.
        /// </summary>
        private bool handleGetAllDecksMessage(AllDecksDataMessage message)
        {
            if (!XDebug.Verify(message != null)) return false;
            if (message.Decks == null) return false;
            if (!XDebug.Verify(playerData.DeckList != null)) return false;
            XDebug.Log("updateLoggedIn(): Received GetAllDecks.");
            if (message.Decks != null)
            {
                foreach (Deck deck in message.Decks)
                {
                    playerData.SetDeck(deck);
                    playerData.RetrievedDecks.Add(deck.Dbid);
                }
            }
            return true;
        }

        /// <summary>
        /// Changes only the equipped id. There is no verification and no disk export, and a missing
        /// deck list just returns false.
        /// </summary>
        private bool handleSetEquippedDeckMessage(SetEquippedDeckMessage message)
        {
            if (playerData.DeckList == null) return false;
            playerData.DeckList.Equipped = message.DeckId;
            return true;
        }

        /// <summary>
        /// Clears the stored record of one deck, found by id through GetDeck. The handler fails
        /// when the deck list is missing, has no decks, or does not contain the id.
        /// </summary>
        private bool handleClearDeckRecordMessage(ClearDeckRecordMessage message)
        {
            if (!XDebug.Verify(playerData.DeckList != null)) return false;
            if (!XDebug.Verify(playerData.DeckList.Decks != null)) return false;
            if (!XDebug.Verify(playerData.DeckList.Decks.Count > 0)) return false;
            Deck? deck = GetDeck(message.DeckId);
            if (!XDebug.Verify(deck != null)) return false;
            deck!.Record = null;
            return true;
        }

        /// <summary>
        /// Keeps the notification GUID only when it is valid. It returns true either way, so an
        /// invalid GUID is reported by Verify but not treated as a failed message.
        /// </summary>
        private bool handleLoginNotification(LoginNotificationMessage_FeCl message)
        {
            if (XDebug.Verify(message.LoginNotificationDataGuid.IsValid))
            {
                LoginNotificationGuid = message.LoginNotificationDataGuid;
            }
            return true;
        }

        /// <summary>
        /// Forwards the claim response to the daily mission collection, but only when one exists.
        /// Otherwise the message is dropped and the handler still returns true.
        /// </summary>
        private bool handleDailyMissionClaimMessage(DailyMissionClaimResponse_FeCl message)
        {
            if (XDebug.Verify(message != null) && HasDailyMissionCollection)
            {
                GlobalSingleton<ClientController>.Instance!.DailyMissionCollection?.HandleDailyMissionClaimResponse(message);
            }
            return true;
        }

        private bool handleDailyMissionRerollResponseMessage(DailyMissionRerollResponse_FeCl message)
        {
            if (XDebug.Verify(message != null) && HasDailyMissionCollection)
            {
                GlobalSingleton<ClientController>.Instance!.DailyMissionCollection?.HandleDailyMissionRerollResponseMessage(message);
            }
            return true;
        }

        /// <summary>
        /// Passes the broadcast text and its Localize flag to the social manager. The message is
        /// skipped without failure when that manager is not instantiated or the text is null or
        /// empty.
        /// </summary>
        private bool handleNotificationBroadcastMessage(NotificationBroadcastMessage message)
        {
            if (GlobalSingleton<ClientSocialManager>.IsInstantiated && !string.IsNullOrEmpty(message.Message))
            {
                GlobalSingleton<ClientSocialManager>.Instance!.NotifyNotificationBroadcast(message.Localize, message.Message!);
            }
            return true;
        }

        private bool handleJoinLeagueMessage(JoinLeague_FeCl message)
        {
            HandleJoinLeague(message.Season, message.League, message.Name, message.RP);
            return true;
        }

        /// <summary>
        /// In standalone mode the acknowledgement is applied locally against playerData and then
        /// persisted through SaveLocal(false, true). Otherwise the acknowledgement is sent to the
        /// server as a message.
        /// </summary>
        public void AcknowledgeLoginNotification(GUID loginNotificationGuid)
        {
            if (IsStandAlone)
            {
                SLoginNotificationController.AcknowledgeNotification(XDebug.LogInstance, loginNotificationGuid, playerData!);
                SaveLocal(false, true);
            }
            else
            {
                Send(new LoginNotificationAcknowledged_ClFe(loginNotificationGuid));
            }
        }

        private bool handleGetInventoryMessage(InventoryGetResponse_FeCl message)
        {
            // The inventory is passed on with the null-forgiving operator, so no null check
            // happens here.
            setInventory(message.Inventory!);
            return true;
        }

        private bool handleGetGauntletState(GetGauntletState_FeCl message)
        {
            setGauntletState(message.GauntletState);
            return true;
        }

        private bool handleGauntletAction(GauntletAction_FeCl message)
        {
            if (!XDebug.Verify(playerData.GauntletState != null)) return false;

            return true;
        }

        private bool handleGetArenaState(GetArenaState_FeCl message)
        {
            setArenaState(message.ArenaState);
            return true;
        }

        private bool handleArenaAction(ArenaAction_FeCl message)
        {
            if (!XDebug.Verify(playerData.ArenaState != null)) return false;

            // Only the Result action is dispatched. Any other action value falls through and
            // returns true.
            switch (message.Action)
            {
                case ArenaState.EAction.Result:
                    {
                        // The as cast yields null when the message's runtime type differs, and
                        // that value is passed on to ArenaState.HandleBoutResult as it is.
                        if (!handleArenaActionResult(message as ArenaActionBoutResult_FeCl)) return false;
                        break;
                    }
            }

            return true;
        }

        private bool handleArenaActionResult(ArenaActionBoutResult_FeCl? message)
        {
            if (!XDebug.Verify(playerData.ArenaState != null)) return false;

            return playerData.ArenaState!.HandleBoutResult(message);
        }

        /// <summary>
        /// The portrait is applied only when it is a valid GUID and the player already has a name.
        /// onPlayerDataReset runs only after a portrait change, so an invalid GUID leaves
        /// everything untouched.
        /// </summary>
        private bool handleSetPlayerProfileData(SetPlayerProfileDataMessage message)
        {
            if (message.Portrait != GUID.Invalid)
            {
                if (XDebug.Verify(!string.IsNullOrEmpty(playerData.Name)))
                {
                    playerData.Portrait = message.Portrait;
                    onPlayerDataReset();
                }
            }
            return true;
        }

        private bool handleSetPlayerFlag(SetPlayerFlagMessage message)
        {
            if (playerData != null)
            {
                // Assigns the whole flag set rather than OR-ing into it, so any flag absent from
                // the message is cleared locally.
                playerData.Flags = message.Flags;
            }
            return true;
        }

        /// <summary>
        /// Records the chosen name and pending email, then adds the pending-verification flag with
        /// |= so other flags survive. Listeners are then told through the registration status
        /// event.
        /// </summary>
        private bool handleGuestAccountRegisterPending(GuestAccountRegisterPendingMessage message)
        {
            setPlayerName(message.PlayerName);
            playerData!.Email = message.PendingEmail;
            playerData.Flags |= PlayerDataStatusFlags.IsAccountPendingVerification;
            raiseGuestAccountRegistrationStatusChanged();
            return true;
        }

        private bool handleGuestAccountRegistered(GuestAccountRegisteredMessage message)
        {
            onGuestAccountRegistered();
            return true;
        }

        /// <summary>
        /// Shared by guest registration and OAuth browser linking. It clears both the
        /// pending-verification flag and the guest flag, sets HasRegisteredLoggedIn, and raises the
        /// status event once.
        /// </summary>
        private void onGuestAccountRegistered()
        {
            playerData!.SetFlag(PlayerDataStatusFlags.IsAccountPendingVerification, false);
            playerData.SetFlag(PlayerDataStatusFlags.IsGuestAccount, false);
            HasRegisteredLoggedIn = true;
            raiseGuestAccountRegistrationStatusChanged();
        }

        private void raiseGuestAccountRegistrationStatusChanged()
        {
            GuestAccountRegistrationStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool handleExitGameMessage(ExitGameMessage_FeCl message)
        {
            // The stored game id is cleared only when the exit belongs to this account. A running
            // GameController is told about every exit, including those of other accounts.
            if (message.AccountId == AccountId)
            {
                ClearGameId();
            }
            if (SceneSingleton<GameController>.IsInstantiated)
            {
                GameController.Instance.HandleExitGame(message.AccountId);
            }
            return true;
        }

        /// <summary>
        /// MatchType.None clears all three modes. A specific type clears only its own flag and
        /// state: Puzzle clears only SavedPuzzleState and InProgressPuzzleGuid, while Story also
        /// resets InProgressGuid. Brawl and Story both null the same SavedGameState and
        /// SavedGameHistory, so clearing either drops the single saved non-puzzle game. Callers
        /// must ensure player data exists, because PlayerData is dereferenced with the
        /// null-forgiving operator.
        /// </summary>
        private void clearInProgressGames(MatchType matchType)
        {
            if (matchType == MatchType.None || matchType == MatchType.Brawl)
            {
                PlayerData!.SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
                PlayerData.SavedGameState = null;
                PlayerData.SavedGameHistory = null;
            }
            if (matchType == MatchType.None || matchType == MatchType.Story)
            {
                PlayerData!.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
                PlayerData.SavedGameState = null;
                PlayerData.SavedGameHistory = null;
                PlayerData.InProgressGuid = GUID.Invalid;
            }
            if (matchType == MatchType.None || matchType == MatchType.Puzzle)
            {
                PlayerData!.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
                PlayerData.SavedPuzzleState = null;
                PlayerData.InProgressPuzzleGuid = GUID.Invalid;
            }
            // Pruning and resetSaveState(true) run for every match type, including types that
            // match none of the branches above.
            PlayerData.MatchHistory?.Prune(3100u);
            resetSaveState(true);
        }

        private bool handleResetSaveStateMessage(ResetSaveStateMessage message)
        {
            if (XDebug.Verify(HasPlayerData))
            {
                clearInProgressGames(message.MatchType);
            }
            return true;
        }

        /// <summary>
        /// An invalid LeagueId means the message carries season info rather than league data.
        /// Season JSON is parsed only when the sequence id differs from the stored one. For
        /// example, with 5 stored and 5 received, parsing is skipped but the active ranked panel is
        /// still notified. A parse failure returns false before the sequence id is updated, so a
        /// later message with the same id is parsed again.
        /// </summary>
        private bool handleGetRankedInfoMessage(GetRankedInfo_FeCl message)
        {
            if (!XDebug.Verify(message != null)) return false;

            if (message.LeagueId == DBID.Invalid)
            {
                if (message.SequenceId != SeasonInfoSequenceId)
                {
                    if (!XDebug.Verify(message.Data != null)) return false;

                    SeasonInfo? newSeasonInfo;
                    if (!XDebug.Verify(Json.Parse(message.Data, out newSeasonInfo))) return false;

                    SeasonInfoSequenceId = message.SequenceId;
                    seasonInfo = newSeasonInfo;
                    // CurrentSeason changes only when the parse produced a non-null object.
                    if (newSeasonInfo != null) CurrentSeason = newSeasonInfo.Index;
                }

                if (XBandPanel<RankedPanel>.IsInstantiated && XBandPanel<RankedPanel>.Instance!.IsActive())
                {
                    XBandPanel<RankedPanel>.Instance!.OnReceiveSeasonData();
                }
            }
            else
            {
                // League data is cached only when it is present and parses. A parse failure is not
                // reported and the handler still returns true.
                LeagueInfo? league;
                if (message.Data != null && Json.Parse(message.Data, out league))
                {
                    CacheLeagueData(message.LeagueId, message.SequenceId, league);
                }

                if (XBandPanel<RankedPanel>.IsInstantiated && XBandPanel<RankedPanel>.Instance!.IsActive())
                {
                    XBandPanel<RankedPanel>.Instance!.OnReceiveLeagueData();
                }
            }
            return true;
        }

        private bool handleLinkOAuthProviderBrowserLinked(LinkOAuthProviderBrowserLinked_FeCl message)
        {
            // GetOrCreate works through the ref, so a null set is created on the player data
            // before the provider is added. Linking a provider then counts as completing guest
            // registration.
            XHashSet.GetOrCreate(ref PlayerData!.LinkedOAuthProviders).Add(message.OAuthProvider!);
            onGuestAccountRegistered();
            return true;
        }

        private bool handleOAuthProviderUnlinked(UnlinkOAuthProvider_FeCl message)
        {
            if (PlayerData!.LinkedOAuthProviders != null)
            {
                PlayerData.LinkedOAuthProviders.Remove(message.OAuthProvider!);
                // An emptied set is stored as null, so an empty set and null both mean no linked
                // providers, matching the GetOrCreate path on link.
                if (PlayerData.LinkedOAuthProviders.Count == 0)
                {
                    PlayerData.LinkedOAuthProviders = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Social data is replaced only when it belongs to this account and is non-null.
        /// PostDeserializeFixup runs before the social manager's ReceiveSocial, so the manager
        /// reads fixed-up data.
        /// </summary>
        private bool handleClientSocialMessage(ClientSocial_FeCl message)
        {
            if (!XDebug.Verify(message.AccountId == AccountId)) return false;
            if (!XDebug.Verify(message.Social != null)) return false;
            Social = message.Social;
            Social!.PostDeserializeFixup();
            GlobalSingleton<ClientSocialManager>.Instance!.ReceiveSocial();
            return true;
        }

        private bool handleSocialActionMessage(SocialAction_FeCl message)
        {
            return GlobalSingleton<ClientSocialManager>.Instance!.HandleSocialActionMessage(message);
        }

        private bool handleSocialNotifyMessage(SocialNotify_FeCl message)
        {
            return GlobalSingleton<ClientSocialManager>.Instance!.HandleSocialNotifyMessage(message);
        }

        /// <summary>
        /// A queue request is accepted in two cases: it matches the current outgoing challenge's
        /// match group, or it comes from a known challenger whose stored group matches. In either
        /// case the existing queue is cancelled before the challenge queue starts, and listeners
        /// get a StatusUpdate. A reported error, missing social data or no match returns false.
        /// </summary>
        private bool handleQueueChallengeGame(QueueChallengeGame_FeCl message)
        {
            if (Social == null) return false;
            if (!string.IsNullOrEmpty(message.Error)) return false;

            if (Social.CurrentChallenge != null && Social.CurrentChallenge.MatchGroupId == message.MatchGroupId)
            {
                CancelMatchQueue();
                beginMatchmakingQueueChallenge(Social.CurrentChallenge.MatchType, message.MatchGroupId, message.DeckId);
                OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
                return true;
            }

            if (Social.Challengers != null && Social.Challengers.TryGetValue(message.ChallengerId, out Challenger challenger) && challenger.MatchGroupId == message.MatchGroupId)
            {
                CancelMatchQueue();
                beginMatchmakingQueueChallenge(challenger.MatchType, message.MatchGroupId, message.DeckId);
                OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
                return true;
            }

            return false;
        }

        private bool handleSocialChallengeStateUpdate(SocialChallengeStateUpdate_FeCl message)
        {
            return GlobalSingleton<ClientSocialManager>.Instance!.HandleSocialChallengeStateUpdateMessage(message);
        }

        private bool handleEndBroadcastMessage(EndBroadCast_FeCl message)
        {
            // Ending the broadcast needs both the recorder and the game controller. If either is
            // missing, or the game id differs from the running game, the message is ignored and
            // the handler returns true.
            if (!GameRecorder.IsInstantiated || !SceneSingleton<GameController>.IsInstantiated) { return true; }
            if (GameController.Instance!.SGame.GameId != message.GameId) { return true; }

            GameRecorder.Instance!.EndBroadcast();

            return true;
        }

        /// <summary>
        /// An invalid pov means the local account. For example, players [A, B] with pov B gives 1.
        /// A pov not in the list gives -1 from FindIndex, and a null setup or player list gives 0
        /// after the verification report.
        /// </summary>
        private int getPlayerIndex(GameSetup? gameSetup, DBID pov)
        {
            if (!XDebug.Verify(gameSetup != null && gameSetup.players != null)) return 0;
            if (pov == DBID.Invalid) { pov = AccountId; }
            return gameSetup.players.FindIndex(player => player!.id == pov);
        }

        /// <summary>
        /// The setup comes from the full game state when the message has one, otherwise from the
        /// bare setup. The switch sets the in-progress flag for the match type and picks the menu
        /// panel to return to afterwards; Puzzle also passes its mission GUID as panel parameters.
        /// </summary>
        private bool handleStartSinglePlayerGameMessage(StartSinglePlayerGameMessage_FeCl message)
        {
            if (!XDebug.Verify(AccountId == message.AccountId)) return false;
            SGame? sGame = message.Game;
            GameSetup? gameSetup = message.Game != null ? message.Game.GameSetup : message.GameSetup;
            if (!XDebug.Verify(gameSetup != null || sGame != null)) return false;
            resetSaveState(false);

            string? panel;
            object? parameters = null;
            switch (gameSetup.MatchType)
            {
                case MatchType.Story:
                    GlobalSingleton<ClientController>.Instance!.SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, true);
                    playerData!.InProgressGuid = gameSetup.MissionGuid;
                    panel = EPanel.Story.ToString();
                    break;
                case MatchType.Practice:
                    GlobalSingleton<ClientController>.Instance!.SetPlayerDataFlag(PlayerDataStatusFlags.PracticeGameInProgress, true);
                    panel = EPanel.DeckSelect.ToString();
                    break;
                case MatchType.Brawl:
                    GlobalSingleton<ClientController>.Instance!.SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, true);
                    panel = EPanel.Brawl.ToString();
                    break;
                case MatchType.Puzzle:
                    GlobalSingleton<ClientController>.Instance!.SetPlayerDataFlag(PlayerDataStatusFlags.PuzzleGameInProgress, true);
                    playerData!.InProgressPuzzleGuid = gameSetup.MissionGuid;
                    panel = EPanel.Puzzle.ToString();
                    parameters = gameSetup.MissionGuid;
                    break;
                case MatchType.Trials:
                    GlobalSingleton<ClientController>.Instance!.SetPlayerDataFlag(PlayerDataStatusFlags.TrialsInProgress, true);
                    panel = EPanel.PlayMenu.ToString();
                    break;
                default:
                    panel = EPanel.PlayMenu.ToString();
                    break;
            }
            pregameActionQueue = null;
            // Without a game state, a new game is started from the setup with the local player's
            // index. With a state, the setup is stored with replayLength -1 and player index 0,
            // and the scene loads from that state.
            if (sGame == null)
            {
                loadCombatScene(gameSetup, panel, parameters!, getPlayerIndex(gameSetup, AccountId));
            }
            else
            {
                SetGameSetup(gameSetup, replayLength: -1, playerIndex: 0);
                LoadCombatScene(panel!, parameters!, sGame, null);
            }

            return true;
        }

        /// <summary>
        /// Resumes a game in progress from its record. The replay length is the history's action
        /// count, or 0 with no history. The history is validated against the state before the scene
        /// loads.
        /// </summary>
        private bool handleResumeGameMessage(ResumeGameMessage_FeCl? message)
        {
            if (!XDebug.Verify(message != null && message!.GameRecord != null && message.GameRecord!.GameState != null && message.GameRecord.GameState.GameSetup != null)) return false;
            SGame? gameState = message.GameRecord!.GameState;
            GameHistory? history = message.GameRecord.History;
            ApplicationInitialize();
            int count = history != null ? history.GameActionCount : 0;
            SetGameSetup(gameState!.GameSetup, replayLength: count, playerIndex: 0);
            gameState.ValidateHistory(history);
            // By default the return target is the current scene's sub scene and value. Gauntlet,
            // Arena and Brawl replace it with their own sub scene and null parameters.
            string? SubScene = CurrentScene != null ? CurrentScene.SubScene : null;
            object? Parameters = CurrentScene != null ? CurrentScene.Value : null;
            if (gameState.GameSetup!.MatchType == MatchType.Gauntlet)
            {
                // A missing gauntlet or arena state is requested from the server here, so the mode
                // screen has data after the game ends.
                if (this.PlayerData!.GauntletState == null)
                {
                    Send(new GetGauntletState_ClFe(0));
                }
                SubScene = "Gauntlet";
                Parameters = null;
            }
            else if (gameState.GameSetup!.MatchType == MatchType.Arena)
            {
                if (this.PlayerData!.ArenaState == null)
                {
                    Send(new GetArenaState_ClFe(0));
                }
                SubScene = "Arena";
                Parameters = null;
            }
            else if (gameState.GameSetup!.MatchType == MatchType.Brawl)
            {
                SubScene = "Brawl";
                Parameters = null;
            }
            // Turn timing from the server is copied into the shared CombatSceneParameters
            // singleton, which is created if absent, before the scene loads. TimeSpan values
            // become float seconds; for example, a 90-second grace period becomes 90f.
            var parameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
            parameters.PlayerDisconnectedGracePeriodRemaining = (float)message.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining.TotalSeconds;
            parameters.PlayerEndTurnBonusTime = (float)message.PlayerGameAuxInfo.EndTurnBonusTime.TotalSeconds;
            parameters.ResumeDisconnectedEndTurnPauseTime = message.GameAuxInfo.DisconnectedEndTurnPauseTime;
            parameters.ResumeEndTurnPauseTime = message.GameAuxInfo.EndTurnPauseTime;
            parameters.ResumeTurnTimeOffset = message.TurnTimeOffset;
            LoadCombatScene(SubScene, Parameters, gameState, history);
            return true;
        }

        /// <summary>
        /// Parses the JSON game record, appends any additional actions after the stored history,
        /// then validates the combined record. A null result from GameRecord.Validate shows a
        /// localized error dialog and returns false.
        /// </summary>
        public bool HandleReplayMessage(Replay_FeCl message, DBID pov)
        {
            if (!XDebug.Verify(message != null, "Cast error")) return false;
            if (!XDebug.Verify(message.GameRecord != null, "Null game record")) return false;
            GameRecord? gameRecord;
            if (!XDebug.Verify(Json.Parse(message.GameRecord, out gameRecord), "Error parsing game record")) return false;
            if (!XDebug.Verify(gameRecord.GameState != null && gameRecord.GameState.GameSetup != null && gameRecord.History != null, "Invalid game record")) return false;
            if (message.AdditionalHistory != null)
            {
                foreach (var gameAction in message.AdditionalHistory)
                {
                    gameRecord.History!.Add(gameAction);
                }
            }
            string? panel;
            object? parameters;
            bool normalizeRecord = false;
            if (GameRecord.Validate(gameRecord.GameState!.GameSetup!, gameRecord.History!, DBID.Invalid, -1, normalizeRecord) == null)
            {
                GameDialog.Show(Localization.Get("ReplayError"), Localization.Get("OK"), tok => { GameDialog.Hide(tok); }, 0);
                return false;
            }

            panel = null;
            parameters = null;
            // When the main menu is loaded, the return panel is the first one found on the panel
            // stack in the order Ranked, PlayerProfileMenu, Community, and its parameters are
            // captured. Otherwise panel and parameters stay null.
            if (SceneSingleton<MainMenu2>.IsInstantiated)
            {
                if (this.PanelStack.Contains(EPanel.Ranked) && XBandPanel<RankedPanel>.IsInstantiated)
                {
                    panel = EPanel.Ranked.ToString();
                    parameters = XBandPanel<RankedPanel>.Instance!.GetPanelParams();
                }
                else if (this.PanelStack.Contains(EPanel.PlayerProfileMenu) && PlayerProfileDetailsPanel.IsInstantiated)
                {
                    panel = EPanel.PlayerProfileMenu.ToString();
                    parameters = PlayerProfileDetailsPanel.Instance!.GetPanelParams();
                }
                else if (this.PanelStack.Contains(EPanel.Community) && CommunityPanel.IsInstantiated)
                {
                    panel = EPanel.Community.ToString();
                    parameters = CommunityPanel.Instance!.GetPanelParams();
                }
            }

            // A Live value of false selects a plain replay; any other value selects spectating.
            // The game id is set with that type before the replay scene loads.
            var type = message.Live == false ? (ReplayType.Replay) : (ReplayType.Spectate);
            SetGameId(message.GameId, type);
            LoadCombatSceneReplay(panel!, parameters!, gameRecord.GameState!, gameRecord.History, pov, type, ReplaySpeed.Short, -1, -1, fromClientReplayMessage: false);

            return true;
        }

        /// <summary>
        /// Resets every matchmaking field. playerCount returns to 1 rather than 0, and readyCount
        /// returns to 0.
        /// </summary>
        public void ClearMatchMakingData()
        {
            this.matchMakingData.matchSessionId = DBID.Invalid;
            this.matchMakingData.matchQueueEnterTime = 0;
            this.matchMakingData.matchType = MatchType.None;
            this.matchMakingData.matchGroupId = DBID.Invalid;
            this.matchMakingData.matchDeckId = DBID.Invalid;
            this.matchMakingData.allowAutoReady = false;
            this.matchMakingData.onDeckGameId = DBID.Invalid;
            this.matchMakingData.onDeckExpiry = 0;
            this.matchMakingData.localPlayerReady = false;
            this.matchMakingData.playerCount = 1;
            this.matchMakingData.readyCount = 0;
        }

        /// <summary>
        /// Partial reset: the session, type, group, deck, queue enter time and auto-ready setting
        /// are kept, so the queue entry survives. Only the on-deck game, its expiry and the ready
        /// counts are cleared.
        /// </summary>
        public void ClearMatchMakingDataReturnToQueue()
        {
            this.matchMakingData.onDeckGameId = DBID.Invalid;
            this.matchMakingData.onDeckExpiry = 0;
            this.matchMakingData.localPlayerReady = false;
            this.matchMakingData.playerCount = 1;
            this.matchMakingData.readyCount = 0;
        }

        private bool handleEnterMatchmakingQueueMessage(EnterMatchmakingQueue_FeCl message)
        {
            // While the client is in a game that is not single-player, it refuses the queue entry
            // by sending a cancel for the message's session and reports the message as handled.
            if (IsInGame)
            {
                GameSetup? gameSetup = GetGameSetup();
                if (XDebug.Verify(gameSetup != null)
                    && GameSetup.IsSinglePlayerFromMatchType(gameSetup!.MatchType) == false)
                {
                    XDebug.Log("handleEnterMatchmakingQueueMessage - ignored message (in multi-player game, now allowed in queue)");
                    Send(new CancelMatchmakingQueue_ClFe(message.MatchSessionId));
                    return true;
                }
            }

            // When not already queued, the message's type, session, deck and the current time are
            // adopted. This makes the two mismatch checks below pass for a first entry.
            if (InMatchQueue == false)
            {
                this.matchMakingData.matchType = message.MatchType;
                this.matchMakingData.matchSessionId = message.MatchSessionId;
                this.matchMakingData.matchQueueEnterTime = XTime.Milliseconds;
                this.matchMakingData.matchDeckId = message.DeckId;
            }

            // A message for another type is ignored. For example, if the client is queued for type
            // A and a message for type B arrives, matchMakingData is left unchanged and true is
            // returned.
            if (this.matchMakingData.matchType != message.MatchType)
            {
                XDebug.Log($"handleEnterMatchmakingQueueMessage - ignored message {message.MatchType} expected {this.matchMakingData.matchType})");
                return true;
            }

            // A different session id is ignored only when a valid one is already stored. With an
            // invalid stored id, the message's session is adopted below and a StatusUpdate is
            // raised.
            if (this.matchMakingData.matchSessionId.IsValid && this.matchMakingData.matchSessionId != message.MatchSessionId)
            {
                XDebug.Log($"handleEnterMatchmakingQueueMessage - ignored message {message.MatchSessionId} expected {this.matchMakingData.matchSessionId})");
                return true;
            }

            this.matchMakingData.matchSessionId = message.MatchSessionId;

            OnMatchMakingDataChanged?.Invoke(ClientController.MatchMakingEvent.StatusUpdate, this.matchMakingData.matchType);

            return true;
        }
    }
}
