/*
 * Runs the gauntlet menu panel. On Show it disables its buttons and asks ClientController for the
 * gauntlet state. When that reply arrives and the panel is still the active modal, UpdateState
 * rebuilds everything from the shared GauntletState: the stage list, the two action buttons, the
 * rewards/abandon button, the texts and the life pips. The click actions set during that rebuild
 * lead into StartGauntlet, ContinueDraft, EditDeck, NextBattle, ContinueBattle and CollectReward.
 * Each of these first disables the buttons, then either plays a node's activation before loading a
 * draft, editor or combat scene, or sends a gauntlet action and handles the server reply in a
 * registered handler.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class GauntletPanel : XBandPanel<GauntletPanel>
    {
		public Text LevelText;
		public Text InstructionText;
		public Text CoinText;
		public Text ExpireText;
		public ProxyButton ButtonA;
		public ProxyButton ButtonB;
		public ProxyButton BackButton;
		public XScrollList StagesScrollList;

		public Sprite LifePipFull;
		public Sprite LifePipEmpty;
		/// <summary>
		/// Number of pip children, named Pip0 to Pip2 under PipsPanel, that UpdateState looks up
		/// and configures.
		/// </summary>
		private const int MaxNumPips = 3;
		public GameObject LivesPanel;
		public GameObject PipsPanel;

		public Texture2D DraftImage;
		/// <summary>
		/// Placeholder portraits for stages not reached yet, picked by stage index modulo the array
		/// length, so with 9 entries stage 10 uses entry 1.
		/// </summary>
		public Texture2D[] UnknownAntagonistImage = new Texture2D[9];

		public ProxyButton RewardsButton;

		/// <summary>
		/// Rich-text size used for the second, smaller line of two-line button labels.
		/// </summary>
		public int DetailTextSize = 48;
		public float ScrollVelocity = 0.05f;
		/// <summary>
		/// Flags passed to every deck editor opened from this panel, in both edit and draftDone.
		/// </summary>
		public static EditorSettings.EFlags EditorFlags = EditorSettings.EFlags.DraftFilter | EditorSettings.EFlags.DisallowImport | EditorSettings.EFlags.DisallowOverInclude;

		#region XBandPanel implementation

		protected override void Awake()
        {
            // The rewards and back buttons start hidden; UpdateState later decides whether the
            // rewards button is shown once the state is known.
            base.Awake();

			ProxyButton.VerifySetButtonActive(RewardsButton, false);
			ProxyButton.VerifySetButtonActive(BackButton, false);
		}

        protected override void Start()
        {
			if (XDebug.Verify(StagesScrollList != null && StagesScrollList.Content != null))
			{
				// Stretches the stage list content to the panel width while keeping its height,
				// before the base class starts.
				StagesScrollList.Content.sizeDelta = new Vector2(Width, StagesScrollList.Content.sizeDelta.y);
			}

			base.Start();
		}

		#endregion

		/// <summary>
		/// Hides the pip when the level has fewer lives than this slot index; otherwise it picks
		/// the full or empty sprite depending on whether the player still has this life.
		/// </summary>
		private void SetupLifePip(GameObject pipObject, bool active, bool full)
		{
			pipObject.SetActive(active);
			if (active)
			{
				Image pip = pipObject.GetComponent<Image>();
				if (XDebug.Verify(pip != null))
				{
					pip.sprite = (full) ? LifePipFull : LifePipEmpty;
				}
			}
		}

		private string generateDoubleLineButtonText(string textA, string textB)
		{
			// Produces rich text such as "Enter <size=48>cost</size>", so the second part renders
			// smaller on the same button.
			return string.Format("{0} <size={1}>{2}</size>", textA, DetailTextSize, textB);
		}

		#region XBandPanel implementation

		/// <summary>Show panel.</summary>
		/// <param name="immediate">Set to true to show panel immediately.</param>
		public override void Show(bool immediate = false, object param = null)
        {
			base.Show(immediate, param);

			// We don't know what the state is at this point, so disable the expiration text, buttons, and retrieve the state.
			ExpireText.SetGameObjectActive(false);
			// Only ButtonA and ButtonB are disabled here; the rewards button keeps its last setup
			// until UpdateState runs again.
			disableButtons();
			retrieveGauntletState();
		}

		private void retrieveGauntletState()
        {
			// The instance is captured now, so the callback can check that this same panel is
			// still the active main-menu modal when the server reply arrives.
			GauntletPanel capturedInstance = GauntletPanel.instance;

			ClientController.Instance.RetrieveGauntletState(() =>
			{
				// A reply that arrives after the panel was destroyed or replaced is dropped, so
				// UpdateState never touches a closed panel.
				if (!GauntletPanel.IsInstantiated || !ModalStates.Instance.IsActive(ModalState.MainMenuLoadInPanel, capturedInstance)) return;

				UpdateState();
			});
		}

		/// <summary>
		/// Rebuilds the whole panel from ClientController.Instance.GauntletState. It is called
		/// after a state retrieval and again after rewards are collected, and it ends by making the
		/// panel interactable again.
		/// </summary>
		private void UpdateState()
        {
			// This should be a valid state if this method was called.
			var gs = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gs != null)) return;

			// Update expiration time.
			if (XDebug.Verify(ExpireText != null))
			{
				if (gs.InProgress && gs.State != GauntletState.EState.Complete)
				{
					ExpireText.SetGameObjectActive(true);
					// Remaining time is LastPlayTime plus Expiry minus now, in milliseconds,
					// clamped at zero. For example, 1000 + 5000 - 4000 gives 2000 ms; if now were
					// 7000 the result clamps to 0 rather than going negative.
					TimeSpan expireTimeSpan = TimeSpan.FromMilliseconds(Math.Max(0, gs.LastPlayTime + GauntletState.Expiry - XTime.Milliseconds));
					ExpireText.text = Localization.GetCountdownTimer("GauntletExpiryCountdown", expireTimeSpan);
				}
				else
				{
					ExpireText.SetGameObjectActive(false);
				}
			}

			// Clear all nodes and instantiate new ones.
			// We allocate an extra node for the draft/editor.
			if (XDebug.Verify(StagesScrollList != null))
			{
				XDebug.Verify(StagesScrollList.ListItemPrefab != null);

				// Uses the server-provided stage array when there is one, otherwise the stage
				// count the world database lists for this level; one extra slot is reserved for
				// the draft/editor node.
				int numStages = (gs.Stages != null) ? gs.Stages.Length : MTSingleton<WorldDatabase>.Instance.gauntletdb.GetNumStagesInLevel(gs.Level);
				StagesScrollList.ClearItems();
				StagesScrollList.Reserve(1 + numStages);

				// First node is the draft or the deck editor.
				string firstNodeText = (gs.State == GauntletState.EState.Drafting) ? "GauntletNode_Draft" : "GauntletNode_EditDeck";
				GauntletNode firstNode = StagesScrollList.AddItem(Localization.Get(firstNodeText), 0) as GauntletNode;
				if (XDebug.Verify(firstNode != null && DraftImage != null))
				{
					firstNode.SetImage(DraftImage);
				}

				// Then the rest, skipping the draft stage.
				for (int stage = 1; stage <= numStages; ++stage)
				{
					string name = string.Format("GauntletNode_Fight{0}", stage);

					GauntletNode node = StagesScrollList.AddItem(Localization.Get(name), stage) as GauntletNode;
					// This first pass gives item n the image at n modulo the array length; for
					// unreached stages, the switch below later replaces it with the image for the
					// 0-based stage index.
					if (XDebug.Verify(node != null && UnknownAntagonistImage[stage % UnknownAntagonistImage.Length] != null))
					{
						node.SetImage(UnknownAntagonistImage[stage % UnknownAntagonistImage.Length]);
					}
				}

				// Each node set up below overwrites this, so the list scrolls to the last node
				// that is current, won or lost.
				GauntletNode activeNode = null;

				List<XScrollListItem> items = StagesScrollList.Items;

				GauntletNode node0 = items[0] as GauntletNode;
				if (XDebug.Verify(node0 != null))
				{
					// Relies on enum ordering: any state after OnDeck (for example InCombat or
					// Complete) marks the draft/edit node as won.
					node0.SetIcon((gs.State > GauntletState.EState.OnDeck) ? GauntletNode.IconStyle.Won : GauntletNode.IconStyle.None);
					node0.Interactable = (gs.State == GauntletState.EState.Drafting || gs.State == GauntletState.EState.OnDeck);
					// A finished draft still in the Drafting state sends the first node to the
					// deck editor instead of back into the draft.
					bool isDraftDone = gs.State == GauntletState.EState.Drafting && gs.DraftState != null && gs.DraftState.Done;
					if (gs.State == GauntletState.EState.Drafting && !isDraftDone)
					{
						node0.SetClickAction(() => ContinueDraft());
					}
					else if (gs.State == GauntletState.EState.OnDeck || isDraftDone)
					{
						node0.SetClickAction(() => EditDeck());
					}
					activeNode = node0;
				}

				for (int i = 1; i < items.Count; ++i)
				{
					// Item i holds stage i-1 because item 0 is the draft/editor node; getNode uses
					// the reverse mapping, Stage + 1.
					int stage = i - 1;
					GauntletNode node = items[i] as GauntletNode;
					if (XDebug.Verify(node != null))
					{
						GauntletState.GauntletStage.EState stageState = GauntletState.GauntletStage.EState.None;
						// Stays None with invalid art when there is no stage array or no entry,
						// which the switch treats as a stage not reached yet.
						GUID art = GUID.Invalid;
						if (gs.Stages != null)
						{
							bool isValidIndex = stage < gs.Stages.Length;
							if (XDebug.Verify(isValidIndex) && gs.Stages[stage] != null)
							{
								stageState = gs.Stages[stage].State;
								art = gs.Stages[stage].Art;
							}
						}

						switch (stageState)
						{
							// Not reached yet, show an unknown opponent.
							case GauntletState.GauntletStage.EState.None:
								int imageIndex = stage % UnknownAntagonistImage.Length;
								if (XDebug.Verify(UnknownAntagonistImage != null && UnknownAntagonistImage.Length != 0 && UnknownAntagonistImage[imageIndex] != null))
								{
									node.SetImage(UnknownAntagonistImage[imageIndex]);
								}
								node.SetIcon(GauntletNode.IconStyle.None);
								// Only the current stage becomes clickable, and only while on
								// deck; every other unreached stage is locked with no click
								// action.
								if (gs.State == GauntletState.EState.OnDeck && gs.Stage == stage)
								{
									node.Interactable = true;
									node.SetClickAction(() => NextBattle());
									activeNode = node;
								}
								else
								{
									node.Interactable = false;
									node.SetClickAction(null);
								}
								break;

							// The current battle, which can be continued.
							case GauntletState.GauntletStage.EState.InProgress:
								// An in-progress stage is updated only when it is the current
								// stage and the gauntlet is in combat; otherwise the node is left
								// as the first pass built it.
								if (XDebug.Verify(stage == gs.Stage) && gs.State == GauntletState.EState.InCombat)
								{
									node.SetImage(art);
									node.SetIcon(GauntletNode.IconStyle.None);
									node.Interactable = true;
									node.SetClickAction(() => ContinueBattle());
									activeNode = node;
								}
								break;

							// Won, can no longer interact with this node.
							case GauntletState.GauntletStage.EState.Won:
								node.SetImage(art);
								node.SetIcon(GauntletNode.IconStyle.Won);
								node.Interactable = false;
								node.SetClickAction(null);
								activeNode = node;
								break;

							// Lost, the battle can be retried if it is the current stage and we are on deck.
							case GauntletState.GauntletStage.EState.Lost:
								node.SetImage(art);
								// A lost stage that is still the current stage while on deck can
								// be retried through NextBattle; any other lost stage shows the
								// lose icon and is locked.
								if (XDebug.Verify(stage == gs.Stage) && gs.State == GauntletState.EState.OnDeck)
								{
									node.SetIcon(GauntletNode.IconStyle.None);
									node.Interactable = true;
									node.SetClickAction(() => NextBattle());
								}
								else
								{
									node.SetIcon(GauntletNode.IconStyle.Lose);
									node.Interactable = false;
									node.SetClickAction(null);
								}
								activeNode = node;
								break;
						}
					}
				}

				// Scroll to the last active node.
				if (activeNode != null)
				{
					StagesScrollList.ScrollIntoView(activeNode, ScrollVelocity);
				}
            }

			if (!XDebug.Verify(ButtonA != null && ButtonB != null)) return;

			bool visibleRewardsButton = false;

			switch (gs.State)
			{
				// Instantiate state, show start button and disable our other buttons.
				case GauntletState.EState.None:
				case GauntletState.EState.Expired:
					ButtonA.gameObject.SetActive(true);
					// Dynamically calculate current gauntlet entry cost.
					int enterGauntletGoldCost = ClientController.Instance.GameSettings.GauntletEntryFeeGold;
					if (enterGauntletGoldCost > 0)
					{
						ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Gauntlet"), Localization.GetFormatted("Enter Gauntlet Gold", enterGauntletGoldCost));
					}
					else
					{
						ButtonA.Text = Localization.Get("Enter Gauntlet");
					}
					// Enable/disable enter gauntlet button based on gold cost.
					ButtonA.Instance.Interactable = (ClientController.Instance.Gold >= enterGauntletGoldCost);
					ProxyButton.VerifySetButtonClickHandler(ButtonA, new UnityAction(() => StartGauntlet(true)));
					ButtonB.gameObject.SetActive(false);
					break;

				// Show draft button and others, added or editing draft cards.
				case GauntletState.EState.Drafting:
					ButtonA.gameObject.SetActive(true);
					// A missing draft state is treated like an unfinished draft, so the button
					// continues the draft.
					if (gs.DraftState == null || !gs.DraftState.Done)
					{
						ButtonA.Text = Localization.Get("Continue Draft");
						ProxyButton.VerifySetButtonClickHandler(ButtonA, new UnityAction(() => ContinueDraft()));
					}
					else
					{
						ButtonA.Text = Localization.Get("Edit Deck");
						ProxyButton.VerifySetButtonClickHandler(ButtonA, new UnityAction(() => EditDeck()));
					}
					ButtonA.Instance.Interactable = true;
					ButtonB.gameObject.SetActive(false);
					break;

				// Show next battle & edit deck buttons, on deck.
				case GauntletState.EState.OnDeck:
					// While here, we always want to show the next battle button.
					ButtonA.gameObject.SetActive(true);
					ButtonA.Text = Localization.GetFormatted("Next Battle", Localization.Get(string.Format("GauntletNode_Fight{0}", gs.Stage + 1).ToString())); // We are on 0-based indexing, but the strings are 1-based
					// Next Battle is clickable only when the deck passes the gauntlet's validity
					// check; Edit Deck stays clickable either way.
					ButtonA.Instance.Interactable = gs.IsDeckValid;
					ProxyButton.VerifySetButtonClickHandler(ButtonA, new UnityAction(() => NextBattle()));
					ButtonB.Text = Localization.Get("Edit Deck");
					ButtonB.Instance.Interactable = true;
					ProxyButton.VerifySetButtonClickHandler(ButtonB, new UnityAction(() => EditDeck()));
					ButtonB.gameObject.SetActive(true);
					visibleRewardsButton = true;
					break;

				case GauntletState.EState.InCombat:
					// While here, we always want to show the continue battle button.
					ButtonA.gameObject.SetActive(true);
					ButtonA.Text = Localization.Get("Continue Battle");
					ButtonA.Instance.Interactable = true;
					ProxyButton.VerifySetButtonClickHandler(ButtonA, new UnityAction(() => ContinueBattle()));
					ButtonB.gameObject.SetActive(false);
					visibleRewardsButton = false;
					break;

				case GauntletState.EState.Complete:
					ButtonA.gameObject.SetActive(false);
					ButtonB.gameObject.SetActive(false);
					visibleRewardsButton = true;
					break;
			}

			// Finally set up the rewards button to collect rewards or abandon the gauntlet.
			if (XDebug.Verify(RewardsButton != null))
			{
				// The rewards button is shown and enabled only on deck or when complete; in every
				// other state both flags end false.
				ProxyButton.VerifySetButtonActive(RewardsButton, visibleRewardsButton);
				ProxyButton.VerifySetButtonInteractable(RewardsButton, visibleRewardsButton);
                if (gs.State == GauntletState.EState.Complete)
                {
                    ProxyButton.VerifySetButtonClickHandler(RewardsButton, CollectReward);
					// Reaching any stage beyond the first offers a reward; finishing at stage 0
					// only ends the gauntlet.
					RewardsButton.Text = (gs.Stage > 0) ? "Collect Reward" : "End Gauntlet";
				}
                else
                {
					RewardsButton.Text = "Abandon Gauntlet";
					ProxyButton.VerifySetButtonClickHandler(RewardsButton, () =>
					{
						// The panel is locked while the dialog is open. OK collects whatever
						// rewards are in escrow, which also resets the gauntlet; Cancel just
						// unlocks the panel.
						Interactable = false;
						// The warning text depends on the stage: past stage 0 it uses the warning
						// that mentions rewards, otherwise the no-rewards message.
						GameDialog.Show(Localization.Get((gs.Stage > 0) ? "AbandonGauntletWarning" : "AbandonGauntletNoRewards"), Localization.Get("OK"), (int tok) =>
						{
							GameDialog.Hide(tok);
							CollectReward();
						}, Localization.Get("Cancel"), (int tok) =>
						{
							GameDialog.Hide(tok);
							Interactable = true;
						}, 0.7f, 0.0f);
					});
				}
			}

            if (XDebug.Verify(ButtonA != null && ButtonA.transform.parent != null))
			{
				RectTransform containerRect = ButtonA.transform.parent.GetComponent<RectTransform>();
				if (containerRect != null)
				{
					// Buttons were just shown, hidden and relabelled, so their parent layout is
					// rebuilt now instead of waiting for the next layout pass.
					LayoutRebuilder.ForceRebuildLayoutImmediate(containerRect);
				}
			}

			// Regardless of state, update text.
			if (XDebug.Verify(LevelText != null))
			{
				LevelText.text = Localization.Get(string.Format("GauntletLevel_Name{0}", gs.Level));
			}

			if (XDebug.Verify(InstructionText != null))
            {
				bool isCapped;
				// Estimates the trickle gold reward; isCapped selects the highlight or lowlight
				// color that is inserted into the level's instruction string along with the
				// amount.
				int _trickle = BaseGameMode.EstimateTrickleGoldReward(ClientController.Instance.GameSettings, ClientController.Instance.PlayerData, false, true, 1, out isCapped);
				GameDatabase.UIData uiDb = GameDatabase.UiData;
				Color32 color = isCapped ? uiDb.UiCostHighlightColor : uiDb.UiCostLowlightColor;

				string estimatedRewardAmt = string.Format("GauntletLevel_Instruction{0}", gs.Level);
				InstructionText.text = Localization.GetFormatted(estimatedRewardAmt, _trickle, color.ToHtmlColorString());
			}

			if (XDebug.Verify(CoinText != null))
			{
				Rewards rewardsEscrow = gs.RewardsEscrow;
				// Adds up only the gold entries held in escrow; a null escrow shows 0.
				int goldRewards = (rewardsEscrow == null) ? 0 : rewardsEscrow.Sum(r => (r.type == Rewards.Type.Gold) ? r.value.iValue : 0);
				CoinText.text = goldRewards.ToString();
			}

			var level = MTSingleton<WorldDatabase>.Instance.gauntletdb.GetLevel(gs.Level);
			if (level != null)
			{
				// Populate the life meters if needed and if available.
				if (XDebug.Verify(LivesPanel != null && PipsPanel != null))
				{
					// The normal gauntlet scenario - we have a next battle and lives are enabled.
					if (gs.HasNextBout && level.Lives > 1)
					{
						LivesPanel.SetActive(true);
						for (int i = 0; i < MaxNumPips; ++i)
						{
							Transform pip = PipsPanel.transform.Find(string.Format("Pip{0}", i));
							if (XDebug.Verify(pip != null))
							{
								SetupLifePip(pip.gameObject, i < level.Lives, i < gs.Lives);
							}
						}
					}
					else
					{
						LivesPanel.SetActive(false);
					}
				}
			}

			Interactable = true;
        }

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		#endregion

		#region Button delegates

		/// <summary>Select back button clicked.</summary>
		public void ClickBack()
		{
			// Clearing this panel's modal state is how the back action closes it; this method
			// itself does not touch the buttons or the gauntlet state.
			ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, GauntletPanel.instance);
		}

		#endregion

		private void disableButtons()
		{
			ButtonA.Instance.Interactable = false;
			ButtonB.Instance.Interactable = false;
		}

		#region State logic

		/// <summary>
		/// Asks the server to start a gauntlet; draft(success) then plays the draft node's
		/// activation only if the start succeeded.
		/// </summary>
		public void StartGauntlet(bool gold)
		{
			disableButtons();

			ClientController.Instance.StartGauntlet(gold, (bool success) =>
			{
				draft(success);
			});
		}

		public void ContinueDraft()
		{
			disableButtons();
			draft(true);
		}

		public void EditDeck()
		{
			disableButtons();
			edit();
		}

		/// <summary>
		/// Lets callers pass a null callback; the result is then dropped.
		/// </summary>
		private static void doOnComplete(Action<bool> onComplete, bool value)
        {
			if (onComplete != null)
			{
				onComplete(value);
			}
		}

		/// <summary>
		/// Uploads the current gauntlet deck. Success means the reply is a deck action with Value
		/// 1, which also marks the deck as set locally. When not logged in or when the deck is
		/// null, no message is sent and onComplete is never called.
		/// </summary>
		public static void SendDeck(Action<bool> onComplete)
		{
			if (ClientController.Instance.IsLoggedIn)
			{
				Deck deck = ClientController.Instance.GauntletState.Deck;
				if (!XDebug.Verify(deck != null))
				{
					return;
				}

				ulong id = ClientController.Instance.RegisterMessageHandler(null, (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext) =>
				{
					GauntletAction_FeCl action = untypedMessage as GauntletAction_FeCl;
					bool succeeded = action != null && action.Action == GauntletState.EAction.Deck && action.Value == 1;
					if (succeeded)
					{
						ClientController.Instance.GauntletState.SetDeck();
					}
					doOnComplete(onComplete, succeeded);
				});
				ClientController.Instance.Send(new GauntletActionSendDeck_ClFe(id, GauntletState.EAction.Deck, deck.Cards, deck.PlayerModifiers, deck.Name, deck.Art, deck.Cardback));
			}
		}

		public void NextBattle()
		{
			disableButtons();

			if (!XDebug.Verify(ClientController.Instance.HasGauntletState)) return;
			GauntletState gauntletState = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gauntletState.IsDeckValid)) return;

			// The node for the current 0-based stage sits at item Stage + 1.
			GauntletNode node = getNode(gauntletState.Stage + 1);
			if (XDebug.Verify(node != null))
			{
				// Only on success does the list lock, the node take the opponent art, and the
				// combat scene load once the node's activation finishes.
				ClientController.Instance.BeginGauntletBout((bool success) =>
				{
					if (success)
					{
						StagesScrollList.Interactable = false;
						GUID art = gauntletState.CurrentOpponentArt;
						if (XDebug.Verify(art != GUID.Invalid))
						{
							node.SetImage(art);
						}
						node.Activate(() =>
						{
							ClientController.Instance.LoadCombatScene("Gauntlet", null, null, null);
						});
					}
				});
			}
		}

		/// <summary>
		/// Returns true once the continue request is sent. The reply handler ignores ResumeGame;
		/// for a valid next-bout reply it applies the game setup, advances the stage and loads
		/// combat, and it flags any other reply.
		/// </summary>
		private bool continueBout()
		{
			if (!XDebug.Verify(ClientController.Instance.GauntletState != null))
			{
				return false;
			}

			if (!XDebug.Verify(ClientController.Instance.GauntletState.InCombat))
			{
				return false;
			}

			if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
			{
				ulong id = ClientController.Instance.RegisterMessageHandler(this, (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext) =>
				{
					switch (untypedMessage.EMessage)
					{
						case EMessage.ResumeGame:
							break;

						case EMessage.GauntletAction:
							GauntletActionNextBout_FeCl action = untypedMessage as GauntletActionNextBout_FeCl;
							if (action != null && action.Action == GauntletState.EAction.Next && action.GameSetup != null && action.Stage != null && ClientController.Instance.GauntletState != null)
							{
								ClientController.Instance.SetGameSetup(action.GameSetup);
								ClientController.Instance.GauntletState.HandleNextBout(action.Stage);
								ClientController.Instance.LoadCombatScene("Gauntlet", null, null, null);
							}
							else
							{
								XDebug.Verify(false, "Unexpected response");
							}
							break;

						default:
							XDebug.Verify(false, "Unexpected response");
							break;
					}
				});
				ClientController.Instance.Send(new GauntletAction_ClFe(id, GauntletState.EAction.Continue, ClientController.Instance.GauntletState.Stage));
				return true;
			}
			return false;
		}

		public void ContinueBattle()
		{
			disableButtons();

			if (!XDebug.Verify(ClientController.Instance.HasGauntletState)) return;
			GauntletState gauntletState = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gauntletState.InCombat)) return;

			GauntletNode node = getNode(gauntletState.Stage + 1);
			if (XDebug.Verify(node != null))
			{
				StagesScrollList.Interactable = false;
				// The list is locked first so no other node can be clicked while this node
				// animates; the continue request goes out only after the activation finishes.
				node.Activate(() =>
				{
					continueBout();
				});
			}
		}

		private void CollectReward()
		{
            XDebug.Log("Collect reward");

            // Reject if no gauntlet state.
            if (!XDebug.Verify(ClientController.Instance.HasGauntletState)) return;

			GauntletState gauntletState = ClientController.Instance.GauntletState;
			// Shows the coin-limit warning only when CoinLimitWarning decides it is needed. When
			// the player declines, just the panel is unlocked again.
			CoinLimitWarning.ShowIfNeeded(CoinLimitWarning.CalculateGoldRewardMax(gauntletState.RewardsEscrow), MainMenu2.Instance?.LoadInPanelParent, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					disableButtons();

					// Request rewards from the server.
					if (XDebug.Verify(ClientController.Instance.IsLoggedIn))
					{
						// Handles the collect reply: it applies any rewards and shows them;
						// closing the rewards view resets the gauntlet state, clears the
						// in-progress flag and rebuilds the panel.
						ulong id = ClientController.Instance.RegisterMessageHandler(this, (NetMessage untypedMessage, ResponseTable.CallbackContext callbackContext) =>
						{
							switch (untypedMessage.EMessage)
							{
								case EMessage.GauntletAction:
									GauntletActionRewards_FeCl action = untypedMessage as GauntletActionRewards_FeCl;
									if (XDebug.Verify(action != null))
									{
                                        // Issue rewards if needed.
                                        if (action.Rewards != null && action.Rewards.Count > 0)
                                        {
											ClientController.Instance.ApplyRewards(action.Rewards, MatchType.Gauntlet);
										}

                                        // Show rewards panel.
                                        showRewards(
											"No Rewards",
											action.Rewards,
											() =>
											{
												RewardsController.Instance.Hide();
												gauntletState.Reset("collect rewards");

												ClientController.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.GauntletInProgress, false);

												UpdateState();
											});
										break;
									}
									XDebug.Verify(false, "Unexpected response");
									break;

								default:
									XDebug.Verify(false, "Unexpected response");
									break;
							}
						});
						// The stage argument is 0 for this action; the reply handler above does
						// not use it.
						ClientController.Instance.Send(new GauntletAction_ClFe(id, GauntletState.EAction.CollectReward, 0));
					}
				}
				else
				{
					Interactable = true;
				}
			});
		}

		/// <summary>
		/// Hands the rewards and the completion callback to RewardsController, which runs
		/// onRewardsComplete when it finishes.
		/// </summary>
		private void showRewards(string noRewardsText, Rewards rewards, Action onRewardsComplete)
		{
			// Show rewards.
			RewardsController.InstantiateAndShow("No Rewards", rewards, onRewardsComplete);
		}

		private void edit()
		{
			// Needs either a draft state or a deck to exist; otherwise no editor opens.
			GauntletState gauntletState = ClientController.Instance.GauntletState;
			if (XDebug.Verify(gauntletState != null && (gauntletState.DraftState != null || gauntletState.Deck != null)))
			{
				// If the user bailed midway through a deck, the deck is still null, so construct it backwards.
				if (gauntletState.Deck == null)
				{
					gauntletState.Deck = gauntletState.DraftState.ConstructDeck();
					gauntletState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
				}
				// Pushing this scene first lets editDone return the player to the gauntlet menu
				// through LoadLastScene.
				ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
				ClientController.Instance.ShowEditor(new EditorSettings(
					"Title_GauntletEdit",
					gauntletState.Relics,
					gauntletState.Collection,
					gauntletState.Deck,
					EditorFlags,
					(uint)gauntletState.MinDeckSize,
					(DeckEditorUi ui) =>
				{
					editDone(ui);
				}));
			}
		}

		/// <summary>
		/// Called when the draft finishes. It mirrors edit, building the deck from the draft if
		/// needed, but opens the editor only when a draft UI was passed in.
		/// </summary>
		private void draftDone(Draft draftUi)
		{
			GauntletState gauntletState = ClientController.Instance.GauntletState;
			if (XDebug.Verify(gauntletState != null && (gauntletState.DraftState != null || gauntletState.Deck != null)))
			{
				// If the user bailed midway through a deck, the deck is still null, so construct it backwards.
				if (gauntletState.Deck == null)
				{
					gauntletState.Deck = gauntletState.DraftState.ConstructDeck();
					gauntletState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
				}
				if (XDebug.Verify(draftUi != null))
				{
					ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
					ClientController.Instance.ShowEditor(new EditorSettings(
						"Title_GauntletEdit",
						gauntletState.Relics,
						gauntletState.Collection,
						gauntletState.Deck,
						EditorFlags,
						(uint)gauntletState.MinDeckSize,
						(DeckEditorUi ui) =>
					{
						editDone(ui);
					}));
				}
			}
		}

		/// <summary>
		/// Static so it works after the scene change, using only the shared state. An invalid deck
		/// shows the minimum-size dialog and is not uploaded; a valid one is sent with SendDeck.
		/// </summary>
		private static void editDone(DeckEditorUi editorUi)
		{
			GauntletState gauntletState = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gauntletState != null && gauntletState.Deck != null))
			{
				return;
			}

			if (!gauntletState.IsDeckValid)
			{
				GameDialog.Show(Localization.GetFormatted("InvalidDraftDeck", gauntletState.MinDeckSize), Localization.Get("OK"));
				return;
			}

			SendDeck((bool success) =>
			{
				if (success)
				{
					// If a cancellation occurred, editorUi is null.
					if (editorUi != null)
                    {
						ClientController.Instance.PushScene("MainMenu2", "Gauntlet");
						// The gauntlet scene is pushed again right before loading the last scene,
						// so the player returns to the gauntlet menu.
						ClientController.Instance.LoadLastScene();
					}
				}
			});
		}

		/// <summary>
		/// Goes straight to the editor once the draft is done; otherwise it opens the draft scene
		/// with draftPick and draftDone as its callbacks.
		/// </summary>
		private void draft()
		{
			if (!XDebug.Verify(ClientController.Instance.HasGauntletState)) return;
			GauntletState gauntletState = ClientController.Instance.GauntletState;
			if (!XDebug.Verify(gauntletState.DraftState != null)) return;

			if (gauntletState.DraftState.Done)
			{
				edit();
			}
			else
			{
				ClientController.Instance.LoadDraft(gauntletState.DraftState, "Gauntlet", null, "Title_GauntletDraft", draftPick, draftDone);
			}
		}

		private static void draftPick()
		{
			// In stand-alone play, the local save is written at this point; any other mode only
			// logs an error.
			if (ClientController.Instance.IsStandAlone)
			{
				GauntletState gauntletState = ClientController.Instance.GauntletState;

				// Feature request that all scenarios should save state here after draft in case of closing.
				ClientController.Instance.SaveLocal();
			}
			else
			{
				XDebug.LogError("NYI");
			}
		}

		#endregion

		/// <summary>
		/// A failed start does nothing here, so the panel stays in the state disableButtons left
		/// it.
		/// </summary>
		private void draft(bool success)
		{
			if (success)
			{
				GauntletNode node = getNode(0);
				if (XDebug.Verify(node != null))
				{
					StagesScrollList.Interactable = false;
					node.Activate(() =>
					{
						draft();
					});
				}
			}
		}

		/// <summary>
		/// Index 0 is the draft/editor node and index n is 0-based stage n-1; a missing list gives
		/// null.
		/// </summary>
		private GauntletNode getNode(int index)
		{
			if (!XDebug.Verify(StagesScrollList != null))
			{
				return null;
			}
			return StagesScrollList.GetItem(index) as GauntletNode;
		}
	}
}
