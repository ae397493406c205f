/*
 * Drives the weekly chest tile: its emblems, cooldown labels, zoom into a details view and the
 * chest opening. Update polls the client's chest state every frame and feeds it to the animator,
 * the texts and the open button. OpenChest checks CanOpen and the coin-limit prompt, then requests
 * rewards from the client and starts a ShowRewardsDelay timer at the same time. Rewards and
 * UIReadyForRewards let whichever finishes second show the rewards. OnShownRewards closes the
 * chest and clears the modal state, both after display and on error.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class WeeklyChestMission : MonoBehaviour
	{
		public bool TileInteractable
		{
			get { return this.TileButton.interactable; }
			set { this.TileButton.interactable = value; }
		}

		public Animator ChestAnimator;
		/// <summary>
		/// The hashes are computed once, so the per-frame animator calls need no string lookups.
		/// </summary>
		private static readonly int AnimatorParamEmblemCount = Animator.StringToHash("EmblemCount");
		private static readonly int AnimatorParamOnCooldown = Animator.StringToHash("OnCooldown");
		private static readonly int AnimatorParamOpen = Animator.StringToHash("Open");
		private static readonly int AnimatorParamPointerEnter = Animator.StringToHash("PointerEnter");
		private static readonly int AnimatorParamShowingRewards = Animator.StringToHash("ShowingRewards");
		private static readonly int AnimatorBoolHighlight = Animator.StringToHash("Highlight");

		public Text CooldownText;
		public Text DetailsCooldownText;

		public RectTransform EmblemsPanel;
		public List<Transform> EmblemParents;
		public StoreWeeklyChestEmblem EmblemPrefab;
		/// <summary>
		/// Awake creates one emblem per entry in EmblemParents; Update shows as many of them as the
		/// player has emblems.
		/// </summary>
		private readonly List<StoreWeeklyChestEmblem> Emblems = new List<StoreWeeklyChestEmblem>();

		public XButton TileButton;
		public ProxyButton OpenButton;
		public LerpToggleBase ProductOverlayLerpToggle;
		public XPanel DetailsPanel;

		private Rewards Rewards;
		/// <summary>
		/// Set once the delay has elapsed; together with Rewards, it tells each side whether the
		/// other has already finished.
		/// </summary>
		private bool UIReadyForRewards;

		public float ShowRewardsDelay = 3f;

		private void Awake()
		{
			ProxyButton.VerifySetButtonClickHandler(this.OpenButton, this.OpenChest);
			this.OpenButton.Instance.OnStateTransitionEvent.AddListener(this.onTileOrOpenButtonStateTransition);

			for (int i = 0; i < this.EmblemParents.Count; ++i)
			{
				var emblem = Instantiate(this.EmblemPrefab, this.EmblemParents[i], false);
				this.Emblems.Add(emblem);
			}

			this.TileButton.OnStateTransitionEvent.AddListener(this.onTileOrOpenButtonStateTransition);
			this.TileButton.SetClickAction(this.onTileButtonClick);
		}

		public void OnEnable()
		{
			// Returns the tile to its unzoomed look each time it is enabled: the details are
			// hidden, and the overlay is snapped to 0 and then set to lerp on.
			this.DetailsPanel.Hide(true);
			this.ProductOverlayLerpToggle.ClearOnLerpComplete();
			this.ProductOverlayLerpToggle.SnapTo(0f);
			this.ProductOverlayLerpToggle.IsOn = true;
		}

		private void Update()
		{
			ClientController clientController = GlobalSingleton<ClientController>.Instance;
			TimeSpan cooldown = clientController.SStoreWeeklyChest.GetCooldown(DailyMissionsPanel.Instance.RewardsServerTime);
			int emblemCount = clientController.PlayerData.Emblems;

			bool cooldownEnded = cooldown <= TimeSpan.FromSeconds(0);
			bool showEmblems = cooldownEnded || emblemCount > 0;
			this.EmblemsPanel.gameObject.SetActive(showEmblems);

			for (var i = 0; i < this.Emblems.Count; ++i)
			{
				// With four parents and two emblems, indices 0 and 1 show and indices 2 and 3
				// hide.
				this.Emblems[i].Show = i < emblemCount;
			}

			this.ChestAnimator.SetInteger(AnimatorParamEmblemCount, emblemCount);

			bool onCooldown = cooldown > TimeSpan.Zero;
			this.ChestAnimator.SetBool(AnimatorParamOnCooldown, onCooldown);
			// Partial days round up, so 1.2 days remaining reads as 2; the label is hidden once
			// the cooldown is no longer positive.
			int daysRemaining = (int)Math.Ceiling(cooldown.TotalDays);
			var cooldownText = Localization.GetFormattedCount("WeeklyChestAvailableInDays", daysRemaining);
			bool openButtonActive = this.ChestAnimator.GetBool(AnimatorParamOpen);
			this.CooldownText.text = cooldownText;
			MonoBehaviourUtil.SetGameObjectActive(this.CooldownText, onCooldown && !openButtonActive);

			this.DetailsCooldownText.text = cooldownText;
			MonoBehaviourUtil.SetGameObjectActive(this.DetailsCooldownText, onCooldown && !openButtonActive);

			// CanOpen returns null when the chest may open; otherwise it returns a reason that
			// OpenChest shows as a localization key.
			bool canOpen = clientController.SStoreWeeklyChest.CanOpen() == null;
			ProxyButton.VerifySetButtonInteractable(this.OpenButton, canOpen);
		}

		private void zoom()
		{
			this.TileInteractable = false;
			var missionCollection = transform.GetComponentInParent<DailyMissionsPanel>();
			// The panel receives unzoom as its callback for leaving focus.
			missionCollection.FocusTile(this.gameObject, this.unzoom);
			this.ProductOverlayLerpToggle.IsOn = false;
			this.DetailsPanel.Show(false);
			ProxyButton.VerifySetButtonInteractable(this.OpenButton, GlobalSingleton<ClientController>.Instance.SStoreWeeklyChest.CanOpen() == null);
		}

		private bool unzoomRecursionGuard;

		private void unzoom()
		{
			// The guard keeps unzoom from re-entering itself if any call below leads back to it.
			if (!this.unzoomRecursionGuard)
			{
				this.unzoomRecursionGuard = true;

				this.TileInteractable = true;
				var missionCollection = transform.GetComponentInParent<DailyMissionsPanel>();
				ModalStates.Instance.Clear(ModalState.DailyMissionFocused);
				this.ProductOverlayLerpToggle.IsOn = true;
				this.DetailsPanel.Hide(true);

				this.unzoomRecursionGuard = false;
			}
		}

		public void OpenChest() //bound to the open button
		{
			// A second press is ignored while an opening is in progress.
			if (ModalStates.Instance.IsActive(ModalState.StoreWeeklyChest))
			{
				return;
			}

			string reason = GlobalSingleton<ClientController>.Instance.SStoreWeeklyChest.CanOpen();
			if (reason != null)
			{
				XDebug.LogError("WeeklyChestMission cannot open weekly chest: " + reason);
				GameDialog.ShowOk(Localization.Get(reason));
				return;
			}

			// The button is disabled before the coin-limit prompt so it can't be pressed twice,
			// and it is re-enabled if the player declines.
			ProxyButton.VerifySetButtonInteractable(this.OpenButton, false);
			CoinLimitWarning.ShowIfNeeded(CoinLimitWarning.CalculateGoldRewardMax(GlobalSingleton<ClientController>.Instance.SStoreWeeklyChest.LootTable), SceneSingleton<MainMenu2>.Instance?.LoadInPanelParent, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					ModalStates.Instance.Set(ModalState.StoreWeeklyChest);
					this.UIReadyForRewards = false;
					// State from any earlier opening is cleared so the two arrivals start fresh.
					this.Rewards = null;
					this.ChestAnimator.SetBool(AnimatorParamOpen, true);
					foreach (var emblem in this.Emblems)
					{
						emblem.OnOpen(true);
					}

					//wait a bit for rewards to be shown before displaying
					GlobalSingleton<ClientController>.Instance.OpenWeeklyChest(this.OnRetrievedWeeklyChestRewards);
					this.ChestAnimator.SetBool(AnimatorParamShowingRewards, true);
					// The timer runs whether or not the reply has come; StartShowingRewards only
					// waits for Rewards if the reply is late.
					MonoBehaviourUtil.DoAfterDelay(this, this.ShowRewardsDelay, this.StartShowingRewards);
				}
				else
				{
					ProxyButton.VerifySetButtonInteractable(this.OpenButton, true);
				}
			});
		}

		private void OnRetrievedWeeklyChestRewards(Rewards rewards, string error)
		{
			if (error != null)
			{
				XDebug.LogError("WeeklyChestMission error retrieving rewards: " + error);
				GameDialog.ShowOk(Localization.Get(error));
				// On error the chest closes through the same path used after showing rewards,
				// which also clears the modal state.
				this.OnShownRewards();
				return;
			}

			this.Rewards = rewards;
			// The controller is created here but only shown once the delay has elapsed.
			RewardsController.Instantiate(null, this.Rewards, this.OnShownRewards);
			GlobalSingleton<ClientController>.Instance.ApplyRewards(this.Rewards, MatchType.None, !GlobalSingleton<ClientController>.Instance.IsStandAlone);
			if (this.UIReadyForRewards)
			{
				this.StartShowingRewards();
			}
		}

		public void StartShowingRewards()
		{
			this.UIReadyForRewards = true;
			if (this.Rewards == null)
			{
				return;
			}
			if (!XDebug.Verify(SceneSingleton<RewardsController>.IsInstantiated))
			{
				RewardsController.Instantiate(null, this.Rewards, this.OnShownRewards);
			}
			SceneSingleton<RewardsController>.Instance.Show();
		}

		private void OnShownRewards()
		{
			// The instance may be missing here, for example on the error path, where none was
			// created.
			SceneSingleton<RewardsController>.Instance?.Hide();

			for (int i = 0; i < this.Emblems.Count; ++i)
			{
				this.Emblems[i].OnOpen(false);
			}

			this.ChestAnimator.SetBool(AnimatorParamShowingRewards, false);
			this.ChestAnimator.SetBool(AnimatorParamOpen, false);
			ModalStates.Instance.Clear(ModalState.StoreWeeklyChest);
			bool canOpen = GlobalSingleton<ClientController>.Instance.SStoreWeeklyChest.CanOpen() == null;
			ProxyButton.VerifySetButtonInteractable(this.OpenButton, canOpen);
		}

		private void onTileOrOpenButtonStateTransition(XButton.EState state)
		{
			if (this.isActiveAndEnabled)
			{
				// Both the tile and the open button drive the same highlight flag, because they
				// share this handler.
				var highlight = state == XButton.EState.Highlighted || state == XButton.EState.Pressed;
				this.ChestAnimator.SetBool(AnimatorParamPointerEnter, highlight);
			}
		}

		private void onTileButtonClick(BaseEventData eventData)
		{
			if (this.isActiveAndEnabled)
			{
				zoom();
			}
		}
	}
}
