/*
 * Drives the client side of starting, playing and finishing matches and of crediting their
 * rewards. Matchmaking entry points reset the shared matchMakingData, withdraw any challenge, then
 * either send a queue request or, in standalone mode, feed themselves locally built server replies
 * through handleMessageLoggedIn. Most online requests register a response handler first and send
 * the message with the returned token, so the answer reaches the handler that asked for it.
 * Crucible, saved games and rewards take a local path in standalone mode and a server path
 * otherwise. The apply*Reward helpers share one pattern: with fromServer true they only record or
 * mirror state the server already applied, and otherwise they change local player data themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{    
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        /// <summary>
        /// Enter the match making queue for the specified match type. A MatchOnDeck message will be received if a match is found to play.
        /// </summary>
        public void JoinMatchmakingQueue(MatchType matchType, ulong token, Action<NetMessage, ResponseTable.CallbackContext> callback = null, DBID deckId = default(DBID))
        {
            // Only one matchmaking attempt can run at a time, so an existing queue entry or
            // on-deck match is withdrawn before the new request overwrites matchMakingData.
            if ( IsMatchOnDeck || InMatchQueue )
            {
                // cancel before sneding next request
                CancelMatchQueue();
            }
            // turn on matchmaking music
            AudioData.Instance.MusicController.SetMatchmaking(true);

			Challenge challenge;
			Challenger challenger;

			// A pending challenge, one issued or one accepted, would compete with the queue, so it
			// is cancelled or declined first.
			if(GetActiveChallengeState(out challenge, out challenger))
			{
				//Cancel as Challenger
				if(challenge != null)
				{
					ClientSocialManager.Instance.CancelChallenge(challenge.MatchGroupId);
				}
				//Cancel as Challengee
				if(challenger != null && challenger.Accepted)
				{
					ClientSocialManager.Instance.DeclineChallenge(challenger.Other.AccountId);
				}
			}

            // Clearing comes after the cancels above and before the new type and enter time are
            // written, so the new attempt starts from empty data.
            ClearMatchMakingData();

            matchMakingData.matchType = matchType;
            matchMakingData.matchQueueEnterTime = XTime.Milliseconds;

            // Standalone mode sends nothing; it builds EnterMatchmakingQueue and MatchOnDeck
            // messages locally and runs them through handleMessageLoggedIn as if received, passing
            // each to callback. callback is invoked without a null check on this path.
            if (IsStandAlone)
            {
                this.DoAfterDelay(1f, () =>
                {
                    //Enter the queue
                    matchMakingData.matchDeckId = (deckId.IsValid) ? deckId : playerData.EquippedDeckId;
                    EnterMatchmakingQueue_FeCl enterQueue = new EnterMatchmakingQueue_FeCl(token, DBID.Generate(DBID.Class.Other), matchType, 4500L, matchMakingData.matchDeckId);
                    handleMessageLoggedIn(enterQueue);
                    callback(enterQueue, new ResponseTable.CallbackContext(0, XTime.Milliseconds));
                });
                this.DoAfterDelay(2f, () =>
                {
                    MatchOnDeck_FeCl matchOnDeck = new MatchOnDeck_FeCl(token, DBID.Generate(DBID.Class.Other), DBID.Generate(DBID.Class.Game), matchType, 2, 1000L, true);
                    handleMessageLoggedIn(matchOnDeck);
                    callback(matchOnDeck, new ResponseTable.CallbackContext(0, XTime.Milliseconds));
                });
                
                return;
            }

            if (Globals.DemoMode)
            {
                Send(new EnterMatchmakingQueueDemo_ClFe(DBID.Generate(DBID.Class.Other), matchType, GUID.Invalid));
            }
            else
            {
                // The deck list must be loaded before the equipped deck id can be read. Once it
                // arrives, the check also confirms the queued type still equals matchType, so a
                // cancel or another join made during the wait skips this send.
                getDeckListAndDo(() =>
                {
                    if (XDebug.Verify(HasDecklist && MatchQueueMatchType == matchType))
                    {
                        // An invalid deckId falls back to the player's equipped deck.
                        matchMakingData.matchDeckId = (deckId.IsValid) ? deckId : playerData.EquippedDeckId;
                        Send(new EnterMatchmakingQueue_ClFe(token, matchType, matchMakingData.matchDeckId, GetPlayerPrefs_GetMatchFlags(matchType)));
                    }
                });
            }
        }

        /// <summary>
        /// Answers a MatchOnDeck offer, accepting with true and declining with false, for the game
        /// id stored when the offer arrived.
        /// </summary>
        public void MatchReady(bool value = true)
        {
            if (XDebug.Verify(IsMatchOnDeck))
            {
                matchMakingData.localPlayerReady = true;
                Send(new MatchOnDeck_ClFe(matchMakingData.onDeckGameId, value));
            }
        }

        public void CancelMatchQueue()
        {
            // turn off matchmaking music
            AudioData.Instance.MusicController.SetMatchmaking(false);

            // Nothing reaches the server when standalone or logged out, but local state below is
            // still cleared.
            if (!IsStandAlone && IsLoggedIn)
            {
                // An offered match the player has not yet readied is declined. Otherwise a plain
                // queue entry is cancelled by its session id. After the player readies, neither
                // message is sent.
                if (IsMatchOnDeck && !MatchLocalPlayerReady)
                {
                    Send(new MatchOnDeck_ClFe(matchMakingData.onDeckGameId, false));
                }
                else if (InMatchQueue)
                {
                    Send(new CancelMatchmakingQueue_ClFe(matchMakingData.matchSessionId));
                }
            }

            LookingForMatchTime = Time.time;
            if (IsMatchOnDeck || InMatchQueue)
            {
                // The type is read before ClearMatchMakingData resets it, so listeners learn which
                // queue was cancelled.
                MatchType matchType = matchMakingData.matchType;
                ClearMatchMakingData();
                if (OnMatchMakingDataChanged != null)
                {
#pragma warning disable IDE0031 // Use null propagation
                    OnMatchMakingDataChanged(MatchMakingEvent.Cancelled, matchType);
#pragma warning restore IDE0031 // Use null propagation
                }
            }
        }

        /// <summary>
        /// Reports a live challenge, optionally only of matchType (None matches any type). A
        /// challenge this player issued wins over received ones. Otherwise the first accepted
        /// challenger with a valid account id is returned. Static, so it also works before the
        /// singleton exists and then returns false with both outputs null.
        /// </summary>
        public static bool GetActiveChallengeState(out Challenge challenge, out Challenger challenger, MatchType matchType = MatchType.None)
        {
            challenger = null;
            challenge = (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.Social != null) ? GlobalSingleton<ClientController>.Instance.Social.CurrentChallenge : null;
            if (challenge != null)
            {
                if (matchType == MatchType.None || challenge.MatchType == matchType)
                {
                    return true;
                }
            }

            if (GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.Social != null && GlobalSingleton<ClientController>.Instance.Social.Challengers != null)
            {
                // Copies the dictionary's values to a list so List.Find can search them.
                List<Challenger> challengers = GlobalSingleton<ClientController>.Instance.Social.Challengers.Values.ToList();
                challenger = challengers.Find((Challenger entry) =>
                {
                    return (entry.Other.AccountId != DBID.Invalid && (matchType == MatchType.None || entry.MatchType == matchType) && entry.Accepted);
                });
                if (challenger != null)
                {
                    return true;
                }
            }

            return false;
        }

        private void clearCallbacks()
        {
            OnDisconnect = null;
        }

        /// <summary>
        /// Removing first keeps each scene in the stack once, so pushing an existing scene moves it
        /// to the top instead of duplicating it.
        /// </summary>
        public void PushScene(string scene, string subscene = null)
        {
            sceneStack.Remove(scene);
            sceneStack.Push(scene, subscene);
        }

        /// <summary>
        /// callback receives null on success, the server's error text on an ErrorMessage, and
        /// "InternalError" for any other reply. The local email changes only on success.
        /// </summary>
        public void ChangeEmail(string email, Action<string> callback)
        {
            ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
            {
                if (untypedResponse is SuccessMessage)
                {
                    playerData.Email = email;
                    callback(null);
                    return;
                }
                ErrorMessage errorMessage;
                if ((errorMessage = untypedResponse as ErrorMessage) != null)
                {
                    callback(errorMessage.Error);
                    return;
                }
                XDebug.Verify(false, "Unhandled response: {0}", untypedResponse);
                callback("InternalError");
            });
            Send(new ChangeEmailMessage_ClFe(token, email, Localization.Instance.language));
        }

        /// <summary>
        /// New-card flags are cleared locally on every card, then either the standalone save is
        /// written or the server is told to do the same.
        /// </summary>
        public void ClearNewCards()
        {
            SetPlayerDataFlag(PlayerDataStatusFlags.HasNewCards, false);
            foreach (KeyValuePair<GUID, CardList.CardInfo> card in Collection)
            {
                card.Value.ClearNewFlag();
            }
            if (IsStandAlone)
            {
                SaveLocal();
            }
            else
            {
                Send(new ClearNewCardsMessage());
            }
        }

        public void EnterGame(GameSetup gameSetup)
        {
            // Only a live game for which the setup lists this account is reported to the server,
            // recorded in match history and handed to the social manager.
            if (GameController.Instance.IsLive)
            {
                if (gameSetup.GetPlayer(AccountId) == null)
                {
                    return;
                }
                if (IsLoggedIn)
                {
                    Send(new EnterGameMessage(GameId));
                }
                if (PlayerData.MatchHistory != null)
                {
                    PlayerData.MatchHistory.EnterGame(gameSetup, AccountId);
                }
                ClientSocialManager.Instance.ProcessGameSetup(gameSetup);
            }
        }

        /// <summary>
        /// Does nothing outside InGame. Token 0 means no response is wanted. The message is built
        /// with GameId before ClearGameId wipes it.
        /// </summary>
        public void SendExitGame(Action<NetMessage, ResponseTable.CallbackContext> action = null)
        {
            if (gameState != GameState.InGame)
            {
                return;
            }
            ulong token = 0;
            if (action != null)
            {
                token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                {
                    action(untypedResponse, callbackContext);
                });
            }
            if (!IsStandAlone)
            {
                Send(new ExitGameMessage_ClFe(token, GameId));
            }
            ClearGameId();
        }

        /// <summary>
        /// Returns 0 when not in a game and otherwise the token the response will carry, so callers
        /// can tell a sent action from a skipped one.
        /// </summary>
        public ulong SendGameAction(int index, int player, GameAction action, uint prechecksum, uint postchecksum, int movesConsidered)
        {
            if (!IsInGame)
            {
                return 0;
            }
            ulong token = GetResponseToken();
            Send(new GameActionMessage(token, GameId, index, player, action, prechecksum, postchecksum, GameSyncCounter, movesConsidered, 0L));
            return token;
        }

        public ulong SendGameEvent(IGameEvent gameEvent)
        {
            if (!IsInGame)
            {
                return 0;
            }
            // Throttle as a draining bucket: the level falls by ClientEventThrottle per 60 seconds
            // of unscaled time, never below 0, then the event's cost is added. With
            // ClientEventThrottle 30 and 10 seconds elapsed the level drops by 5. Over the limit
            // the event is dropped and 0 returned. The cost has already been added, so a dropped
            // event still raises the level.
            float deltaTime = Time.unscaledTime - lastGameEventThrottle;
            currentGameEventThrottle = XMath.Max(0f, currentGameEventThrottle - deltaTime * GameSettings.ClientEventThrottle / 60f);
            currentGameEventThrottle += gameEvent.ThrottleCost;
            if (currentGameEventThrottle > GameSettings.ClientEventThrottle)
            {
                return 0;
            }
            var token = GetResponseToken();
            // Events that do not need reliable delivery use the unreliable channel.
            if (gameEvent.IsNetReliable())
            {
                Send(new GameEventMessage(token, GameId, gameEvent));
            }
            else
            {
                SendUnreliable(new GameEventMessage(token, GameId, gameEvent));
            }
            return token;
        }

        /// <summary>
        /// Calls onComplete when present and returns value, so callers can report and pass on a
        /// result in one step.
        /// </summary>
        private bool doOnComplete(Action<bool> onComplete, bool value)
        {
            if (XDebug.Verify(onComplete != null))
            {
                onComplete(value);
            }
            return value;
        }

        public void StartGauntlet(bool gold, Action<bool> onComplete)
        {
            // Without a login onComplete gets false at once. Otherwise it gets true only when the
            // reply is a GetGauntletState_FeCl and the player data by then holds a gauntlet state
            // with a draft.
            if (XDebug.Verify(IsLoggedIn))
            {
                ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                {
                    bool started = false;
                    if (XDebug.Verify(untypedResponse is GetGauntletState_FeCl))
                    {
                        if (XDebug.Verify(playerData.GauntletState != null && playerData.GauntletState.DraftState != null))
                        {
                            GauntletInProgress = true;
                            started = true;
                        }
                    }
                    doOnComplete(onComplete, started);
                });
                // The last argument is 0 when gold is true and 1 otherwise.
                Send(new GauntletAction_ClFe(token, GauntletState.EAction.Start, (!gold) ? 1 : 0));
            }
            else
            {
                doOnComplete(onComplete, false);
            }
        }

        public void StartArena(bool gold, Action<bool> onComplete)
        {
            // Same flow as StartGauntlet, checking the arena reply and ArenaState instead.
            if (XDebug.Verify(IsLoggedIn))
            {
                ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                {
                    bool started = false;
                    if (XDebug.Verify(untypedResponse is GetArenaState_FeCl))
                    {
                        if (XDebug.Verify(playerData.ArenaState != null && playerData.ArenaState.DraftState != null))
                        {
                            ArenaInProgress = true;
                            started = true;
                        }
                    }
                    doOnComplete(onComplete, started);
                });
                Send(new ArenaAction_ClFe(token, ArenaState.EAction.Start, (!gold) ? 1 : 0));
            }
            else
            {
                doOnComplete(onComplete, false);
            }
        }

        /// <summary>
        /// Asks the server for the next gauntlet bout; on success its setup is ready for LoadCombatScene.
        /// </summary>
        public void BeginGauntletBout(Action<bool> onComplete)
        {
            // Not logged in: onComplete gets false without a request.
            if (!XDebug.Verify(IsLoggedIn))
            {
                doOnComplete(onComplete, false);
                return;
            }
            ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
            {
                GauntletActionNextBout_FeCl action = untypedResponse as GauntletActionNextBout_FeCl;
                // A bout counts as ready only when the reply has the expected type and carries
                // both a game setup and a stage, and a gauntlet state exists to receive the stage.
                // Anything else reports false and changes nothing.
                bool boutReady = action != null && action.GameSetup != null && action.Stage != null && GauntletState != null;
                if (boutReady)
                {
                    SetGameSetup(action.GameSetup);
                    GauntletState.HandleNextBout(action.Stage);
                }
                doOnComplete(onComplete, boutReady);
            });
            Send(new GauntletAction_ClFe(token, GauntletState.EAction.Next));
        }

        /// <summary>
        /// An arena bout is played against another player, so it enters the arena queue.
        /// </summary>
        public void BeginArenaBout(ulong token)
        {
            JoinMatchmakingQueue(MatchType.Arena, token, null);
        }

        /// <summary>
        /// Prepares matchMakingData for a match made through a challenge. The group and deck ids
        /// are stored directly and nothing is sent.
        /// </summary>
        private void beginMatchmakingQueueChallenge(MatchType matchType, DBID matchGroupId, DBID deckId)
        {
            AudioData.Instance.MusicController.SetMatchmaking(true);
            ClearMatchMakingData();
            matchMakingData.matchType = matchType;
            matchMakingData.matchGroupId = matchGroupId;
            matchMakingData.matchDeckId = deckId;
            matchMakingData.matchQueueEnterTime = XTime.Milliseconds;
        }

        /// <summary>
        /// The server builds the game and answers with StartSinglePlayerGame, which loads combat.
        /// </summary>
        private void beginSinglePlayerGame(MatchType matchType, GUID missionGuid, DBID deckId)
        {
            // gameState is set before sending so the client is already in StartingGame_SP when the
            // reply comes back.
            if (XDebug.Verify(IsLoggedIn))
            {
                gameState = GameState.StartingGame_SP;
                Send(new StartSinglePlayerGameMessage_ClFe(matchType, missionGuid, deckId));
            }
        }

        public void BeginSinglePlayerPractice(DBID deckId)
        {
            // The deck is remembered in PracticeDeckId as well as sent with the request.
            PracticeDeckId = deckId;
            beginSinglePlayerGame(MatchType.Practice, GUID.Invalid, deckId);
        }

        public void BeginSinglePlayerBrawl()
        {
            // Brawl always uses the equipped deck.
            beginSinglePlayerGame(MatchType.Brawl, GUID.Invalid, playerData.EquippedDeckId);
        }

        public void BeginPuzzleGame(GUID puzzleGuid)
        {
            // Puzzles pass DBID.Invalid as the deck.
            beginSinglePlayerGame(MatchType.Puzzle, puzzleGuid, DBID.Invalid);
        }

        /// <summary>
        /// An invalid mission stands for the current story mission.
        /// </summary>
        public void BeginStoryMission(GUID missionGuid, int chapter)
        {
            // The chapter argument is not passed on.
            beginStoryMission(missionGuid, false);
        }

        public void BeginStoryMission(int chapter)
        {
            BeginStoryMission(GUID.Invalid, chapter);
        }

        public void BeginStoryMission(MissionData missionData)
        {
            BeginStoryMission(missionData != null ? missionData.Guid : GUID.Invalid, 0);
        }

        public void RetryStoryMission(GUID missionGuid, int chapter)
        {
            beginStoryMission(missionGuid, true);
        }

        private void beginStoryMission(GUID missionGuid, bool retry)
        {
            // An invalid guid becomes the first in-progress story mission. With no mission state
            // it stays invalid and is sent that way.
            if (!missionGuid.IsValid)
            {
                MissionData current = GetCurrentStoryMission();
                missionGuid = current != null ? current.Guid : GUID.Invalid;
            }
            // The retry flag goes on the shared CombatSceneParameters instance, creating it if
            // needed, so the combat scene can read it after loading.
            GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance().IsStoryModeMissionRetry = retry;
            beginSinglePlayerGame(MatchType.Story, missionGuid, DBID.Invalid);
        }

        public MissionData GetCurrentStoryMission()
        {
            return HasMissionState ? MissionState.GetFirstInProgress(true) : null;
        }

        /// <summary>
        /// The server answers with ResumeGame, which loads combat; onComplete runs on any answer.
        /// </summary>
        public void ContinueSavedGame(Action onComplete)
        {
            // Resumes a story game if one is saved, else a brawl, else practice.
            resumeGame(StoryGameInProgress ? MatchType.Story : BrawlGameInProgress ? MatchType.Brawl : MatchType.Practice, onComplete);
        }

        public void ContinueSavedPuzzle(Action onComplete)
        {
            resumeGame(MatchType.Puzzle, onComplete);
        }

        private void resumeGame(MatchType matchType, Action onComplete)
        {
            // onComplete may be null and runs for any reply, success or not.
            ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) => onComplete?.Invoke());
            Send(new ResumeGameMessage_ClFe(token, matchType));
        }

        /// <summary>
        /// Loads an existing draft, allowing the player to continue drafting.
        /// </summary>
        public void LoadDraft(SDraft draftState, string subscene, object sceneval, string title, Action pickAction, Action<Draft> doneAction)
        {
            // The MainMenu2 subscene is set before the draft view opens.
            sceneStack.SetSubscene("MainMenu2", subscene, sceneval);
            Draft.ShowDraft(draftState, title, pickAction, doneAction);
        }

        public void GetCrucibleState(Action<CrucibleState, List<STuple<DBID, string>>> callback)
        {
            if (IsStandAlone)
            {
                // Standalone: the local save is reloaded. An expired crucible is dropped and
                // saved, and the saved decks are returned as (id, name) pairs so a new run can
                // pick one. With a live crucible the deck list stays null.
                loadLocal();

                List<STuple<DBID, string>> decklist = null;
                if (SCrucible.IsExpired(LocalPlayerSave.CrucibleState))
                {
                    LocalPlayerSave.CrucibleState = null;
                    SaveLocal();
                    decklist = new List<STuple<DBID, string>>();
                    foreach (Deck deck in LocalPlayerSave.decks)
                    {
                        decklist.Add(STuple.Create(deck.Dbid, deck.Name));
                    }
                }

                callback(LocalPlayerSave.CrucibleState, decklist);
            }
            else if (IsLoggedIn)
            {
                // Online: the cached crucibleState is reused until it expires and only then
                // fetched again. The cache path passes a null deck list.
                if (SCrucible.IsExpired(crucibleState))
                {
                    ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                    {
                        CrucibleGetStateResponse_FeCl response;
                        // A reply of another type skips the callback entirely.
                        if (XDebug.Verify((response = (untypedResponse as CrucibleGetStateResponse_FeCl)) != null))
                        {
                            crucibleState = response.CrucibleState;
                            callback(response.CrucibleState, response.Decks);
                        }
                    });
                    Send(new CrucibleGetState_ClFe(token));
                }
                else
                {
                    callback(crucibleState, null);
                }
            }
        }

        public void StartCrucible(DBID deckId, Action<CrucibleState, string> callback)
        {
            // Standalone: a new crucible is built locally from a fresh RNG and the chosen deck,
            // stored in the save and written at once. A missing deck gives a null state and an
            // error key.
            if (IsStandAlone)
            {
                loadLocal();
                Deck deck = LocalPlayerSave.GetDeck(deckId);

                if (XDebug.Verify(deck != null))
                {
                    SCrucible crucible = new SCrucible(CreateRng(), crucibleContext, deck);
                    CrucibleState crucibleState = crucible.State;
                    LocalPlayerSave.CrucibleState = crucibleState;
                    SaveLocal();
                    callback(crucibleState, null);
                }
                else
                {
                    callback(null, "Crucible_FailedToFindDeck");
                }
            }
            else if (IsLoggedIn)
            {
                ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                {
                    CrucibleStartResponse_FeCl response;
                    if (XDebug.Verify((response = (untypedResponse as CrucibleStartResponse_FeCl)) != null))
                    {
                        // The server's state and error string go to the caller unchanged.
                        callback(response.CrucibleState, response.Error);
                    }
                });
                Send(new CrucibleStart_ClFe(token, deckId));
            }
        }

        public void StartCrucibleMatch(DBID crucibleId, int nodeId, Action<GameSetup, string> callback)
        {
            if (IsStandAlone)
            {
                loadLocal();
                if (XDebug.Verify(LocalPlayerSave != null))
                {
                    // Standalone: the saved crucible is rebuilt and the match started at player
                    // index 0, and the possibly changed state is saved. The setup's first player
                    // is then renamed to the local save's name.
                    SCrucible crucible = new SCrucible(crucibleContext, LocalPlayerSave.CrucibleState);
                    var response = crucible.StartMatch(0, nodeId);
                    SaveLocal();
                    response.GameSetup.players[0].name = LocalPlayerSave.name;
                    // Pushing Crucible lets the player return to the crucible screen after the
                    // match, on both paths.
                    PushScene("Crucible");
                    callback(response.GameSetup, response.Error);
                }
            }
            else if (IsLoggedIn)
            {
                ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                {
                    CrucibleStartMatchResponse_ClFe response;
                    if (XDebug.Verify((response = (untypedResponse as CrucibleStartMatchResponse_ClFe)) != null))
                    {
                        PushScene("Crucible");
                        callback(response.GameSetup, response.Error);
                    }
                });
                Send(new CrucibleStartMatch_ClFe(token, crucibleId, nodeId));
            }
        }

        public IEnumerable<NetMessage> GetCrucibleMessages()
        {
            // Returns the collected crucible messages and gives later messages a new list, so the
            // caller owns the returned list. When none are pending, the empty list that stays in
            // use is returned and nothing is allocated.
            List<NetMessage> messages = crucibleNetMessages;
            if (messages.Count > 0)
            {
                crucibleNetMessages = new List<NetMessage>();
            }
            return messages;
        }

        public void OnGameEnd()
        {
            // Only standalone games need local results; online results come from the server.
            if (IsStandAlone && GameController.IsInstantiated)
            {
                SGame state = GameController.Instance.SGame;
                GameResult gameResult = new GameResult(state.GameId, state.MatchType, state.turn);

                // SGame players and GameSetup players are paired by index, so both lists must be
                // in the same order.
                for (int i = 0; i < state.players.Count; i++)
                {
                    PlayerSetup ps = state.GameSetup.players[i];
                    SPlayer sp = state.players[i];
                    gameResult.Add(new GameResultPlayer(ps.id, ps.flags, ps.MatchType, ps.name, ps.portrait, ps.mobGuid, ps.deckId, ps.RP, ps.Level, sp.IsWinner, sp.IsLoser, false, null));
                }

                GameSetup gameSetup = GetGameSetup();
                // Rewards and saved-game cleanup apply only to a live game. Any other game just
                // marks results as received.
                if (gameSetup != null && GameController.Instance.IsLive)
                {
                    // The finished mode's in-progress flag and saved state are cleared so it will
                    // not be offered for resuming. Puzzles keep separate saved state.
                    switch (gameSetup.MatchType)
                    {
                        case MatchType.Story:
                            SetPlayerDataFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
                            SavedGameState = null;
                            SavedGameHistory = null;
                            break;
                        case MatchType.Practice:
                            SetPlayerDataFlag(PlayerDataStatusFlags.PracticeGameInProgress, false);
                            SavedGameState = null;
                            SavedGameHistory = null;
                            break;
                        case MatchType.Brawl:
                            SetPlayerDataFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
                            SavedGameState = null;
                            SavedGameHistory = null;
                            break;
                        case MatchType.Puzzle:
                            SetPlayerDataFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
                            SavedPuzzleState = null;
                            break;
                    }

                    Rewards reward = BaseGameMode.GetRewards(Rng, gameSetup, MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, ServerTimeUtc, gameResult, playerData);
                    {
                        GameResultPlayer grp = gameResult.Players.Find((ps) => { return ps.AccountId == playerData.AccountId; });
                        // The local player's own match type decides how rewards apply, with Story
                        // as the fallback when the player is missing from the result.
                        MatchType useType = grp != null ? grp.MatchType : MatchType.Story;
                        ApplyRewards(reward, useType);
                    }

                    applyGameResult(gameResult, false);

                    // Saved after rewards and the result are applied, so the local save holds both
                    // before the controller shows the reward.
                    SaveLocal();
                    if (GameController.IsInstantiated)
                    {
                        GameController.Instance.ReceiveReward(reward);
                        GameController.Instance.ReceivedGameResults = true;
                    }
                }
                else
                {
                    GameController.Instance.ReceivedGameResults = true;
                }
            }
        }

        public void OnUpdateRanking()
        {
            if (RankingUpdated != null)
            {
                RankingUpdated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Server rewards are already applied, so they only report success. Locally the amount is
        /// clamped to the room left under maxValue and written back into entry, so the reward shown
        /// matches what was granted. Example: current 90, max 100, reward 25 gives 10 and current
        /// 100. With current at max, the amount becomes 0 and false is returned.
        /// </summary>
        private bool applyReward(Rewards.Reward entry, ref int current, int maxValue, Property property, bool fromServer)
        {
            if (fromServer)
            {
                return true;
            }
            int reserve = maxValue - current;
            entry.value.iValue = XMath.Clamp(entry.value.iValue, 0, reserve);
            if (entry.value.iValue <= 0)
            {
                return false;
            }
            int oldValue = current;
            current = XMath.Clamp(current + entry.value.iValue, 0, maxValue);
            if (oldValue != current)
            {
                PropertyChangeHandler.Activate(property, current);
            }
            return true;
        }

        private bool applyRP(Rewards rewards, int ii, Rewards.Reward entry, bool fromServer)
        {
            if (!XDebug.Verify(BrisaTec.Ccg.Ranking.HasRanking(Ranking, CurrentSeason)))
            {
                return false;
            }
            // jValue is the new RP and iValue the change, so jValue 120 with iValue 20 means old
            // RP 100.
            int oldRP = entry.value.jValue - entry.value.iValue;
            int newRP = entry.value.jValue;
            if (!fromServer)
            {
                // Locally the first ranking node gets the new RP, and its highest RP is raised if
                // needed. The RP property change fires only for gains.
                Ranking.Data[0] = new Ranking.Node(Ranking.Data[0].Season, Ranking.Data[0].League, newRP, Math.Max(Ranking.Data[0].HighestRP, newRP));
                if (entry.value.iValue > 0)
                {
                    PropertyChangeHandler.Activate(Property.RP, newRP);
                }
            }
            RankTier oldRankTier = BrisaTec.Ccg.Ranking.GetRankTierFromRP(oldRP);
            int oldRankLevel = BrisaTec.Ccg.Ranking.GetRankLevelFromRP(oldRP);
            RankTier rankTier = BrisaTec.Ccg.Ranking.GetRankTierFromRP(newRP);
            int rankLevel = BrisaTec.Ccg.Ranking.GetRankLevelFromRP(newRP);
            // A change of tier or level inserts a RankUp entry right after this one, old RP in
            // ulValue and new RP in iValue, so callers walking the list by index reach it next.
            if (oldRankTier != rankTier || oldRankLevel != rankLevel)
            {
                Rewards.Reward rankEntry = new Rewards.Reward(Rewards.Type.RankUp);
                rankEntry.value.ulValue = (ulong) oldRP;
                rankEntry.value.iValue = newRP;
                rewards.Insert(ii + 1, rankEntry);
            }
            return true;
        }

        private bool applyCardRewards(Rewards.Reward entry, bool fromServer)
        {
            if (!XDebug.Verify(entry.type == Rewards.Type.Cards))
            {
                return false;
            }

            GUID cardguid = new GUID(entry.value.ulValue);
            if (!XDebug.Verify(cardguid != GUID.Invalid && entry.value.iValue > 0))
            {
                return false;
            }
            if (!fromServer &&
                (
                    !XDebug.Verify(HasCollection && HasDecklist && HasDeck(playerData.DeckList.Equipped))
                ))
            {
                return false;
            }
            // From the server, kValue packs the counts held before the grant: the low byte is the
            // collection count and the next byte the equipped-deck count, so 0x0302 means 2 in the
            // collection and 3 in the deck. Locally, the counts are read now.
            uint collectionCount = (fromServer == true) ? (uint)(entry.value.kValue & 0xff) : Collection.GetCardCount(cardguid);
            uint addToCollectionCount = (uint)entry.value.iValue;
            uint deckCount = (fromServer == true) ? (uint)((entry.value.kValue >> 8) & 0xff) : GetDeck(playerData.DeckList.Equipped).GetCardCount(cardguid);
            uint addToDeck = (uint)entry.value.jValue;
            // Only 1 to 4 copies are accepted.
            if (!XDebug.Verify((addToCollectionCount <= 4)) || addToCollectionCount == 0)
            {
                return false;
            }
            bool result = true;
            // Cards are added only when the current count still equals the expected prior count,
            // so a grant already reflected in the data is not added twice. The deck is updated the
            // same way after the deck list and deck load. result reflects AddCardToCollection only
            // if this callback runs before RetrieveCollection returns.
            RetrieveCollection((cardlist) =>
            {
                if (XDebug.Verify(HasCollection))
                {
                    if (playerData.Collection.GetCardCount(cardguid) == collectionCount)
                    {
                        result = AddCardToCollection(cardguid, addToCollectionCount);
                    }
                    if (addToDeck > 0)
                    {
                        RetrieveDecklist((decklist) =>
                        {
                            if (XDebug.Verify(HasDecklist))
                            {
                                RetrieveDeck(playerData.DeckList.Equipped, (success) =>
                                {
                                    Deck deck = playerData.DeckList.EquippedDeck;
                                    if (XDebug.Verify(deck != null) && deck.GetCardCount(cardguid) == deckCount)
                                    {
                                        deck.AddCard(cardguid, addToDeck);
                                    }
                                });
                            }
                        });
                    }
                }
            });
            return result;
        }

        private bool applyPortraitReward(Rewards.Reward entry, bool fromServer)
        {
            if (!XDebug.Verify(entry.type == Rewards.Type.Portrait, "applyPortraitReward: not a portrait"))
            {
                return false;
            }
            GUID portraitGuid = new GUID(entry.value.ulValue);
            if (!XDebug.Verify(portraitGuid != GUID.Invalid, $"applyPortraitReward: GUID={portraitGuid}") || entry.value.iValue <= 0)
            {
                return false;
            }
            // Succeeds when the portrait is newly unlocked, or for any local grant. A server grant
            // of a portrait already owned returns false.
            return ((playerData.UnlockedPlayerPortraits.Add(portraitGuid) || !fromServer) ? true : false);
        }

        private bool applyCardbackReward(Rewards.Reward entry, bool fromServer)
        {
            if (!XDebug.Verify(entry.type == Rewards.Type.Cardback))
            {
                return false;
            }
            GUID cardbackGuid = new GUID(entry.value.ulValue);
            if (!XDebug.Verify(cardbackGuid != GUID.Invalid) || entry.value.iValue <= 0)
            {
                return false;
            }
            // A server grant of a cardback already owned returns false and sets the amount to 0,
            // so the entry shows nothing gained.
            if (playerData.UnlockedCardbacks.Add(cardbackGuid) || !fromServer)
            {
                return true;
            }
            entry.value.iValue = 0;
            return false;
        }

        private bool applyPlayerModifierReward(Rewards.Reward entry, bool fromServer)
        {
            if (!XDebug.Verify(entry.type == Rewards.Type.PlayerModifier))
            {
                return false;
            }
            GUID modifierGuid = new GUID(entry.value.ulValue);
            // An invalid guid or a non-positive amount is rejected without a check failure, unlike
            // the portrait and cardback rewards.
            if (modifierGuid == GUID.Invalid || entry.value.iValue <= 0)
            {
                return false;
            }
            // Same duplicate handling as cardbacks: a repeat from the server zeroes the entry and
            // returns false.
            if (playerData.PlayerModifiers.Add(modifierGuid) || !fromServer)
            {
                return true;
            }
            entry.value.iValue = 0;
            return false;
        }
    }
}
