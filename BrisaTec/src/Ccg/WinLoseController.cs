/*
 * Runs the end-of-match screen for a card game: it shows the win, lose or tie banner, shows
 * rewards and then the set of follow-up buttons that fits the match type. WinLose starts the
 * sequence by picking the result, setting the GameEnd modal state and calling show, which stamps
 * showTimestamp. If results are already in, or none are expected, OnGameResultsReceived runs at
 * once; otherwise FailsafeExit waits, and rewards are shown only if they arrive before it gives
 * up. Both paths end in ShowButtonPanel, which builds the buttons. Every button that leaves the
 * match goes through end, which fades out before running its action.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using BrisaTec.Util;
using Caldavo;

namespace BrisaTec.Ccg
{
	public class WinLoseController : MonoBehaviour
	{
		/// <summary>
		/// Outcome from the front player's point of view; it drives the banner text, the animator
		/// triggers and which buttons are offered.
		/// </summary>
		enum Type
		{
			Tie,
			Lose,
			Win
		};

		public TMPro.TextMeshProUGUI Text = null;
		public LerpToggleTypogenic TapToContinueText = null;
		public LerpToggleBase LerpToggleButtonPanel = null;
		public LerpToggleBase LerpToggleButtonBackground = null;
		public ProxyButton ButtonLeft = null;
		public ProxyButton ButtonRight = null;
		public ProxyButton ButtonCenter = null;
		public ProxyButton HideButton = null;
		public ProxyButton GoodGameButton = null;
		public Transform StartTarget = null;
		public Transform EndTarget = null;
		public float RewardsDelay = 3.0f;
		public float Delay = 1.5f;
		public float FailsafeDelay = 15.0f;
		public Animator Animator = null;
		public SocialNotification SocialNotification = null;

		/// <summary>
		/// Set by WinLose before show runs, because getText, getAnimation and the button builders
		/// all read it.
		/// </summary>
		private Type type = Type.Win;
		/// <summary>
		/// Time.time when the banner appeared; ShowRewardsDelayed measures RewardsDelay from this
		/// moment rather than from when the results arrived.
		/// </summary>
		private float showTimestamp = 0.0f;
		/// <summary>
		/// True once ShowRewardsDelayed finds a reward list that is not empty;
		/// ShowTapToContinueDelayed then clears the GameEnd modal right away.
		/// </summary>
		private bool hadRewards = false;
		/// <summary>
		/// Set when FailsafeExit has already shown the buttons without rewards, so results that
		/// arrive late don't start the rewards sequence.
		/// </summary>
		private bool failsafe = false;
		private ProxyButton playAgainButton;
		private Coroutine showRewardsCoroutine;
		private Coroutine failsafeCoroutine;

		/// <summary>
		/// Maps the outcome to the animator trigger fired in show; anything other than Tie or Lose
		/// falls back to "win".
		/// </summary>
		string getAnimation()
		{
			switch (type)
			{
				case Type.Tie: return "draw";
				case Type.Lose: return "lose";
				case Type.Win: default: return "win";
			}
		}

		/// <summary>
		/// Name of the click-off clip whose length hideGraphic looks up; only a loss uses a
		/// separate clip.
		/// </summary>
		string getClickOffAnimation()
		{
			switch (type)
			{
				case Type.Tie: return "ClickOff";
				case Type.Lose: return "ClickOffLose";
				case Type.Win: default: return "ClickOff";
			}
		}

		/// <summary>
		/// Builds the banner text. In a four-player game both members of the team are named: the
		/// back player and ally when the front side lost, the front player and ally when it won. A
		/// live two-player game shows "You Win" or "You Lose". Otherwise the winner is named by
		/// seat, so on a loss the back player is the one named. If a needed player is missing the
		/// banner is empty.
		/// </summary>
		string getText()
		{
			switch (type)
			{
				case Type.Tie:      return Localization.Get("Tie");
				case Type.Lose:
                    if (GameController.Instance.IsFourPlayer)
                    {
                        Player losingPlayer = GameController.Instance.BackPlayer;
                        Player otherLosingPlayer = losingPlayer != null ? GameController.Instance.GetAlliedPlayer(losingPlayer.Index) : null;
                        XDebug.Verify(losingPlayer != null && otherLosingPlayer != null);
                        return losingPlayer != null && otherLosingPlayer != null ? Localization.GetFormatted("2PlayerWins", losingPlayer.Name, otherLosingPlayer.Name) : "";
                    }
                    else if (GameController.Instance.IsLive) return Localization.Get("You Lose");
                    else
					{
						Player losingPlayer = GameController.Instance.BackPlayer;
						XDebug.Verify (losingPlayer != null);
						return losingPlayer != null ? Localization.GetFormatted ("PlayerWins", losingPlayer.Name) : "";
					}
				case Type.Win:      
				default:
                    if (GameController.Instance.IsFourPlayer)
                    {
                        Player winningPlayer = GameController.Instance.FrontPlayer;
                        Player otherWinningPlayer = winningPlayer != null ? GameController.Instance.GetAlliedPlayer(winningPlayer.Index) : null;
                        XDebug.Verify(winningPlayer != null && otherWinningPlayer != null);
                        return winningPlayer != null && otherWinningPlayer != null ? Localization.GetFormatted("2PlayerWins", winningPlayer.Name, otherWinningPlayer.Name) : "";
                    }
                    else if (GameController.Instance.IsLive) return Localization.Get("You Win");
                    else
					{
						if (!XDebug.Verify (GameController.Instance.FrontPlayer != null))
							return "";
						return Localization.GetFormatted("PlayerWins", GameController.Instance.FrontPlayer.Name);
					}
			}
		}

		/// <summary>
		/// Entry point when the match ends. A negative winnerIndex, or an index that resolves to no
		/// player, counts as a tie. When the winner is hostile to the front player the result is
		/// Lose, otherwise Win, so the front player or an ally winning both count as Win. For
		/// example, with winner index 2 hostile to the front player, type becomes Lose and the
		/// returned text is "Game End: &lt;name&gt; wins." The returned string is plain English and
		/// never localized.
		/// </summary>
		public string WinLose(int winnerIndex)
		{
            SocialNotification.Initialize();

			// Hints are turned off before the screen appears so they don't sit on top of the
			// end-game UI.
			GameController.Instance.DisableHints();

			gameObject.SetActive(true);

			string msg;

            Player winner = null;
			if (winnerIndex >= 0)
			{
	            winner = GameController.GetPlayer(winnerIndex);
                XDebug.Verify(winner != null);
            }


            if (winner == null)
            {
                msg = "Game End: Tie";
                type = Type.Tie;
            }
			else
			{
                msg = "Game End: " + winner.Name + " wins.";

                if (GameController.Instance.GetRelation(GameController.Instance.FrontPlayerIdx, winnerIndex).IsRelationHostile())
				{
		            type = Type.Lose;
				}
				else
				{
		            type = Type.Win;
				}

			}

            CardTooltipController.HideAll();
			// The GameEnd modal state must be set before show and before OnGameResultsReceived,
			// which returns early unless this state is active.
			ModalStates.Instance.Set(ModalState.GameEnd);

			show();

            // If the game results have already arrived or are not expected to arrive, OnGameResultsReceived is called right away to show the rewards.
            // Otherwise wait for the results to arrive. Show the buttons if the results don't arrive within a reasonable amount of time.
            if (GameController.Instance.ReceivedGameResults || GameController.Instance.DontExpectResults)
                OnGameResultsReceived();
            else
                failsafeCoroutine = StartCoroutine(FailsafeExit());

			// return the win or lose string in english
            return (msg);
		}

        /// <summary>
        /// Called from outside when game results arrive, and from WinLose when they are already in.
        /// It does nothing if the end screen is not up or if the failsafe has already shown the
        /// buttons.
        /// </summary>
        public void OnGameResultsReceived()
        {
            if (!ModalStates.Instance.IsActive(ModalState.GameEnd))
                return;

            if (!failsafe)
                showRewardsCoroutine = StartCoroutine(ShowRewardsDelayed());
        }

		/// <summary>
		/// Waits FailsafeDelay seconds and then shows the buttons without rewards, but only if
		/// results still have not arrived; if they came in time it does nothing.
		/// </summary>
		private IEnumerator FailsafeExit()
		{
            yield return new WaitForSeconds(FailsafeDelay);
            if (!GameController.Instance.ReceivedGameResults)
            {
                failsafe        = true;
                StartCoroutine(ShowButtonPanel());
            }
        }

		/// <summary>
		/// The wait is counted from showTimestamp, so rewards appear RewardsDelay seconds after the
		/// banner whatever time results arrive. With show at t=100, RewardsDelay 3 and results at
		/// t=101.2, it waits 1.8 s. If results arrive after t=103 the wait is zero or negative and
		/// the rewards go on as soon as the coroutine resumes.
		/// </summary>
		private IEnumerator ShowRewardsDelayed()
        {
			yield return new WaitForSeconds(showTimestamp + RewardsDelay - Time.time);
            if (Text != null)
            {
                Text.gameObject.SetActive(false);
            }

            // A null reward list is still passed to RewardsController, so OnRewardsShown and the
            // button panel run even when there is nothing to show.
            Rewards rewards = GameController.Instance.GetRewards();
            XDebug.Log("ShowRewardsDelayed: {0}", rewards == null ? "null" : rewards.Count.ToString());
            hadRewards = rewards != null && !rewards.Empty;
            if (hadRewards)
            {
                if (XDebug.Verify(Animator != null))
                {
                    Animator.SetTrigger("clickRewards");
                }
            }
            RewardsController.InstantiateAndShow(null, rewards, OnRewardsShown);
        }

        /// <summary>
        /// Callback from RewardsController. It hides the rewards, moves the animator past the
        /// rewards state and then starts the button panel.
        /// </summary>
        private void OnRewardsShown()
        {
            if (RewardsController.Instance != null)
            {
                RewardsController.Instance.Hide();
            }

            if (XDebug.Verify(Animator != null))
            {
                Animator.SetTrigger("rewardsComplete");
            }
            StartCoroutine(ShowButtonPanel());
        }

        /// <summary>
        /// After Delay it fades in the tap-to-continue text from zero, makes a click on the GameEnd
        /// modal end the game through exitGame, and clears the modal at once if rewards were shown.
        /// </summary>
        private IEnumerator ShowTapToContinueDelayed()
		{
			yield return new WaitForSeconds(Delay);

			if (XDebug.Verify(TapToContinueText != null))
			{
                TapToContinueText.gameObject.SetActive(true);
                TapToContinueText.Initialize();
				TapToContinueText.ConversionProportion = 0.0f;
				TapToContinueText.IsOn = true;
			}

			ModalStates.Instance.SetEndFunction(ModalState.GameEnd, exitGame);
			ModalStates.Instance.EnableClickToClear(ModalState.GameEnd);

            if (hadRewards)
            {
                ModalStates.Instance.Clear(ModalState.GameEnd);
            }
        }

        /// <summary>
        /// A null key hides the button; any other key, even an empty one, shows it with that text
        /// and click action. The text is passed as it is, so the button's own localization setting
        /// decides how it is shown.
        /// </summary>
        private static void initButton(ProxyButton proxyButton, string key, UnityAction action = null)
        {
			if (XDebug.Verify(proxyButton != null))
			{
                if (key != null)
				{
                    proxyButton.gameObject.SetActive(true);
                    proxyButton.Text = key;
                    proxyButton.Instance.SetClickAction(action);
                }
                else
				{
					proxyButton.gameObject.SetActive(false);
				}
			}
		}

        /// <summary>
        /// Same as initButton, except localization is switched off first, so the text must already
        /// be localized.
        /// </summary>
        private static void initButtonLocalized(ProxyButton proxyButton, string text, UnityAction action = null)
        {
            if (XDebug.Verify(proxyButton != null))
            {
                if (text != null)
                {
                    proxyButton.gameObject.SetActive(true);
                    proxyButton.LocalizeText = false;
                    proxyButton.Text = text;
                    proxyButton.Instance.SetClickAction(action);
                }
                else
                {
                    proxyButton.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The coin-limit warning runs first, and the next mission only starts if the player
        /// chooses to go on. The chapter comes from the current scene's IntValue, or 0 when there
        /// is no current scene.
        /// </summary>
        private void nextStoryMission(GUID nextMission)
		{
            StoryPanel.ShowCoinLimitWarningIfNeeded(nextMission, SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
                         {
                       if (continueAnyway)
                       {
			               int chapter = ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0;
			               end(() => ClientController.Instance.BeginStoryMission(nextMission, chapter));
                       }
                   });
		}

		/// <summary>
		/// When no mission data is found it retries with GUID.Invalid, leaving that case to
		/// RetryStoryMission.
		/// </summary>
		private void retryStoryMission()
		{
            var currentMission = getCurrentMissionData();
            var missionGuid = currentMission?.Guid ?? GUID.Invalid;
			int chapter = ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0;
			end(() => ClientController.Instance.RetryStoryMission(missionGuid, chapter));
		}

		private void anotherBrawl()
		{
            BrawlPanel.ShowCoinLimitWarningIfNeeded(SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
                        {
                      if (continueAnyway)
                      { end(() => ClientController.Instance.BeginSinglePlayerBrawl()); }
                  });
		}

		private void anotherPractice()
		{
            DeckManager.ShowCoinLimitWarningIfNeeded(SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
                        {
                      if (continueAnyway)
                      { end(() => ClientController.Instance.BeginSinglePlayerPractice(ClientController.Instance.PracticeDeckId)); }
                  });
		}

		/// <summary>
		/// Unlike most actions this skips end and its fade, and calls EndCombat directly before
		/// queuing bout 0.
		/// </summary>
		private void requeueArena()
		{
			ClientController.Instance.EndCombat();
			ClientController.Instance.BeginArenaBout(0);
		}

		/// <summary>
		/// Ends combat and rejoins matchmaking with the same match type and deck, but only after
		/// the coin-limit warning lets the player go on; declining leaves the screen as it is.
		/// </summary>
		private void requeueVersus(MatchType matchType, DBID deckId)
        {
            RankedPanel.ShowCoinLimitWarningIfNeeded(matchType, SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
                    {
                              if (continueAnyway)
                              {
                                 ClientController.Instance.EndCombat();
                                 ClientController.Instance.JoinMatchmakingQueue(matchType, 0, null, deckId);
                              }
                          });
        }

		/// <summary>
		/// Leaves without the fade-out that end performs.
		/// </summary>
		private void exitToMainMenu()
		{
			ClientController.Instance.EndCombat();
			GameController.Instance.ExitGame();
		}

		/// <summary>
		/// False when the game is not valid or has no mission GUID; otherwise it asks Puzzle
		/// whether anything follows the current puzzle.
		/// </summary>
		private bool hasNextPuzzle
		{
			get
			{
				if (!GameController.IsGameValid)
					return false;

				GUID puzzleGuid = GameController.Instance.SGame.GameSetup.MissionGuid;
				if (!XDebug.Verify(puzzleGuid != GUID.Invalid))
					return false;

				return Puzzle.HasNextPuzzle(puzzleGuid);
			}
		}

		/// <summary>
		/// If the game or puzzle GUID can't be read it leaves to the main menu; the GUID is
		/// captured before the fade because the action runs after combat has ended.
		/// </summary>
		private void retryPuzzle()
		{
			if (!XDebug.Verify(GameController.IsGameValid))
			{
				end(exitGame);
				return;
			}

			GUID puzzleGuid = GameController.Instance.SGame.GameSetup.MissionGuid;
			if (!XDebug.Verify(puzzleGuid != GUID.Invalid))
			{
				end(exitGame);
				return;
			}

			end(() =>
			{
				ClientController.Instance.BeginPuzzleGame(puzzleGuid);
			});
		}

		/// <summary>
		/// The next puzzle's GUID is found before the coin-limit warning; an invalid result sends
		/// the player to the main menu.
		/// </summary>
		private void nextPuzzle()
		{
			if (!XDebug.Verify(GameController.IsGameValid))
			{
				end(exitGame);
				return;
			}

			GUID puzzleGuid = Puzzle.GetNextPuzzle(GameController.Instance.SGame.GameSetup.MissionGuid);
			if (!XDebug.Verify(puzzleGuid != GUID.Invalid))
			{
				end(exitGame);
				return;
			}

            PuzzlePanel.ShowCoinLimitWarningIfNeeded(puzzleGuid, SceneSingleton<OverlayCamera>.Instance?.Canvas?.transform, (bool continueAnyway) =>
                        {
                              if (continueAnyway)
                              {
                                    end(() => ClientController.Instance.BeginPuzzleGame(puzzleGuid));
                              }
                          });
		}

		/// <summary>
		/// The next-bout button for trials only leaves to the main menu; nothing here starts the
		/// next trial bout.
		/// </summary>
		private void nextTrial()
		{
			end(exitGame);
		}

		/// <summary>
		/// After the fade it asks for the next gauntlet bout; on success the combat scene is
		/// loaded, and on failure it ends combat and leaves the game.
		/// </summary>
		private void nextGauntletBout()
		{
			end(() =>
				{
					ClientController.Instance.BeginGauntletBout((bool success) =>
						{
							if (success)
							{
								ClientController.Instance.LoadCombatScene("Gauntlet");
							}
							else
							{
								ClientController.Instance.EndCombat();
								GameController.Instance.ExitGame();
							}
						});
				});				
		}

		/// <summary>
		/// Returns null when there is no game, no setup or no mission GUID, so callers must handle
		/// a null mission.
		/// </summary>
		private MissionData getCurrentMissionData()
		{
			if (!XDebug.Verify(GameController.Instance.SGame != null))
				return null;

			var gameSetup = GameController.Instance.SGame.GameSetup;
			if (!XDebug.Verify(gameSetup != null))
				return null;

			if (!XDebug.Verify(gameSetup.MissionGuid != GUID.Invalid))
				return null;

			return MTSingleton<WorldDatabase>.Instance.GetMission(gameSetup.MissionGuid);
		}

		/// <summary>
		/// Hides the panel and graphic, fades out for one second, then plays the outro story
		/// sequence. When the sequence ends, or when there is no story controller,
		/// onStorySequenceOutroEnd brings the buttons back.
		/// </summary>
		private void showStorySequenceOutro(GUID missionGuid, StoryTriggerEvent storyTriggerEvent)
		{
			if (LerpToggleButtonPanel != null)
			{
				LerpToggleButtonPanel.IsOn = false;
			}

			if (Animator != null)
			{
				Animator.SetTrigger("clickOff");
			}

			showHideButton(false);

			fadeOut(1.0f, () =>
			{
				if (XDebug.Verify(GameController.Instance.StoryController != null))
				{
					GameController.Instance.StoryController.Show(missionGuid, storyTriggerEvent, () => onStorySequenceOutroEnd());
				}
				else
				{
					onStorySequenceOutroEnd();
				}
			});
		}

		private void showHideButton(bool value)
		{
			if (XDebug.Verify(HideButton != null && HideButton.transform.parent != null))
			{
				HideButton.transform.parent.gameObject.SetActive(value);
			}
		}

		/// <summary>
		/// Shows or hides the container of the good-game button; initButton with an empty key
		/// leaves the button shown and wires it to goodGame.
		/// </summary>
		private void showGoodGameButton(bool value)
		{
			if (XDebug.Verify(GoodGameButton != null && GoodGameButton.transform.parent != null))
			{
				GoodGameButton.transform.parent.gameObject.SetActive(value);
				initButton(GoodGameButton, "", goodGame);
			}
		}

		/// <summary>
		/// Rebuilds the panel with the mission buttons after the outro, snapping the background to
		/// full so it doesn't fade in behind the panel.
		/// </summary>
		private void onStorySequenceOutroEnd()
		{
			var currentMission = getCurrentMissionData();
			initButtonPanelStoryMode(currentMission);

			if (LerpToggleButtonPanel != null && LerpToggleButtonBackground != null)
			{
				LerpToggleButtonBackground.SnapTo(1.0f);
				LerpToggleButtonPanel.IsOn = true;
			}
		}

		/// <summary>
		/// On a win within a campaign, missions in chapter 1 or earlier and episode 2 or earlier
		/// whose next mission is not yet complete offer only a centered next-mission button. For
		/// example, chapter 1 episode 2 offers only next, while chapter 1 episode 3 offers main
		/// menu and next. A win with no following mission offers only main menu, and a loss or tie
		/// offers main menu and retry.
		/// </summary>
		private void initButtonPanelStoryMode(MissionData missionData)
		{
			if (type == Type.Win)
			{
				// Win
				if (missionData != null && missionData.FollowedBy != GUID.Invalid)
				{
					// Campaign
					if (missionData.Chapter <= 1 &&
						missionData.Episode <= 2 &&
						!ClientController.Instance.MissionState.IsComplete(missionData.FollowedBy))
					{
						// Early missions auto-advance to the next mission
						initButton(ButtonCenter, "WinLose_NextMission", () => nextStoryMission(missionData.FollowedBy));
						initButton(ButtonLeft, null);
						initButton(ButtonRight, null);
					}
					else
					{
						initButton(ButtonCenter, null);
						initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
						initButton(ButtonRight, "WinLose_NextMission", () => nextStoryMission(missionData.FollowedBy));
					}
				}
				else
				{
					// Mission doesn't belong to a campaign
					initButton(ButtonCenter, "WinLose_MainMenu", exitGame);
					initButton(ButtonLeft, null);
					initButton(ButtonRight, null);
				}
			}
			else
			{
				// Lose, Tie
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton(ButtonRight, "WinLose_Retry", retryStoryMission);
			}
		}

		/// <summary>
		/// Checks first for an outro story sequence: a win uses OutroWin, while a loss or tie uses
		/// OutroLose. If one exists a single continue button plays it; otherwise the mission
		/// buttons are built at once.
		/// </summary>
		private void initButtonPanelStoryMode()
		{
			MissionData missionData = getCurrentMissionData();
			StorySequence storySequence = null;
			StoryTriggerEvent storyTriggerEvent = type == Type.Win ? StoryTriggerEvent.OutroWin : StoryTriggerEvent.OutroLose;
			if (missionData != null && missionData.Guid != GUID.Invalid)
			{
				storySequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionData.Guid, storyTriggerEvent);
			}

			if (storySequence != null)
			{
				// There is an applicable outro
				initButton(ButtonCenter, "WinLose_Continue", () => showStorySequenceOutro(missionData.Guid, storyTriggerEvent));
				initButton(ButtonLeft, null);
				initButton(ButtonRight, null);
			}
			else
			{
				// There isn't an applicable outro
				initButtonPanelStoryMode(missionData);
			}
		}

        private void initButtonPanelPractice()
        {
			initButton(ButtonCenter, null);

			initButton(ButtonLeft, "WinLose_MainMenu", exitGame);

            // hide the rematch button if the practice deck is unknown
            if (ClientController.Instance.PracticeDeckId != DBID.Invalid)
                initButton(ButtonRight, "WinLose_PlayAgain", anotherPractice);
            else
    			initButton(ButtonRight, null);
		}

		private void initButtonPanelBrawl()
		{
			initButton(ButtonCenter, null);

			initButton(ButtonLeft, "WinLose_MainMenu", exitGame);

			initButton(ButtonRight, "WinLose_PlayAgain", anotherBrawl);
		}

		/// <summary>
		/// Next-bout keys are numbered by stage until the last stage. With StageCount 3, stage 0
		/// gives "WinLose_NextBout0", stage 1 gives "WinLose_NextBout1" and stage 2 gives
		/// "WinLose_FinalBout". A loss, or a win with no next bout, shows only main menu.
		/// </summary>
		private void initButtonPanelGauntlet()
		{
			GauntletState gauntletState = ClientController.Instance.GauntletState;

			if (type == Type.Win)
			{
				if (XDebug.Verify(gauntletState != null, "WinLoseController - null gauntlet state") &&
					gauntletState.HasNextBout)
				{
					initButton(ButtonCenter, null);

					initButton(ButtonLeft, "WinLose_MainMenu", exitGame);

					string nextBoutKey = gauntletState.Stage < gauntletState.StageCount - 1 ?
						string.Format("WinLose_NextBout{0}", gauntletState.Stage) :
						"WinLose_FinalBout";
					initButton(ButtonRight, nextBoutKey, nextGauntletBout);
				}
				else
				{
                    initButtonPanelDefault();
                }
			}
			else
			{
				initButtonPanelDefault();
            }
		}

		private void initButtonPanelArena()
		{
			ArenaState arenaState = ClientController.Instance.ArenaState;

			if (type == Type.Win)
			{
				if (XDebug.Verify(arenaState != null, "WinLoseController - null arena state") &&
					arenaState.HasNextBout)
				{
					initButton(ButtonCenter, "WinLose_MainMenu", exitGame);
					initButton(ButtonLeft, null);
					// The button is deactivated before requeueing so it can't be pressed again
					// while the request runs.
					initButton(ButtonRight, "WinLose_Requeue", () =>
						{
							ProxyButton.VerifySetButtonActive(ButtonRight, false);
							requeueArena();
						});
				}
				else
				{
                    initButtonPanelDefault();
                }
			}
			else
			{
				initButtonPanelDefault();
            }
		}

		/// <summary>
		/// Matches with a valid match group offer only main menu. Otherwise the button requeues
		/// into the same kind of match, where any type other than Ranked becomes Versus, using the
		/// deck from this match.
		/// </summary>
		private void initButtonPanelVersus()
		{
			var setup = GameController.Instance.FrontPlayerSetup;

			if (setup.MatchGroupId.IsValid)
			{
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton(ButtonRight, null);
			}
			else
			{
				MatchType matchType = setup.MatchType == MatchType.Ranked ? MatchType.Ranked : MatchType.Versus;
				DBID deckId = setup.deckId;
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton(ButtonRight, "WinLose_Requeue", () =>
				{
					ProxyButton.VerifySetButtonActive(ButtonRight, false);
					requeueVersus(matchType, deckId);
				});
			}
		}

		/// <summary>
		/// Matches with a valid match group get only the centered main menu button; otherwise the
		/// player can requeue for TwoHG with the same deck.
		/// </summary>
		private void initButtonPanelTwoHG()
		{
			var setup = GameController.Instance.FrontPlayerSetup;

			if (setup.MatchGroupId.IsValid)
			{
                initButtonPanelDefault();
			}
			else
			{
				DBID deckId = setup.deckId;
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				initButton(ButtonRight, "WinLose_Requeue", () => 
				{
					ProxyButton.VerifySetButtonActive(ButtonRight, false);
					requeueVersus(MatchType.TwoHG, deckId);
				});
			}
		}

		/// <summary>
		/// A win with no next puzzle gets only main menu; a loss or tie offers retry, and a win
		/// with a next puzzle offers the next one.
		/// </summary>
		private void initButtonPanelPuzzle()
		{
			if (type == Type.Win && !hasNextPuzzle)
			{
                initButtonPanelDefault();
			}
			else
			{
				initButton(ButtonCenter, null);
				initButton(ButtonLeft, "WinLose_MainMenu", exitGame);
				if (type != Type.Win)
				{
					initButton(ButtonRight, "WinLose_Retry", retryPuzzle);
				}
				else
				{
					initButton(ButtonRight, "WinLose_Puzzle", nextPuzzle);
				}
			}
		}

		private void initButtonPanelTrials()
		{
			Trials trials = ClientController.Instance.Trials;
			if (type == Type.Win)
			{
				if (XDebug.Verify(trials != null) &&
					trials.HasNextBout)
				{
					initButton(ButtonCenter, null);

					initButton(ButtonLeft, "WinLose_MainMenu", exitGame);

					string nextBoutKey = !trials.IsFinalBout ?
						string.Format("WinLose_NextBout{0}", trials.Stage) :
						"WinLose_FinalBout";
					initButton(ButtonRight, nextBoutKey, nextTrial);
				}
				else
				{
                    initButtonPanelDefault();
                }
			}
			else
			{
                initButtonPanelDefault();
            }
		}

		private void initButtonPanelDefault()
		{
			initButton(ButtonCenter, "WinLose_MainMenu", exitGame);
			initButton(ButtonLeft, null);
			initButton(ButtonRight, null);
		}

		/// <summary>
		/// Waits Delay and then, if every reference it needs is set, picks buttons by match type.
		/// Games that are not live always get the default panel. If the panel is already on, as in
		/// live games against humans, the background lerps in; otherwise it snaps to full before
		/// the panel turns on.
		/// </summary>
		private IEnumerator ShowButtonPanel()
		{
			yield return new WaitForSeconds(Delay);

			if (XDebug.Verify(
				GameController.IsInstantiated &&
				LerpToggleButtonPanel != null &&
				ButtonLeft != null &&
				ButtonRight != null &&
				ButtonCenter != null))
			{
				bool button_show = true;

				if (GameController.Instance.IsLive)
				{
					switch (GameController.Instance.MatchType)
					{
						case MatchType.Story: initButtonPanelStoryMode(); break;
						case MatchType.Practice: initButtonPanelPractice(); break;
						case MatchType.Brawl: initButtonPanelBrawl(); break;
						case MatchType.Gauntlet: initButtonPanelGauntlet(); break;
						case MatchType.Arena: initButtonPanelArena(); break;
						case MatchType.Versus: initButtonPanelVersus(); break;
						case MatchType.Ranked: XDebug.LogWarning("Ranked games should have a match type of versus!"); initButtonPanelVersus(); break;
						case MatchType.Demo: initButtonPanelDefault(); break;
						case MatchType.TwoHG: initButtonPanelTwoHG(); break;
						case MatchType.Puzzle: initButtonPanelPuzzle(); break;
						case MatchType.Trials: initButtonPanelTrials(); break;

						default:
							XDebug.LogError("Unhandled match type.");
							initButtonPanelDefault(); break;
					}
				}
				else
				{
					initButtonPanelDefault();
				}

				if (XDebug.Verify(HideButton != null))
				{
					showHideButton(button_show);
					if (button_show)
					{
						initButton(HideButton, "", hideWinLose);
					}
				}

				if (XDebug.Verify(LerpToggleButtonBackground != null))
				{
					if (LerpToggleButtonPanel.IsOn)
					{
						LerpToggleButtonBackground.IsOn = true;
					}
					else
					{
						LerpToggleButtonBackground.SnapTo(1.0f);
					}
				}
				
				LerpToggleButtonPanel.IsOn = true;
			}
		}

		/// <summary>
		/// Hides the end screen so the board can be seen: the modal is suppressed, the click-off
		/// animation plays and the hands come back. A game-over instruction with no time limit
		/// replaces the banner.
		/// </summary>
		private void hideWinLose()
		{
			ModalStates.Instance.Suppress(ModalState.GameEnd);
			showHideButton(false);
			hideGraphic();
			setHandsVisible(true);
			// float.MaxValue keeps the instruction up until something else replaces it.
			GameController.Instance.DisplayInstruction(Localization.Get("WinLose_GameOver"), float.MaxValue);
		}

        /// <summary>
        /// Works only in live games; the button is disabled before the emote is sent so it fires
        /// once.
        /// </summary>
        private void goodGame()
        {
            if (GameController.IsInstantiated && GameController.Instance.IsLive)
            {
                GoodGameButton.Interactable = false;
                int playerId = GameController.Instance.FrontPlayerIdx;
                EmoteClass emoteClass = EmoteClass.GoodGame;
                // The emote variant is a weighted index among the localized "EmoteText_GG" lines.
                int emoteId = Localization.GetWeightedIndex(string.Format("EmoteText_GG"));
                GamePerformer.Instance.Perform(new EmoteEvent(playerId, (int)emoteClass, emoteId), true);
            }
        }

        /// <summary>
        /// Sends a play-again emote for the front player and disables the play-again button if
        /// there is one.
        /// </summary>
        private void requestRematch()
        {
            if (GameController.IsInstantiated && GameController.Instance.IsLive)
            {
                if (playAgainButton != null)
                {
                    playAgainButton.Interactable = false;
                }
                int playerId = GameController.Instance.FrontPlayerIdx;
                EmoteClass emoteClass = EmoteClass.PlayAgain;
                int emoteId = Localization.GetWeightedIndex(string.Format("EmoteText_PlayAgain"));
                GamePerformer.Instance.Perform(new EmoteEvent(playerId, (int)emoteClass, emoteId), true);
            }
        }

        /// <summary>
        /// Stops music and combat ambience over the music fade time and blacks out the screen. The
        /// action runs after delay plus the scene fade-out time, so with a 1.0 s delay and a 0.5 s
        /// fade it runs 1.5 s later.
        /// </summary>
        private void fadeOut(float delay, System.Action action)
		{
            AudioData.Instance.MusicController.Stop(AudioData.Instance.MusicFadeOutTime);
            AudioData.Instance.GameplayCombatSceneAmbient?.Stop(Caldavo.MUtil.StopMode.all, AudioData.Instance.MusicFadeOutTime);

			ModalStates.Instance.Set(ModalState.WinLoseBlackout);
			this.DoAfterDelay(delay + GameDatabase.UiData.SceneFadeOutTime, action);
		}

		/// <summary>
		/// Shows or hides each player's mana bar, mana bubble, power display, end-turn button and
		/// hand, skipping any part that is missing.
		/// </summary>
		private void setHandsVisible(bool visible)
		{
			foreach (var player in GameController.Instance.Players)
			{
				if (XDebug.Verify(player.ManaBar != null))
				{
					player.ManaBar.Show(visible);
					if (XDebug.Verify(player.ManaBar.ManaBubble != null))
					{
						player.ManaBar.ManaBubble.gameObject.SetActive(visible);
					}
				}

				if (XDebug.Verify(player.Power != null))
				{
					player.Power.gameObject.SetActive(visible);
				}

				if (XDebug.Verify(player.endTurnButton != null))
				{
					player.endTurnButton.gameObject.SetActive(visible);
				}

				if (XDebug.Verify(player.Hand != null))
				{
					player.Hand.Show(visible);
				}
			}

		}

		/// <summary>
		/// Resets replay UI and time scale, stamps the show time and hides the hands. In live games
		/// against humans the button panel turns on at once with the good-game button; otherwise it
		/// snaps off. The banner text then animates from StartTarget to EndTarget over 0.6 s, and
		/// the animator gets the outcome trigger.
		/// </summary>
		private void show()
		{
			if (GameController.IsInstantiated)
			{
				//  Correct for Possible End Game Failure
				GameController.Instance.ReplayUi.Hide(false);
				GameController.Instance.TimeScale = 1.0f;
			}
			// Capture time so we can make the rewards show by a certain time.
			showTimestamp = Time.time;

			setHandsVisible(false);

			gameObject.SetActive(true);

			if (XDebug.Verify(
				LerpToggleButtonPanel != null &&
				LerpToggleButtonBackground != null))
			{
				LerpToggleButtonBackground.SnapTo(0.0f);

				if (GameController.Instance.IsLive && GameController.Instance.IsVsHuman)
				{
					LerpToggleButtonPanel.IsOn = true;
					showGoodGameButton(true);
				}
				else
				{
					LerpToggleButtonPanel.SnapTo(0.0f);
					showGoodGameButton(false);
				}
			}

			if (XDebug.Verify(Text != null))
			{
				Text.text = getText();

				if (StartTarget != null && EndTarget != null)
				{
					AnimPath.Animate(Text.gameObject, new AnimPath.Node[]
						{
							new AnimPath.Node(StartTarget.position, StartTarget.rotation, StartTarget.localScale, 0, default(AnimPath.FieldFlags)),
							new AnimPath.Node(EndTarget.position, EndTarget.rotation, EndTarget.localScale, 0.6f, default(AnimPath.FieldFlags))
						}, null, AnimPath.PathFlags.Default);
				}
			}

			if (Animator != null)
			{
				Animator.gameObject.SetActive(true);
				Animator.SetBool("winner", type == Type.Win);
				Animator.SetTrigger(getAnimation());
			}
		}

		private void exitGame()
		{
			end(() =>
				{
					GameController.Instance.ExitGame();
				});
		}

		/// <summary>
		/// Fires the click-off trigger and returns the length of the matching clip, or 0 when there
		/// is no animator or no clip is found.
		/// </summary>
		private float hideGraphic()
		{
			float clickOffTime = 0.0f;
			if (Animator != null)
			{
				Animator.SetTrigger("clickOff");

				string clickOffAnimation = getClickOffAnimation();

				AnimationClip clickOffClip = System.Array.Find(Animator.runtimeAnimatorController.animationClips, ii => string.Compare(ii.name, clickOffAnimation) == 0);
				if (XDebug.Verify(clickOffClip != null))
				{
					clickOffTime = clickOffClip.length;
				}
			}

			return clickOffTime;
		}

		/// <summary>
		/// Common exit for the buttons: ends combat, hides the prompt, panel and graphic, then
		/// fades for one second before running endAction. A null action ends combat but never fades
		/// out.
		/// </summary>
		private void end(System.Action endAction)
		{
            ClientController.Instance.EndCombat();

			if (TapToContinueText != null)
			{
				TapToContinueText.IsOn = false;
			}

			if (LerpToggleButtonPanel != null)
			{
				LerpToggleButtonPanel.IsOn = false;
			}

			hideGraphic();

			if (XDebug.Verify(endAction != null))
			{
				fadeOut(1.0f, endAction);
			}
		}

        /// <summary>
        /// Updates the play-again button from the rematch count. When everyone is present it shows
        /// the count, such as 1 of 2, and requests a rematch on click; otherwise it is disabled
        /// with the default key.
        /// </summary>
        public void HandlePlayAgain(int cur, int total, bool allPresent)
        {
            if (playAgainButton != null)
            {
                if (allPresent)
                {
                    initButtonLocalized(playAgainButton, Localization.GetFormatted("WinLose_PlayAgainX", cur, total), requestRematch);
                }
                else
                {
                    playAgainButton.Interactable  = false;
                    playAgainButton.LocalizeText  = false;
                    playAgainButton.Text          = "WinLose_PlayAgain";
                }
            }
        }
	}
}
