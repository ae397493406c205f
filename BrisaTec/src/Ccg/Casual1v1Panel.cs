/*
 * Runs the casual one-versus-one matchmaking panel. It shows a rules and rewards text, puts the
 * player in the Versus queue and keeps a status line and buttons in step with ClientController's
 * matchmaking events. Show subscribes to those events and replays a status update, and Hide and
 * OnDestroy unsubscribe. Events for other match types are dropped. When a match is found, the
 * panel marks the player ready by itself if ClientController allows it, and otherwise offers a
 * Play button.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class Casual1v1Panel : CasualBasePanel<Casual1v1Panel>
    {
        const string Rules = "1v1Rules";

        /// <summary>
        /// These keys are localization strings that the shared base panel uses for its status text.
        /// </summary>
        protected override string MatchMakingIntro { get { return "CasualMenu_Intro1v1"; } }
        protected override string EnteringQueue { get { return "Match_EnteringQueue"; } }
        protected override string LookingForOpponent { get { return "Match_Looking"; } }
        protected override string MatchMakingQueueUpdate { get { return "CasualMenu_QueueUpdate1v1"; } }
        protected override string MatchOnDeckUpdate { get { return "Match_OnDeckUpdate"; } }
        protected override string MatchOnDeckReady { get { return "Match_OnDeckReady"; } }
        protected override MatchType matchType { get { return MatchType.Versus; } }

        /// <summary>
        /// True only while the client's queue is for this panel's Versus type, so queues for other
        /// modes do not drive this panel.
        /// </summary>
        public override bool IsMatchmaking
        {
            get { return GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.MatchQueueMatchType == matchType; }
        }

        protected override void Awake()
        {
            base.Awake();
            init();
        }

        public override void Show(bool immediate, object param = null)
        {
            base.Show(immediate, param);

            updateRulesText();

            // Nudge the screen based on match making data
            GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

            flushStatusStateQueue();
            // A StatusUpdate is faked so the buttons and text match the current queue state
            // straight away, without waiting for the next event.
            onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
        }
        
        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
        }

        protected override void init()
        {
            base.init();

            updateRulesText();
        }

        private void updateRulesText()
        {
            if (XDebug.Verify(RulesText != null))
            {
                GameSettings gs = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;

                GameDatabase.UIData uidata = GameDatabase.UiData;

                int xp, coins, winRewards;
                bool enoughEntry;
                // Asks for the rewards of a win first (true) and then of a loss (false) further
                // down. The outputs fill the matching placeholders of the rules string.
                BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType,
                    GlobalSingleton<ClientController>.Instance.PlayerData, true,
                    out xp, out enoughEntry, out coins, out int emblemWinRewards, out winRewards);

                // The highlight color is used when the player meets the entry requirement, and the
                // lowlight color when they do not.
                Color32 winCol = enoughEntry ? uidata.UiCostHighlightColor : uidata.UiCostLowlightColor;
                // The emblem line is shown only for a positive reward. The single-card line is
                // shown for zero or more, so only a negative value hides it.
                string winEMBStr = emblemWinRewards > 0 ? Localization.GetFormatted("RulesEmblem20", emblemWinRewards) : "";
                string winSCStr = winRewards >= 0 ? Localization.GetFormatted("RulesSingleCard20", winRewards, gs.DailyWinRewards) : "";


                int loseXp, loseCoins;
                bool loseEnoughEntry;
                BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, matchType,
                    GlobalSingleton<ClientController>.Instance.PlayerData, false,
                    out loseXp, out loseEnoughEntry, out loseCoins, out int emblemLoseRewards, out int loseRewards);

                Color32 loseCol = loseEnoughEntry ? uidata.UiCostHighlightColor : uidata.UiCostLowlightColor;
                string loseEMBStr = emblemLoseRewards > 0 ? Localization.GetFormatted("RulesEmblem20", emblemLoseRewards) : "";
                string loseSCStr = loseRewards >= 0 ? Localization.GetFormatted("RulesSingleCard20", loseRewards, gs.DailyWinRewards) : "";

                // The arguments follow the placeholder order of the rules string: win coins, xp
                // and color, then loss coins, xp and color, then the emblem and single-card lines
                // for a win and for a loss.
                RulesText.text = Localization.GetFormatted(Rules,
                    coins,
                    xp,
                    winCol.ToHtmlColorString(),
                    loseCoins,
                    loseXp,
                    loseCol.ToHtmlColorString(),
                    winEMBStr,
                    winSCStr,
                    loseEMBStr,
                    loseSCStr);
            }
        }

        protected override void EnterQueue()
        {
            // Server replies to the queue request go to matchResponseFromServer, and the status
            // then shows the entering-queue text with a cancel action.
            enterMatchQueue(matchType, matchResponseFromServer);
            queueStatusState(EnteringQueue, true, false, true, true, true, 1f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
        }

        protected override void clickBackCancel()
        {
            SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.Casual1v1, false, false);
        }

        protected void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
        {
            if (eventMatchType != matchType)
            {
                return;
            }

            switch (matchMakingEvent)
            {
                case ClientController.MatchMakingEvent.ReturnToQueue:
                case ClientController.MatchMakingEvent.Cancelled:
                    queueStatusState(MatchCanceled, true, false, false, false, true, 0.5f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
                    break;

                case ClientController.MatchMakingEvent.MatchOnDeck:
                    // The panel marks the player ready by itself only when it is visible, the
                    // client allows auto-ready and the player has not readied yet.
                    if (IsMatchmaking && IsActive() == true && GlobalSingleton<ClientController>.Instance.MatchAllowAutoReady &&
                        GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady == false)
                    {
                        GlobalSingleton<ClientController>.Instance.MatchReady(true);
                    }
                    break;

                case ClientController.MatchMakingEvent.StatusUpdate:
                    break;

                // Irrelevant to this particular screen
                default:
                    break;
            }

            // After any event, the panel state is rebuilt from ClientController in order of
            // priority: a match that is on deck, then waiting in the queue, then idle with the
            // intro text and an enter-queue button.
            if (IsMatchmaking && GlobalSingleton<ClientController>.Instance.IsMatchOnDeck)
            {
                // Client got a match, hit the player with a Play button to go
                UnityAction onClickPlay = null;
                // Play stays without a click handler once the local player is ready, so it cannot
                // trigger startMatch a second time.
                if (GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady == false)
                {
                    onClickPlay = () => { startMatch(OkButton); };
                }

                // Both strings take the ready count and the player count, for example 1 of 2
                // players ready.
                string statusMessage = Localization.GetFormatted(GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate, new object[] { GlobalSingleton<ClientController>.Instance.MatchReadyCount, GlobalSingleton<ClientController>.Instance.MatchPlayerCount });


                queueStatusState(statusMessage,
                    false, false, true, false, false, 0.25f, null,
                    PlayButtonText, onClickPlay, CancelButtonText, cancelMatch);
            }
            else if (IsMatchmaking && GlobalSingleton<ClientController>.Instance.InMatchQueue)
            {
                // We're matchmaking, but not on the deck yet
                float time = 0.25f;
                // time is fixed at 0.25, so showCancel is always true.
                bool showCancel = time >= 0;
                queueStatusState(LookingForOpponent, true, false, true, showCancel, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
            }
            else
            {
                // Reset to the original status text if we're not in a queued state
                queueStatusState(MatchMakingIntro, true, false, false, false, true, 0, null, EnterQueueButtonText, clickEnterQueue, null, null);
            }
        }

        private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            EMessage messagetype = untypedResponse.EMessage;

            switch (messagetype)
            {
                // Non-hard error, signal that the player cancelled from the queue
                case EMessage.CancelMatchmakingQueue:
                    cancelMatch();
                    break;

                default:
                    // Any reply other than a cancel registers the handler again, so this panel
                    // goes on receiving later queue responses.
                    reregisterMatchHandler(matchResponseFromServer);
                    break;
            }
        }
    }
}
