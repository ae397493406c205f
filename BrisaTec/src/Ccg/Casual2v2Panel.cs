/*
 * Drives the four-seat 2v2 casual match panel: it shows the player slots, the rewards rules text
 * and a queue status row that changes with matchmaking and challenge state. Show subscribes to
 * matchmaking and social events and runs onMatchMakingDataChanged once, so the panel fills without
 * waiting for an event. Hide and OnDestroy remove those subscriptions. Each matchmaking event for
 * this match type picks a queue status state and ends with RefreshChallengeState, which rebuilds
 * every slot from the active challenge. Queue requests go through EnterQueue, and
 * matchResponseFromServer registers itself again after each server reply until a MatchOnDeck
 * message arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Casual2v2Panel : CasualBasePanel<Casual2v2Panel>
    {
        /// <summary>
        /// Localization key of the rules template; updateRulesText fills it with five values in a
        /// fixed order.
        /// </summary>
        private const string Rules  = "2v2Rules";

        /// <summary>
        /// The four containers are added in this order in Awake, so container N becomes slot index
        /// N and lines up with PlayerStates[N] of a challenge state.
        /// </summary>
        public UnityEngine.GameObject PlayerSlotContainer0;
        public UnityEngine.GameObject PlayerSlotContainer1;
        public UnityEngine.GameObject PlayerSlotContainer2;
        public UnityEngine.GameObject PlayerSlotContainer3;

        public UnityEngine.UI.Text ErrorText;

        /// <summary>
        /// Holds only the slots that passed verification, so it can have fewer than four entries;
        /// any non-null challenge state then fails the count check in RefreshChallengeState and no
        /// slot is updated.
        /// </summary>
        private List<MatchPlayerSlot> playerSlots = new List<MatchPlayerSlot>();

        protected override string MatchMakingIntro                       { get
                                                                           {
                                                                               // A non-null challenger means another player
                                                                               // challenged this one, which gets the challenge
                                                                               // intro text; issuing a challenge yourself, or
                                                                               // having none, gets the plain intro.
                                                                               Challenge challenge;
                                                                               Challenger challenger;
                                                                               if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType)
                                                                                   && challenger != null)
                                                                               {
                                                                                   return "CasualMenu_IntroChallenge2v2";
                                                                               }
                                                                               return "CasualMenu_Intro2v2";
                                                                           }
                                                                         }
        protected override string EnteringQueue                          { get { return "Match_EnteringQueue";  } }
        protected override string LookingForOpponent                     { get { return "Match_Looking2v2";       } }
        protected override string MatchMakingQueueUpdate                 { get { return "CasualMenu_QueueUpdate2v2"; } }
        protected override string MatchOnDeckUpdate                      { get { return "Match_OnDeckUpdate";    } }
        protected override string MatchOnDeckReady                       { get { return "Match_OnDeckReady";     } }
        protected override MatchType matchType                           { get { return MatchType.TwoHG;                  } }
        public override bool IsMatchmaking { get {
            // IsInstantiated is checked first so the property never reaches Instance when no
            // controller exists, for example while objects are torn down; the panel counts as
            // matchmaking only while the queue is for TwoHG.
            return BrisaTec.Util.GlobalSingleton<ClientController>.IsInstantiated && BrisaTec.Util.GlobalSingleton<ClientController>.Instance.MatchQueueMatchType == matchType;
        } }

        private void addPlayerSlot(UnityEngine.GameObject playerSlotContainer)
        {
            // A missing container or one without a MatchPlayerSlot child is reported by Verify and
            // skipped, leaving a gap in the slot list.
            if (XDebug.Verify(playerSlotContainer != null))
            {
                var playerSlot =
                    BrisaTec.Util.GameObjectUtil.GetComponentInChildrenCreateProxies<MatchPlayerSlot>(playerSlotContainer);
                if (XDebug.Verify(playerSlot != null))
                {
                    playerSlots.Add(playerSlot);
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // The order of these calls fixes which container maps to which seat index.
            addPlayerSlot(PlayerSlotContainer0);
            addPlayerSlot(PlayerSlotContainer1);
            addPlayerSlot(PlayerSlotContainer2);
            addPlayerSlot(PlayerSlotContainer3);
            // Force the toggle state since the option is invalid here
            ClientController.Instance.SetPlayerPrefs_AllowAiMatch(matchType, false);
            if (AllowAiMatchToggle != null)
            {
                AllowAiMatchToggle.SetGameObjectActive(false);
            }

            // Runs after the slots exist, so rules text and the error label are set up on a
            // complete panel.
            init();
        }

        public override void Show(bool immediate, object param = null)
        {
            base.Show(immediate, param);
            updateRulesText();
            // Removing before adding keeps each handler registered once even when Show is called
            // again without a Hide between.
            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;
            ClientSocialManager.Instance.SocialActionResponse -= OnSocialActionResponse;
            ClientSocialManager.Instance.SocialActionResponse += OnSocialActionResponse;
            // The queue is flushed before the synthetic StatusUpdate, so the state it queues for
            // the current situation is the one the panel ends up showing.
            flushStatusStateQueue();
            onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);
            // Closes any open find-player dialog so it does not stay on screen over a hidden
            // panel.
            BrisaTec.Ccg.ModalStates.Instance.Clear(BrisaTec.Ccg.ModalState.FindPlayerDialog, null);
            // Each singleton is checked before its Instance is touched, because Hide can run after
            // the controller or social manager is gone.
            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
            if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
            {
                ClientSocialManager.Instance.SocialActionResponse -= OnSocialActionResponse;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Same guarded unsubscription as Hide, for when the panel is destroyed while still
            // shown.
            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
            if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
            {
                ClientSocialManager.Instance.SocialActionResponse -= OnSocialActionResponse;
            }
        }

        private void OnSocialActionResponse(SocialAction action, DBID gameId, ClientSocialRelation other, string error)
        {
        }

        /// <summary>
        /// Verify reports a missing label and the message is then dropped.
        /// </summary>
        private void setErrorText(string errorMsg)
        {
            if (XDebug.Verify(ErrorText != null))
            {
                ErrorText.text = errorMsg;
            }
        }

        /// <summary>
        /// Rebuilds every slot's name, status, invite button, ally flag and deck name from the
        /// active challenge. With a challenge you issued, your seat is index 0; with one you
        /// received, your seat is looked up by account id; with neither, every slot takes the
        /// fallback path.
        /// </summary>
        public void RefreshChallengeState()
        {
            // Get active challenge information
            Challenge challenge;
            Challenger challenger;
            ClientController.GetActiveChallengeState(out challenge, out challenger, matchType);

            ClientChallengeState challengeState = null;
            var deckId = DBID.Invalid;
            bool isChallenging = true;
            int youIndex = 0;
            var selfAccountId = DBID.Invalid;
            var challengeGroupId = DBID.Invalid;
            if (challenge != null)
            {
                selfAccountId = ClientController.Instance.AccountId;
                challengeGroupId = challenge.MatchGroupId;
                deckId = challenge.ChallengerDeckId;
                challengeState = challenge.ToClientChallengeState();
            }
            else if (challenger != null)
            {
                // For a received challenge youIndex stays -1 when the state is null or no player
                // matches your account, so no slot counts as yours and no slot is an ally slot.
                isChallenging = false;
                youIndex = -1;
                // Unlike the issuing case, the account passed to the slots here is the
                // challenger's Other account, not ClientController's own id.
                selfAccountId = challenger.Other.AccountId;
                challengeGroupId = challenger.MatchGroupId;
                deckId = challenger.DeckId;
                challengeState = challenger.ChallengeState;
                if (challengeState != null)
                {
                    youIndex = System.Array.FindIndex(challengeState.PlayerStates,
                                                      playerState =>
                                                      playerState.Player != null &&
                                                      playerState.Player.AccountId ==
                                                      ClientController.Instance.AccountId);
                }
            }

            if (XDebug.Verify(challengeState == null ||
                              challengeState.PlayerStates.Count() == playerSlots.Count))
            {
                int foundPlayerCount = 0;
                for (int i = 0; i < playerSlots.Count; i++)
                {
                    MatchPlayerSlot playerSlot = playerSlots[i];

                    bool youSlot = i == youIndex;
                    // Example: as issuer at index 0 you see invite buttons on slots 1, 2 and 3; as
                    // the challenged player only your own slot shows one. While matchmaking no
                    // slot shows any.
                    bool showInviteButton = !IsMatchmaking && ((isChallenging && !youSlot) || (!isChallenging && youSlot));
                    bool isAllySlot = youIndex >= 0 && Challenge.IsAllySlot(matchType, youIndex, i);

                    if (challengeState != null && challengeState.PlayerStates[i].Player != null)
                    {
                        var ps = challengeState.PlayerStates[i];
                        playerSlot.PlayerName = ps.Player.Name;
                        var slotStatus = string.Empty;
                        // Slot 0 never gets status text here, nor does your own seat or any slot
                        // while queued; for the rest, Accepted wins over the ally or opponent
                        // challenge label.
                        if (!IsMatchmaking && !youSlot && i!=0)
                        {
                            slotStatus = ps.Accepted ? Localization.Get("SocialStatus_Accepted") : (isAllySlot) ? Localization.Get("SocialStatus_ChallengingAlly") : Localization.Get("SocialStatus_Challenging");
                        }
                        playerSlot.UpdateState(showInviteButton, youSlot, selfAccountId, ps.Player.AccountId, challengeGroupId, isAllySlot, slotStatus);
                        // Occupied seats count toward foundPlayerCount, so they use up the Found
                        // labels shown later in the fallback branch.
                        foundPlayerCount++;
                    }
                    else
                    {
                        // An empty seat that is yours still shows your own name and account; any
                        // other empty seat gets the unknown-player name and an invalid account.
                        var matchSelectedAccount = youSlot ? ClientController.Instance.AccountId : DBID.Invalid;
                        playerSlot.PlayerName = youSlot ? ClientController.Instance.PlayerName : Localization.Get("MatchPlayerSlotPlayerUnknown");

                        string slotStatus;
                        // Outside matchmaking, or for your own seat, the status is blank. While
                        // queued, other empty seats read Found until foundPlayerCount reaches
                        // MatchPlayerCount and Looking after that. Example: MatchPlayerCount 3
                        // with you at 0 gives you, Found, Found, Looking.
                        if (!IsMatchmaking || youSlot)
                        {
                            slotStatus = string.Empty;
                            ++foundPlayerCount;
                        }
                        else if (foundPlayerCount < ClientController.Instance.MatchPlayerCount)
                        {
                            slotStatus = Localization.Get("MatchPlayerSlotStatus_Found");
                            ++foundPlayerCount;
                        }
                        else
                        {
                            slotStatus = Localization.Get("MatchPlayerSlotStatus_Looking");
                        }
                        playerSlot.UpdateState(showInviteButton, youSlot, selfAccountId, matchSelectedAccount, challengeGroupId, isAllySlot, slotStatus);
                    }

                    DeckDigest deckDigest = null;
                    // Only your own seat shows a deck; all other seats end with an empty deck
                    // name.
                    if (youSlot)
                    {
                        // With a known deck id the digest is searched by Dbid, and a miss leaves
                        // it null, so the name shows empty. If there is no digest list or no deck
                        // id, the equipped digest is used instead.
                        if (ClientController.Instance.DeckDigests != null && deckId != DBID.Invalid)
                        {
                            deckDigest = ClientController.Instance.DeckDigests.Find(entry => entry.Dbid == deckId);
                        }
                        else
                        {
                            deckDigest = ClientController.Instance.EquippedDigest;
                        }
                    }

                    if (deckDigest != null)
                    {
                        playerSlot.DeckName = deckDigest.Name;
                    }
                    else // for now we want these to render as invisible
                    {
                        playerSlot.DeckName = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Called at the end of Awake: base setup first, then rules text, then an empty error
        /// label.
        /// </summary>
        protected override void init()
        {
            base.init();
            updateRulesText();
            setErrorText(string.Empty);
        }

        private void updateRulesText()
        {
            if (XDebug.Verify(RulesText != null))
            {
                // Daily win reward settings are read here only to fill the card drop line.
                var settings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;

                int actualCost;
                bool isBonusVictory;
                int actualEppEarned;
                int actualEmblemEarned;
                int actualCardDropChance;
                // Passing true and the current player data, the preview returns the entry cost,
                // whether the win earns a bonus, and the EPP, emblem and card drop values used in
                // the text below.
                BaseGameMode.GetRewardsPreview(
                    MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings,
                    matchType,
                    ClientController.Instance.PlayerData,
                    true,
                    out actualCost,
                    out isBonusVictory,
                    out actualEppEarned,
                    out actualEmblemEarned,
                    out actualCardDropChance);

                var uiData = GameDatabase.UiData;
                // A bonus victory shows the cost in the highlight color and any other result in
                // the lowlight color; the color goes into the template as an HTML color string.
                var highlightColor = isBonusVictory ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

                // The emblem line appears only for a positive emblem count. The card drop line
                // appears for any value of zero or more, so a 0 chance still prints.
                var emblemEarnedText = (actualEmblemEarned > 0)
                    ? Localization.GetFormatted("RulesEmblem20", actualEmblemEarned)
                    : "";
                var cardDropString = (actualCardDropChance >= 0)
                    ? Localization.GetFormatted("RulesSingleCard20", actualCardDropChance,
                                                settings.DailyWinRewards)
                    : "";

                // Arguments in the order the 2v2Rules template expects: EPP earned, cost, cost
                // color, emblem line, card drop line.
                RulesText.text = Localization.GetFormatted(
                    Rules, actualEppEarned, actualCost, highlightColor.ToHtmlColorString(), emblemEarnedText,
                    cardDropString);
            }
        }

        protected override void EnterQueue()
        {
            // Clears any error left by an earlier failed attempt before a new request.
            setErrorText(string.Empty);

            Challenge challenge = ClientController.Instance.Social != null ? ClientController.Instance.Social.CurrentChallenge : null;
            // A current social challenge of the same match type is queued by its group id, so the
            // group enters together; anything else uses a plain queue request. Both paths then
            // show the same entering-queue status with a cancel button.
            if (challenge != null && challenge.MatchType == matchType)
            {
                enterMatchQueueChallenge(matchType, challenge.MatchGroupId, this.matchResponseFromServer);
                queueStatusState(EnteringQueue, true, false, true, false, true, 1f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
            }
            else
            {
                enterMatchQueue(matchType, this.matchResponseFromServer);
                queueStatusState(EnteringQueue, true, false, true, false, true, 1f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
            }
        }

        protected override void clickBackCancel()
        {
            // TryEscape returns false, so back or cancel always pops this panel.
            if (!TryEscape())
            {
                MainMenu2.Instance.PopPanel(EPanel.Casual2v2, false, false);
            }
        }

        private void cancelChallenge()
        {
            Challenge challenge;
            Challenger challenger;
            // If both a sent challenge and a received challenge are active, cancelMatch runs
            // twice, once before cancelling the sent challenge and once before declining the
            // received one.
            if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType))
            {
                if (challenge != null)
                {
                    cancelMatch();
                    ClientSocialManager.Instance.CancelChallenge(challenge.MatchGroupId);
                }
                if (challenger != null)
                {
                    cancelMatch();
                    ClientSocialManager.Instance.DeclineChallenge(challenger.Other.AccountId);
                }
            }
        }

        public bool TryEscape()
        {
            return false;
        }

        protected void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
        {
            // The controller raises events for every match type; only TwoHG events may change this
            // panel.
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
                    // Auto-ready sends MatchReady only when this panel is active, the controller
                    // allows auto ready, and the player is not ready yet, so it is not sent twice.
                    if (IsMatchmaking && IsActive() &&
                        ClientController.Instance.MatchAllowAutoReady &&
                        !ClientController.Instance.MatchLocalPlayerReady)
                    {
                        ClientController.Instance.MatchReady(true);
                    }
                    break;
            }

            // The status row is picked by priority: on-deck state first, then in-queue state, and
            // otherwise the idle intro or challenge state.
            if (IsMatchmaking && ClientController.Instance.IsMatchOnDeck)
            {
                UnityEngine.Events.UnityAction onClickAction = null;
                // Once the player is ready the play button gets no action, so a second click
                // cannot start the match again.
                if (!ClientController.Instance.MatchLocalPlayerReady)
                {
                    onClickAction = () => startMatch(OkButton);
                }

                // Example: with 2 of 4 players ready, the ready or waiting template is formatted
                // with 2 and 4.
                var buttonText = Localization.GetFormatted(
                    ClientController.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate,
                    ClientController.Instance.MatchReadyCount,
                    ClientController.Instance.MatchPlayerCount);
                queueStatusState(buttonText, false, false, true, false, false, 0.25f, null, PlayButtonText, onClickAction, CancelButtonText, cancelMatch);
            }
            else if (IsMatchmaking && ClientController.Instance.InMatchQueue)
            {
                var showAllowAiToggle = false;
                // A queue holding only this player shows the plain looking text; larger counts use
                // the queue update template with the count.
                if (ClientController.Instance.MatchPlayerCount == 1)
                {
                    queueStatusState(LookingForOpponent, true, false, true, showAllowAiToggle, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
                }
                else
                {

                    string buttonText = Localization.GetFormatted(MatchMakingQueueUpdate, ClientController.Instance.MatchPlayerCount);
                    queueStatusState(buttonText, false, false, true, showAllowAiToggle, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
                }
            }
            else
            {
                // Populate the UI to either enter the queue or display challenge information
                UnityEngine.Events.UnityAction onClickAction = null;
                Challenge challenge;
                Challenger challenger;
                // An active received challenge with no sent one leaves onClickAction null, so the
                // enter button gets no action for the challenged player.
                if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType))
                {
                    if (challenge != null)
                    {
                        string errorMsg;
                        // A sent challenge that fails validation shows its error and leaves the
                        // enter button without an action until the next event validates it.
                        if (!challenge.ValidateChallenge(out errorMsg))
                        {
                            setErrorText(errorMsg);
                            onClickAction = null;
                            // This will be a debounce error, don't cancel (they're still in a challenge)
                        }
                        else
                        {
                            setErrorText(string.Empty);
                            onClickAction = clickEnterQueue;
                        }
                    }
                }
                else
                {
                    onClickAction = clickEnterQueue;
                }

                queueStatusState(MatchMakingIntro, true, false, false, false, true, 0f, null, EnterQueueButtonText, onClickAction, null, null);
            }

            // Runs on every event that passed the type filter, so the slots always follow the
            // status row.
            RefreshChallengeState();
        }

        private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            switch (untypedResponse.EMessage)
            {
                case EMessage.QueueChallengeGame:
                {
                    var message = untypedResponse as QueueChallengeGame_FeCl;
                    if (XDebug.Verify(message != null))
                    {
                        // A non-empty Error is treated as a localization key and shown after the
                        // queue request is cancelled.
                        if (!string.IsNullOrEmpty(message.Error))
                        {
                            cancelMatch();

                            setErrorText(Localization.Get(message.Error));
                        }
                    }
                    break;
                }
                case EMessage.MatchOnDeck:
                {
                    cancelMatch();
                    // Returns instead of breaking, so the handler is not re-registered after a
                    // MatchOnDeck message.
                    return;
                }
            }

            // The handler registers itself again after each reply other than MatchOnDeck, so the
            // next queue response for this request also comes here.
            reregisterMatchHandler(this.matchResponseFromServer);
        }
    }
}
