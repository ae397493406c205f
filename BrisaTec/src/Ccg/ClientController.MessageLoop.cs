/*
 * Runs the client's per-frame network loop and two OAuth-linking requests. Update dispatches on
 * ConnectionState to a per-state routine. Each routine pulls messages through tryReceiveMessage,
 * which checks reliable sequence numbers, then switches on the message type and finally passes the
 * message to handleMessage. handleMessage gives messages with a nonzero token to the response
 * table, where handlers registered by requests such as LinkOAuth wait. If the table does not
 * handle a message, DefaultMessageHandler gets it, and MessageHandler is activated for every
 * message. On a dropped connection the loop reconnects, reporting the current game's action count
 * and checksum.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using BrisaTec.Util;
using BrisaTec.Base;

namespace BrisaTec.Ccg
{
	public partial class ClientController : GlobalSingleton<ClientController>
	{

		/// <summary>
		/// Attempt to link an OAuth account with the currently signed in user.
		/// </summary>
		public void LinkOAuth(OAuthProvider oauthProvider, string oauthCode, CancellationToken cancel, Action<XResult> callback)
		{
			// Standalone mode has no server, so the caller gets NotSupported at once and no
			// handler is registered or request sent.
			if(IsStandAlone)
			{
				if(callback != null)
					callback(XResult.FromError("NotSupported"));
				
				return;
			}

			// The result starts as Canceled. The handler overwrites it only when cancellation was
			// not requested, so if the token fires first, the wait ends through the cancel adapter
			// and the callback receives Canceled.
			XResult result = XResult.FromError("Canceled");

			// The response handler sets keepWaiting to false, which releases the coroutine wait
			// built below.
			YieldInstructionBasic receivedResponseYieldInstruction = new YieldInstructionBasic(true);
			
			// The returned token is stamped on the outgoing request. handleMessage later routes
			// the reply carrying that token through the response table to this lambda.
			ulong messageToken = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
			{
				if(!cancel.IsCancellationRequested)
				{
					string errorKey = null;

					if(untypedResponse is SuccessMessage)
					{
						// GetOrCreate makes sure the linked-provider set exists before the new
						// provider is recorded in the player data.
						HashSet<OAuthProvider> oaProviders = XHashSet.GetOrCreate(ref PlayerData.LinkedOAuthProviders);
						oaProviders.Add(oauthProvider);
						onGuestAccountRegistered();
					}
					else if(untypedResponse is ErrorMessage)
					{
						errorKey = ((ErrorMessage)untypedResponse).Error;
					}
					else
					{
						XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
						errorKey = "InternalError";
					}

					// A null errorKey means the SuccessMessage branch ran. Any error message or
					// unexpected response type yields a failure result.
					result = errorKey != null ? XResult.FromError(errorKey) : XResult.SuccessInstance;
					receivedResponseYieldInstruction.keepWaiting = false;
				}
			});
			
			// The handler is registered first, since its token is needed to build the request, so
			// a reply can never arrive before its handler exists.
			Send(new LinkOAuthProvider_ClFe(messageToken, oauthProvider, oauthCode));
			
			// The wait ends on whichever comes first, the server's response or cancellation of the
			// token.
			AnyYieldInstruction waitInstructions = new AnyYieldInstruction(receivedResponseYieldInstruction, YieldInstructionAdapter.Create(cancel));
			// The closure reads result after the wait, so it sees whatever the handler stored, or
			// Canceled if the handler never ran.
			WaitAndCall(waitInstructions, () => { if(callback != null) callback(result); });
		}


		private Coroutine WaitAndCall(IYieldInstruction yieldInstruction, Action callback)
		{
			return StartCoroutine(DoWaitAndCall(yieldInstruction, callback));
		}


		/// <summary>
		/// With a null callback the coroutine finishes immediately without waiting, since there is
		/// nothing to call.
		/// </summary>
		private IEnumerator DoWaitAndCall(IYieldInstruction yieldInstruction, Action callback)
		{
			if(callback != null)
			{
				yield return yieldInstruction;
				callback();
			}
		}


		/// <summary>
		/// Unlike LinkOAuth, this takes no cancellation token and starts no coroutine. The callback
		/// runs directly inside the response handler, during message processing in Update, and on
		/// success carries the server's LinkCode.
		/// </summary>
		public void LinkOAuthBrowser(Action<XResult<string>> callback)
		{
			if(IsStandAlone)
			{
				if(callback != null)
					callback(XResult<string>.FromError("NotSupported"));
				
				return;
			}

			ulong messageToken = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
			{
				string errorKey = null;

				LinkOAuthProviderBrowserResponse_FeCl linkOAuthProviderBrowserResponse = untypedResponse as LinkOAuthProviderBrowserResponse_FeCl;

				if(linkOAuthProviderBrowserResponse != null)
				{
					if(callback != null)
						callback(XResult.FromResult(linkOAuthProviderBrowserResponse.LinkCode));

					// The return keeps the success path from falling through to the error callback
					// below.
					return;
				}
				else if(untypedResponse is ErrorMessage)
				{
					errorKey = ((ErrorMessage)untypedResponse).Error;
				}
				else
				{
					XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
					errorKey = "InternalError";
				}

				if(callback != null)
					callback(XResult<string>.FromError(errorKey));
			});
			
			Send(new LinkOAuthProviderBrowser_ClFe(messageToken));
		}



		/// <summary>
		/// Runs once per frame: hotkeys first, then the routine for the current connection state.
		/// States without a case, such as ConnectFailed, do no network work at all. The music is
		/// muted while the window is minimized.
		/// </summary>
		void Update()
		{
			checkForHotkeyInput();

			switch (ConnectionState)
			{
			case ConnectionState.Connecting:       updateConnecting();          break;
			case ConnectionState.Reconnecting:     updateReconnecting();        break;
			case ConnectionState.Connected:        updateConnected();           break;
			case ConnectionState.SendingHello     : updateSendingHello();       break;
			case ConnectionState.ReceivedHelloResponse: updateRecievedHelloResponse(); break;
			// Both the normal and two-factor login states drain messages through the same routine.
			case ConnectionState.LoggingIn        : 
			case ConnectionState.LoggingInTFA     : updateLoggingIn();         break;
			case ConnectionState.LoggingInReconnect: updateLoggingInReconnect(); break;
			case ConnectionState.LoggedIn         : updateLoggedIn();          break;
			case ConnectionState.StandAlone       : updateStandAlone();        break;
			}

			AudioData.Instance.MusicController.ApplicationFocusMute = Windows.IsMinimized();
		}


		void checkForHotkeyInput()
		{
			//NOTE: These probably would be better off in some sort of input parsing section of code. Maybe one day in the future we will have
			//				the time/structure to do this. At that point, it might be pertinent to move this. Until then this suits us fine.
			bool control = InputController.IsControlModifier;

			// Ctrl+F1 toggles the performance overlay, and F12 saves a screenshot whether or not a
			// modifier is held.
			if (Input.GetKeyDown(KeyCode.F1) && control)
				PerformanceTracker.Instance.ToggleVisible();
			
			if(Input.GetKeyDown(KeyCode.F12))
				ScreenShots.Save();	
		}

		/// <summary>
		/// This closes the connection and sets ConnectFailed. That state has no case in Update, and
		/// checkDisconnectWhileLoggedIn skips it, so no further reconnect attempt starts on its
		/// own.
		/// </summary>
		void reconnectFailed(string error)
        {
			clientConnection.Close(false);

			ConnectionState = ConnectionState.ConnectFailed;
			XDebug.Log("Failed to reconnect with error:{0}", error);

			onReconnectFailed(error);
		}

		/// <summary>
		/// A subscriber to OnReconnectFailed replaces the default dialog entirely. Only one of the
		/// two paths runs.
		/// </summary>
		void onReconnectFailed(string error)
		{
			if(OnReconnectFailed != null)
				OnReconnectFailed(error);
			else
				defaultReconnectFailed(error);
		}

		void defaultReconnectFailed(string error)
		{
			// The dialog's OK button hides the dialog using its token and then returns to the main
			// menu.
			GameDialog.Show(Localization.Get("ReconnectFailed"), Localization.Get("OK"), (int tok) => { GameDialog.Hide(tok); LoadMainMenu(); });			
		}


        /// <summary>
        /// A reconnect needs the saved login parameters. Without them it fails at once instead of
        /// looping.
        /// </summary>
        void updateReconnecting()
		{
			if(loginParams == null)
			{
				reconnectFailed("null loginParams");
				return;
			}

			// Once the socket is connected, the state moves to LoggingInReconnect so this send
			// happens only once. The server's reply is then read by updateLoggingInReconnect.
			if(clientConnection.IsConnected)
			{
				ConnectionState = ConnectionState.LoggingInReconnect;

				// Zero values are reported when the player is not in a game or no game data is
				// available.
				int lastRecvGameActionCount = 0;
				uint gameStateChecksum = 0;

				// The live GameController is preferred. Otherwise CombatSceneParameters supplies
				// the history and state, but only when both are present.
				if(gameState == GameState.InGame)
				{
					if(GameController.IsGameValid)
					{
						lastRecvGameActionCount = GameController.Instance.History.GameActionCount;
						gameStateChecksum = GameController.Instance.SGame.Checksum(0);
					}
					else if(CombatSceneParameters.IsInstantiated && CombatSceneParameters.Instance.History != null && CombatSceneParameters.Instance.SGame != null)
					{
						lastRecvGameActionCount = CombatSceneParameters.Instance.History.GameActionCount;
						gameStateChecksum = CombatSceneParameters.Instance.SGame.Checksum(0);
					}
				}

				// Along with the account, token and game id, the message carries the number of
				// game actions received, a checksum of the local game state, and the last reliable
				// sequence number received.
				clientConnection.SendUnreliable(new LoginWithReconnectTokenMessage(AccountId, ReconnectToken, GameId, lastRecvGameActionCount, gameStateChecksum, netMessageReliableBuffer.LastRecvSeq));
				XDebug.Log("Sent login with reconnect token. LastRecvSeq={0}", netMessageReliableBuffer.LastRecvSeq);
			}
			else if(clientConnection.IsClosed)
			{
				// While the connection stays closed, tryConnect is called again on every frame.
				tryConnect();
			}
		}


		// attempts to get an message from the connection
		NetMessage tryReceiveMessage()
		{
			// A closed connection yields null, which ends the callers' receive loops.
			if(clientConnection.IsClosed)
				return null;

			ClientServerConnection.MessageDesc msgDesc = clientConnection.ReceiveMessage();

			NetMessage msg = msgDesc.Message;

			// Only actual messages are sequence-checked. A rejected sequence reboots the
			// connection and the message is dropped by returning null.
			if(msg != null && !netMessageReliableBuffer.ProcessReceivedMessageSeq(clientConnection, msgDesc.Seq))
			{
				XDebug.LogWarning("tryReceiveMessage.ForceDisconnect()");
				rebootConnection("Reliable buffer error on receiving message");
				return null;
			}

			return msg;
		}


		/// <summary>
		/// Handles message types that can arrive in any state. Success needs no action here, and
		/// any other unknown type is only logged along with the current state.
		/// </summary>
		void defaultMessageHandler(NetMessage message)
		{
			if(!XDebug.Verify(message != null))
				return;

			switch(message.EMessage)
			{
			case EMessage.GameSettings:
				{
					handleTypedMessage<GameSettingsMessage>(message, handleGameSettingsMessage);
					break;
				}
			case EMessage.GameSettingsChanged:
				{
					handleTypedMessage<GameSettingsChangedMessage>(message, handleGameSettingsChangedMessage);
					break;
				}
			case EMessage.Ping:
				{
					handleTypedMessage<PingMessage_FeCl>(message, handlePingMessage);
					break;
				}

			case EMessage.SeqAck:
				{
					handleTypedMessage<SeqAckMessage>(message, handleSeqAckMessage);
					break;
				}

			case EMessage.ForcedLogout:
				{
					handleTypedMessage<ForcedLogout>(message, handleForcedLogout);
					break;
				}

			case EMessage.Success:
				break;

			default:
				XDebug.LogWarning("Unhandled message from server: {0}; state:{1}", message.ToString(), ConnectionState);
				break;
			}
		}

		/// <summary>
		/// This runs after the state-specific switch, so a message can be handled both there and
		/// here. A nonzero token means it answers a request. The out flag tells whether the
		/// response table consumed it, and DefaultMessageHandler is skipped in that case.
		/// </summary>
		void handleMessage(NetMessage message)
		{
			bool handled = false;
			if(message.Token != 0)
			{
				string error = responseTable.Activate(message, out handled);
				if(error != null)
					XDebug.LogWarning(error);
			}
			
			if(!handled)
			{
				DefaultMessageHandler.Activate(message);
			}
			
			MessageHandler.Activate(message);
        }


        void updateLoggingIn()
		{
			NetMessage message;
			// This drains every queued message in one frame, but only while the state is still a
			// login state. Once a handler moves the state on, for example after a login response,
			// the remaining messages are left for the new state's routine.
			while((ConnectionState == ConnectionState.LoggingIn || ConnectionState == ConnectionState.LoggingInTFA) && (message = tryReceiveMessage()) != null)
			{
				switch(message.EMessage)
				{
				case EMessage.Hello:
					handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage);
					break;
				case EMessage.LoginResponse:
                    handleTypedMessage<LoginResponseMessage>(message, handleLoginResponseMessage);
					break;
				case EMessage.Error:
					handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
					break;
				case EMessage.ClosedBetaAccessRequired:
					handleTypedMessage<ClosedBetaAccessRequiredMessage_FeCl>(message, handleClosedBetaAccessRequiredMessage);
					break;
				default:
					defaultMessageHandler(message);
					break;
				}
				handleMessage(message);

			}

			// A closed connection found after draining is treated as a failure during connection.
			if(clientConnection.IsClosed)
				handleDisconnectWhileConnecting();
		}


		void updateLoggingInReconnect()
		{
			// In this state at most one message is processed per frame.
			NetMessage message = tryReceiveMessage();
			if(message != null)
			{
				switch(message.EMessage)
				{
				case EMessage.Hello:
					handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage);
					break;
				case EMessage.LoginWithReconnectToken:
					handleTypedMessage<ReconnectResponseMessage>(message, handleReconnectResponseMessage);
					break;
				// An error during reconnect ends the attempt. The return skips handleMessage and
				// the closed-connection check for this frame.
				case EMessage.Error:
					ErrorMessage errorMessage = message as ErrorMessage;

					if(XDebug.Verify(errorMessage != null))
						reconnectFailed(errorMessage.Error);
					
					return;
				default:
					defaultMessageHandler(message);
					break;
				}

				handleMessage(message);
			}

			if(clientConnection.IsClosed)
				handleDisconnectWhileConnecting();
		}




		void updateLoggedIn()
		{
			// No message is read from the connection while a scene is changing. The ping and the
			// disconnect check still run every frame.
			if(!IsSceneChanging)
			{
				NetMessage message = tryReceiveMessage();
				handleMessageLoggedIn(message);
			}

			ping.Update();

            checkDisconnectWhileLoggedIn();
		}


        void updateStandAlone()
        {
            // Empty
        }


		/// <summary>
		/// Null, meaning nothing was received, is ignored. Each known type is cast and passed to
		/// its handler, and the message then always goes through handleMessage.
		/// </summary>
		void handleMessageLoggedIn(NetMessage message)
		{
			if(message != null)
			{
				switch(message.EMessage)
				{
				case EMessage.GetPlayerData:
					handleTypedMessage<PlayerDataMessage>(message, handlePlayerDataMessage);
					break;
				case EMessage.GetMatchHistory:
					handleTypedMessage<GetMatchHistoryMessage_FeCl>(message, handleGetMatchHistory);
					break;
				case EMessage.GetCollection:
					handleTypedMessage<CollectionDataMessage>(message, handleCollectionDataMessage);
					break;
				case EMessage.GetDeckList:
					handleTypedMessage<DeckListDataMessage>(message, handleDeckListDataMessage);
					break;
				case EMessage.GetDeck:
					handleTypedMessage<DeckDataMessage>(message, handleDeckDataMessage);
					break;
				case EMessage.GetAllDecks:
					handleTypedMessage<AllDecksDataMessage>(message, handleGetAllDecksMessage);
					break;
				case EMessage.SetEquippedDeck:
					handleTypedMessage<SetEquippedDeckMessage>(message, handleSetEquippedDeckMessage);
					break;
				case EMessage.GetInventory:
					handleTypedMessage<InventoryGetResponse_FeCl>(message, handleGetInventoryMessage);
					break;
				case EMessage.StartSinglePlayerGame:
					handleTypedMessage<StartSinglePlayerGameMessage_FeCl>(message, handleStartSinglePlayerGameMessage);
					break;
				case EMessage.ResumeGame:
					handleTypedMessage<ResumeGameMessage_FeCl>(message, handleResumeGameMessage);
					break;
				case EMessage.EnterMatchmakingQueue:
					handleTypedMessage<EnterMatchmakingQueue_FeCl>(message, handleEnterMatchmakingQueueMessage);
					break;
				case EMessage.MatchmakingQueueUpdate:
					handleTypedMessage<MatchmakingQueueUpdate_FeCl>(message, handleMatchmakingQueueUpdateMessage);
					break;
				case EMessage.MatchOnDeck:
					handleTypedMessage<MatchOnDeck_FeCl>(message, handleMatchOnDeckMessage);
					break;
				case EMessage.MatchOnDeckUpdate:
					handleTypedMessage<MatchOnDeckUpdate_FeCl>(message, handleMatchOnDeckUpdateMessage);
					break;
				case EMessage.StartMultiPlayerGame:
					handleTypedMessage<StartMultiplayerGame_FeCl>(message, handleStartMultiplayerGameMessage);
					break;
				case EMessage.MatchQueueActivityUpdate:
					handleTypedMessage<MatchQueueActivityUpdate_FeCl>(message, handleMatchQueueActivityUpdateMessage);
					break;
				case EMessage.Disconnect:
					handleTypedMessage<DisconnectMessage_FeCl>(message, handleDisconnectMessage);
					break;
				case EMessage.ReconnectOther:
					handleTypedMessage<ReconnectOtherMessage_FeCl>(message, handleReconnectOtherMessage);
					break;
				case EMessage.GameAction:
					handleTypedMessage<GameActionMessage_FeCl>(message, handleGameActionMessage);
					break;
				case EMessage.GameError:
					handleTypedMessage<GameErrorMessage_FeCl>(message, handleGameErrorMessage);
					break;
				case EMessage.GameEvent:
					handleTypedMessage<GameEventMessage>(message, handleGameEventMessage);
					break;
				case EMessage.GameResult:
					handleTypedMessage<GameResultMessage_FeCl>(message, handleGameResultMessage);
					break;
				case EMessage.GameEndTurnPlayerUpdate:
					handleTypedMessage<GameEndTurnPlayerUpdate_FeCl>(message, handleGameEndTurnPlayerUpdate);
					break;
				// Crucible messages are not handled here. They are stored in crucibleNetMessages
				// to be processed elsewhere.
				case EMessage.CrucibleEventRewardGold:
				case EMessage.CrucibleNodeComplete:
					crucibleNetMessages.Add(message);
					break;
				case EMessage.UnmakeCard:
					handleTypedMessage<UnmakeCard_FeCl>(message, handleUnmakeCardMessage);
					break;
				case EMessage.MakeCard:
					handleTypedMessage<MakeCard_FeCl>(message, handleMakeCardMessage);
					break;
				case EMessage.PropertyChange:
					handleTypedMessage<PropertyChange_FeCl>(message, handlePropertyChangeMessage);
					break;
				case EMessage.DailyMissionProgressUpdate:
					handleTypedMessage<DailyMissionProgressUpdate_FeCl>(message, handleDailyMissionProgressUpdate);
					break;
				case EMessage.DailyMissionsAdded:
					handleTypedMessage<DailyMissionsAdded_FeCl>(message, handleDailyMissionsAdded);
					break;
				case EMessage.DailyMissionsRemoved:
					handleTypedMessage<DailyMissionsRemoved_FeCl>(message, handleDailyMissionsRemoved);
					break;
				case EMessage.DailyMissionReset:
					handleTypedMessage<DailyMissionsReset_FeCl>(message, handleDailyMissionsReset);
					break;
				case EMessage.AchievementProgressUpdate:
					handleTypedMessage<AchievementProgressUpdate_FeCl>(message, handleAchievementProgressUpdate);
					break;
				case EMessage.GauntletGetState:
					handleTypedMessage<GetGauntletState_FeCl>(message, handleGetGauntletState);
					break;
				case EMessage.GauntletAction:
					handleTypedMessage<GauntletAction_FeCl>(message, handleGauntletAction);
					break;
				case EMessage.ArenaGetState:
					handleTypedMessage<GetArenaState_FeCl>(message, handleGetArenaState);
					break;
				case EMessage.ArenaAction:
					handleTypedMessage<ArenaAction_FeCl>(message, handleArenaAction);
					break;
				case EMessage.SetPlayerProfileData:
					handleTypedMessage<SetPlayerProfileDataMessage>(message, handleSetPlayerProfileData);
					break;
				case EMessage.SetPlayerFlag:
					handleTypedMessage<SetPlayerFlagMessage>(message, handleSetPlayerFlag);
					break;
				case EMessage.GuestAccountRegisterPending:
					handleTypedMessage<GuestAccountRegisterPendingMessage>(message, handleGuestAccountRegisterPending);
					break;
				case EMessage.GuestAccountRegistered:
					handleTypedMessage<GuestAccountRegisteredMessage>(message, handleGuestAccountRegistered);
					break;
				case EMessage.ExitGame:
					handleTypedMessage<ExitGameMessage_FeCl>(message, handleExitGameMessage);
					break;
				case EMessage.ResetSaveState:
					handleTypedMessage<ResetSaveStateMessage>(message, handleResetSaveStateMessage);
					break;
				case EMessage.GetRanked:
					handleTypedMessage<GetRankedInfo_FeCl>(message, handleGetRankedInfoMessage);
					break;
				case EMessage.LinkOAuthProviderBrowserLinked:
					handleTypedMessage<LinkOAuthProviderBrowserLinked_FeCl>(message, handleLinkOAuthProviderBrowserLinked);
					break;
				case EMessage.UnlinkOAuthProvider:
					handleTypedMessage<UnlinkOAuthProvider_FeCl>(message, handleOAuthProviderUnlinked);
					break;
				case EMessage.PaymentConfig:
					// The payment configuration is handed to PaymentHandler, and its return value
					// is what handleTypedMessage returns.
					handleTypedMessage<PaymentConfig_FeCl>(message, (PaymentConfig_FeCl m) => { return PaymentHandler.HandlePaymentConfigMessage(m); } );
					break;
				case EMessage.EndBroadcast:
					handleTypedMessage<EndBroadCast_FeCl>(message, handleEndBroadcastMessage);
					break;
				case EMessage.SocialAdd:
					handleTypedMessage<ClientSocial_FeCl>(message, handleClientSocialMessage);
					break;
				case EMessage.SocialAction:
					handleTypedMessage<SocialAction_FeCl>(message, handleSocialActionMessage);
					break;
				case EMessage.SocialNotify:
					handleTypedMessage<SocialNotify_FeCl>(message, handleSocialNotifyMessage);
					break;
				case EMessage.QueueChallengeGame:
					handleTypedMessage<QueueChallengeGame_FeCl>(message, handleQueueChallengeGame);
					break;
				case EMessage.SocialChallengeUpdate:
					handleTypedMessage<SocialChallengeStateUpdate_FeCl>(message, handleSocialChallengeStateUpdate);
					break;
				case EMessage.ClearDeckRecord:
					handleTypedMessage<ClearDeckRecordMessage>(message, handleClearDeckRecordMessage);
					break;
				case EMessage.LoginNotification:
					handleTypedMessage<LoginNotificationMessage_FeCl>(message, handleLoginNotification);
					break;
				case EMessage.SetOption:
					handleTypedMessage<SetOptionMessage>(message, handleSetOptionMessage);
					break;
				case EMessage.DailyMissionClaim:
					handleTypedMessage<DailyMissionClaimResponse_FeCl>(message, handleDailyMissionClaimMessage);
					break;
				case EMessage.DailyMissionReroll:
					handleTypedMessage<DailyMissionRerollResponse_FeCl>(message, handleDailyMissionRerollResponseMessage);
					break;
				case EMessage.NotificationBroadcast:
					handleTypedMessage<NotificationBroadcastMessage>(message, handleNotificationBroadcastMessage);
					break;
				case EMessage.JoinRanked:
					handleTypedMessage<JoinLeague_FeCl>(message, handleJoinLeagueMessage);
					break;
				// These types get no processing in this switch. They reach code only through
				// handleMessage, via the response table's token handlers or MessageHandler.
				case EMessage.Error:
				case EMessage.LinkOAuthProviderBrowser:
				case EMessage.GetPlayerProfile:
				case EMessage.GetTwitchToken:
				case EMessage.SaveDeck:
				case EMessage.AutoUnmake:
				case EMessage.BuyStoreItem:
				case EMessage.RedeemCode:
				case EMessage.OpenPack:
				case EMessage.OpenWeeklyChest:
				case EMessage.Replay:
				case EMessage.BuyStoreItemWithXsolla:
				case EMessage.BuyStoreItemWithSteam:
				case EMessage.FulfillExternalTxn:
				case EMessage.DraftPick:
				case EMessage.LevelUpRewardClaim:
				case EMessage.MaatRewardClaim:
				case EMessage.SocialFindPlayer:
					break;
				default:
					defaultMessageHandler(message);
					break;
				}

				handleMessage(message);
			}
		}


		/// <summary>
		/// Runs every frame while logged in. Because of the ConnectFailed guard, a single closed
		/// connection starts at most one reconnect.
		/// </summary>
		void checkDisconnectWhileLoggedIn()
		{
            // See if we got disconnected and start reconnecting
			if(clientConnection.IsClosed && ConnectionState != ConnectionState.ConnectFailed)
			{
				// Math.Max clamps a negative gap to zero. For example, if the last ping response
				// came at 10,000 ms and the clock now reads 12,500 ms, the gap of 2,500 ms is
				// compared with ReconnectExpiry. A gap that is too long abandons reconnecting and
				// reboots instead.
				if(TimeSpan.FromMilliseconds(Math.Max(0L, XTime.Milliseconds - ping.LastReceivedPingResponse)).TotalMilliseconds < ReconnectExpiry)
				{
					XDebug.Log("Detected disconnection while logged in");

					// ConnectFailed is set before OnDisconnect runs, so subscribers see the new
					// state.
					ConnectionState = ConnectionState.ConnectFailed;

                    if(OnDisconnect != null)
                        OnDisconnect();

					// have to make sure all messages are reset
					// otherwise we may have messages built up already
					clientConnection = new ClientServerConnection(BrisaTec.Util.Json.OptionFlags.DoNotMask | BrisaTec.Util.Json.OptionFlags.Transmit);
					ConnectAndLogin(LoginParameters.LoginReconnect());
				}
				else
				{
					rebootConnection("Abandon reconnect attempt due to receive ping timeout.");
				}
			}
		}


		/// <summary>
		/// Returns false when the cast fails, which XDebug.Verify reports, or when the handler is
		/// null. Otherwise it returns the handler's own result. The callers in this file ignore the
		/// return value.
		/// </summary>
		bool handleTypedMessage<T>(NetMessage message, Func<T, bool> handler) where T: NetMessage
		{
			bool ret = false;
			T typedMessage = message as T;
			if(XDebug.Verify(typedMessage != null))
			{
				ret = handler!=null ? handler(typedMessage) : false;
			}
			return ret;
		}


		/// <summary>
		/// A message with null settings leaves the current settings unchanged but still reports
		/// true.
		/// </summary>
		bool handleGameSettingsMessage(GameSettingsMessage message)
		{
			if(XDebug.Verify(message.GameSettings != null))
				GameSettingsHandleInternal.GameSettings = message.GameSettings;

			return true;
		}


		/// <summary>
		/// Only the changed settings are applied on top of the current ones. A null change set is
		/// reported and skipped.
		/// </summary>
		bool handleGameSettingsChangedMessage(GameSettingsChangedMessage message)
		{
			if (XDebug.Verify(message.SettingChanged != null))
				GameSettingsHandleInternal.ApplyChanges(message.SettingChanged);

			return true;
		}
	}
}
