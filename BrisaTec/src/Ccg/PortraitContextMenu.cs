/*
 * Builds a portrait's context menu. Instantiate places a copy of the portrait's menu prefab over
 * its target, and Show rebuilds the whole list of buttons each time it opens. Which entries appear
 * depends on whether the player is the front player, whether a game is valid and live, the social
 * manager and the emote control. Show registers the ContextMenu modal state with a callback that
 * hides the menu, and every click handler except the viewpoint switch clears that state after
 * acting. Buttons and separators are kept in items, so the next Show can destroy them.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class PortraitContextMenu : XPanel
    {
        /// <summary>
        /// Prefab handed to ClientController.ShowPlayerProfile when the Profile entry is clicked.
        /// </summary>
        public PlayerProfileDetailsPanel PlayerProfileDetailsPanelPrefab;

        public XButton ItemPrefab;
        public GameObject BreakPrefab;
        /// <summary>
        /// Text color for ordinary entries; EmoteTextColor below is used only for the emote
        /// entries.
        /// </summary>
        public Color DefaultTextColor = new Color(0f, 0.8235294f, 0.8509804f, 1f);
        public Color EmoteTextColor = new Color(0.882353f, 0.8588236f, 0.5372549f, 1f);
        /// <summary>
        /// Every button and separator created since the last clear, which lets clearItems destroy
        /// them.
        /// </summary>
        private List<GameObject> items = new List<GameObject>();
        public RectTransform Content;

        private Portrait Portrait { get; set; }

        /// <summary>
        /// Creates nothing and returns null when the portrait, its menu prefab or its target is
        /// missing. Otherwise the copy is parented to the target and takes its pivot and anchors
        /// with a zero offset, so it sits right on the target.
        /// </summary>
        public static PortraitContextMenu Instantiate(Portrait portrait)
        {
            if (XDebug.Verify(portrait != null && portrait.ContextMenuPrefab != null && portrait.ContextMenuTarget != null))
            {
                PortraitContextMenu instance = Object.Instantiate<PortraitContextMenu>(
                        portrait.ContextMenuPrefab,
                        portrait.ContextMenuTarget);

                // Show reads Portrait and its Player, so this must be set before the menu is
                // shown.
                instance.Portrait = portrait;
                
                RectTransform t = instance.GetComponent<RectTransform>();
                t.pivot = portrait.ContextMenuTarget.pivot;
                t.anchorMin = portrait.ContextMenuTarget.anchorMin;
                t.anchorMax = portrait.ContextMenuTarget.anchorMax;
                t.anchoredPosition = Vector3.zero;

                return instance;
            }

            return null;
        }

        public override void Show(bool immediate = false)
        {
            base.Show(immediate);

            // Removes the entries from the previous opening, so reopening does not stack
            // duplicates.
            this.clearItems();

            ModalStates.Instance.Set(ModalState.ContextMenu, null, () =>
            {
                this.Hide();
            });

            // During a tutorial the full menu is still built, but nothing in it can be clicked.
            this.Interactable = !TutorialController.IsTutorialActive();

            // The front player's own menu offers emotes only while a valid game is live. Other
            // players' menus offer a viewpoint switch only while a valid game is not live.
            if (this.Portrait.Player.IsFrontPlayer)
            { 
                // Emotes!
                if (this.Portrait.Player.EmoteControl != null &&
                    GameController.IsGameValid &&
                    GameController.Instance.IsLive)
                {
                    // One entry per emote class, with its label localized from the EmoteClass_ key
                    // and wrapped in quotes. Each lambda captures its own emoteInfo from this
                    // iteration.
                    foreach (var emoteInfo in Emote.EmoteClasses)
                    {
                        this.addItem(
                            "\"" + Localization.Get(string.Format("EmoteClass_{0}",  emoteInfo.Key)) + "\"",
                            () => this.clickEmote(emoteInfo),
                            true,
                            EmoteTextColor);
                    }

                    this.addBreak();
                }
            }
            else 
            {
                if (GameController.IsGameValid && !GameController.Instance.IsLive)
                {
                    this.addItem(
                        Localization.Get("ContextMenu_SwitchPOV"),
                        this.clickSwitchPov,
                        true,
                        DefaultTextColor);
                }
            }


            // Profile is added whichever branch ran above, so every menu has at least this entry.
            this.addItem(
                Localization.Get("ContextMenu_Profile"),
                () => this.clickProfile(),
                true,
                DefaultTextColor);

            if (ClientSocialManager.IsInstantiated && ClientController.Instance.Social != null)
            {
                // Follow or Unfollow is always listed, but it can be clicked only for another
                // account that is not a mob. The local player or a mob gets a greyed entry.
                var isPlayer =
                    this.Portrait.Player != null &&
                    this.Portrait.Player.AccountId != ClientController.Instance.AccountId &&
                    !this.Portrait.Player.IsMob;

                if (ClientController.Instance.Social.IsFollowing(this.Portrait.Player.AccountId))
                {
                    this.addItem(
                        Localization.Get("ContextMenu_Unfollow"),
                        this.clickUnfollow,
                        isPlayer,
                        DefaultTextColor);
                }
                else
                {
                    this.addItem(
                        Localization.Get("ContextMenu_Follow"),
                        this.clickFollow,
                        isPlayer,
                        DefaultTextColor);
                }
            }

            // The mute toggle appears only for a non-front player with an emote control in a live
            // game, and it is disabled for mobs.
            if (!this.Portrait.Player.IsFrontPlayer &&
                this.Portrait.Player.EmoteControl != null &&
                GameController.IsGameValid &&
                GameController.Instance.IsLive)
            {
                if (this.Portrait.Player.EmoteControl.Muted == true)
                {
                    this.addItem(
                        Localization.Get("ContextMenu_Unmute"),
                        this.clickUnmute,
                        !this.Portrait.Player.IsMob,
                        DefaultTextColor);
                }
                else
                {
                    this.addItem(
                        Localization.Get("ContextMenu_Mute"),
                        this.clickMute,
                        !this.Portrait.Player.IsMob,
                        DefaultTextColor);
                }
            }
        }

        /// <summary>
        /// Adds a separator under Content in call order and tracks it for the next clear.
        /// </summary>
        private void addBreak()
        {
            if (XDebug.Verify(this.BreakPrefab != null))
            {
                GameObject breakObj = Instantiate(this.BreakPrefab, this.Content);
                if (XDebug.Verify(breakObj != null))
                {
                    this.items.Add(breakObj);
                }
            }
        }

        /// <summary>
        /// Adds one button under Content, so entries appear in the order Show calls this. The
        /// button is tracked even when it cannot be clicked.
        /// </summary>
        private void addItem(string label, UnityEngine.Events.UnityAction onClick, bool interactable, UnityEngine.Color textColor)
        {
            if (XDebug.Verify(this.ItemPrefab != null))
            {
                XButton item = Instantiate(this.ItemPrefab, this.Content);
                if (XDebug.Verify(item != null))
                {
                    item.SetText(label);
                    item.SetClickAction(onClick);
                    item.Interactable = interactable;
                    item.SetTextColor(textColor);

                    this.items.Add(item.gameObject);
                }
            }
        }

        /// <summary>
        /// Destroys every tracked entry and then empties the list, so the next Show starts from an
        /// empty menu.
        /// </summary>
        private void clearItems()
        {
            foreach (GameObject item in this.items)
            {
                Destroy(item);
            }
            this.items.Clear();
        }

        /// <summary>
        /// The mute flag lives on the player's emote control; the menu closes through the modal
        /// state being cleared.
        /// </summary>
        private void clickMute()
        {
            this.Portrait.Player.EmoteControl.Muted = true;

            ModalStates.Instance.Clear(ModalState.ContextMenu);
        }
        private void clickUnmute()
        {
            this.Portrait.Player.EmoteControl.Muted = false;

            ModalStates.Instance.Clear(ModalState.ContextMenu);
        }

        /// <summary>
        /// Sends the follow request with the player's name, account id, portrait and the current
        /// UTC time.
        /// </summary>
        private void clickFollow()
        {
            ClientSocialManager.Instance.PerformSocialAction(
                SocialAction.Follow,
                this.Portrait.Player.Name,
                this.Portrait.Player.AccountId,
                this.Portrait.Player.SetupData.portrait,
                System.DateTime.UtcNow);

            ModalStates.Instance.Clear(ModalState.ContextMenu);
        }

        private void clickUnfollow()
        {
            ClientSocialManager.Instance.PerformSocialAction(
                SocialAction.Unfollow,
                this.Portrait.Player.Name,
                this.Portrait.Player.AccountId,
                this.Portrait.Player.SetupData.portrait,
                System.DateTime.UtcNow);

            ModalStates.Instance.Clear(ModalState.ContextMenu);
        }
        
        private void clickEmote(Emote.EmoteInfo emoteInfo)
        {
            // Picks a weighted variant index for the emote class's localized key. A negative index
            // means no emote is performed, but the menu still closes.
            int emoteVariantIndex = Localization.GetWeightedIndex(string.Format("EmoteClass_{0}", emoteInfo.Key));
            if (XDebug.Verify(emoteVariantIndex >= 0))
            {
                // The emote travels as an EmoteEvent that carries the player index, the emote
                // class as an int and the chosen variant.
                GamePerformer.Instance.Perform(new EmoteEvent(this.Portrait.Player.Index, (int)emoteInfo.Class, emoteVariantIndex), true);
            }

            ModalStates.Instance.Clear(ModalState.ContextMenu);
        }

        private void clickProfile()
        {
            this.showPlayerProfile();

            ModalStates.Instance.Clear(ModalState.ContextMenu);
        }

        /// <summary>
        /// Checks again that the game is not live before switching viewpoint. Unlike the other
        /// handlers, this one leaves the ContextMenu modal state set.
        /// </summary>
        private void clickSwitchPov()
        {
            if (GameController.IsInstantiated &&
                !GameController.Instance.IsLive &&
                this.Portrait != null &&
                this.Portrait.Player != null)
            {
                GameController.SwitchViewpoint(this.Portrait.Player.Index);
            }
        }

        private void showPlayerProfile()
        {
            if (XDebug.Verify(
                GameController.IsGameValid &&
                this.Portrait != null &&
                this.Portrait.Player != null))
            {
                PlayerProfileData profile = null;
                DBID accountId = this.Portrait.Player.AccountId;
                // A mob gets a profile generated from its player data, and that profile's Id
                // replaces the account id. For other players, profile is passed as null along with
                // their account id.
                if (this.Portrait.Player.IsMob)
                {
                    profile = PlayerProfileDetailsPanel.GenerateMobProfileData(this.Portrait.Player);
                    accountId = profile.Id;
                }

                ClientController.Instance.ShowPlayerProfile(
                    PlayerProfileDetailsPanelPrefab,
                    GameController.Instance,
                    GameController.Instance.LoadInPanelParent,
                    accountId,
                    EPanel.PlayerProfileDetails,
                    ModalState.CombatLoadInPanel,
                    true,
                    true,
                    false,
                    null,
                    1f,
                    profile);
            }
        }
    }
}
