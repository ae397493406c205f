/*
 * Handles incoming matchmaking and in-game messages for the client controller and keeps the queue,
 * on-deck and challenge notifications current through a coroutine that polls once per second.
 * Matchmaking handlers move `matchMakingData` between queued, on-deck, return-to-queue and
 * cancelled, and raise `OnMatchMakingDataChanged` after each change. Game action messages that
 * arrive before the `GameController` has started are held in `pregameActionQueue` and replayed in
 * order once the game runs. Game results feed deck, stats, ranking and match history. The
 * remaining methods cover server logging, account linking, player data retrieval, difficulty and
 * the qmode option.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;
using BrisaTec.Base;

#endregion

namespace BrisaTec.Ccg
{
  public partial class ClientController : GlobalSingleton<ClientController>
  {
    public event EventHandler OnQModeEnableChanged;
    
    #region UI Notification Handling
    /// <summary>
    /// Returns false only when the main menu scene exists and the panel for the given match type is
    /// instantiated and active, so the user gets no notification about the queue they are already
    /// viewing. For example, `Ranked` with `RankedPanel` active gives false. Any other scene, or a
    /// match type with no case such as `Brawl`, gives true.
    /// </summary>
    private bool allowMatchmakingNotification(MatchType matchType)
    {
        bool allowNotification = true;
        if (SceneSingleton<MainMenu2>.IsInstantiated)
        {
            switch(matchType)
            {
                case MatchType.Arena:
                    allowNotification &= !XBandPanel<ArenaPanel>.IsInstantiated || !XBandPanel<ArenaPanel>.Instance.IsActive();
                    break;
                case MatchType.Ranked:
                    allowNotification &= !XBandPanel<RankedPanel>.IsInstantiated || !XBandPanel<RankedPanel>.Instance.IsActive();
                    break;
                case MatchType.TwoHG:
                    allowNotification &= !XBandPanel<Casual2v2Panel>.IsInstantiated || !XBandPanel<Casual2v2Panel>.Instance.IsActive();
                    break;
                case MatchType.Versus:
                    allowNotification &= !XBandPanel<Casual1v1Panel>.IsInstantiated || !XBandPanel<Casual1v1Panel>.Instance.IsActive();
                    break;
            }
        }
        return allowNotification;
    }

    /// <summary>
    /// Loops forever with one reused `WaitForSeconds`, re-evaluating the notifications each second.
    /// It ends only when Unity stops the coroutine.
    /// </summary>
    private IEnumerator matchMakingNotificationUpdate()
    {
        // Save garbage creation
        WaitForSeconds delay = new WaitForSeconds(1.0f);
        
        while (true)
        {
            // Until the social manager exists, a tick does nothing and the check repeats a second
            // later.
            if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
            {
                // Display either the "In Queue" or the "Match on Deck"
                if (InMatchQueue && allowMatchmakingNotification(MatchQueueMatchType))
                {
                    // An on-deck state whose expiry is not above zero falls through to the
                    // in-queue notification instead.
                    if (IsMatchOnDeck && MatchOnDeckExpiry > 0)
                    {
                        // "Match on Deck" should override "In Queue" notifications
                        GlobalSingleton<ClientSocialManager>.Instance.RemoveNotificationsOfType(SocialNotify.MatchInQueue);
                        // This is re-issued every tick with the current `MatchOnDeckExpiry`, after
                        // the in-queue notification has been removed.
                        GlobalSingleton<ClientSocialManager>.Instance.NotifyMatchOnDeck(matchMakingData.matchType, MatchOnDeckExpiry, onClickNotificationMatchOnDeck);
                    }
                    else
                    {
                        // Only in match lobby should you click on notification to enter match lobby
                        Action onClickCallback = null;
                        // Outside the main menu the in-queue notification is issued with a null
                        // click callback.
                        if (SceneSingleton<MainMenu2>.IsInstantiated)
                        {
                            onClickCallback = onClickNotificationInMatchQueue;
                        }
                        GlobalSingleton<ClientSocialManager>.Instance.NotifyMatchInQueue(matchMakingData.matchType, TimeInMatchQueue, matchMakingData.playerCount, onClickCallback);
                    }
                }
                else
                {
                    // When the player is not queued, or notifications are suppressed, both queue
                    // notifications are removed on every tick before a pending challenge is
                    // considered.
                    GlobalSingleton<ClientSocialManager>.Instance.RemoveNotificationsOfType(SocialNotify.MatchInQueue);
                    GlobalSingleton<ClientSocialManager>.Instance.RemoveNotificationsOfType(SocialNotify.MatchOnDeck);
                    
                    if (GetActiveChallengeState(out Challenge challenge, out Challenger challenger))
                    {
                        // When `challenge` is null, `challenger` is dereferenced, so a true result
                        // from `GetActiveChallengeState` must supply at least one of the two.
                        MatchType matchType = challenge != null ? challenge.MatchType : challenger.MatchType;
                        if (allowMatchmakingNotification(matchType))
                        {
                            GlobalSingleton<ClientSocialManager>.Instance.NotifyChallengePending(matchType);
                        }
                    }
                }
            }

            yield return delay;
        }
    }

    void onClickNotificationInMatchQueue()
    {
        if (SceneSingleton<MainMenu2>.IsInstantiated)
        {
            MainMenu2.Instance.ShowMatchQueuePanel();
        }
    }

    /// <summary>
    /// The scene checks run in order and the first match wins. The main menu shows the queue panel,
    /// a running game exits after a fade, and otherwise the top bar's back button is tried.
    /// </summary>
    void onClickNotificationMatchOnDeck()
    {
        // If in MainMenu2, go to match lobby. If in another scene return to MainMenu
        if (SceneSingleton<MainMenu2>.IsInstantiated)
        {
            MainMenu2.Instance.ShowMatchQueuePanel();
        }
        else if (SceneSingleton<GameController>.IsInstantiated)
        {
            GameController.Instance.ExitGameAfterFade();
        }
        else if (SceneSingleton<TopBar>.IsInstantiated)
        {
            TopBar.Instance.TryPressBackButton();
        }
    }
    #endregion
    
    #region Handle matchmaking notifications
    /// <summary>
    /// Acts only when the player is queued and the session id matches. Messages for an older
    /// session fall through and are still reported as handled by returning true.
    /// </summary>
    bool handleMatchmakingQueueUpdateMessage(MatchmakingQueueUpdate_FeCl message)
    {
      if (InMatchQueue && matchMakingData.matchSessionId == message.MatchSessionId)
      {
        if (message.Removed)
        {
          // Remove from match, callback
          MatchType matchType = matchMakingData.matchType;
          ClearMatchMakingData();
          OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.Cancelled, matchType);
        }
        else
        {
          // In queue, update queue status
          if (XDebug.Verify(!IsMatchOnDeck))
          {
            // The count is the status plus one, so `Status` 2 gives `playerCount` 3. The update
            // applies only while no match is on deck; otherwise `Verify` logs and nothing changes.
            matchMakingData.playerCount = (int)message.Status + 1;
            OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
          }
        }
      }
      // else ignore stale message
      return true;
    }

    /// <summary>
    /// An invalid game id returns false. When the player is no longer queued, already has a match
    /// on deck, or is in another session, the offer is declined by sending `MatchOnDeck_ClFe` with
    /// false.
    /// </summary>
    bool handleMatchOnDeckMessage(MatchOnDeck_FeCl message)
    {
      if (!XDebug.Verify(message.GameId != DBID.Invalid))
        return false;

      if (!InMatchQueue || IsMatchOnDeck || (matchMakingData.matchSessionId != message.MatchSessionId))
      {
        // No longer in match queue, dequeue match on deck
        Send(new MatchOnDeck_ClFe(message.GameId, false));
      }
      else
      {
        // Matchmaking music is faded out only if it is the mode currently playing, before the
        // match-found cue starts.
        if (GlobalSingleton<AudioData>.Instance.MusicController.MusicMode == global::MusicController.MusicModeT.Matchmaking)
        {
          GlobalSingleton<AudioData>.Instance.MusicController.Stop(GlobalSingleton<AudioData>.Instance.MusicFadeOutTime);
        }
        GlobalSingleton<AudioData>.Instance.MusicController.PlayMatchFound();
        matchMakingData.allowAutoReady = message.AllowAutoReady;
        matchMakingData.onDeckGameId = message.GameId;
        // The stored expiry is absolute. With `XTime.Milliseconds` at 10000 and `ExpirationPeriod`
        // 30000, `onDeckExpiry` becomes 40000.
        matchMakingData.onDeckExpiry = XTime.Milliseconds + message.ExpirationPeriod;
        matchMakingData.playerCount = message.PlayerTotal;
        OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.MatchOnDeck, matchMakingData.matchType);
      }
      return true;
    }

    bool handleMatchOnDeckUpdateMessage(MatchOnDeckUpdate_FeCl message)
    {
      // Updates for a game other than the one on deck are logged and rejected with false.
      if (!IsMatchOnDeck || message.GameId != MatchOnDeckGameId)
      {
        XDebug.Log(string.Format("handleMatchOnDeckUpdateMessage - ignored message for game {0} current game is {1}",
                                   message.GameId, matchMakingData.onDeckGameId));
        return false;
      }

      // When the player total is zero, `ReturnToQueue` decides between putting the player back in
      // the queue and cancelling outright. In both branches the match type is captured before the
      // data is cleared.
      if (message.PlayerTotal == 0)
      {
        // All players have canceled the match
        if (IsMatchOnDeck && message.ReturnToQueue)
        {
          MatchType matchType = matchMakingData.matchType;
          ClearMatchMakingDataReturnToQueue();
          OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.ReturnToQueue, matchType);
        }
        else
        {
          MatchType matchType = matchMakingData.matchType;
          ClearMatchMakingData();
          OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.Cancelled, matchType);
        }
      }
      else
      {
        // Otherwise only the ready and total counts change, for example 3 ready of 4.
        matchMakingData.readyCount = message.ReadyCount;
        matchMakingData.playerCount = message.PlayerTotal;
        OnMatchMakingDataChanged?.Invoke(MatchMakingEvent.StatusUpdate, matchMakingData.matchType);
      }
        
      return true;
    }
    
    private void startMultiplayerGame(GameSetup gameSetup)
    {
      // The world mode is chosen from the first active panel in the order Ranked, Arena,
      // Casual1v1, Casual2v2, falling back to "MultiPlayer".
      string worldMode =
        XBandPanel<RankedPanel>.IsInstantiated && XBandPanel<RankedPanel>.Instance.IsActive() ? "Ranked" :
        XBandPanel<ArenaPanel>.IsInstantiated && XBandPanel<ArenaPanel>.Instance.IsActive() ? "Arena" :
        XBandPanel<Casual1v1Panel>.IsInstantiated && XBandPanel<Casual1v1Panel>.Instance.IsActive() ? "Casual1v1" :
        XBandPanel<Casual2v2Panel>.IsInstantiated && XBandPanel<Casual2v2Panel>.Instance.IsActive() ? "Casual2v2" :
        "MultiPlayer";
      
      // Any buffered actions are dropped so the new game starts with an empty pregame buffer.
      pregameActionQueue = null;
      loadCombatScene(gameSetup, worldMode, null, getPlayerIndex(gameSetup, AccountId));
    }

    bool handleStartMultiplayerGameMessage(StartMultiplayerGame_FeCl message)
    {
      // A message for another account is rejected. A null game setup is logged by `Verify` but
      // still returns true.
      if (!XDebug.Verify(AccountId == message.AccountId))
        return false;

      GameSetup gameSetup = message.GameSetup;
      if (XDebug.Verify(gameSetup != null))
      {
        startMultiplayerGame(gameSetup);
      }
      return true;
    }
    #endregion
    
    bool handleMatchQueueActivityUpdateMessage(MatchQueueActivityUpdate_FeCl message)
    {
      MatchQueueActivityFlags = message.MatchQueueActivityFlags;
      OnMatchQueueActvityFlagsChanged?.Invoke();
      return true;
    }

    /// <summary>
    /// Only checks the game state and reports it through the return value; nothing else is done
    /// with the message.
    /// </summary>
    bool handleDisconnectMessage(DisconnectMessage_FeCl message)
    {
      if (!XDebug.VerifyWarn(gameState == GameState.InGame))
      {
        return false;
      }

      return true;
    }
    
    bool handleReconnectOtherMessage(ReconnectOtherMessage_FeCl message)
    {
      if (!XDebug.Verify(gameState == GameState.InGame))
      {
        return false;
      }

      return true;
    }

    bool handleGameActionMessage(GameActionMessage_FeCl message)
    {
      // Actions are rejected when the client is not in a game or the action belongs to another
      // game id.
      if (gameState != GameState.InGame || message.GameId != GameId)
      {
        return false;
      }

      // While the game controller is missing or not started, actions are buffered in a lazily
      // created queue and reported as handled.
      if (!SceneSingleton<GameController>.IsInstantiated
        || !SceneSingleton<GameController>.Instance.IsGameStarted)
      {
        if (pregameActionQueue == null)
          pregameActionQueue = new Queue<GameActionMessage_FeCl>();

        pregameActionQueue.Enqueue(message);
        return true;
      }

      // Earlier buffered actions are replayed first so they run before the current one, keeping
      // arrival order.
      FlushPregameActionQueue();
      return handleGameActionMessageEx(message);
    }
    
    /// <summary>
    /// Drains the buffer only once the game has started. Otherwise `Verify` logs and the buffer
    /// stays intact. Setting the buffer to null afterwards makes the next early action create a
    /// fresh queue.
    /// </summary>
    public void FlushPregameActionQueue()
    {
      if (XDebug.Verify(SceneSingleton<GameController>.IsInstantiated
        && SceneSingleton<GameController>.Instance.IsGameStarted)
        && pregameActionQueue != null)
      {
        while (pregameActionQueue.Count > 0)
        {
          GameActionMessage_FeCl action = pregameActionQueue.Dequeue();
          handleGameActionMessageEx(action);
        }
        pregameActionQueue = null;
      }
    }

    /// <summary>
    /// Looks up the player by index and rejects a missing one. Unless `TrueClientServer` is set,
    /// the local player's own actions are skipped but still return true.
    /// </summary>
    bool handleGameActionMessageEx(GameActionMessage_FeCl message)
    {
      Player player = GameController.GetPlayer(message.Player);
      if (!XDebug.Verify(player != null))
      {
        return false;
      }
      GameAction action = message.Action;
      
      if (TrueClientServer || !player.IsLocal)
      {
        // In a live game the action is performed. In any other case it is appended to the recorder
        // history under its message index with both checksums.
        if (SceneSingleton<GameController>.Instance.IsLive && XDebug.Verify(GamePerformer.Instance != null))
        {
          // handle other players moves on turn
          XDebug.Log("Perform. Index: {0}", message.Index);
          // Only the local player's front player counts as a local action.
          bool isLocalAction = player.IsLocal && player.IsFrontPlayer;
          GamePerformer.Instance.Perform(player, action, false, isLocalAction, message.PreChecksum, message.PostChecksum, false);
        }
        else if (XDebug.Verify(GameRecorder.IsInstantiated))
        {
          XDebug.Log("AddHistory. Index: {0}", message.Index);
          GameRecorder.Instance.AddHistory(message.Index, player.AccountId, action, message.PreChecksum, message.PostChecksum);
        }
      }
      
      return true;
    }

    /// <summary>
    /// The error is passed to the performer only after four checks: in game, same game id,
    /// performer present and a live replay. Any failed check returns false.
    /// </summary>
    bool handleGameErrorMessage(GameErrorMessage_FeCl message)
    {
      if (!XDebug.Verify(gameState == GameState.InGame))
      {
        return false;
      }

      if (!XDebug.Verify(GameId == message.GameId))
      {
        return false;
      }

      if (!XDebug.Verify(GamePerformer.Instance != null))
      {
        return false;
      }

      if (!XDebug.Verify(ReplayType == ReplayType.Live))
      {
        return false;
      }

      GamePerformer.Instance.GameError(message.Token, message.Error, message.Index, message.Player, message.Action, message.PreChecksum, message.PostChecksum, message.GameRecord);

      // If we are provided with a game record, and we were not already re-syncing, attempt to re-sync now.
      // This means that this is a fatal game error and we will remain out of sync until we manually re-sync
      // the game.
      
      GameRecord gameRecord = message.GameRecord;
      if (gameRecord != null)
      {
        // A resync needs a game record and matching sync counters. Incrementing the counter makes
        // repeats ignored: client 3 and message 3 triggers a reload and moves the client to 4, so
        // a later message still carrying 3 is only logged.
        if (message.GameSyncCounter == GameSyncCounter)
        {
          XDebug.Log("Resync game. messagecounter:{0} clientcounter:{1}", message.GameSyncCounter, GameSyncCounter);
          GameSyncCounter++;
          // The blackout modal is set at once. The scene reloads from the record's state and
          // history after the scene fade-out time.
          ModalStates.Instance.Set(ModalState.WinLoseBlackout);
          MonoBehaviourUtil.DoAfterDelay(this, GameDatabase.UiData.SceneFadeOutTime, () =>
          {
            GlobalSingleton<ClientController>.Instance.ReloadCombatScene(ReplayType.Live, gameRecord.GameState, gameRecord.History, GlobalSingleton<ClientController>.Instance.AccountId);
            // The notice waits one more frame after the reload call and is shown for 6 seconds
            // only if a game controller exists then.
            MonoBehaviourUtil.DoNextFrame(GlobalSingleton<ClientController>.Instance, () =>
            {
              if (SceneSingleton<GameController>.IsInstantiated)
              {
                SceneSingleton<GameController>.Instance.DisplayInstruction(Localization.Get("GameSyncError"), 6f);
              }
            });
          });
        }
        else
        {
          XDebug.Log("Resync game ignored. messagecounter:{0} clientcounter:{1}", message.GameSyncCounter, GameSyncCounter);
        }
      }

      return true;
    }

    /// <summary>
    /// Uses the same in-game, game id and performer checks as the error handler, then performs the
    /// event.
    /// </summary>
    bool handleGameEventMessage(GameEventMessage message)
    {
      if (!XDebug.Verify(gameState == GameState.InGame))
      {
        return false;
      }

      if (!XDebug.Verify(GameId == message.GameId))
      {
        return false;
      }

      if (!XDebug.Verify(GamePerformer.Instance != null))
      {
        return false;
      }

      GamePerformer.Instance.Perform(message.GameEvent, false);
      return true;
    }

    void applyGameResult(GameResult gameResult, bool fromServer)
    {
      // Without an entry for this account the result is ignored entirely.
      GameResultPlayer gameResultPlayer = gameResult.GetPlayerResult(AccountId);
      if (gameResultPlayer == null)
        return;

      Deck deck = DeckList.Get(gameResultPlayer.DeckId);
      if (deck != null)
        deck.ApplyGameResult(gameResultPlayer);
      
      // A win is recorded by the player's match type. A brawl loss uses the game's match type and
      // is recorded for any non-winner.
      if (gameResultPlayer.IsWinner)
        PlayerData.PlayStats.RecordWin(gameResultPlayer.MatchType);
      else if (gameResult.MatchType == MatchType.Brawl)
        PlayerData.PlayStats.RecordBrawlLoss();

      // Ranked results update only the first ranking entry, and only if a ranking exists for the
      // current season. A result that is neither winner nor loser counts as a tie.
      if (gameResultPlayer.MatchType == MatchType.Ranked)
      {
        Ranking ranking = PlayerData.Ranking;
        if (Ranking.HasRanking(ranking, CurrentSeason))
        {
          if (gameResultPlayer.IsWinner)
            ranking.Data[0].W++;
          else if (gameResultPlayer.IsLoser)
            ranking.Data[0].L++;
          else
            ranking.Data[0].T++;
        }     
      }

      // A missing history is created only for locally produced results. A server result with no
      // history skips recording.
      if (PlayerData.MatchHistory == null && !fromServer)
      {
        PlayerData.MatchHistory = new MatchHistory(AccountId);
      }
      if (PlayerData.MatchHistory != null)
      {
        PlayerData.MatchHistory.RecordResult(gameResult, gameResultPlayer);

        updatePlayerDataMatchHistory();
      }
    }

    /// <summary>
    /// Acts only inside a game scene and for the current game id. Rewards are applied before the
    /// result. `ReceivedGameResults` is set even when this account has no entry. Other games'
    /// results return true unchanged.
    /// </summary>
    bool handleGameResultMessage(GameResultMessage_FeCl message)
    {
      if (SceneSingleton<GameController>.IsInstantiated)
      {
        if (XDebug.Verify(message.GameResult != null && message.GameResult.Players != null))
        {
          if (message.GameResult.GameId == GameId)
          {
            GameResultPlayer gameResultPlayer = message.GameResult.GetPlayerResult(AccountId);
            if (gameResultPlayer != null)
            {
              ApplyRewards(gameResultPlayer.Rewards, gameResultPlayer.MatchType, true);
              applyGameResult(message.GameResult, true);
            }
            
            SceneSingleton<GameController>.Instance.ReceivedGameResults = true;
          }
        }
      }
      return true;
    }

    bool handleGameEndTurnPlayerUpdate(GameEndTurnPlayerUpdate_FeCl message)
    {
      if (!XDebug.Verify(gameState == GameState.InGame))
      {
        return false;
      }

      if (!XDebug.Verify(GameId == message.GameId))
      {
        return false;
      }
      
      if (SceneSingleton<GameController>.IsInstantiated)
      {
        if (XDebug.Verify(SceneSingleton<GameController>.Instance.Players.IsValidIdx(message.Player)))
        {
          Player player = GameController.GetPlayer(message.Player);
          // The `TimeSpan` values are converted to float seconds, so 1.5 minutes becomes 90.
          player.DisconnectedGracePeriodRemaining = (float)message.PlayerGameAuxInfo.DisconnectedGracePeriodRemaining.TotalSeconds;
          player.EndTurnBonusTime = (float)message.PlayerGameAuxInfo.EndTurnBonusTime.TotalSeconds;
        }
      }
      return true;
    }

    /// <summary>
    /// Returns silently when no controller instance exists. Info, Error and Fatal map to local log,
    /// warning and error. Other levels are not logged locally but are still sent. In stand-alone
    /// mode nothing is sent.
    /// </summary>
    public static void LogToServer(LogLevel logLevel, string format, params object[] args)
    {
      if (GlobalSingleton<ClientController>.Instance == null)
        return;

      string message = XDebug.SafeFormatArgs(format, args);
      switch (logLevel)
      {
        case LogLevel.Info:
          XDebug.Log("LogToServer: {0}", message);
          break;
      case LogLevel.Error:
          XDebug.LogWarning("LogToServer: {0}", message);
          break;
      case LogLevel.Fatal:
          XDebug.LogError("LogToServer: {0}", message);
          break;
      }

      if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
      {
        GlobalSingleton<ClientController>.Instance.Send(new LogMessage(message));
      }
    }

    /// <summary>
    /// Registers a handler to obtain the request id, sends the request with it, then waits until
    /// the handler runs or the token is cancelled. The callback gets the error text, or null on
    /// success or cancellation.
    /// </summary>
    public void LinkRegisterRhinoAccount(string email, string password, CancellationToken cancel, Action<string> callback)
    {
      YieldInstructionBasic responseHandledYieldInstruction = new YieldInstructionBasic(true);
      string error = null;
      ulong requestId = RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
      {
        // A response that arrives after cancellation is ignored, but the wait is still released.
        if (!cancel.IsCancellationRequested)
        {
          if (untypedResponse is SuccessMessage)
          {
            // `GetOrCreate` creates the provider set if needed before `Rhino` is added.
            XHashSet.GetOrCreate(ref this.PlayerData.LinkedOAuthProviders).Add(OAuthProvider.Rhino);
          }
          else if (untypedResponse is ErrorMessage errorMessage)
          {
            error = errorMessage.Error;
          }
        }

        responseHandledYieldInstruction.keepWaiting = false;
      });
      Send(new LinkRegisterRhinoAccount_ClFe(requestId, email, password));
      WaitAndCall(new AnyYieldInstruction(responseHandledYieldInstruction, YieldInstructionAdapter.Create(cancel)), delegate
      {
        callback?.Invoke(error);
      });
    }

    /// <summary>
    /// Re-broadcasts the reset player data so listeners resynchronise. The data is re-broadcast as
    /// a `PlayerDataMessage` through the message handler, then each tracked property is published.
    /// Mythril is fed from `Premium`.
    /// </summary>
    private void onPlayerDataReset()
    {
      PlayerData.OnUpdateRanking();
      StandAloneRewardsController = null;
     
      MissionController.OnLoad(playerData);
      MessageHandler.Activate(new PlayerDataMessage(0L, playerData));
      
      this.PropertyChangeHandler.Activate(Property.Gold, playerData.Gold);
      
      refreshDailyRewards();

      this.PropertyChangeHandler.Activate(Property.PveBonusEarnedToday, playerData.PveBonusEarnedToday);
      this.PropertyChangeHandler.Activate(Property.PvpBonusEarnedToday, playerData.PvpBonusEarnedToday);
      this.PropertyChangeHandler.Activate(Property.PersistentBonusEarnedToday, playerData.PersistentBonusEarnedToday);
      this.PropertyChangeHandler.Activate(Property.PersistentBonus, playerData.PersistentBonus);
      this.PropertyChangeHandler.Activate(Property.DailyWins, playerData.DailyWins);
      this.PropertyChangeHandler.Activate(Property.Essence, playerData.Essence);
      this.PropertyChangeHandler.Activate(Property.Mythril, playerData.Premium);
      this.PropertyChangeHandler.Activate(Property.Experience, playerData.Experience);
      this.PropertyChangeHandler.Activate(Property.Maat, playerData.Maat);
      this.PropertyChangeHandler.Activate(Property.Emblems, playerData.Emblems);
    }

    /// <summary>
    /// Returns true in stand-alone mode, meaning the caller should work with local data. Otherwise
    /// it drops the local save and returns false.
    /// </summary>
    private bool loadLocal()
    {
      if (IsStandAlone)
      {
        return true;
      }

      ClearLocalPlayerSave();
      return false;
    }
    
    public void ClearLocalPlayerSave()
    {
      LocalPlayerSave = null;
    }

    public void ClearPlayerData()
    {
      playerData.Clear();
    }

    /// <summary>
    /// Nothing is requested in stand-alone mode or when logged out. Existing data is kept unless
    /// `force` is set.
    /// </summary>
    public void RetrievePlayerData(bool force = false)
    {
      if (loadLocal())
      {
        return;
      }

      if (!XDebug.Verify(IsLoggedIn))
      {
        return;
      }

      if (!force && HasPlayerData)
      {
        return;
      }

      Send(new GetPlayerDataMessage(0L));
    }
    
    /// <summary>
    /// An unchanged difficulty is a no-op. In stand-alone mode both `playerData` and the local save
    /// are updated and saved with no message sent. Otherwise the local value is set before the
    /// request is sent.
    /// </summary>
    public void SetDifficulty(GameDifficulty difficulty)
    {
      if (Difficulty == difficulty)
      {
        return;
      }

      if (loadLocal())
      {
        playerData.Difficulty = LocalPlayerSave.Difficulty = difficulty;
        SaveLocal(false, true);
        return;
      }

      if (XDebug.Verify(playerData != null))
      {
        playerData.Difficulty = difficulty;
      }

      Send(new SetDifficultyMessage(difficulty));
    }

    /// <summary>
    /// Requires loaded player data, the `AccountBadges` flag and the global setting to all be
    /// present.
    /// </summary>
    public bool QModeAvailable
    {
      get
      {
        return playerData != null &&
               (playerData.Flags & PlayerDataStatusFlags.AccountBadges) != 0 &&
               GameSettings.QModeEnabled;
      }
    }

    /// <summary>
    /// The setter only sends the "qmode" option as 1 or 0, and sends nothing when the mode is
    /// unavailable or the client is stand-alone. The getter keeps returning the old flag until
    /// `playerData`'s flags change.
    /// </summary>
    public bool QModeEnabled
    {
      get { return QModeAvailable && playerData.GetFlag(PlayerDataStatusFlags.QMode); }
      set
      {
        if (QModeAvailable && !IsStandAlone)
        {
          Send(new SetOptionMessage("qmode", value ? 1 : 0));
        }
      }
    }
  }
}
