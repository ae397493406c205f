/*
 * Drives the arena gauntlet screen. When shown, it subscribes to matchmaking events from the
 * client controller and asks the server for the current arena state. When that reply arrives, it
 * rebuilds a scroll list of one draft/deck node plus nine fight nodes, sets up the two action
 * buttons and the rewards button, and fills in the win-loss record. Buttons and nodes lead through
 * a chain of steps: entering the arena, drafting, the deck editor, sending the deck, then starting
 * a bout. Matchmaking progress is mirrored into an embedded match panel, and matchToken holds the
 * bout's response handler until a game end or cancel clears it.
 */
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
/// <summary>
/// Panel that manages the Arena gauntlet mode.
/// </summary>
public class ArenaPanel : XBandPanel<ArenaPanel> {

    #region -- fields --

    public Text InstructionText;
    public ProxyButton ButtonA;
    public ProxyButton ButtonB;
    public ProxyButton BackButton;

    public XScrollList StagesScrollList;

    public GameObject RecordPanel;
    public Text RecordText;
    public int DetailTextSize = 48;

    public Texture2D DraftImage;
    /// <summary>
    /// Placeholder art for fight nodes whose stage has no opponent yet. It is indexed modulo its
    /// length, so with the default nine entries, the build loop gives fight 9 entry 0, while the
    /// later stage pass uses entry i-1 for list item i.
    /// </summary>
    public Texture2D[] UnknownAntagonistImage = new Texture2D[9];

    /// <summary>
    /// Speed handed to ScrollIntoView when the list scrolls to the node the player should act on
    /// next.
    /// </summary>
    public float ScrollVelocity = 0.05f;

    public ProxyButton RewardsButton;

    public MatchPanel MatchPanelInstance;
    public LerpToggleCanvasGroup MatchPanelLerpToggle;
    /// <summary>
    /// Passed as both size arguments to the label of finished stages, which show the opponent's
    /// name.
    /// </summary>
    public int OpponentNameFontSize = 16;

    /// <summary>
    /// Filters matchmaking events and decides whether the client's current queue belongs to this
    /// panel.
    /// </summary>
    private MatchType matchType = MatchType.Arena;
    /// <summary>
    /// Response token of the bout started by NextBattle; 0 means no bout handler is registered,
    /// which cancelMatch and reregisterMatchHandler both check.
    /// </summary>
    private ulong matchToken = 0;

    #endregion

    #region -- props --

    /// <summary>
    /// True only while the client controller exists and its queue is for Arena; this decides
    /// whether the match panel starts visible in Show and what it is told on each event.
    /// </summary>
    public bool IsMatchmaking {
        get {
            return ClientController.IsInstantiated &&
                ClientController.Instance.MatchQueueMatchType == matchType;
        }
    }

    /// <summary>
    /// Constant false, passed to MatchPanel.Init on both the Show and the NextBattle paths, as is
    /// AllowExpandedWindow below.
    /// </summary>
    public bool AllowAiMatch {
        get {
            return false;
        }
    }
    public bool AllowExpandedWindow {
        get {
            return false;
        }
    }

    #endregion

    protected override void Awake() {
        base.Awake();
        // The rewards button starts hidden; UpdateState decides later whether the current arena
        // state shows it.
        ProxyButton.VerifySetButtonActive(RewardsButton, false);
        ProxyButton.VerifySetButtonActive(BackButton, false);
    }

    protected override void Start() {
        if (XDebug.Verify(StagesScrollList != null &&
                StagesScrollList.Content != null)) {
            // Only the width is replaced with the panel's Width; the content keeps its current
            // height. This runs before base.Start.
            StagesScrollList.Content.sizeDelta = new Vector2(Width, StagesScrollList.Content.sizeDelta.y);
        }
        if (XDebug.Verify(InstructionText != null)) {
            InstructionText.text = Localization.Get("Arena_Instruction");
        }
        base.Start();
    }

    #region -- helper methods --

    /// <summary>
    /// Builds a two-part label using rich text: with inputs "A" and "B" and DetailTextSize 48, it
    /// returns "A &lt;size=48&gt;B&lt;/size&gt;", so the second part renders at the detail size.
    /// </summary>
    private string generateDoubleLineButtonText(string textA, string textB) {
        return string.Format("{0} <size={1}>{2}</size>",
            textA,
            DetailTextSize,
            textB);
    }

    #endregion

    public override void Show(bool immediate = false, object param = null) {
        base.Show(immediate, param);

        // Removing before adding keeps repeated Show calls from stacking duplicate handlers; Hide
        // and OnDestroy remove it again.
        ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
        ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;
        // Both action buttons stay disabled until the server's arena state arrives and UpdateState
        // decides on interactability.
        enableButtons(false);

        // With no cached arena state, the entry buttons are laid out with their gold and mythril
        // prices but left non-interactable, so the screen has content before the reply;
        // UpdateState later enables each one by balance.
        if (!ClientController.Instance.HasArenaState) {
            StagesScrollList.ClearItems();
            RecordPanel.SetActive(false);
            ProxyButton.VerifySetButtonActive(RewardsButton, false);

            int goldCost = ClientController.Instance.GameSettings.ArenaEntryFeeGold;
            ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"),
                Localization.GetFormatted("Enter Arena Gold", goldCost));
            ProxyButton.VerifySetButtonInteractable(ButtonA, false);
            ButtonA.gameObject.SetActive(true);

            int mythrilCost = ClientController.Instance.GameSettings.ArenaEntryFeeMythril;
            ButtonB.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"),
                Localization.GetFormatted("Enter Arena Mythril", mythrilCost));
            ProxyButton.VerifySetButtonInteractable(ButtonB, false);
            ButtonB.gameObject.SetActive(true);
        }

        // Asynchronous; the rebuild happens in UpdateState from the request's callback, not here.
        retrieveArenaState();

        MonoBehaviourUtil.SetGameObjectActive(MatchPanelLerpToggle, true);
        // Snaps without animation: 1 when a queue for this match type is already running as the
        // panel opens, otherwise 0.
        MatchPanelLerpToggle.SnapTo(IsMatchmaking ? 1.0f : 0.0f);

        if (IsMatchmaking) {
            // show matchmaking stuff
            MatchPanelInstance.Init(matchType, null, null, cancelMatch,
                AllowAiMatch, AllowExpandedWindow);
            MatchPanelInstance.Show(true);
            MatchPanelInstance.SetSelectedDeckText(null);
            // Replays a status update so the match panel reflects the current queue data without
            // waiting for the next event.
            onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate,
                matchType);
        }
    }

    private void retrieveArenaState() {
        // The instance is captured at request time. A late reply is dropped if the panel no longer
        // exists or the main menu load-in modal state is no longer active for that same instance,
        // so a closed panel is not rebuilt.
        var capturedInstance = instance;
        BrisaTec.Util.GlobalSingleton<ClientController>.Instance.RetrieveArenaState(() => {
            if (!BrisaTec.Util.XBandPanel<ArenaPanel>.IsInstantiated || !ModalStates.Instance.IsActive(
                    ModalState.MainMenuLoadInPanel, capturedInstance)) {
                return;
            }
            UpdateState();
        });
    }

    /// <summary>
    /// Rebuilds the node list, buttons, rewards button and record from the client controller's
    /// ArenaState, and does nothing when that state is null.
    /// </summary>
    private void UpdateState() {
        ArenaState arenaState = BrisaTec.Util.GlobalSingleton<ClientController>.Instance.ArenaState;

        if (!XDebug.Verify(arenaState != null)) {
            return;
        }

        // Stages scroll list.
        if (XDebug.Verify(StagesScrollList != null)) {
            {
                XDebug.Verify(StagesScrollList.ListItemPrefab != null);
            }

            const int NUM_STAGES = 9;

            // The list is cleared and rebuilt on every call. Item 0 is the draft/deck node and
            // item k is fight k, so ten slots are reserved.
            StagesScrollList.ClearItems();
            StagesScrollList.Reserve(1 + NUM_STAGES);

            string vanillaText = (arenaState.State == ArenaState.EState.Drafting) ?
              "GauntletNode_Draft" : "GauntletNode_EditDeck";
            var currentNode = StagesScrollList.AddItem(Localization.Get(vanillaText),
                0, true) as GauntletNode;
            if (XDebug.Verify(currentNode != null && DraftImage != null)) {
                currentNode.SetImage(DraftImage);
            }

            for (int i = 1; i <= NUM_STAGES; ++i) {
                var localizationKey = string.Format("GauntletNode_Fight{0}", i);
                currentNode = StagesScrollList.AddItem(Localization.Get(localizationKey),
                    i, true) as GauntletNode;
                if (XDebug.Verify(currentNode != null && UnknownAntagonistImage[i % UnknownAntagonistImage.Length] != null)) {
                    currentNode.SetImage(UnknownAntagonistImage[i % UnknownAntagonistImage.Length]);
                }
            }

            GauntletNode draftOrDeckNode = null;
            var items = StagesScrollList.Items;

            currentNode = items[0] as GauntletNode;
            if (XDebug.Verify(currentNode != null)) {
                // Compares by the enum's declared order, so every arena state ordered at or before
                // Drafting shows the edit-deck icon.
                currentNode.SetIcon(arenaState.State <= ArenaState.EState.Drafting ?
                    GauntletNode.IconStyle.EditDeck : GauntletNode.IconStyle.None);
                currentNode.Interactable = arenaState.State == ArenaState.EState.Drafting ||
                    arenaState.State == ArenaState.EState.BonusDraft ||
                    arenaState.State == ArenaState.EState.OnDeck;

                var stillDrafting = arenaState.State == ArenaState.EState.Drafting &&
                    arenaState.DraftState != null && arenaState.DraftState.Done;
                // Drafting and BonusDraft route to ContinueDraft, which opens the editor instead
                // once the draft is done. OnDeck routes to EditDeck; in other states no click
                // action is set here.
                if (arenaState.State == ArenaState.EState.Drafting ||
                        arenaState.State == ArenaState.EState.BonusDraft ||
                        stillDrafting) {
                    currentNode.SetClickAction(() => { ContinueDraft(); });
                } else if (arenaState.State == ArenaState.EState.OnDeck ||
                        stillDrafting) {
                    currentNode.SetClickAction(() => { EditDeck(); });
                }
                // This is the scroll target; it starts as the draft node and is replaced by the
                // next fight node when the state is OnDeck.
                draftOrDeckNode = currentNode;
            }

            for (int i = 1; i < items.Count; ++i) {
                // Maps the list index to a zero-based stage: list item 3 reads Stages[2] and
                // carries the Fight3 label.
                int iarg = i - 1;
                currentNode = items[i] as GauntletNode;
                if (XDebug.Verify(currentNode != null)) {
                    var node = currentNode;
                    ArenaState.ArenaStage.EState stageState = ArenaState.ArenaStage.EState.None;
                    GUID antagonistArt = GUID.Invalid;
                    string antagonistName = null;
                    // A missing Stages array or stage entry leaves stageState at None, so the node
                    // is drawn as an unplayed fight.
                    if (arenaState.Stages != null) {
                        if (XDebug.Verify(iarg < arenaState.Stages.Length) &&
                            arenaState.Stages[iarg] != null) {
                            stageState = arenaState.Stages[iarg].State;
                            antagonistArt = arenaState.Stages[iarg].Art;
                            antagonistName = arenaState.Stages[iarg].Name;
                        }
                    }
                    switch (stageState) {
                        case ArenaState.ArenaStage.EState.None: {
                                int img_idx = iarg % UnknownAntagonistImage.Length;
                                if (XDebug.Verify(UnknownAntagonistImage != null
                                    && UnknownAntagonistImage.Length > 0
                                    && UnknownAntagonistImage[img_idx] != null)) {
                                    node.SetImage(UnknownAntagonistImage[img_idx]);
                                }
                                node.SetIcon(GauntletNode.IconStyle.None);
                                // Only the unplayed stage equal to arenaState.Stage becomes
                                // clickable, and only in OnDeck. For example, Stage 2 makes list
                                // item 3 start NextBattle and become the scroll target.
                                if (arenaState.State == ArenaState.EState.OnDeck &&
                                        arenaState.Stage == iarg) {
                                    node.Interactable = true;
                                    node.SetClickAction(() => { NextBattle(); });
                                    draftOrDeckNode = node;
                                } else {
                                    node.Interactable = false;
                                    node.SetClickAction(null);
                                }
                                break;
                            }
                        case ArenaState.ArenaStage.EState.InProgress:
                            // An in-progress stage is not expected in this view; Verify reports it
                            // and the node keeps its placeholder from the build loop.
                            XDebug.Verify(false);
                            break;
                        case ArenaState.ArenaStage.EState.Won:
                        case ArenaState.ArenaStage.EState.Lost:
                            // Finished stages show the opponent's art, name and a won or lost
                            // icon, and are never clickable.
                            node.SetImage(antagonistArt);
                            node.SetIcon(stageState == ArenaState.ArenaStage.EState.Won ?
                                GauntletNode.IconStyle.Won : GauntletNode.IconStyle.Lose);
                            node.SetLabel(antagonistName);
                            node.SetLabelFontSize(OpponentNameFontSize, OpponentNameFontSize);
                            node.Interactable = false;
                            node.SetClickAction(null);
                            break;
                    }
                }
            }

            if (draftOrDeckNode != null) {
                StagesScrollList.ScrollIntoView(draftOrDeckNode, ScrollVelocity);
            }
        }

        // Each arena state sets text, click handler, interactability and visibility for both
        // buttons; hasRewardsButton records whether the rewards button applies.
        if (XDebug.Verify(ButtonA != null && ButtonB != null)) {
            var hasRewardsButton = false;

            switch (arenaState.State) {
                case ArenaState.EState.None:
                case ArenaState.EState.Expired: {
                        int goldCost = ClientController.Instance.GameSettings.ArenaEntryFeeGold;

                        ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"),
                            Localization.GetFormatted("Enter Arena Gold", goldCost));
                        // Enabled only when the balance covers the fee: a fee of 100 with 99 gold
                        // leaves button A disabled. Button B applies the same rule with mythril.
                        ButtonA.Instance.Interactable = ClientController.Instance.Gold >= goldCost;
                        ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { StartArena(true); });
                        ButtonA.gameObject.SetActive(true);

                        int mythrilCost = ClientController.Instance.GameSettings.ArenaEntryFeeMythril;
                        ButtonB.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"),
                            Localization.GetFormatted("Enter Arena Mythril", mythrilCost));
                        ButtonB.Instance.Interactable = ClientController.Instance.Mythril >= mythrilCost;
                        ProxyButton.VerifySetButtonClickHandler(ButtonB, () => { StartArena(false); });
                        ButtonB.gameObject.SetActive(true);
                        break;
                    }
                case ArenaState.EState.Drafting: {
                        // Once the draft is complete but the state is still Drafting, button A
                        // switches from continuing the draft to opening the editor.
                        bool drafted = arenaState.DraftState != null &&
                                       arenaState.DraftState.Done;
                        if (!drafted) {
                            ButtonA.Text = Localization.Get("Continue Draft");
                            ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { ContinueDraft(); });
                        } else {
                            ButtonA.Text = Localization.Get("Edit Deck");
                            ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { EditDeck(); });
                        }
                        ButtonA.Instance.Interactable = true;
                        ButtonA.gameObject.SetActive(true);
                        ButtonB.gameObject.SetActive(false);
                        break;
                    }
                case ArenaState.EState.BonusDraft: {
                        ButtonA.Text = Localization.Get("Bonus Draft");
                        ButtonA.Instance.Interactable = true;
                        ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { ContinueDraft(); });
                        ButtonA.gameObject.SetActive(true);
                        ButtonB.gameObject.SetActive(false);
                        hasRewardsButton = true;
                        break;
                    }
                case ArenaState.EState.OnDeck: {
                        ButtonA.Text = Localization.GetFormatted("Next Battle",
                            Localization.Get(string.Format("GauntletNode_Fight{0}", arenaState.Stage + 1)));
                        // Disabled until the deck is valid; NextBattle checks the same flag again
                        // before starting.
                        ButtonA.Instance.Interactable = arenaState.IsDeckValid;
                        ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { NextBattle(); });
                        ButtonA.gameObject.SetActive(true);

                        ButtonB.Text = Localization.Get("Edit Deck");
                        ButtonB.Instance.Interactable = true;
                        ProxyButton.VerifySetButtonClickHandler(ButtonB, () => { EditDeck(); });
                        ButtonB.gameObject.SetActive(true);

                        hasRewardsButton = true;
                        break;
                    }
                case ArenaState.EState.Complete:
                    ButtonA.gameObject.SetActive(false);
                    ButtonB.gameObject.SetActive(false);
                    hasRewardsButton = true;
                    break;
            }

            // The rewards button is shown in BonusDraft, OnDeck and Complete. In Complete it
            // collects directly, labelled by whether any wins exist; otherwise it abandons the run
            // after a confirmation whose OK also goes through CollectReward.
            if (XDebug.Verify(RewardsButton != null)) {
                ProxyButton.VerifySetButtonActive(RewardsButton, hasRewardsButton);
                ProxyButton.VerifySetButtonInteractable(RewardsButton, hasRewardsButton);
                if (arenaState.State == ArenaState.EState.Complete) {
                    ProxyButton.VerifySetButtonClickHandler(RewardsButton, CollectReward);
                    RewardsButton.Text = arenaState.Wins > 0 ?
                        "Collect Reward" : "End Arena";
                } else {
                    RewardsButton.Text = "Abandon Arena";
                    ProxyButton.VerifySetButtonClickHandler(RewardsButton, () => {
                        // The panel is locked while the dialog is open. Cancel unlocks it; OK
                        // leaves unlocking to CollectReward, which does so on its reply or when
                        // the coin warning is declined.
                        Interactable = false;
                        bool hasRewards = arenaState.Wins > 0;
                        GameDialog.Show(Localization.Get(hasRewards ?
                            "AbandonArenaWarning" : "AbandonArenaNoRewards"),
                            Localization.Get("OK"), (tok) => {
                                GameDialog.Hide(tok);
                                CollectReward();
                            }, Localization.Get("Cancel"), (tok) => {
                                GameDialog.Hide(tok);
                                Interactable = true;
                            },
                            0.7f);
                    });
                }
            }

            if (XDebug.Verify(ButtonA != null && ButtonA.transform.parent != null)) {
                var parentTransform =
                  ButtonA.transform.parent.GetComponent<RectTransform>();
                if (parentTransform != null) {
                    // Button text and visibility just changed, so the parent layout is rebuilt now
                    // rather than on the next layout pass.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(parentTransform);
                }
            }

            if (XDebug.Verify(RecordPanel != null && RecordText != null)) {
                if (arenaState != null && arenaState.InProgress) {
                    RecordPanel.SetActive(true);

                    // Each count is clamped to 0..9, and draws are the stages played minus wins
                    // and losses. Stage 5 with 3 wins and 1 loss gives "3-1-1"; Stage 4 with the
                    // same record gives "3-1".
                    var wins = XMath.Clamp(arenaState.Wins, 0, 9);
                    var losses = XMath.Clamp(arenaState.Losses, 0, 9);
                    var draws = XMath.Clamp(arenaState.Stage - wins - losses, 0, 9);
                    var format = draws == 0 ? "{0}-{1}" : "{0}-{1}-{2}";
                    RecordText.text = string.Format(format, wins, losses, draws);
                } else {
                    RecordPanel.SetActive(false);
                }
            }
        }
    }

    public override void Hide(bool immediate = false) {
        base.Hide(immediate);
        // The controller may already be gone during teardown, so it is checked before
        // unsubscribing; OnDestroy does the same.
        if (GlobalSingleton<ClientController>.IsInstantiated) {
            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        if (GlobalSingleton<ClientController>.IsInstantiated) {
            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
        }
    }

    private void onBackClicked() {
        ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, ArenaPanel.instance);
    }

    /// <summary>
    /// Affects only buttons A and B; the rewards button and the whole panel are locked separately
    /// through Interactable.
    /// </summary>
    private void enableButtons(bool value) {
        ButtonA.Instance.Interactable = value;
        ButtonB.Instance.Interactable = value;
    }

    /// <summary>
    /// true pays the gold fee and false the mythril fee. The server's answer goes to draft(bool),
    /// which starts the draft only on success.
    /// </summary>
    public void StartArena(bool gold) {
        enableButtons(false);

        ClientController.Instance.StartArena(gold, success => draft(success));
    }

    public void ContinueDraft() {
        enableButtons(false);

        draft(true);
    }

    public void EditDeck() {
        enableButtons(false);

        edit();
    }

    /// <summary>
    /// Lets callers pass a null callback.
    /// </summary>
    private static void doOnComplete(System.Action<bool> onComplete, bool value) {
        if (onComplete != null) {
            onComplete(value);
        }
    }

    /// <summary>
    /// Registers a one-shot handler under a new token before sending, so the reply is already
    /// routed when it arrives. Success requires a reply of type ArenaAction_FeCl for the Deck
    /// action with Value 1; the local state then moves to OnDeck before the callback runs. With no
    /// deck it returns without calling onComplete.
    /// </summary>
    public static void SendDeck(System.Action<bool> onComplete) {
        var deck = ClientController.Instance.ArenaState.Deck;
        if (!XDebug.Verify(deck != null)) {
            return;
        }

        ulong token = ClientController.Instance.RegisterMessageHandler(null, (untypedMessage, callbackContext) => {
            var message = untypedMessage as ArenaAction_FeCl;
            var success = message != null &&
                          message.Action == ArenaState.EAction.Deck &&
                          message.Value == 1;

            if (success) {
                ClientController.Instance.ArenaState.OnDeck();
            }

            doOnComplete(onComplete, success);
        });

        ClientController.Instance.Send(new ArenaActionSendDeck_ClFe(token,
            ArenaState.EAction.Deck, deck.Cards, deck.PlayerModifiers,
            deck.Name, deck.Art, deck.Cardback));
    }

    /// <summary>
    /// Requires an arena state, a valid deck and an existing fight node for Stage+1. It then opens
    /// the match panel with its intro and registers the bout handler under matchToken before
    /// BeginArenaBout, so the game-end message is caught.
    /// </summary>
    public void NextBattle() {
        if (!XDebug.Verify(ClientController.Instance.HasArenaState)) {
            return;
        }

        var arenaState = ClientController.Instance.ArenaState;
        if (!XDebug.Verify(arenaState.IsDeckValid)) {
            return;
        }

        enableButtons(false);

        if (!XDebug.Verify(getNode(arenaState.Stage + 1) != null)) {
            return;
        }

        MatchPanelInstance.Init(matchType, null, onBackClickedMatch, cancelMatch,
          AllowAiMatch, AllowExpandedWindow);
        MatchPanelInstance.Show(true);
        MatchPanelInstance.ShowIntro(null);
        MatchPanelInstance.SetSelectedDeckText(null);

        matchToken = ClientController.Instance.GetResponseToken();
        ClientController.Instance.RegisterMessageHandler(this,
            matchToken, (u, i) => { matchResponseFromServer(u, i); });

        ClientController.Instance.BeginArenaBout(matchToken);
    }

    /// <summary>
    /// Binds the stored bout handler again under the same token, only while a bout is pending.
    /// </summary>
    private void reregisterMatchHandler() {
        if (matchToken != 0) {
            ClientController.Instance.RegisterMessageHandler(this,
            matchToken, (u, i) => { matchResponseFromServer(u, i); });
        }
    }

    /// <summary>
    /// Only hides the match panel; the queue and matchToken are left as they are.
    /// </summary>
    private void onBackClickedMatch() {
        MatchPanelLerpToggle.IsOn = false;
    }

    /// <summary>
    /// Used both as the match panel's cancel callback and on GameEnd. It leaves the queue if one
    /// for this match type is running. If a bout handler exists, it re-enables the buttons,
    /// unregisters the handler and resets the token to 0.
    /// </summary>
    private void cancelMatch() {
        if (IsMatchmaking) {
            ClientController.Instance.CancelMatchQueue();
        }
        if (matchToken != 0) {
            enableButtons(true);
            ClientController.Instance.UnregisterMessageHandler(matchToken);
            matchToken = 0;
        }
    }

    private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) {
        var msg_enum = untypedResponse.EMessage;
        // Only GameEnd is acted on; every other message for the bout token is ignored.
        switch (msg_enum) {
            case EMessage.GameEnd: {
                    cancelMatch();
                    break;
                }
        }
    }

    private void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent,
            MatchType eventMatchType) {
        // Events for other match types are ignored so other panels' queues do not toggle this one.
        if (eventMatchType != matchType) {
            return;
        }
        MatchPanelLerpToggle.IsOn = IsMatchmaking;
        MatchPanelInstance.OnMatchMakingDataChanged(matchMakingEvent, IsMatchmaking);
    }

    /// <summary>
    /// First offers the coin-limit warning for the escrowed rewards; declining unlocks the panel.
    /// Continuing sends a CollectReward action and waits for an ArenaActionRewards_FeCl reply. When
    /// the rewards screen closes, the arena state is reset, the in-progress flag is cleared and
    /// Show runs again, which fetches fresh state.
    /// </summary>
    public void CollectReward() {
        if (!XDebug.Verify(ClientController.Instance.HasArenaState)) {
            return;
        }

        var arenaState = ClientController.Instance.ArenaState;

        // Cap out UI if sending 0 as max. Server will handle 0 too.
        CoinLimitWarning.ShowIfNeeded(
            CoinLimitWarning.CalculateGoldRewardMax(arenaState.RewardsEscrow),
            MainMenu2.Instance?.LoadInPanelParent,
            continueAnyway => {
                if (continueAnyway) {
                    if (XDebug.Verify(ClientController.Instance.IsLoggedIn)) {
                        enableButtons(false);

                        ulong token = ClientController.Instance.RegisterMessageHandler(this,
                          (untypedMessage, callbackContext) => {
                              var msg_id = untypedMessage.EMessage;
                              if (msg_id == EMessage.ArenaAction) {
                                  var msg = untypedMessage as ArenaActionRewards_FeCl;
                                  if (XDebug.Verify(msg != null)) {
                                      Interactable = true;

                                      // Rewards are applied only when the list is non-empty, but
                                      // the rewards screen is shown either way.
                                      if (msg.Rewards != null && msg.Rewards.Count > 0) {
                                          ClientController.Instance.ApplyRewards(msg.Rewards, MatchType.Arena);
                                      }

                                      showRewards("No Rewards", msg.Rewards, () => {
                                          RewardsController.Instance.Hide();
                                          arenaState.Reset("collect rewards");
                                          ClientController.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.ArenaInProgress, false);
                                          Show(false);
                                      });
                                      return;
                                  }
                              }
                              // Reached for any reply that is not an ArenaAction of the expected
                              // rewards type.
                              XDebug.Verify(false, "Unexpected response");
                          });
                        ClientController.Instance.Send(new ArenaAction_ClFe(token,
                          ArenaState.EAction.CollectReward, 0));
                    }
                } else {
                    Interactable = true;
                }
            });
    }

    private void showRewards(string noRewardsText, Rewards rewards,
        System.Action onRewardsComplete) {
        RewardsController.InstantiateAndShow("No Rewards", rewards,
                onRewardsComplete);
    }

    /// <summary>
    /// If no deck exists yet, it builds one from the draft with the favourite cardback. It pushes
    /// the MainMenu2/Arena scene so the editor can return here, then opens the editor with the
    /// run's relics, collection and minimum deck size.
    /// </summary>
    private void edit() {
        var arenaState = ClientController.Instance.ArenaState;
        if (XDebug.Verify(arenaState != null && (arenaState.DraftState != null || arenaState.Deck != null))) {
            if (arenaState.Deck == null) {
                arenaState.Deck = arenaState.DraftState.ConstructDeck();
                arenaState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
            }

            ClientController.Instance.PushScene("MainMenu2", "Arena");
            ClientController.Instance.ShowEditor(new EditorSettings("Title_ArenaEdit",
                    arenaState.Relics,
                    arenaState.Collection,
                    arenaState.Deck, GauntletPanel.EditorFlags,
                    (uint)arenaState.MinDeckSize, (DeckEditorUi ui) => { editDone(ui); }));
        }
    }

    /// <summary>
    /// Called when the draft screen finishes. It builds the deck the same way as edit, then opens
    /// the editor only when the draft UI reference is present.
    /// </summary>
    private void draftDone(Draft draftUi) {
        var arenaState = ClientController.Instance.ArenaState;
        if (XDebug.Verify(arenaState != null && (arenaState.DraftState != null || arenaState.Deck != null))) {
            if (arenaState.Deck == null) {
                arenaState.Deck = arenaState.DraftState.ConstructDeck();
                arenaState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
            }

            if (XDebug.Verify(draftUi != null)) {
                ClientController.Instance.PushScene("MainMenu2", "Arena");
                ClientController.Instance.ShowEditor(new EditorSettings("Title_ArenaEdit",
                        arenaState.Relics,
                        arenaState.Collection,
                        arenaState.Deck, GauntletPanel.EditorFlags,
                        (uint)arenaState.MinDeckSize, (DeckEditorUi ui) => { editDone(ui); }));
            }
        }
    }

    /// <summary>
    /// Static, so it works from the editor after this panel is gone. An invalid deck shows the
    /// minimum-size dialog and sends nothing. A valid deck is sent; success returns to the arena
    /// scene, and failure shows the same dialog.
    /// </summary>
    private static void editDone(DeckEditorUi editorUi) {
        var arenaState = ClientController.Instance.ArenaState;

        if (!XDebug.Verify(arenaState != null && arenaState.Deck != null)) {
            return;
        }

        if (!arenaState.IsDeckValid) {
            GameDialog.Show(
                Localization.GetFormatted("InvalidDraftDeck", arenaState.MinDeckSize),
                Localization.Get("OK"));
            return;
        }

        SendDeck(success => {
            if (editorUi != null) {
                if (success) {
                    ClientController.Instance.PushScene("MainMenu2", "Arena");
                    ClientController.Instance.LoadLastScene();
                } else {
                    GameDialog.Show(
                        Localization.GetFormatted("InvalidDraftDeck",
                            arenaState.MinDeckSize),
                        Localization.Get("OK"));
                }
            }
        });
    }

    /// <summary>
    /// A finished draft goes straight to the editor; otherwise the draft screen opens with
    /// draftDone as its completion callback.
    /// </summary>
    private void draft() {
        if (!XDebug.Verify(ClientController.Instance.HasArenaState)) {
            return;
        }

        var arenaState = ClientController.Instance.ArenaState;

        if (!XDebug.Verify(arenaState.DraftState != null)) {
            return;
        }

        if (arenaState.DraftState.Done) {
            edit();
            return;
        }

        ClientController.Instance.LoadDraft(arenaState.DraftState,
                "Arena", null, "Title_ArenaDraft", draftPick, draftDone);
    }

    private static void draftPick() {
    }

    /// <summary>
    /// On success it locks the scroll list and plays the draft node's activation before opening the
    /// draft.
    /// </summary>
    private void draft(bool success) {
        if (success) {
            var node = getNode(0);
            if (XDebug.Verify(node != null)) {
                StagesScrollList.Interactable = false;
                node.Activate(() => { draft(); });
            }
        }
    }

    /// <summary>
    /// Index 0 is the draft/deck node and index k is fight k. Returns null when the list is missing
    /// or the item is not a GauntletNode.
    /// </summary>
    private GauntletNode getNode(int index) {
        if (!XDebug.Verify(StagesScrollList != null)) {
            return null;
        }
        return StagesScrollList.GetItem(index) as GauntletNode;
    }
}
}
