using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	[Serializable]
	public class GamePerformer {
		/// <summary>
		/// True means visual presentation should change, false means visual presentation doesn't.
		/// </summary>
		private bool needsValidatePresentation = false;
		
		/// <summary>
		/// If the local end sends a player action to the server (as opposed to the server simulating an AI
		/// player), then it sends the index of the effect invocation from which the action originates, i.e.
		/// the base id minus the invocation id. The client passes this in to ApplyAction so that ActivationResults
		/// that change state that the client is not authorized to see are omitted and later inserted from
		/// the server game action.
		/// </summary>
		public int EffectInvocationBase;
		
		/// <summary>
		/// This must be initialized before the first GamePerformer.Update.
		/// </summary>
		public static GamePerformer Instance { get; private set; }
		public static bool IsInstantiated {
			get {
				return Instance != null;
			}
		}

		/// <summary>
		/// Properly performing events and actions requires full access to the game inputs and
		/// prestiges queued actions to run before new ones.
		/// </summary>
		readonly PresentationQueue presentationQueue = new PresentationQueue();

		/// <summary>
		/// When presentation remains idle for some time, and it is the local player's turn,
		/// we prompt the player with an emote.
		/// </summary>
		DateTime idleTimestampBegin = DateTime.UtcNow;
		
		/// <summary>
		/// Gets the index of the last used idle emote so we don't immediately repeat it.
		/// </summary>
		int idleEmoteIndexLast = -1;

		public readonly List<ActivationResult> EffectInvocationResults = new List<ActivationResult>();

		public GamePerformer() {
			Instance = this;
		}

		public void TransmitAndRecordAction(bool isReplay, Player player, GameAction gameAction,
			uint prechecksum, uint postchecksum, SGame preSGame, SGame postSGame, int movesConsidered = 0) {
			// Actions are "transmitted" if they are sent from a client to a player or come in from
			// a player before being recorded to the game history. The GameRecorder is designed for
			// single-player games with replays on victory or defeat, so it does not transmit, only records.
			ulong token = 0uL;
			// Only live local actions in a non-client-server session are sent from here. Otherwise
			// the token stays 0 and the history entry carries it unchanged.
			if(player.IsLocal && !isReplay &&
				!GlobalSingleton<ClientController>.Instance.TrueClientServer &&
				GlobalSingleton<ClientController>.Instance.IsInGame) {
				int index = SceneSingleton<GameController>.Instance.History.GameActionCount;
				token = GlobalSingleton<ClientController>.Instance.SendGameAction(index, player.Index,
					gameAction, prechecksum, postchecksum, movesConsidered);
			}
			SceneSingleton<GameController>.Instance.History.Add(token, player.AccountId,
				gameAction, prechecksum, postchecksum, preSGame, movesConsidered);
			// One end-turn marker is added for each turn the action passed. For example, pre Turn
			// 3 and post Turn 5 add markers for turns 3 and 4. No marker is added when the turn is
			// unchanged.
			for(int i = preSGame.Turn; i < postSGame.Turn; i++) {
				SceneSingleton<GameController>.Instance.History.AddEndTurn(i);
			}
		}

		/// <summary>
		/// Validate the game action.
		/// The returned error string is the validate error, or null if the game state is valid.
		/// </summary>
		public string ValidateAction(Player player, GameAction gameAction) {
			// Validation works on outputs discarded by the caller, so only the error string
			// matters here.
			if(!XDebug.Verify(player != null)) return "null player";
			SGame sgame = SceneSingleton<GameController>.Instance.SynchedSGame;
			SGame outValidatedSGame;
			uint postchecksum;
			return GameSimulator.ValidateAction(sgame, player.Index, gameAction,
				out outValidatedSGame, out postchecksum);	// SGame.Clone is an inexpensive op
		}

		/// <summary>
		/// First validate the game action and then perform the action. Returns the error from the first
		/// failure or Success. The state-altering game action starts here. All entry points from
		/// activation and invocation and I/O are mediated through this logic.
		/// GameLocal.UI has an inline copy of this code and has to kept in sync!
		/// </summary>
		public string Perform(Player player, GameAction gameAction,
			bool isLocalAction = true, bool isLocalUIAction = true,
			uint expectedPreChecksum = 0, uint expectedPostChecksum = 0, bool isReplay = false, int movesConsidered = 0) {
			if(!XDebug.Verify(player != null)) return "Argument null: player";
			SGame preSGame = SceneSingleton<GameController>.Instance.SynchedSGame;
			SGame outValidatedSGame;
			uint postchecksum;
			string error = GameSimulator.ValidateAction(preSGame, player.Index, gameAction,
				out outValidatedSGame, out postchecksum);
			if(error != null) {
				error = string.Format("GamePerformer.Perform action {0} validate failed: {1}", gameAction, error);
				XDebug.LogWarning(error);
				return error;
			}
			SPlayer splayer = preSGame.GetPlayer(player.Index);
			needsValidatePresentation = true;
			uint prechecksum = preSGame.Checksum();
			// As with the post checksum, 0 means there is no expected value, and local actions are
			// never checked. On mismatch, the server is told unless this is a replay. The pre
			// checksum is sent, and 0 stands in for the post value.
			if(!XDebug.Verify(isLocalAction || expectedPreChecksum == 0 || prechecksum == expectedPreChecksum,
					"Prechecksum mismatch. GameId:{0}  Player:{1}  Action:{2}  PreChecksum:{3}  Expected:{4}",
					preSGame.GameId, player, gameAction, prechecksum, expectedPreChecksum)) {
				if(!SceneSingleton<GameController>.Instance.IsReplay)
					GlobalSingleton<ClientController>.Instance.Send(new GameErrorMessage_ClFe(0, preSGame.GameId,
						SceneSingleton<GameController>.Instance.History.GameActionCount, prechecksum, 0,
						GlobalSingleton<ClientController>.Instance.GameSyncCounter));
				return "Checksum mismatch";
			}
			// Perform performs server actions on clients in particular cases when the clients need to
			// update their game states. The client always receives SGameRespoonseMessage_SfCl after these
			// calls and uses its server-simulated game state to overwrapp the action game state.
			// isLocalUIAction is true in the singleplayer AI mode because the AI is server-simulated.
			if(isLocalAction == false || isReplay || !GlobalSingleton<ClientController>.Instance.TrueClientServer) {
				// The action is applied to a clone, so on any failure below SynchedSGame is left
				// untouched and no history, metrics or visual state is written.
				SGame clonedPostSGame = preSGame.Clone(false, false);
				error = GameSimulator.ApplyAction(clonedPostSGame, player.Index, gameAction, isLocalUIAction);
				if(!XDebug.Verify(error == null)) {
					error = string.Format("GamePerformer.Perform action {0} ApplyAction failed: {1}",
						gameAction, error);
					XDebug.LogError(error);
					return error;
				}
				// The validate pass and the apply pass must produce the same checksum. If they
				// differ, both states are logged so the divergence can be compared, and nothing is
				// committed.
				uint clonedPostChecksum = clonedPostSGame.Checksum();
				if(!XDebug.Verify(clonedPostChecksum == postchecksum)) {
					StringBuilder sb = new StringBuilder();
					if(outValidatedSGame != null) {
						sb.Append("Validation Game:");
						outValidatedSGame.Print(sb);
						XDebug.LogWarning(sb.ToString());
					}
					sb.Clear();
					sb.Append("Applied Game:");
					clonedPostSGame.Print(sb);
					XDebug.LogWarning(sb.ToString());
					return "Validate checksum didn't match Apply checksum";
				}
				// The expected post checksum is only enforced for remote actions. An expected
				// value of 0 means the caller supplied none and the check is skipped.
				if(!XDebug.Verify(isLocalAction || expectedPostChecksum == 0 || postchecksum == expectedPostChecksum,
						"Postchecksum mismatch. GameId:{0}  Player:{1}  Action:{2}  PreChecksum:{3}  Expected:{4}",
						preSGame.GameId, player, gameAction, postchecksum, expectedPostChecksum)) {
					GlobalSingleton<ClientController>.Instance.Send(new GameErrorMessage_ClFe(0, preSGame.GameId,
						SceneSingleton<GameController>.Instance.History.GameActionCount, prechecksum, postchecksum,
						GlobalSingleton<ClientController>.Instance.GameSyncCounter));
					return "Checksum mismatch";
				}
				XDebug.Log("GamePerformer.Perform: {0}, Index={1}, Action={2}, PreChecksum={3}, PostChecksum={4}, isLocalAction={5}, MovesConsidered={6}",
					player, SceneSingleton<GameController>.Instance.History.GameActionCount,
					gameAction, prechecksum, postchecksum, isLocalAction, movesConsidered);
				SceneSingleton<GameController>.Instance.Metrics.PerformAction(preSGame, splayer, gameAction);
				// Recording comes before SetNextGameState. The history index used for sending and
				// recording is GameActionCount, which must still count the actions before this
				// one.
				TransmitAndRecordAction(isReplay, player, gameAction, prechecksum, postchecksum,
					preSGame, clonedPostSGame, movesConsidered);
				SceneSingleton<GameController>.Instance.SetNextGameState(clonedPostSGame);
				SceneSingleton<GameController>.Instance.AddVisualHistory(player.AccountId, gameAction);
				SceneSingleton<GameController>.Instance.OnApplyAction();
				if(player.AI != null) {
					player.AI.OnPerformedAction(gameAction, clonedPostSGame);
				}
				// DontExpectResults is set only when a replay reaches game over. A live game that
				// ends sets nothing here.
				if(clonedPostSGame.IsGameOver && isReplay) {
					// Live game results (server-sent) may come in prior to the end of replay so
					// update the game presentation with this flag.
					SceneSingleton<GameController>.Instance.DontExpectResults = true;
				}
			} else if(GlobalSingleton<ClientController>.Instance.IsInGame) {
				// In client-server mode the pre and post checksums computed by validation go with
				// the action. The local state does not advance, so null here means "sent", not
				// "applied".
				int index = SceneSingleton<GameController>.Instance.History.GameActionCount;
				GlobalSingleton<ClientController>.Instance.SendGameAction(index, player.Index,
					gameAction, prechecksum, postchecksum, movesConsidered);
			}
			return null;
		}

		/// <summary>
		/// Performing game event performs logic which works directly on game state.
		/// It can be local or remote.
		/// </summary>
		public void Perform(IGameEvent gameEvent, bool isLocalEvent = true) {
			// When the game is invalid, a null event returns early. When the game is valid,
			// gameEvent is not checked for null before use.
			if(!XDebug.Verify(GameController.IsGameValid)) {
				if(!XDebug.Verify(gameEvent != null)) {
					return;
				}
			}
			// During replay, events that are not marked replay-safe are dropped and are never sent
			// to the server.
			if(!SceneSingleton<GameController>.Instance.IsLive) {
				if(!gameEvent.CanPerformDuringReplay) {
				    return;
				}
			} else if(isLocalEvent && GlobalSingleton<ClientController>.Instance.IsInGame) {
				GlobalSingleton<ClientController>.Instance.SendGameEvent(gameEvent);
			}
			// A local live event is sent before it is performed locally. Remote and replay events
			// are only performed.
			gameEvent.Perform();
		}

		/// <summary>
		/// A game error occurred during presentation game processing. If the error
		/// can be recovered, it is.
		/// </summary>
		/// <param name="token">Token of the action.</param>
		/// <param name="error">Description of the error peculiar to the error.</param>
		/// <param name="index">The game action index that identifies the error in the history.</param>
		/// <param name="player">Player index.</param>
		/// <param name="action">Action.</param>
		/// <param name="preChecksum">Pre checksum.</param>
		/// <param name="postChecksum">Post checksum.</param>
		/// <param name="gameRecord">The game state from which the error originated.</param>
		/// <param name="cindex">The game action index of the client game state, if any.</param>
		/// <param name="cgame">Client game state for cindex, if any.</param>
		public void GameError(ulong token, string error, int index, int player, GameAction action,
			uint preChecksum, uint postChecksum, GameRecord gameRecord, int cindex = -1, SGame cgame = null) {
			if(!XDebug.Verify(error != null) || !SceneSingleton<GameController>.IsInstantiated) {
				return;
			}
			// With no server record in client-server mode, the error refers to an action this
			// client sent, so only the local visuals are rolled back.
			if(gameRecord == null && GlobalSingleton<ClientController>.Instance.TrueClientServer) {
				handleClientServerGameError(token, error, index, player, action, preChecksum, postChecksum);
				return;
			}
			if(!XDebug.Verify(gameRecord != null)) {
				return;
			}
			SGame gameState = gameRecord.GameState;
			if(!XDebug.Verify(gameState != null)) {
				return;
			}
			XDebug.LogWarning(error);
			// The branches match on message prefixes, so changing the error wording on the sending
			// side silently routes an error to none of them.
			if(error.StartsWith("Prechecksum mismatch")) {
				XDebug.Log("Prechecksum mismatch (preChecksum={0:x}; postChecksum={1:x}", preChecksum, postChecksum);
				// At the first action, history has no node yet, so the live client state is
				// compared instead.
				if(index == 0 && SceneSingleton<GameController>.Instance.History.GameActionCount == 0) {
					SGame clientGameState = SceneSingleton<GameController>.Instance.SGame;
					if(XDebug.Verify(gameRecord != null && clientGameState != null)) {
						clientGameState.DebugLog("Client game state");
						gameState.DebugLog("Server game state");
					}
				} else if(XDebug.Verify(index >= 0 && SceneSingleton<GameController>.Instance.History.GameActionCount > index)) {
					GameHistory.GameActionNode node = SceneSingleton<GameController>.Instance.History.GameAction(index);
					if(XDebug.Verify(node != null && node.SGame != null && gameState != null)) {
						node.SGame.DebugLog("Client game state");
						gameState.DebugLog("Server game state");
						StringBuilder sb = new StringBuilder();
						node.SGame.Print(sb);
						ClientController.LogToServer(LogLevel.Error, "Prechecksum mismatch pregamestate gameId={0} index={1} count={2}\n==============================================================\n{3}",
							node.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
						SGame clientGameState = SceneSingleton<GameController>.Instance.SGame;
						if(XDebug.Verify(clientGameState != null)) {
							sb = new StringBuilder();
							clientGameState.Print(sb);
							ClientController.LogToServer(LogLevel.Error, "Prechecksum mismatch local client game state gameId={0}\n==============================================================\n{1}",
								clientGameState.GameId, sb.ToString());
						}
					}
				} else {
					// This is reached when the index is out of history range. The newest client
					// node is logged instead. It assumes history is non-empty.
					GameHistory.GameActionNode node = SceneSingleton<GameController>.Instance.History.GameAction(
						SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
					if(XDebug.Verify(node != null && node.SGame != null && gameState != null)) {
						node.SGame.DebugLog(string.Format("Client game state for index {0}", SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
						gameState.DebugLog(string.Format("Server game state for index {0}", index));
					}
				}
			} else if(error.StartsWith("Postchecksum mismatch.")) {
				XDebug.Log("Postchecksum mismatch (preChecksum={0:x}; postChecksum={1:x}",
					preChecksum, postChecksum);
				if(XDebug.Verify(index >= 0 && SceneSingleton<GameController>.Instance.History.GameActionCount > index)) {
					GameHistory.GameActionNode node = SceneSingleton<GameController>.Instance.History.GameAction(index);
					if(XDebug.Verify(node != null && node.SGame != null && gameState != null)) {
						node.SGame.DebugLog("Client game state");
						gameState.DebugLog("Server game state");
						StringBuilder sb = new StringBuilder();
						node.SGame.Print(sb);
						ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch pregamestate gameId={0} index={1} count={2}\n==============================================================\n{3}",
							node.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
					}
					SGame clientGameState = SceneSingleton<GameController>.Instance.SGame;
					if(XDebug.Verify(clientGameState != null)) {
						StringBuilder sb = new StringBuilder();
						clientGameState.Print(sb);
						ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch local client game state gameId={0}\n==============================================================\n{1}",
							clientGameState.GameId, sb.ToString());
					}
					// The state after the failing action is only in history if another action was
					// recorded after it.
					if(index + 1 < SceneSingleton<GameController>.Instance.History.GameActionCount) {
						node = SceneSingleton<GameController>.Instance.History.GameAction(index + 1);
						if(XDebug.Verify(node != null && node.SGame != null)) {
							StringBuilder sb = new StringBuilder();
							node.SGame.Print(sb);
							ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch postgamestate gameId={0} index={1} count={2}\n==============================================================\n{3}",
								node.SGame.GameId, index + 1, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
						}
					}
				} else {
					GameHistory.GameActionNode node = SceneSingleton<GameController>.Instance.History.GameAction(
						SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
					if(XDebug.Verify(node != null && node.SGame != null && gameState != null)) {
						node.SGame.DebugLog(string.Format("Client game state for index {0}", SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
						gameState.DebugLog(string.Format("Server game state for index {0}", index));
						StringBuilder sb = new StringBuilder();
						node.SGame.Print(sb);
						ClientController.LogToServer(LogLevel.Error, "Postchecksum mismatch gameId={0} index={1} count={2}\n==============================================================\n{3}",
							node.SGame.GameId, index, SceneSingleton<GameController>.Instance.History.GameActionCount, sb.ToString());
					}
				}
			} else if(error.StartsWith("HandleGameError")) {
				XDebug.Log("Server response to GameError from client (index={0}; preChecksum={1:x}; postChecksum={2:x}",
					index, preChecksum, postChecksum);
				// The Verify covers only index >= 0. A range miss falls through to the later
				// fallbacks without being reported.
				if(XDebug.Verify(index >= 0) && SceneSingleton<GameController>.Instance.History.GameActionCount > index) {
					GameHistory.GameActionNode node = SceneSingleton<GameController>.Instance.History.GameAction(index);
					if(XDebug.Verify(node != null && node.SGame != null && gameState != null)) {
						node.SGame.DebugLog("Client game state");
					}
				} else if(cindex == index && cgame != null) {
					cgame.DebugLog(string.Format("Client game state for index {0}", cindex));
				} else if(SceneSingleton<GameController>.Instance.History.GameActionCount > 0) {
					GameHistory.GameActionNode node = SceneSingleton<GameController>.Instance.History.GameAction(
						SceneSingleton<GameController>.Instance.History.GameActionCount - 1);
					if(XDebug.Verify(node != null && node.SGame != null && gameState != null)) {
						node.SGame.DebugLog(string.Format("Client game state for index {0}", SceneSingleton<GameController>.Instance.History.GameActionCount - 1));
					}
				} else {
					SGame clientGameState = SceneSingleton<GameController>.Instance.SGame;
					if(XDebug.Verify(gameState != null && clientGameState != null)) {
						clientGameState.DebugLog("Client game state");
					}
				}
				if(gameState != null) {
					gameState.DebugLog(string.Format("Server game state for index {0}", index));
				}
			}
		}

		/// <summary>
		/// There are three ways server handles client actions:
		/// 1. Player[MP]:Perform -> Player[RPC]:PerformAction -> GameController:EnqueuPlayerAction: Queued actions are processed
		/// only in GameController:OnTurnStart. The error mechanism from there has to call it.
		/// 2. Player[MP]:PerformNow -> Player[RPC]:PerformActionNow -> GameController:PerformActionNow: This kind of action
		/// is not presently referenced in any client code. It is called from ResumeGame presently which is unused code.
		/// It was intended to handle a seemingly unlikely case where a player responded to a bribe while an opponent was
		/// inputing an action. Errors from this source can be treated the same as errors from source 1.
		/// 3. GameController:ConsumeActionResult: Consume action results actions are always sent from the server and
		/// require immediate handling without changing game state or altering server game flow. This is the
		/// only path which requires special handling.
		/// </summary>
		/// <param name="error">Error.</param>
		/// <param name="index">Index.</param>
		/// <param name="playerIndex">Player index.</param>
		/// <param name="action">Action.</param>
		/// <param name="preChecksum">Pre checksum.</param>
		/// <param name="postChecksum">Post checksum.</param>
		public void handleClientServerGameError(ulong token, string error, int index, 
			int playerIndex, GameAction action, uint preChecksum, uint postChecksum) {
			if(!XDebug.Verify(GameController.IsGameValid)) {
				return;
			}
			Player player = GameController.GetPlayer(playerIndex);
			if(!XDebug.Verify(player != null)) {
				return;
			}
			// Cast-type actions snap back only when the card is still in hand and flagged
			// PendingCast. Burn needs only the in-hand check.
			switch(action.type) {
			case GameAction.Type.Burn:
				Card card1 = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
				if(card1 != null && card1.IsInHand) {
					card1.SnapBackToHand();
				}
				break;
			case GameAction.Type.CastArtifact:
				Card card2 = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
				if(card2 != null && card2.IsInHand && card2.PendingCast) {
					card2.SnapBackToHand();
				}
				break;
			case GameAction.Type.CastSpell:
				Card card3 = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
				if(card3 != null && card3.IsInHand && card3.PendingCast) {
					card3.SnapBackToHand();
				}
				break;
			case GameAction.Type.Summon:
				Card card4 = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
				if(card4 != null && card4.IsInHand && card4.PendingCast) {
					card4.SnapBackToHand();
				}
				break;
			case GameAction.Type.EnchantLane:
				Card card5 = SceneSingleton<GameController>.Instance.TryGetObject<Card>(action.actor.iid);
				if(card5 != null && card5.IsInHand && card5.PendingCast) {
					card5.SnapBackToHand();
				}
				break;
			case GameAction.Type.ActivateTriggeredAbility:
			case GameAction.Type.DivinationChoice:
			case GameAction.Type.ShuffleHandCardsIntoLibrary:
				// Phase state is presented again from the current client state for every player,
				// so prompts that the rejected choice consumed reappear.
				SGame game = SceneSingleton<GameController>.Instance.SGame;
				using(Presentation presentation = new Presentation("GameSimulator.ResumeGame")) {
					foreach(SPlayer splayer in game.players) {
						splayer.PresentPhaseState(game, presentation, false);
					}
				}
				break;
			case GameAction.Type.EndTurn:
				// This next line will undo the turn begin checkmark in view if it is done in GamePerformer.
				// This is here as a placeholde for the time being.
				SPlayer splayer1 = SceneSingleton<GameController>.Instance.SGame.GetPlayer(playerIndex);
				// The view's end-turn stage is reset to the stage the unchanged game state still
				// holds.
				player.EndTurnStage = splayer1.EndTurnStage;
				break;
			case GameAction.Type.Attack:
			case GameAction.Type.ActivateAbility:
			case GameAction.Type.Move:
			case GameAction.Type.SwapMove:
				// The invoking entity did what it was suppose to. The effect invoking entity invoked
				// a different action in OnDoItYourSelf.
				break;
			// Action types not listed here get no visual recovery.
			default:
				XDebug.LogError("Unhandled game error action type: {0}", action.type);
				break;
			}
		}
						
		public bool PresentationQueueEmpty {
			get {
				return presentationQueue.Empty;
			}
		}
		
		/// <summary>
		/// When all of the creatures are idling, the game can proceed along.
		/// </summary>
		bool allIsIdle() {
			// A missing controller or missing teams counts as idle, so the loop is never blocked
			// by an unbuilt view.
			if(XDebug.Verify(SceneSingleton<GameController>.Instance != null)) {
				if(XDebug.Verify(SceneSingleton<GameController>.Instance.Teams != null)) {
					foreach(Team t in SceneSingleton<GameController>.Instance.Teams) {
						foreach(Creature creature in t.Lanes.Creatures) {
							if(!creature.IdleInPlay) {
								return false;
							}
						}
					}
				}
			}
			// It is not really an error if if teams are not set yes because that is just a view.
			return true;
		}

		/// <summary>
		/// This is the main game loop, responsible for processing game events and performing game actions.
		/// </summary>
		public void Update() {
			// Updating the presentQueue performs all of the pre-scheduled events and
			// validates that all actions in the onscreen game are completed before
			// the game progresses to the next action.
			presentationQueue.Update();
			// This is computed once per frame and shared by the presentation check and the idle
			// emote check.
			bool allIsIdle = this.allIsIdle();
			// Validation waits until creatures are idle and the queue is drained, so mid-animation
			// views are not compared with the finished state. Finishing also restarts the idle
			// emote timer.
			if(allIsIdle && needsValidatePresentation && presentationQueue.Empty) {
				// All of the conditions are checked for each action and updated so all
				// presentation buttons are in their proper state at the end of an action.
				SceneSingleton<GameController>.Instance.CurrentInViewPlayer.Hand.UpdateCastableHighlights();
				validatePresentation();
				needsValidatePresentation = false;
				idleTimestampBegin = DateTime.UtcNow;
			}
			// The recorder is driven only when the game is not live.
			if(!GameRecorder.IsLive) {
				GameRecorder.Instance.Update();
			}
			SceneSingleton<GameController>.Instance.ProcessDestroyQueue();
			
			if(GameController.IsGameValid && SceneSingleton<GameController>.Instance.IsLive) {
				Player player = SceneSingleton<GameController>.Instance?.LocalPlayer;
				if(XDebug.Verify(player != null)) {
					int localPlayerIndex = player.Index;
					// The timer restarts after each emote and after each validation, so an emote
					// fires at most once per timeout period.
					if(allIsIdle && presentationQueue.Empty &&
						SceneSingleton<GameController>.Instance.IsPlayersTurn(localPlayerIndex) &&
						!SceneSingleton<GameController>.Instance.IsTurnTimerPaused() &&
						SceneSingleton<GameController>.Instance.SGame.IsGameOn &&
						DateTime.UtcNow > idleTimestampBegin + GlobalSingleton<GameDatabase>.Instance.uiData.IdleEmoteTimeout) {
						// The last emote index is excluded so the same line is not repeated. A
						// negative result means no choice was available, and the timer is left
						// alone so the check is retried.
						int idleEmoteIndex = Localization.GetWeightedIndexExcludingIndexes("EmoteText_Thinking", new[] { idleEmoteIndexLast });
						if(XDebug.Verify(idleEmoteIndex >= 0)) {
							idleTimestampBegin = DateTime.UtcNow;
							idleEmoteIndexLast = idleEmoteIndex;
							// This is sent as a local event, so in a live game it also goes to the
							// server.
							Perform(new EmoteEvent(localPlayerIndex, (int)EmoteClass.Thinking, idleEmoteIndex), true);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// This is called when a new game is started or the game is replayed.
		/// </summary>
		public static void ResetEffectInvocationBase(SGame sgame = null) {
			if(GamePerformer.IsInstantiated) {
				GamePerformer instance = GamePerformer.Instance;
				// With no game given, the base is reset to 0. The stored results are always
				// cleared, so stale results never carry into the next game.
				instance.EffectInvocationBase = sgame != null ? sgame.EffectInvocationId : 0;
				instance.EffectInvocationResults.Clear();
			}
		}

		/// <summary>
		/// This is static and set once. It is never cleared here, so after the first mismatch no
		/// later game in this process is validated.
		/// </summary>
		static bool s_presentationMismatch = false;

		/// <summary>
		/// Called when actions have been idle for long enough. Fails to complete when checksums
		/// are subject to remote processing effects.
		/// </summary>
		private void validatePresentation() {
			if(s_presentationMismatch) {
				// If the presentation becomes mismatched from the game state, there's nothing useful in checking even one time.
				return;
			}
			SGame sgame = SceneSingleton<GameController>.Instance.SynchedSGame;
			// Checking both directions catches view entities missing from the state and state
			// entities missing from the view. One mismatch does not stop the loop, so every
			// mismatch in this pass is still logged.
			foreach(IEntity e in SceneSingleton<GameController>.Instance.Entities) {
				// Entities pending destruction don't matter because they are causing additional irrelevant
				// presentation activity which players don't care about.
				if(!SceneSingleton<GameController>.Instance.PendingDestruction.Contains(e.Iid)) {
					ISEntity se = sgame.GetEntity(e.Iid);
					if(!XDebug.Verify(se != null && se.Iid == e.Iid && se.ActionTargetType == e.ActionTargetType,
						"SEntity lookup mismatch (Presentation:{0}  SGame:{1}",
						e.Desc, se == null ? "null" : se.Desc)) {
						s_presentationMismatch = true;
					}
				}
			}
			foreach(KeyValuePair<IID, SEntity> iidToSEntity in sgame.Entities) {
				// Entities pending destruction don't matter because they are causing additional irrelevant
				// presentation activity which players don't care about.
				ISEntity se = (ISEntity) iidToSEntity.Value;
				if(!SceneSingleton<GameController>.Instance.PendingDestruction.Contains(se.Iid)) {
					IEntity e = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(iidToSEntity.Key)?.IEntity;
					if(!XDebug.Verify(e != null && se.Iid == e.Iid && se.ActionTargetType == e.ActionTargetType,
						"Entity lookup mismatch (IID:{0}  SGame:{1}  Presentation:{2}",
						iidToSEntity.Key, se.Desc, e == null ? "null" : e.Desc)) {
						s_presentationMismatch = true;
					}
				}
			}
			// Players and teams also validate their own fields against the state, beyond identity.
			foreach(SPlayer splayer in sgame.players) {
				Player p = GameController.GetPlayer(splayer.Index);
				if(XDebug.Verify(p != null)) {
					if(p.Validate(splayer) == false) {
						s_presentationMismatch = true;	
					}
				}
			}
			foreach(STeam steam in sgame.teams) {
				Team t = GameController.GetTeam(steam.TeamIndex);
				if(XDebug.Verify(t != null)) {
					if(t.Validate(steam) == false) {
						s_presentationMismatch = true;	
					}
				}
			}
		}
	}
}
