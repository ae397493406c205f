/*
 * Shows the episodes of one story chapter as slugs in a scroll view, lets the player step between
 * chapters, and drives a single play button. Show picks the chapter from the current scene's
 * IntValue or the first visible chapter, and then setup rebuilds everything. setup lays out the
 * slugs, selects the in-progress episode, fills in the title and synopsis, sets the play button,
 * and enables the prev/next chapter buttons. Scrolling changes the current slug through the
 * OnCurrentChanged event, which refreshes the same text and button. Starting or continuing a
 * mission first goes through ShowCoinLimitWarningIfNeeded, whose callback gets a bool that decides
 * whether to go ahead.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class StoryPanel : XBandPanel<StoryPanel>
	{
		public XTextLabel ChapterTitle;
		public XButton PrevChapterButton;
		public XButton NextChapterButton;
		public TextMeshProUGUI EpisodeTitle;
		public TextMeshProUGUI EpisodeSynopsis;
		public StorySlugScrollView StorySlugScrollView;
		public StorySlug StorySlugPrefab;
		public ProxyButton Button;

		private List<StorySlug> slugs = new List<StorySlug>();

		private int current => StorySlugScrollView.Current;
		private StorySlug currentSlug => StorySlugScrollView.CurrentSlug;
		/// <summary>
		/// Index into WorldDatabase chapters. It stays -1 until Show assigns it, and the chapter
		/// buttons change it after that.
		/// </summary>
		private int chapter = -1;

		protected override void Awake()
		{
			base.Awake();
			if (XDebug.Verify(StorySlugScrollView != null))
			{
				// AutoSelectOnScroll lets scrolling alone move the current slug, and that raises
				// onCurrentSlugChanged.
				StorySlugScrollView.AutoSelectOnScroll = true;
				StorySlugScrollView.OnCurrentChanged += onCurrentSlugChanged;
				StorySlugScrollView.AnglesY = new[] { 0f };
				StorySlugScrollView.Scales = new[] { 1f, 0.9f };
				StorySlugScrollView.OffsetsZ = new[] { 0f };
				StorySlugScrollView.ZTerm = 0;
				StorySlugScrollView.OffsetsX = new[] { 0f, 0.1f };
				StorySlugScrollView.Init(slugs);
			}
		}

		private MissionData getCurrentMissionData()
		{
			if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.Chapters != null && chapter < MTSingleton<WorldDatabase>.Instance.Chapters.Count)) return null;
			var chapterData = MTSingleton<WorldDatabase>.Instance.Chapters[chapter];
			if (!XDebug.Verify(chapterData != null && chapterData.Episodes != null && current < chapterData.Episodes.Count)) return null;
			// Here current, the scroll view's index, is used directly as an index into Episodes.
			return chapterData.Episodes[current];
		}

		void setup()
		{
			if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.Chapters != null && chapter < MTSingleton<WorldDatabase>.Instance.Chapters.Count)) return;
			var curChapter = MTSingleton<WorldDatabase>.Instance.Chapters[chapter];
			if (XDebug.Verify(ChapterTitle != null && !string.IsNullOrEmpty(curChapter.Name)))
			{
				ChapterTitle.SetKey(curChapter.Name);
			}
			StorySlugScrollView.Clear();
			// Only visible, non-dev episodes get slugs. If several are in progress, the loop keeps
			// overwriting this, so the last one wins. For example, if episodes 1 and 3 are both in
			// progress, 3 is selected. Without mission state, nothing counts as in progress or
			// complete.
			int startieshEpisode = -1;
			if (XDebug.Verify(curChapter.Episodes != null && curChapter.Episodes.Count > 0))
			{
				for (int i = 0; i < curChapter.Episodes.Count; i++)
				{
					var episode = curChapter.Episodes[i];
					if (!episode.Hide && !episode.DevOnly)
					{
						bool inprogress = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsInProgress(episode.Guid) : false;
						bool complete = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsComplete(episode.Guid) : false;
						if (inprogress)
						{
							startieshEpisode = i;
						}
						addSlug(i, episode, complete, inprogress);
					}
				}
				StorySlugScrollView.Show(true);
				if (startieshEpisode >= 0)
				{
					StorySlugScrollView.Select(startieshEpisode, false);
				}
			}
			// The play button is refreshed after Select, so it reflects the slug that was just
			// selected.
			updatePlayButton();
			if (current >= 0)
			{
				var data = getCurrentMissionData();
				if (XDebug.Verify(data != null))
				{
					updateEpisode(data);
				}
			}
			if (XDebug.Verify(PrevChapterButton != null))
			{
				// A direction has a target only if some visible chapter with episodes lies that
				// way.
				PrevChapterButton.Interactable = getPrevOrNextChapter(-1) >= 0;
				PrevChapterButton.SetClickAction(onClickPrevChapter);
			}
			if (XDebug.Verify(NextChapterButton != null))
			{
				NextChapterButton.Interactable = getPrevOrNextChapter(1) >= 0;
				NextChapterButton.SetClickAction(onClickNextChapter);
			}
		}

		void updatePlayButton()
		{
			if (XDebug.Verify(Button != null))
			{
				var slug = currentSlug;
				// There are three enabled states. Continue is shown when the saved in-progress
				// game is this slug's mission. Replay is shown for a completed slug and starts
				// that exact mission. Begin is shown otherwise. A missing or unavailable slug
				// leaves Begin disabled with no handler.
				if (slug != null && slug.Available)
				{
					var inProgressMission = ClientController.Instance.GetStoryGameInProgress();
					if (inProgressMission != null && inProgressMission.Guid == slug.MissionData.Guid)
					{
						Button.Text = "Story_Continue";
						Button.Interactable = true;
						Button.SetButtonClickHandler(continueInProgressGame);
					}
					else if (slug.Complete)
					{
						Button.Text = "Story_Replay";
						Button.Interactable = true;
						Button.SetButtonClickHandler(() => { startMission(slug.MissionData.Guid); });
					}
					else
					{
						Button.Text = "Story_Begin";
						Button.Interactable = true;
						Button.SetButtonClickHandler(nextMission);
					}
				}
				else
				{
					Button.Text = "Story_Begin";
					Button.Interactable = false;
					Button.SetButtonClickHandler(null);
				}
			}
		}

		private bool isFirstMissionInChapter()
		{
			if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.Chapters != null && chapter < MTSingleton<WorldDatabase>.Instance.Chapters.Count)) return false;
			// Returns true unless at least one visible episode in the chapter is complete. It also
			// returns true when the chapter has no episodes, and false when the chapter index
			// fails the range check.
			bool first = true;
			var curChapter = MTSingleton<WorldDatabase>.Instance.Chapters[chapter];
			if (XDebug.Verify(curChapter.Episodes != null && curChapter.Episodes.Count > 0))
			{
				for (int i = 0; i < curChapter.Episodes.Count; i++)
				{
					var episode = curChapter.Episodes[i];
					if (!episode.Hide && !episode.DevOnly)
					{
						bool complete = ClientController.Instance.HasMissionState ? ClientController.Instance.MissionState.IsComplete(episode.Guid) : false;
						if (complete)
						{
							first = false;
						}
					}
				}
			}
			return first;
		}


		/// <summary>
		/// Returns the index of the first chapter that is neither hidden nor dev-only and that has
		/// episodes, or -1 if no chapter qualifies.
		/// </summary>
		private static int getFirstChapter()
		{
			for (int i = 0; i < MTSingleton<WorldDatabase>.Instance.Chapters.Count; i++)
			{
				var chapterData = MTSingleton<WorldDatabase>.Instance.Chapters[i];
				if (XDebug.Verify(chapterData != null))
				{
					if (!chapterData.Hide && !chapterData.DevOnly)
					{
						if (XDebug.Verify(chapterData.Episodes != null && chapterData.Episodes.Count > 0))
						{
							return i;
						}
					}
				}
			}
			return -1;
		}

		int getPrevOrNextChapter(int direction)
		{
			// Walks outward from the current chapter. For example, from chapter 2 with direction
			// -1 it checks 1 and then 0, and returns -1 if neither qualifies.
			for (int i = chapter + direction; i >= 0 && i < MTSingleton<WorldDatabase>.Instance.Chapters.Count; i += direction)
			{
				var chapterData = MTSingleton<WorldDatabase>.Instance.Chapters[i];
				if (XDebug.Verify(chapterData != null))
				{
					if (!chapterData.Hide && !chapterData.DevOnly)
					{
						if (XDebug.Verify(chapterData.Episodes != null && chapterData.Episodes.Count > 0))
						{
							return i;
						}
					}
				}
			}
			return -1;
		}

		private void onClickPrevChapter()
		{
			var newChapter = getPrevOrNextChapter(-1);
			if (!XDebug.Verify(newChapter >= 0))
			{
				// With no chapter in that direction, the button is disabled instead of leaving the
				// chapter changed.
				PrevChapterButton.Interactable = false;
				return;
			}
			chapter = newChapter;
			setup();
		}

		private void onClickNextChapter()
		{
			var newChapter = getPrevOrNextChapter(1);
			if (!XDebug.Verify(newChapter >= 0))
			{
				NextChapterButton.Interactable = false;
				return;
			}
			chapter = newChapter;
			setup();
		}

		public void Hide(bool popped, bool immediate)
		{
			// Clears or suppresses the MainMenuLoadInPanel modal state before hiding; popped is
			// passed through to ClientController.
			ClientController.ClearOrSuppressModalStateForPanel(ModalState.MainMenuLoadInPanel, instance, popped);
			base.Hide(immediate);
		}

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);
			chapter = ClientController.Instance.CurrentScene != null ? ClientController.Instance.CurrentScene.IntValue : 0;
			// A scene value of 0 or below, including the 0 used when there is no current scene,
			// falls back to the first visible chapter.
			if (chapter <= 0)
			{
				chapter = getFirstChapter();
			}
			setup();
		}

		private StorySlug addSlug(int index, MissionData missionData, bool complete, bool inprogress)
		{
			// Returns null and adds nothing when no prefab is assigned; the return value is not
			// used by setup.
			if (!XDebug.Verify(StorySlugPrefab != null)) return null;
			var slug = StorySlugScrollView.AddSlug(StorySlugPrefab);
			slug.Init(this, index, missionData, complete, inprogress);
			return slug;
		}

		private void onCurrentSlugChanged()
		{
			var slug = currentSlug;
			// If there is no current slug, the episode text keeps its old values, but the play
			// button is still refreshed.
			if (slug != null)
			{
				updateEpisode(slug.MissionData);
			}
			updatePlayButton();
		}

		void startMission(GUID missionGuid)
		{
			ShowCoinLimitWarningIfNeeded(missionGuid, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					ClientController.Instance.BeginStoryMission(missionGuid, chapter);
				}
			});
		}

		private void nextMission()
		{
			// GUID.Invalid makes ShowCoinLimitWarningIfNeeded look up the player's first
			// in-progress mission. That same invalid GUID is then passed to BeginStoryMission.
			startMission(GUID.Invalid);
		}

		void continueInProgressGame()
		{
			ShowCoinLimitWarningIfNeeded(ClientController.Instance.GetStoryGameInProgress(), SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					// Once the saved game has been continued, the play button is refreshed so its
					// label matches the new state.
					ClientController.Instance.ContinueSavedGame(() => { updatePlayButton(); });
				}
			});
		}

		public static void ShowCoinLimitWarningIfNeeded(GUID missionGuid, Transform parent, Action<bool> callback)
		{
			MissionData missionData;
			// An invalid GUID means no specific mission. In that case the first in-progress
			// mission is read from PlayerData, and the null-conditional chain yields null if
			// player or mission data is absent.
			if (missionGuid.IsValid)
			{
				missionData = MTSingleton<WorldDatabase>.Instance.GetMission(missionGuid);
			}
			else
			{
				missionData = ClientController.Instance.PlayerData?.Missions?.GetFirstInProgress(true);
			}
			ShowCoinLimitWarningIfNeeded(missionData, parent, callback);
		}

		public static void ShowCoinLimitWarningIfNeeded(MissionData missionData, Transform parent, Action<bool> callback)
		{
			var goldReward = 0;
			var savedGame = ClientController.Instance.GetStoryGameInProgress();
			// goldReward stays 0 when there is no mission, when mission data is missing (null is
			// not equal to false), or when the mission is already complete. Replays therefore pass
			// 0 to CoinLimitWarning.ShowIfNeeded.
			if (missionData != null && ClientController.Instance.PlayerData?.Missions?.IsComplete(missionData.Guid) == false)
			{
				goldReward = CoinLimitWarning.CalculateGoldRewardMax(missionData.Rewards);
			}
			CoinLimitWarning.ShowIfNeeded(goldReward, parent, callback);
		}

		private void updateEpisode(MissionData missionData)
		{
			if (XDebug.Verify(EpisodeTitle != null))
			{
				// A null mission clears both text fields; otherwise the name and synopsis keys are
				// resolved through Localization.Get.
				EpisodeTitle.text = missionData != null ? Localization.Get(missionData.Name) : string.Empty;
			}
			if (XDebug.Verify(EpisodeSynopsis != null))
			{
				EpisodeSynopsis.text = missionData != null ? Localization.Get(missionData.Synopsis) : string.Empty;
			}
		}
	}
}
