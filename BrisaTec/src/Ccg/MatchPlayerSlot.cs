/*
 * Manages one player slot of a match: it shows the player's name, deck and status, and UpdateState
 * sets up its main button. In an occupied slot the button is Leave for the local player, which
 * declines the challenge, or Kick for another player, which cancels that player's challenge. In an
 * empty slot it is Invite or Challenge, which opens a find-player dialog whose entries are checked
 * against the social manager. Picking a player sends a 2v2 social action. Each challenge, decline
 * or cancel sent disables the button until the next UpdateState call turns it back on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
    public class MatchPlayerSlot : MonoBehaviour
    {
        public Text PlayerNameText;
        public Text DeckNameText;

        public ProxyButton Button0;
        public ProxyButton ButtonX;

        public Text StatusText;

        public FindPlayerDialog FindPlayerDialogPrefab;
        private FindPlayerDialog findPlayerDialog;

        public Color LocalPlayerNameColor = Color.white;
        public Color OtherPlayerNameColor = Color.grey;

        private string _PlayerName;
        /// <summary>
        /// Setting the name writes it straight to PlayerNameText.
        /// </summary>
        public string PlayerName
        {
            get { return _PlayerName; }
            set
            {
                _PlayerName = value;
                verifySetText(PlayerNameText, _PlayerName);
            }
        }
        private string _DeckName;
        /// <summary>
        /// An empty or null deck name hides DeckNameText, and the text is still assigned.
        /// </summary>
        public string DeckName
        {
            get { return _DeckName; }
            set
            {
                _DeckName = value;
                if (XDebug.Verify(DeckNameText != null))
                {
                    DeckNameText.gameObject.SetActive(!string.IsNullOrEmpty(_DeckName));
                    DeckNameText.text = _DeckName;
                }
            }
        }

        void verifySetText(Text textUi, string text)
        {
            if (XDebug.Verify(textUi != null)) textUi.text = text;
        }

        void showFindPlayerDialog(string titleText, string buttonText, Action<NameIdPair> onFindPlayerSelected,
            IEnumerable<FindPlayerDialog.FindPlayerSource> availableSources,
            FindPlayerDialog.PlayerSelectDelegate selector)
        {
            // Make sure any previous find player modal state is cleared before opening the dialog
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            // Does nothing if the overlay camera is not instantiated or has no canvas.
            if (XDebug.Verify(SceneSingleton<OverlayCamera>.IsInstantiated) && XDebug.Verify(SceneSingleton<OverlayCamera>.Instance.Canvas != null))
            {
                // The dialog is created once and reused; each call sets its title, button text and
                // callbacks again.
                if (findPlayerDialog == null)
                {
                    var parent = SceneSingleton<OverlayCamera>.Instance.Canvas.transform;
                    findPlayerDialog = UnityEngine.Object.Instantiate(FindPlayerDialogPrefab, parent, false);
                }
                findPlayerDialog.Init(titleText, buttonText, onFindPlayerSelected, availableSources, selector);

                findPlayerDialog.Show();
                // After showing the dialog, a modal state for this slot is registered with
                // ModalStates, together with a callback that hides the dialog.
                ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, () =>
                {
                    findPlayerDialog.Hide();
                });
            }
        }

        #region Ally selection
        /// <summary>
        /// Offers favorites, following, followers and online players, uses findPlayerSelectAlly as
        /// the check for each player, and calls onSelectedAlly on a pick.
        /// </summary>
        void onClickSelectAlly()
        {
            showFindPlayerDialog(
                Localization.Get("FindPlayerDialog_Title"),
                Localization.Get("MatchPlayerSlotInvite"),
                onSelectedAlly,
                new List<FindPlayerDialog.FindPlayerSource>()
                {
                    FindPlayerDialog.FindPlayerSource.Favorite,
                    FindPlayerDialog.FindPlayerSource.Following,
                    FindPlayerDialog.FindPlayerSource.Followers,
                    FindPlayerDialog.FindPlayerSource.Online,
                },
                findPlayerSelectAlly);
        }

        /// <summary>
        /// Rejects the local player, anyone Lookup cannot find, anyone whose contact date is not
        /// DateTime.MaxValue, and anyone the player is blocking. Every other player passes.
        /// </summary>
        bool isValidOtherPlayer(NameIdPair nameIdPair)
        {
            // Cannot find self
            if (ClientController.Instance.AccountId == nameIdPair.AccountId)
                return false;

            string screenName;
            DateTime contactDate;
            if (!ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out screenName, out contactDate))
                return false;

            if (contactDate != DateTime.MaxValue)
                return false;

            if (ClientSocialManager.Instance.IsBlocking(nameIdPair.AccountId))
                return false;

            return true;
        }

        /// <summary>
        /// Adds one rule to isValidOtherPlayer: a player already being challenged is rejected.
        /// </summary>
        bool isValidAlly(NameIdPair nameIdPair)
        {
            if (!isValidOtherPlayer(nameIdPair))
                return false;

            if (ClientSocialManager.Instance.IsChallenging(nameIdPair.AccountId))
                return false;

            return true;
        }

        /// <summary>
        /// Never greys out an entry or sets status text; only the bool result carries the check.
        /// </summary>
        bool findPlayerSelectAlly(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = true;
            statusText = string.Empty;
            return isValidAlly(player);
        }

        /// <summary>
        /// Clears the find-player modal state first. Then the screen name and invite id that Lookup
        /// gives for the chosen account go into a Challenge2v2Ally action stamped with the current
        /// UTC time.
        /// </summary>
        void onSelectedAlly(NameIdPair nameIdPair)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            string screenName;
            GUID inviteId;
            long serverTime;
            ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out screenName, out inviteId, out serverTime);
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.Challenge2v2Ally, screenName, nameIdPair.AccountId, inviteId, System.DateTime.UtcNow);

            // Disabled so a second invite cannot be sent; UpdateState turns it back on.
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }
        #endregion

        #region Opponent selection
        void onClickSelectChallenger()
        {
            showFindPlayerDialog(
                Localization.Get("FindPlayerDialog_Title"),
                Localization.Get("MatchPlayerSlotChallenge"),
                onSelectedChallenger,
                new List<FindPlayerDialog.FindPlayerSource>()
                {
                    FindPlayerDialog.FindPlayerSource.Favorite,
                    FindPlayerDialog.FindPlayerSource.Following,
                    FindPlayerDialog.FindPlayerSource.Followers,
                    FindPlayerDialog.FindPlayerSource.Online,
                },
                findPlayerSelectChallenger);
        }

        /// <summary>
        /// Same rules as isValidAlly: the other-player checks plus rejecting a player already being
        /// challenged.
        /// </summary>
        bool isValidChallenger(NameIdPair nameIdPair)
        {
            if (!isValidOtherPlayer(nameIdPair))
                return false;

            if (ClientSocialManager.Instance.IsChallenging(nameIdPair.AccountId))
                return false;

            return true;
        }

        bool findPlayerSelectChallenger(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = true;
            statusText = string.Empty;
            return isValidChallenger(player);
        }

        /// <summary>
        /// Same flow as onSelectedAlly, but sends Challenge2v2.
        /// </summary>
        void onSelectedChallenger(NameIdPair nameIdPair)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            string screenName;
            GUID inviteId;
            long serverTime;
            ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out screenName, out inviteId, out serverTime);
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.Challenge2v2, screenName, nameIdPair.AccountId, inviteId, System.DateTime.UtcNow);

            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        void onClickDeclineChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
        {
            // Only challengerAccountId is used; the decline is sent for that account.
            ClientSocialManager.Instance.DeclineChallenge(challengerAccountId);

            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        void onClickCancelChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
        {
            string screenName;
            GUID inviteId;
            long serverTime;
            // The slot player's screen name and invite id come from Lookup and are passed with
            // gameId to cancel that player's challenge.
            ClientSocialManager.Instance.Lookup(slotAccountId, out screenName, out inviteId, out serverTime);
            ClientSocialManager.Instance.CancelChallenge(screenName, slotAccountId, inviteId, gameId);

            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }
        #endregion

        // Updates the visual stated based on the local state of the player
        public void UpdateState(bool isInteractable, bool isLocalPlayer, DBID challengerAccountId, DBID slotAccountId, DBID gameId, bool isAlly, string statusText)
        {
            ProxyButton.VerifySetButtonActive(ButtonX, false); // We never use this for now, so always hide
            // Status text and name color are applied before the interactable check, so they update
            // even when the button ends up hidden.
            verifySetText(StatusText, statusText);
            PlayerNameText.color = (isLocalPlayer) ? LocalPlayerNameColor : OtherPlayerNameColor;

            if (isInteractable == false)
            {
                ProxyButton.VerifySetButtonActive(Button0, false);
                return;
            }

            if (slotAccountId != DBID.Invalid)
            {
                // Leave button if it's you, kick if it's your ally

                ProxyButton.VerifySetButtonActive(Button0, true);
                ProxyButton.VerifySetButtonInteractable(Button0, true);
                ProxyButton.VerifySetButtonText(Button0, (isLocalPlayer) ? "MatchPlayerSlotLeave" : "MatchPlayerSlotKick");

                // The handlers capture this call's ids, so a click acts on the state passed to the
                // latest UpdateState.
                if (isLocalPlayer)
                    ProxyButton.VerifySetButtonClickHandler(Button0, () => onClickDeclineChallenge(challengerAccountId, slotAccountId, gameId));
                else
                    ProxyButton.VerifySetButtonClickHandler(Button0, () => onClickCancelChallenge(challengerAccountId, slotAccountId, gameId));
            }
            else
            {
                // Looking for slot buttons

                ProxyButton.VerifySetButtonActive(Button0, true);
                ProxyButton.VerifySetButtonInteractable(Button0, true);
                ProxyButton.VerifySetButtonText(Button0, (isAlly) ? "MatchPlayerSlotInvite" : "MatchPlayerSlotChallenge");

                // In an empty slot, isAlly decides whether the button opens the ally picker or the
                // challenger picker.
                if (isAlly)
                    ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectAlly);
                else
                    ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectChallenger);
            }
        }
    }
}
