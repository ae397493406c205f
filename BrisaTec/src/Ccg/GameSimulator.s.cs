/*
 * Sets up, starts, resumes and advances a card game held in an SGame, and routes player actions to
 * per-type handlers. SetupGame builds teams and players for a new game, prepares the session
 * script and queues presentation callbacks that initialize the view-side players, teams and lanes.
 * BeginGame then starts the players, deals opening hands and begins the first turn. ApplyAction
 * checks the actor, player index and game phase, sets ActingPlayer for the call, dispatches, then
 * processes the trigger queue; ValidateAction runs the same path on a clone. View work is queued
 * as presentation callbacks that later act on GameController.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public partial class GameSimulator
	{
		/// <summary>
		/// With an active presentation, per-player data is gathered into PlayerInit values and
		/// queued callbacks initialize GameController's players, card tracker and team lanes.
		/// Without one, it only reseeds the card tracker, and only when sgame.IsPopulateOnReload is
		/// set. Values read into locals here (current player, game setup, lane start IID and count)
		/// are what the queued lambdas use when they run.
		/// </summary>
		static void initPlayersAndTeams(SGame sgame, DBID localController, Presentation presentation, bool resume)
		{
			if (presentation.IsActive)
			{
				// Read now so the callback can make this player the in-view player once the view
				// players exist.
				int currentPlayer = sgame.CurrentPlayerIdx;
				var gameSetup = sgame.GameSetup;
				var playerInit = new PlayerInit[sgame.players.Count];
				for (int i = 0; i < sgame.players.Count; ++i)
				{
					playerInit[i] = new PlayerInit(i, sgame.GetPlayer(i), localController);
					presentation.Block(playerInit[i].iid);
				}
				presentation.Sequence(IID.Invalid, 0, () =>
				{
					foreach (var pi in playerInit)
					{
						var player = GameController.GetPlayer(pi.playerIndex);
						player.Init(gameSetup, pi.iid, pi.playerIndex, pi.setupData, pi.isAi, pi.isLocal, pi.playerModifierSlotStartIid, pi.libraryIid, pi.graveyardIid, pi.curHealth, pi.libraryCount);
						if (pi.playerIndex == currentPlayer)
						{
							GameController.Instance.CurrentInViewPlayer = player;
						}
					}
					// On resume the tracker libraries are not seeded from the PlayerInit lists
					// here.
					if (!resume)
					{
						foreach (var pi in playerInit)
						{
							GameController.Instance.CardTracker.InitLibrary(pi.playerIndex, pi.libraryCardList, pi.deckCardList);
						}
					}
				});
				for (int i = 0; i < sgame.teams.Length; ++i)
				{
					// A per-iteration copy is needed because a C# for-loop variable is shared by
					// all closures; capturing i would give every queued lambda the final value,
					// sgame.teams.Length, and index past the teams.
					int teamIndex = i;
					IID laneIidStart = sgame.teams[i].lanes.GetLaneEntity(0).Iid;
					int laneCount = sgame.teams[i].lanes.Count;
					presentation.Sequence(IID.Invalid, 0, () =>
					{
						// Each Verify guards the next step; when one fails, the remaining
						// initialization for that team or lane is skipped rather than throwing.
						if (XDebug.Verify(GameController.IsInstantiated && GameController.Instance.Teams != null && teamIndex < GameController.Instance.Teams.Count))
						{
							var team = GameController.Instance.Teams[teamIndex];
							if (XDebug.Verify(team != null))
							{
								team.Init(gameSetup, teamIndex, laneCount);

								if (XDebug.Verify(team.Lanes != null))
								{
									for (int l = 0; l < team.Lanes.Count; ++l)
									{
										// Lane IIDs are treated as consecutive from lane 0, so a
										// start value of 40 with three lanes gives 40, 41 and 42.
										var laneIid = new IID(laneIidStart.value + (uint)l);
										var lane = team.Lanes.Get(l);
										if (XDebug.Verify(lane != null))
										{
											// The starting occupant comes from SGame's mapping of
											// team and lane index to a player, not from the view
											// lane itself.
											int initialOccupantPlayerIndex = GameController.Instance.SGame.GetDefaultPlayerIndexFromTeamAndLaneIndex(team.TeamIndex, l);
											bool isShared = team.IsSharedLane(l);
											lane.Init(team.TeamIndex, initialOccupantPlayerIndex, l, laneIid, isShared);
										}
									}
								}
							}
						}
					});
				}
			}
			else
			{
				//populate tracker for each library on reload
				if (sgame.IsPopulateOnReload)
				{
					// The reload path seeds the tracker from each simulated library's tracker list
					// and the deck listed in that player's setup.
					for (int i = 0; i < sgame.players.Count; ++i)
					{
						SPlayer player = sgame.GetPlayer(i);
						PlayerSetup playerSetup = player.SetupData;
						List<SLibCard> trackerList = player.library.GetCardTrackerList();
						List<CardCount> deckCardList = playerSetup.deck;

						GameController.Instance.CardTracker.InitLibrary(i, trackerList, deckCardList);
					}
				}
			}
		}
		
		/// <summary>
		/// Queues the start-of-game marquee on the game entity's Marquee channel. For a new game
		/// the display time grows with the largest starting hand and is capped at 2; for example, a
		/// hand of 5 at 0.3 per draw gives 1 + 1.5 = 2.5, clipped to 2. A resumed game uses 1.
		/// </summary>
		static void presentPlayers(SGame sgame, Presentation presentation, bool newGame)
		{
			if (presentation.IsActive)
			{
				float timeBetweenDrawsInitial = GameDatabase.Instance.uiData.TimeBetweenDrawsInitial;
				const float minStartTime = 3;
				float displayTime = newGame ? XMath.Min(2, 1 + getMaxStartingHandSize(sgame) * timeBetweenDrawsInitial) : 1;
				presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, minStartTime, displayTime, () =>
				{
					GameController.Instance.DisplayStartGameMarquee(displayTime);
				});
			}
		}

		/// <summary>
		/// Clears any existing script's session triggers, then for every player initializes scripts
		/// for each daily mission and active achievement, and finally re-initializes session
		/// triggers. A ScenarioScript is created on demand and stored on the game. For daily
		/// missions this happens only when the mission data is found; for achievements it happens
		/// for any entry.
		/// </summary>
		private static void setupSessionScript(SGame sgame)
		{
			var scenarioScript = sgame.ScenarioScript;
			if (scenarioScript != null)
			{
				scenarioScript.ClearSessionTriggers();
			}

			var gameSetup = sgame.GameSetup;
			
			foreach (PlayerSetup ps in gameSetup.players)
			{
				//DailyMissions
				if (ps.DailyMissionCollection != null)
				{
					foreach (GUID g in ps.DailyMissionCollection)
					{
						DailyMissionData spec = MTSingleton<DailyMissionDatabase>.Instance.Get(g);
						XDebug.Verify(spec != null);

						if (spec != null && scenarioScript == null)
						{
							//if there's no scenario script still but we have an active daily mission, that makes one
							//doing this down here to make sure we actually have a daily mission to run this way if it needs to exist
							scenarioScript = new ScenarioScript();
							sgame.SetScenarioScript(scenarioScript);
						}

						SDailyMissionState.InitializeScript(scenarioScript, gameSetup, ps, g);
					}
				}

				//achievements
				if (ps.ActiveAchievements != null)
				{
					foreach (GUID g in ps.ActiveAchievements)
					{
						if (scenarioScript == null)
						{
							scenarioScript = new ScenarioScript();
							sgame.SetScenarioScript(scenarioScript);
						}

						AchievementSpec.InitializeScript(scenarioScript, sgame.GameSetup, ps, g);
					}
				}
			}

			// Runs only when at least one script source existed or was created, so a game with no
			// scenario, missions or achievements gets no script.
			if (scenarioScript != null)
			{
				scenarioScript.InitializeSessionTriggers();
			}
		}

		/// <summary>
		/// For a new game, installs a clone of the setup's scenario, rebuilds teams and players
		/// from GameSetup, rolls initiative and initializes the scenario. On resume those steps are
		/// skipped and the existing simulated state is kept. The session script and the view
		/// initialization run in both cases.
		/// </summary>
		public static void SetupGame(SGame sgame, DBID localController, bool resume = false)
		{
			if (!resume)
			{
				if (sgame.GameSetup.Scenario != null)
				{
					sgame.SetScenarioScript(sgame.GameSetup.Scenario.Clone());
				}

				for (int i = 0; i < sgame.teams.Length; ++i)
				{
					sgame.teams[i] = new STeam(sgame, i);
				}
				for (int i = 0; i < sgame.GameSetup.players.Count; ++i)
				{
					var playerSetup = sgame.GameSetup.players[i];
					// Each SPlayer is given index i while being appended, so sgame.players must
					// start empty for list position and player index to agree.
					var splayer = new SPlayer(sgame, i, playerSetup);
					splayer.IsAi = playerSetup.isAi;
					sgame.players.Add(splayer);
				}
				// Initiative is rolled only after all players exist, and the scenario is
				// initialized after that.
				sgame.RollInitiative();
				if (sgame.ScenarioScript != null)
				{
					sgame.ScenarioScript.Initialize();
				}
			}
			setupSessionScript(sgame);
			using (var presentation = Presentation.Build(sgame, "GameSimulator.IntroGame"))
			{
				initPlayersAndTeams(sgame, localController, presentation, resume);
			}
		}

		/// <summary>
		/// Order matters: marquee, each player's Start, triggers from starting, opening hands of
		/// StartingHandSize, merging child presentations, the BeginGame script event, then the
		/// first turn. BeginTurn is told not to draw because opening hands were just dealt.
		/// </summary>
		public static void BeginGame(SGame sgame)
		{
			using (var presentation = Presentation.Build(sgame, "GameSimulator.BeginGame"))
			{
				presentPlayers(sgame, presentation, true);

				foreach (var splayer in sgame.players)
				{
					splayer.Start(sgame, presentation);
				}
				ProcessTriggerQueue(sgame, false);
				foreach (var splayer in sgame.players)
				{
					splayer.DrawCardsFromLibrary(sgame, splayer.StartingHandSize, null, IID.Invalid, 0.5f, isInitialDraw:true);
				}
				presentation.MergeChildren();

				ScenarioScript.FireEvent(GameScriptContext.BeginGame(sgame, presentation));
			
				BeginTurn(sgame, draw:false);
				// Only this final pass and the one in ApplyAction pass true; earlier passes in
				// this file pass false.
				ProcessTriggerQueue(sgame, true);
			}
		}

		/// <summary>
		/// Returns false without changes when sgame is null or the phase is not Play or GameOver
		/// and no decision is pending. Otherwise the effect invocation base is reset and, for a
		/// presentation game, the whole view is rebuilt from current state before either the
		/// end-game flow or the begin-turn flow is replayed. Returns true whether or not a
		/// presentation ran.
		/// </summary>
		public static bool ResumeGame(SGame sgame)
		{
			if (!XDebug.Verify(sgame != null))
			{
				return false;
			}
			if (!XDebug.Verify(sgame.GamePhase == GamePhaseT.Play || sgame.IsDecisionPending || sgame.GamePhase == GamePhaseT.GameOver,
					"Unexpected game state:{0}", sgame.GamePhase))
			{
				return false;
			}
			
			GamePerformer.ResetEffectInvocationBase(sgame);

			if (sgame.IsPresentation)
			{
				using (var presentation = new Presentation("GameSimulator.ResumeGame"))
				{
					presentPlayers(sgame, presentation, false);

					//when we reset everything we also have to re introduce all the cards etc.  really this is just to get a default state going
					foreach (var player in sgame.players)
					{
						player.Present(sgame, presentation);
					}
					foreach (var team in sgame.teams)
					{
						team.Present(sgame, presentation);
					}					

					// Players and teams are presented, time is brought current, and only then does
					// each player's PostPresent run.
					presentation.UpdateTimeToCurrent(0);

					foreach (var player in sgame.players)
					{
						player.PostPresent(sgame, presentation);
					}

					if (sgame.GamePhase == GamePhaseT.GameOver)
					{
						presentation.UpdateTimeToCurrent(0);
						presentation.Sequence(Globals.GameIid, 0.1f, () =>
						{
							ModalStates.Instance.Clear(ModalState.BetweenTurns);
						});
						// FindIndex yields -1 when no player is marked as winner, and that value
						// is passed to OnEndGame as is.
						int winnerIndex = sgame.players.FindIndex(p => p.IsWinner);
						presentation.Sequence(IID.Invalid, 2, () =>
						{
							// The end-game flow is skipped when the GameEnd modal is already
							// active; when no game results have arrived, the controller is told
							// not to wait for them.
							if (!ModalStates.Instance.IsActive(ModalState.GameEnd))
							{
								if (!GameController.Instance.ReceivedGameResults)
								{
									GameController.Instance.DontExpectResults = true;
								}
								GameController.Instance.OnEndGame(winnerIndex);
							}
						});
					}
					else
					{
						GameController.Instance.OnBeginTurn();
						presentation.UpdateTimeToCurrent(0);
						presentation.Sequence(Globals.GameIid, 0.1f, () =>
						{
							ModalStates.Instance.Clear(ModalState.BetweenTurns);
							GameController.Instance.OnBeginTurnPresentation(true);
						});
						// The hard-end check runs only on the begin-turn path, not when the game
						// is already over.
						checkAndPresentHardEnd(sgame, presentation);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Maps each action type to the phases it may be applied in. Concede and Retry are always
		/// allowed; Discard and EndTurn are allowed in every phase except GameOver and None. Board
		/// and casting actions are allowed in Play and also GameOver. ForceDecision is allowed in
		/// the phases that wait on a player choice. An unlisted type fails a Verify and returns
		/// false.
		/// </summary>
		public static bool IsValidActionTypeInGamePhase(GameAction.Type actionType, GamePhaseT gamePhase)
		{
			switch (actionType)
			{
				case GameAction.Type.Attack:
				case GameAction.Type.Move:
				case GameAction.Type.SwapMove:
					return gamePhase == GamePhaseT.Play || gamePhase == GamePhaseT.GameOver;
				case GameAction.Type.Burn:
					return gamePhase == GamePhaseT.Play;
				case GameAction.Type.CastArtifact:
				case GameAction.Type.CastSpell:
				case GameAction.Type.Summon:
				case GameAction.Type.EnchantLane:
					return gamePhase == GamePhaseT.Play || gamePhase == GamePhaseT.GameOver;
				case GameAction.Type.ActivateAbility: return gamePhase == GamePhaseT.Play || gamePhase == GamePhaseT.GameOver;
				case GameAction.Type.DiscardEffect: return gamePhase == GamePhaseT.DiscardEffect;
				case GameAction.Type.Discard:
				case GameAction.Type.EndTurn: return !(gamePhase == GamePhaseT.GameOver || gamePhase == GamePhaseT.None);
				case GameAction.Type.DivinationChoice: return gamePhase == GamePhaseT.Divination || gamePhase == GamePhaseT.DivinationAndDraw;
				case GameAction.Type.ShuffleHandCardsIntoLibrary: return gamePhase == GamePhaseT.DrawCardAndShuffle;
				case GameAction.Type.ActivateTriggeredAbility: return gamePhase == GamePhaseT.ActivateTargetedAbility;
				case GameAction.Type.Pillage: return gamePhase == GamePhaseT.Pillage;
				case GameAction.Type.Concede:
				case GameAction.Type.Retry:
					return true;
				case GameAction.Type.ForceDecision:
					return gamePhase == GamePhaseT.Divination || gamePhase == GamePhaseT.DivinationAndDraw || gamePhase == GamePhaseT.DrawCardAndShuffle || gamePhase == GamePhaseT.ActivateTargetedAbility || gamePhase == GamePhaseT.Pillage || gamePhase == GamePhaseT.DiscardEffect || gamePhase == GamePhaseT.PlayCardOutOfTurn;
				case GameAction.Type.NoActionOutOfTurn:
				case GameAction.Type.CastArtifactOutOfTurn:
				case GameAction.Type.CastSpellOutOfTurn:
				case GameAction.Type.SummonOutOfTurn:
				case GameAction.Type.EnchantLaneOutOfTurn:
					return gamePhase == GamePhaseT.PlayCardOutOfTurn;
				default:
					XDebug.Verify(false, string.Format("Unhandled game action: {0}", actionType));
					break;
			}
			return false;
		}

		/// <summary>
		/// Returns null on success or an error message. The actor must have a type, and an
		/// UntypedSource actor is accepted only for ActivateTriggeredAbility. The player index must
		/// be within sgame.players and the action type valid in the current phase. The action then
		/// becomes CurrentGameAction and, for presentation games only, LastAction gets its
		/// description; otherwise LastAction is empty.
		/// </summary>
		public static string ApplyAction(SGame sgame, int player, GameAction action, bool isLocalUIAction = false, ISEntity actor = null)
		{
			if(action.actor.type == ActionTarget.Type.None)
			{
				return string.Format("ApplyAction - invalid actor");
			}
			else if(action.actor.type == ActionTarget.Type.UntypedSource && action.type != GameAction.Type.ActivateTriggeredAbility)
			{
				return string.Format("ApplyAction - invalid actor");
			}

			if (player < 0 || player >= sgame.players.Count)
			{
				return string.Format("ApplyAction - invalid player");
			}

			var splayer = sgame.GetPlayer(player);
			if (!IsValidActionTypeInGamePhase(action.type, sgame.GamePhase))
			{
				return string.Format("action {0} not allowed in game phase {1}.", action.type, sgame.GamePhase);
			}

			// The previous acting player is restored after dispatch whether or not the handler
			// failed.
			int old_player = sgame.ActingPlayer;
			sgame.ActingPlayer = splayer.Index;
			sgame.CurrentGameAction = action;
			sgame.LastAction = sgame.IsPresentation ? action.GetDesc(sgame) : "";

			string err = null;
			using (var presentation = Presentation.Build(sgame, ""))
			{
				switch (action.type)
				{
					case GameAction.Type.Burn:
						err = ApplyBurnAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.CastArtifact:
						err = ApplyCastArtifactAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.CastSpell:
						err = ApplyCastSpellAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.ActivateAbility:
						err = ApplyActivateAbilityAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.ActivateTriggeredAbility:
						err = ApplyActivateTriggeredAbilityAction(sgame, action, presentation, isLocalUIAction, actor);
						break;
					case GameAction.Type.Summon:
						err = ApplySummonAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.EnchantLane:
						err = ApplyEnchantLaneAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.Attack:
						err = ApplyAttackAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.Move:
						err = ApplyMoveAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.SwapMove:
						err = ApplySwapMoveAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.DivinationChoice:
						err = DivinationEffect.ApplyDivinationChoiceAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.ShuffleHandCardsIntoLibrary:
						err = DrawCardAndShuffleEffect.ApplyShuffleHandCardsIntoLibraryAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.Discard:
						err = ApplyDiscard(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.DiscardEffect:
						err = DiscardEffect.ApplyDiscardEffectAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.Pillage:
						err = PillageEffect.ApplyPillageAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.EndTurn:
						// EndTurn runs as a non-player action, the same -1 marker BeginTurn and
						// EndTurn set.
						sgame.ActingPlayer = -1;
						err = ApplyEndTurnAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.Concede:
						err = ApplyConcedeAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.Retry:
						err = ApplyRetryAction(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.ForceDecision:
						err = ApplyForceDecision(sgame, action, presentation, isLocalUIAction);
						break;
					case GameAction.Type.NoActionOutOfTurn:
					case GameAction.Type.CastArtifactOutOfTurn:
					case GameAction.Type.CastSpellOutOfTurn:
					case GameAction.Type.SummonOutOfTurn:
					case GameAction.Type.EnchantLaneOutOfTurn:
						err = PlayCardOutOfTurnEffect.ApplyAction(sgame, action, presentation, isLocalUIAction);
						break;
					default:
						err = string.Format("invalid game action type");
						break;
				}

				if (err == null)
				{
					// The trigger queue is processed only after a successful handler, and its
					// error, if any, becomes the result.
					err = ProcessTriggerQueue(sgame, true);
				}

				if (err == null)
				{
					// After a successful action, any dead player ends the game.
					if (!sgame.AreAllPlayersAlive())
					{
						EndGame(sgame, isLocalUIAction);
					}
				}
				else
				{
					// any action that fails validation needs to have its presentation canceled
					presentation.Cancel();
				}

				sgame.ActingPlayer = old_player;
			}
			return err;
		}

		/// <summary>
		/// Applies the action to a validation clone with IsValidateAction set, so the game state
		/// changes land on the clone; the original only has its effect invocation base reset. On
		/// any failure postchecksum is 0 and an error is returned. On success it returns null with
		/// the clone in validatedSGame and the clone's checksum.
		/// </summary>
		public static string ValidateAction(SGame sgame, int player, GameAction action, out SGame validatedSGame, out uint postchecksum)
		{
			validatedSGame = sgame.CloneForValidation();
			if(validatedSGame == null)
			{
				postchecksum = 0;
				return "ValidateAction(): Error cloning game prior to ApplyAction().";
			}
			validatedSGame.IsValidateAction = true;
			GamePerformer.ResetEffectInvocationBase(sgame); // Separate game instances need separate EffectInvocation range
			string err = ApplyAction(validatedSGame, player, action, false);
			if(err != null)
			{
				postchecksum = 0;
				return err;
			}

			// A further clone of the validated game must succeed before the checksum is taken.
			var clone = validatedSGame.Clone(true);
			if(clone == null)
			{
				postchecksum = 0;
				return "ValidateAction(): Error cloning game post ApplyAction().";
			}
			postchecksum = validatedSGame.Checksum();
			return null;
		}

		/// <summary>
		/// Copies every key and value from the action's value store into the context's store,
		/// creating it on first write; keys already in the context are overwritten.
		/// </summary>
		static void CopyActionValueStoreToContext(GameAction action, ref SActivationContext context)
		{
			foreach(var kvp in action.EnumerateValueStore())
			{
				context.GetOrCreateValueStore()[kvp.Key] = kvp.Value;
			}
		}
		
		/// <summary>
		/// Queues the turn marquee (skipped on turn 0) before checking the phase, then accepts only
		/// None, Play or EndTurn and switches to Play. Current-turn players begin the play phase
		/// before the others, then the current team before the other team. Triggers are processed
		/// after the play-phase start and again after the current team's Blight, and BeginTurn
		/// script events fire last. Returns null on success.
		/// </summary>
		public static string BeginTurn(SGame sgame, bool draw)
		{
			using (var presentation = Presentation.Build(sgame, "BeginTurn"))
			{
				if (sgame.IsPresentation)
				{
					float moveBeginTurnTimeForward = 0.25f;
					float displayTime = 2;
					presentation.UpdateTimeToCurrent(moveBeginTurnTimeForward);

					var currentPlayer = sgame.CurrentPlayerIdx;
					presentation.Sequence(Globals.GameIid, PresentationChannel.Marquee, 0, displayTime, () =>
					{
						GameController.Instance.CurrentInViewPlayer = GameController.GetPlayer(currentPlayer);
						if (sgame.turn > 0)	// no marquee for the first turn
						{
							GameController.Instance.DisplayBeginTurnMarquee(displayTime);
						}
					});
				}

				if ((sgame.GamePhase != GamePhaseT.None) && (sgame.GamePhase != GamePhaseT.Play && sgame.GamePhase != GamePhaseT.EndTurn))
				{
					return "Unexpected game phase";
				}

				sgame.GamePhase = GamePhaseT.Play;
				sgame.ActingPlayer = -1; // Non-player action

				for (int i = 0; i < sgame.players.Count; i++)
				{
					var splayer = sgame.players[i];
					if (splayer.IsCurrentTurn)
					{
						splayer.BeginPlayPhase(sgame, true, draw);
					}
				}

				for (int i = 0; i < sgame.players.Count; i++)
				{
					var splayer = sgame.players[i];
					if (!splayer.IsCurrentTurn)
					{
						splayer.BeginPlayPhase(sgame, false, draw);
					}
				}

				int currentTeam = sgame.CurrentTeam;
				sgame.teams[currentTeam].BeginPlayPhase(sgame, true);
				// Assumes exactly two teams indexed 0 and 1; with current team 1 the other is 1 -
				// 1 = 0.
				sgame.teams[1 - currentTeam].BeginPlayPhase(sgame, false);
				
				ProcessTriggerQueue(sgame, false);

				sgame.teams[currentTeam].Blight(sgame);
				
				ProcessTriggerQueue(sgame, false);

				if (sgame.IsPresentation)
				{
					GameController.Instance.OnBeginTurn();
					// The predicate leaves the game entity's Marquee and Emote channels out, so
					// the turn marquee is not cut short.
					presentation.UpdateTimeToCurrent((iid, ch) => iid != Globals.GameIid || (ch != PresentationChannel.Marquee && ch != PresentationChannel.Emote));
					presentation.Sequence(Globals.GameIid, PresentationChannel.None, 0, () =>
					{
						ModalStates.Instance.Clear(ModalState.BetweenTurns);
						GameController.Instance.OnBeginTurnPresentation(false);
					});
				}

				for (int i = 0; i < sgame.players.Count; i++)
				{
					var splayer = sgame.players[i];
					if (splayer.IsCurrentTurn)
					{
						ScenarioScript.FireEvent(GameScriptContext.BeginTurn(sgame, splayer, presentation));
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Mirrors BeginTurn's ordering for the end of the play phase: current-turn players, then
		/// the rest, then the current team, then the other. Accepts only the Play or EndTurn phase
		/// and fires EndTurn script events after the trigger queue is processed.
		/// </summary>
		public static string EndTurn(SGame sgame, Presentation presentation, bool isLocalUIAction)
		{
			if (sgame.GamePhase != GamePhaseT.Play && sgame.GamePhase != GamePhaseT.EndTurn)
			{
				return "Unexpected game phase";
			}

			if (presentation.IsActive)
			{
				presentation.DebugDesc = "ApplyEndTurnAction";
				presentation.UpdateTimeToCurrent(0);
			}

			sgame.ActingPlayer = -1;

			for (int i = 0; i < sgame.players.Count; i++)
			{
				var splayer = sgame.players[i];
				if (splayer.IsCurrentTurn)
				{
					splayer.EndPlayPhase(sgame, true);
				}
			}

			for (int i = 0; i < sgame.players.Count; i++)
			{
				var splayer = sgame.players[i];
				if (!splayer.IsCurrentTurn)
				{
					splayer.EndPlayPhase(sgame, false);
				}
			}

			int currentTeam = sgame.CurrentTeam;
			sgame.teams[currentTeam].EndPlayPhase(sgame, true);
			sgame.teams[1 - currentTeam].EndPlayPhase(sgame, false);

			ProcessTriggerQueue(sgame, false);

			for (int i = 0; i < sgame.players.Count; i++)
			{
				var splayer = sgame.players[i];
				if (splayer.IsCurrentTurn)
				{
					ScenarioScript.FireEvent(GameScriptContext.EndTurn(sgame, splayer, presentation));
				}
			}

			return null;
		}

		/// <summary>
		/// Checks run in order and the first failure returns its message: acting player on turn,
		/// burn available, card resolved, card in hand, gem type addable, card burnable, burn state
		/// Available. Only after all pass is the card burned and any soft end turn cancelled.
		/// </summary>
		private static string ApplyBurnAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			var player = GetActingPlayerAndCheckTurn(sgame, action);
			if (player == null)
			{
				return string.Format("invalid Burn action: invalid acting player");
			}

			if (!player.IsBurnActionAvailable)
			{
				return string.Format("invalid Burn action: current player may not burn");
			}

			var scard = GetTargetCard(player, action.actor, true);
			if (scard == null)
			{
				return string.Format("invalid Burn action: invalid card");
			}

			if (player.GetIndexInHand(scard) < 0)
			{
				XDebug.Log("Error: invalid Burn action: card [{0}] is not in hand. GameId={1}", scard.Name, sgame.GameId);
				return string.Format("invalid Burn action: card is not in hand");
			}

			if (!player.CanAddManaGemOfType(scard.CardData.burn))
			{
				return string.Format("invalid Burn action: cannot add mana gem of type");
			}

			if (!scard.IsBurnable)
			{
				return string.Format("invalid Burn action: unburnable");
			}

			if (scard.BurnState != BurnState.Available)
			{
				return string.Format("invalid Burn action: missing burn gem");
			}

			player.Burn(sgame, scard, presentation, isLocalUIAction);

			cancelSoftEndTurn(sgame, player, presentation);
			return null;
		}

		/// <summary>
		/// Acts only when the player had marked their turn end as Ready; that mark is reset to
		/// None, and with an active presentation the view player's ready state is cancelled too.
		/// The index is copied so the callback looks up the view player by index when it runs.
		/// </summary>
		static void cancelSoftEndTurn(SGame sgame, SPlayer splayer, Presentation presentation)
		{
			//if they were already soft ending and then did something we cancel that
			if (splayer.EndTurnStage == EndTurnStage.Ready)
			{
				splayer.EndTurnStage = EndTurnStage.None;
				if (presentation.IsActive)
				{
					int playerIndex = splayer.Index;
					presentation.Sequence(splayer.Iid, PresentationChannel.None, 0, 0, () =>
					{
						Player player = GameController.GetPlayer(playerIndex);
						if (XDebug.Verify(player != null))
						{
							bool canceled = player.CancelEndTurnReady();
							XDebug.Verify(canceled);
						}
					});
				}
			}
		}

		/// <summary>
		/// The in-turn path resolves the player through the acting-player and turn check, then
		/// shares ApplyCastArtifactCommon with the out-of-turn path.
		/// </summary>
		private static string ApplyCastArtifactAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			var player = GetActingPlayerAndCheckTurn(sgame, action);
			if (player == null)
			{
				return string.Format("invalid CastArtifact action: invalid acting player");
			}

			return ApplyCastArtifactCommon(sgame, player, action, presentation, isLocalUIAction);
		}

		/// <summary>
		/// The out-of-turn path takes the player from the caller and only rejects null before the
		/// shared casting logic runs.
		/// </summary>
		public static string ApplyCastArtifactOutOfTurn(SGame sgame, SPlayer splayer, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (splayer == null)
			{
				return string.Format("invalid CastArtifactOutOfTurn action: invalid acting player");
			}

			return ApplyCastArtifactCommon(sgame, splayer, action, presentation, isLocalUIAction);
		}
	}
}
