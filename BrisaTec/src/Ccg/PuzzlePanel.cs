/*
 * Lists every puzzle, shows its description and gold reward, and starts the chosen one. Show runs
 * init once, then initSlugs rebuilds the list and picks a starting selection, either the GUID
 * passed as param or the first unlocked, incomplete puzzle. The panel tracks two slugs:
 * Highlighted follows the pointer and Selected follows clicks, and the description shows the
 * highlighted slug, or the selected one when nothing is highlighted. A double click or OK goes
 * through startPuzzle, which shows the coin limit warning before starting the game.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PuzzlePanel : BrisaTec.Util.XBandPanel<PuzzlePanel>
	{
	#region Variables

		public BrisaTec.Util.XScrollList ScrollList;
		
		public UnityEngine.UI.Text DescriptionText;

		public Image RewardImage;
		public Image ClaimCheck;
		public Text RewardText;

		public ProxyButton OKButton;
		public ProxyButton BackButton;

		public Material ArtMaterial;
		public Material InvalidArtMaterial;

		public Sprite LockImage;
		public Sprite CheckImage;
		public FxRoot CompleteFx;

		/// <summary>
		/// Locked slugs can never become Selected or Highlighted; select and highlight both refuse
		/// them.
		/// </summary>
		public PuzzleSlug Selected { get; private set; }
		public PuzzleSlug Highlighted { get; private set; }

		public Color32 DefaultSlugColor = new Color32(0, 0, 0, 255);
		public Color32 SelectedSlugColor = new Color32(45, 45, 45, 255);
		public Color32 LockedSlugColor = new Color32(0, 0, 0, 255);

		public Color RewardTextColorClaimed;
		public Color RewardTextColorUnclaimed;

		public float ScrollVelocity = 0.05f;
		
		#endregion
		
	#region - Variables (non static) - hidden - //

		private bool initialized = false;
		/// <summary>
		/// Used with lastClickSlug to detect a double click on the same slug.
		/// </summary>
		private float lastClickTime = 0f;
		private PuzzleSlug lastClickSlug = null;

		/// <summary>
		/// Shared by every completion effect started in initSlugs.
		/// </summary>
		private Coroutine completeFxCoroutine;

		#endregion

		#region Base (override) Functions

		private void init()
		{
			if (!initialized)
			{
				if (XDebug.Verify(DescriptionText != null))
				{
					DescriptionText.text = Localization.Get("PuzzleRules");
				}

				if (XDebug.Verify(ScrollList != null && ScrollList.Content != null))
				{
					ScrollList.OnClick = onClick;
				}

				ProxyButton.VerifySetButtonClickHandler(OKButton, ClickOk);
				// The back button is hidden once at setup.
				ProxyButton.VerifySetButtonActive(BackButton, false);
				
				initialized = true;
			}
		}

		public override void Show(bool immediate = false, object param = null)
		{
			ScrollList.Interactable = true;

			init();
			initSlugs(param);

			base.Show(immediate, param);
		}

		public override void Hide(bool immediate = false)
		{
			ScrollList.Interactable = false;

			base.Hide(immediate);
		}
		private void Update()
		{
		}

		private void popPanel()
		{
			if(MainMenu2.IsInstantiated)	
			{
				MainMenu2.Instance.PopPanel(EPanel.Puzzle, true, false);
			}
		}

		private void initSlugs(object param)
		{
			if (!XDebug.Verify(ScrollList != null && ScrollList.Content != null))
			{
				return;
			}

			ScrollList.ClearItems();

			HashSet<GUID> added = new HashSet<GUID>();

			PuzzleSlug initialSelect = null, lastSelect = null;

			// A non-null param must be a GUID; it names the puzzle to preselect, for example the
			// one just played.
			GUID slugToSelect = GUID.Invalid;
			if (param != null && XDebug.Verify(param is GUID))
			{
				slugToSelect = (GUID)param;
			}

			int i = 0;
			foreach (PuzzleData puzzleData in WorldDatabase.PuzzleDatabase.Data)
			{
				if (!added.Contains(puzzleData.guid))
				{
					added.Add(puzzleData.guid);

					PuzzleSlug slug = ScrollList.AddItem(puzzleData.name, i, true) as PuzzleSlug;
					if (XDebug.Verify(slug != null))
					{
						bool isUnlocked = BrisaTec.Ccg.Puzzle.IsUnlocked(GlobalSingleton<ClientController>.Instance.PuzzleProgress, puzzleData.guid);
						bool isCompleted = BrisaTec.Ccg.Puzzle.IsCompleted(GlobalSingleton<ClientController>.Instance.PuzzleProgress, puzzleData.guid);

						slug.Init(this, puzzleData, isUnlocked, isCompleted);

						// Puzzles recorded as just completed get a delayed celebration effect on
						// their slug; startPuzzle clears this record before each game.
						if(GlobalSingleton<ClientController>.Instance.PuzzleCompleted.Contains(puzzleData.guid))
						{
							if(XDebug.Verify(CompleteFx != null))
							{
								MonoBehaviourUtil.SafeStartCoroutine(this, ref completeFxCoroutine, completeFx(slug));
							}
						}

						// With an explicit target, only that GUID is chosen; otherwise the first
						// unlocked, incomplete puzzle in database order is chosen.
						if (slugToSelect != GUID.Invalid)
						{
							if(slugToSelect == puzzleData.guid)
							{
								initialSelect = slug;
							}
						}
						else if (isUnlocked && !isCompleted && initialSelect == null)
						{
							initialSelect = slug;
						}

						// Fallback when nothing matches: the last slug added, which also covers a
						// target GUID that is not in the list.
						lastSelect = slug;
					}

					++i;
				}
			}

			// Clears any hover left from the previous showing so the description follows the new
			// selection.
			highlight(null);
			select(initialSelect != null ? initialSelect : lastSelect);

			if (Selected != null)
			{
				ScrollList.ScrollIntoView(Selected, ScrollVelocity);
			}
		}

		/// <summary>
		/// Fills the description text with the localized puzzle text, formatted with the puzzle's
		/// localized name, and shows the gold reward. Only Gold rewards are summed. Example: Gold
		/// 50, Gold 25 and a non-gold reward show "75". A completed puzzle greys the coin, uses the
		/// claimed text color and shows the check. A puzzle with null Rewards hides the reward UI.
		/// </summary>
		private void updateDescription(PuzzleSlug slug)
		{
			if (!XDebug.Verify(slug != null && slug.Data != null))
			{
				return;
			}

			if (XDebug.Verify(DescriptionText != null))
			{
				string puzzleName = Localization.Get(slug.Data.name);
				string description = Localization.GetFormatted(slug.Data.name + "desc", puzzleName);
				DescriptionText.text = description;
			}

			if (XDebug.Verify(RewardImage != null && RewardText != null))
			{
				bool rewardsActive = false;
				if (slug.Data.Rewards != null)
				{
					int total = 0;
					
					foreach (Rewards.Reward r in slug.Data.Rewards)
					{
						if (r.type == Rewards.Type.Gold)
						{
							total += r.value.iValue;
						}
					}
					if (total >= 0)
					{
						RewardImage.gameObject.SetActive(true);
						RewardImage.color = slug.IsComplete ? Color.gray : Color.white;

						RewardText.gameObject.SetActive(true);
						RewardText.text = total.ToString();
						RewardText.color = slug.IsComplete ? RewardTextColorClaimed : RewardTextColorUnclaimed;

						if (XDebug.Verify(ClaimCheck != null))
						{
							ClaimCheck.gameObject.SetActive(slug.IsComplete);
						}

						rewardsActive = true;
					}
				}

				if (!rewardsActive)
				{
					RewardImage.gameObject.SetActive(false);
					RewardText.gameObject.SetActive(false);
				}
			}
		}

		private void highlight(PuzzleSlug slug)
		{
			// Does nothing when the hover is unchanged or the slug is locked, so locked slugs
			// never change the description.
			if (Highlighted == slug || (slug != null && slug.IsLocked))
			{
				return;
			}

			if (Highlighted != null)
			{
				// The slug being left falls back to Selected if it is the selection, otherwise to
				// Normal.
				Highlighted.State = Highlighted == Selected ? SlugState.Selected : SlugState.Normal;
			}

			Highlighted = slug;
			
			if (Highlighted != null)
			{
				Highlighted.State = SlugState.Highlighted;
				updateDescription(Highlighted);
			}
			else if (Selected != null)
			{
				updateDescription(Selected);
			}
		}
		



		public void OnPointerEnter(PuzzleSlug slug)
		{
			highlight(slug);
		}
		public void OnPointerExit(PuzzleSlug slug)
		{
			// Clears the hover only for the slug that owns it, so an exit event that arrives late
			// cannot clear a newer hover.
			if (Highlighted == slug)
			{
				highlight(null);
			}
		}

		private void select(PuzzleSlug slug)
		{
			if (Selected == slug || (slug != null && slug.IsLocked))
			{
				return;
			}

			if (Selected != null)
			{
				// The old selection keeps the hover look if the pointer is still on it.
				Selected.State = Highlighted == Selected ? SlugState.Highlighted : SlugState.Normal;
			}

			Selected = slug;

			if(Selected != null)
			{
				Selected.State = SlugState.Selected;
				updateDescription(Selected);
			}

			if(XDebug.Verify(OKButton != null))
			{
				OKButton.Instance.Interactable = !slug.IsLocked;
			}
		}

		private void onClick(BrisaTec.Util.XScrollListItem item)
		{
			if (!XDebug.Verify(item != null))
			{
				return;
			}

			PuzzleSlug slug = item as PuzzleSlug;
			if (!XDebug.Verify(slug != null))
			{
				return;
			}

			// A second click on the same unlocked slug within the double-press window starts the
			// puzzle at once and skips reselection.
			if (Time.time - lastClickTime < InputNormalizer.DoublePressTimeSensitivity &&
				lastClickSlug == slug && !slug.IsLocked)
			{
				if (XDebug.Verify(slug.Guid != GUID.Invalid))
				{
					startPuzzle(slug.Guid);
					return;
				}
			}

			// Any other click becomes the reference for the next double-click check and selects
			// the slug; select ignores locked slugs.
			lastClickSlug = slug;
			lastClickTime = Time.time;

			select(slug);
		}

		private void ClickOk()
		{
			if (!XDebug.Verify(Selected != null && Selected.Guid != GUID.Invalid))
			{
				return;
			}

			startPuzzle(Selected.Guid);
		}
		private void ClickBack()
		{
			popPanel();
		}
		
		/// <summary>
		/// Shows the gold limit warning first. Only if the player continues is the panel disabled
		/// and the completion record cleared, so its effects do not replay, before the game begins.
		/// </summary>
		private void startPuzzle(GUID puzzleGuid)
		{
			ShowCoinLimitWarningIfNeeded(puzzleGuid, MainMenu2.Instance.LoadInPanelParent, (bool continueAnyway) =>
			{
				if (continueAnyway)
				{
					Interactable = false;

					if (XDebug.Verify(GlobalSingleton<ClientController>.IsInstantiated))
					{
						GlobalSingleton<ClientController>.Instance.PuzzleCompleted.Clear();
						GlobalSingleton<ClientController>.Instance.BeginPuzzleGame(puzzleGuid);
					}
				}
			});
		}

		/// <summary>
		/// A GUID missing from the puzzle database gives a maximum gold reward of 0 to the warning
		/// check.
		/// </summary>
		public static void ShowCoinLimitWarningIfNeeded(GUID puzzleGuid, Transform parent, System.Action<bool> callback)
		{
			PuzzleData puzzleData;
			int goldRewardMax = 0;

			if (MTSingleton<WorldDatabase>.Instance.puzzledb.byguid.TryGetValue(puzzleGuid, out puzzleData))
			{
				goldRewardMax = CoinLimitWarning.CalculateGoldRewardMax(puzzleData?.Rewards);
			}


			CoinLimitWarning.ShowIfNeeded(goldRewardMax, parent, callback);
		}

		IEnumerator completeFx(PuzzleSlug slug)
		{
			yield return new WaitForSeconds(.25f);

			// After the delay, skips the effect if the panel has closed or the slug has been
			// destroyed, for example by a rebuild.
			if (!IsActive() || slug == null)
			{
				yield break;
			}

			FxRoot fx = FxRoot.CreateFromPrefab(CompleteFx);

			if(fx != null)
			{
				// Parented to the slug so the effect scrolls with it.
				fx.transform.SetParent(slug.transform);
				FxParams fxParams = new FxParams();
				fxParams.Source = new FxEntity(slug.gameObject);

				fx.Initialize(fxParams);
				fx.StartFx();
			}
		}
		#endregion
	}

}
