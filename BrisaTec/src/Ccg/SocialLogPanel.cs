/*
 * Builds and shows a single scrolling log of social notifications. Show creates the panel from a
 * prefab the first time, and initialize then empties Content, replays the notifications already
 * held by ClientSocialManager and sets up the chat input field. Later calls to Show only
 * reactivate the panel and switch its fade toggle on. AddNotification maps each SocialNotify type
 * to an entry prefab and a localization key, and for several incoming types it skips senders the
 * player is blocking. addEntry creates each entry under Content and records it in entries, so
 * RemoveNotification can later find it by ticket and destroy it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Only one panel is meant to exist at a time; Show creates it and stores it in the static
    /// Instance.
    /// </summary>
    public class SocialLogPanel : XPanel
    {
        // **************************************
        // Partial interface
        // **************************************
    
        public LerpToggleBase CanvasGroupLerpToggle;
    
        /// <summary>
        /// Used three ways: it is normalized in initialize, scrolled to the bottom after the
        /// replay, and given a scroll velocity on each added entry.
        /// </summary>
        public ScrollRect ScrollView;

        /// <summary>
        /// Parent of every log entry; initialize destroys its existing children before replaying
        /// notifications.
        /// </summary>
        public RectTransform Content;
        
        /// <summary>
        /// Prefab for the player's own follow, block and favorite actions and for being followed;
        /// addActionEntry always uses it.
        /// </summary>
        public SocialLogEntry ActionPrefab;

        /// <summary>
        /// Used for Login, Challenge1v1, CancelChallenge and CancelChallengeBy entries.
        /// </summary>
        public SocialLogEntry LoginPrefab;

        /// <summary>
        /// Used for Logout, ExitGame, DeclineChallengeBy and AcceptChallengeBy entries.
        /// </summary>
        public SocialLogEntry LogoutPrefab;
        
        /// <summary>
        /// getEnterGamePrefab returns this for every match type it lists.
        /// </summary>
        public SocialLogEntry FightingPrefab;
        
        /// <summary>
        /// Used for incoming 1v1 and 2v2 challenges; those entries get a button that accepts the
        /// challenge.
        /// </summary>
        public SocialLogEntry ChallengePrefab;
        
        public SocialLogEntry FightMePrefab;

        public SocialLogEntry InEmojiPrefab;
        
        public SocialLogEntry OutEmojiPrefab;
        
        /// <summary>
        /// Its inner Instance is configured in initialize, and inputEnd clears its text after a
        /// submit.
        /// </summary>
        public ProxyInputField InputField;

        public SocialContextMenu ContextMenu;
        
        /// <summary>
        /// Applied as the input field's characterLimit in initialize.
        /// </summary>
        public const int InputLimit = 100;

        /// <summary>
        /// Set by Show on first creation and reused on every later call.
        /// </summary>
        public static SocialLogPanel Instance;

        /// <summary>
        /// Holds entries in the order addEntry created them; RemoveNotification searches it by
        /// Ticket.
        /// </summary>
        private List<SocialLogEntry> entries = new List<SocialLogEntry>();

        /// <summary>
        /// Uses UnityEngine.Object's overloaded != operator, so a destroyed panel also counts as
        /// not instantiated.
        /// </summary>
        public static bool IsInstantiated
        {
            get
            {
                return Instance != null;
            }
        }

        /// <summary>
        /// Returns the panel, or null only when a new panel is needed and prefab is null. The
        /// branch is chosen by Instance.ExistsInScene(), not by a plain null check.
        /// </summary>
        public static SocialLogPanel Show(SocialLogPanel prefab, Transform parent)
        {
            if (!Instance.ExistsInScene())
            {
                if (!XDebug.Verify(prefab != null))
                {
                    return null;
                }

                // Passing false places the new panel by its local transform under parent, not by
                // its prefab world position.
                Instance = GameObject.Instantiate(prefab, parent, false);
                Instance.SetActive(true);
                // initialize runs only here, so stored notifications are replayed once per created
                // panel, not each time it is shown again.
                Instance.initialize();

                if (XDebug.Verify(Instance.CanvasGroupLerpToggle != null))
                {
                    Instance.CanvasGroupLerpToggle.IsOn = true;
                }
                
                return Instance;
            }

            // Reuse path: the existing panel is reactivated and faded back in without being
            // rebuilt.
            Instance.SetActive(true);
            Instance.CanvasGroupLerpToggle.IsOn = true;
            
            return Instance;
        }

        private void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
        
        /// <summary>
        /// Runs once after Instantiate. Any children the prefab already had under Content are
        /// removed before the stored notifications are added back.
        /// </summary>
        private void initialize()
        {
            if (XDebug.Verify(ScrollView != null))
            {
                InputNormalizer.Normalize(ScrollView, 1f);
            }

            if (XDebug.Verify(Content != null))
            {
                // Removes any children built into the prefab, so Content holds only entries
                // created from notifications.
                Content.DestroyChildren();
                
                if (ClientSocialManager.IsInstantiated)
                {
                    List<ClientSocialManager.Notification> notifications = ClientSocialManager.Instance.Notifications;
                    if (notifications != null)
                    {
                        foreach (ClientSocialManager.Notification notification in notifications)
                        {
                            // Replays in list order, so the first notification stored ends up at
                            // the top of Content.
                            AddNotification(notification.Data, notification.Time);
                        }

                        // A normalized vertical position of 0 is the bottom of a ScrollRect, which
                        // shows the most recently added entries.
                        ScrollView.verticalNormalizedPosition = 0;
                    }
                }
            }

            if (XDebug.Verify(InputField != null))
            {
                InputField.Instance.InputField.keyboardType = TouchScreenKeyboardType.Default;
                InputField.Instance.InputField.caretColor = Color.white;
                InputField.Instance.characterLimit = InputLimit;
                InputField.Instance.onValidateInput = inputValidate;

                // Clears any listeners already present so that pressing Enter runs inputEnd only
                // once.
                InputField.Instance.onEndEdit.RemoveAllListeners();
                InputField.Instance.onEndEdit.AddListener(inputEnd);
            }
        }

        public void UpdateData()
        {
        }
        
        /// <summary>
        /// Returns null and creates nothing if any reference is missing or the relation has no
        /// name. Otherwise the entry is parented to Content, tagged with the ticket and type, given
        /// text from the localized format with csr.Name filled in, and added to entries.
        /// </summary>
        private SocialLogEntry addEntry(UInt64 ticket, SocialLogEntry prefab, SocialNotify notifyType, string formatStr, ClientSocialRelation csr)
        {
            if (!XDebug.Verify(ScrollView != null && Content != null && prefab != null && csr != null && !string.IsNullOrEmpty(csr.Name)))
            {
                return null;
            }

            SocialLogEntry entry = GameObject.Instantiate(prefab, Content);
            if (!XDebug.Verify(entry != null && entry.Text != null))
            {
                return null;
            }
            
            // Resets any rotation carried over from the prefab so the entry lines up with Content.
            entry.transform.localRotation = Quaternion.identity;
            entry.Ticket = ticket;
            entry.Type = notifyType;
            entry.Text.text = Localization.GetFormatted(formatStr, csr.Name);
            entries.Add(entry);
            // Sets an upward scroll velocity of 250 units per second after each add, so the list
            // glides rather than jumping when it changes.
            ScrollView.velocity = new Vector2(0.0f, 250.0f);
            
            return entry;
        }

        /// <summary>
        /// Shorthand for addEntry with ActionPrefab.
        /// </summary>
        private SocialLogEntry addActionEntry(UInt64 ticket, SocialNotify notifyType, string formatStr, ClientSocialRelation csr)
        {
            return addEntry(ticket, ActionPrefab, notifyType, formatStr, csr);
        }

        /// <summary>
        /// Does nothing if entry is null, which happens when addEntry failed. The click listeners
        /// are replaced, so clicking runs only onClickAction.
        /// </summary>
        private void setButtonBehavior(SocialLogEntry entry, System.Action onClickAction)
        {
            if (!XDebug.Verify(entry != null && entry.Button != null && onClickAction != null))
            {
                return;
            }
            
            entry.Button.onClick.RemoveAllListeners();
            // The wrapping lambda adapts the System.Action to the button's UnityAction listener
            // type.
            entry.Button.onClick.AddListener(() => onClickAction());
        }
        
        /// <summary>
        /// Each case picks a prefab and a localization key. Incoming types are dropped when
        /// ClientSocialManager reports that the player is blocking notification.Other. Types that
        /// need a match type or an account id for a button also require Other to be a
        /// ClientSocialFriend.
        /// </summary>
        public void AddNotification(SocialNotify_FeCl notification, DateTime time)
        {
            if (!XDebug.Verify(Content != null))
            {
                return;
            }

            switch (notification.Type)
            {
                case SocialNotify.Follow:
                {
                    addActionEntry(notification.Token, SocialNotify.Follow, "SocialNotify_Following", notification.Other);
                    break;
                }

                case SocialNotify.Unfollow:
                {
                    addActionEntry(notification.Token, SocialNotify.Unfollow, "SocialNotify_Unfollowing", notification.Other);
                    break;
                }

                case SocialNotify.FollowedBy:
                {
                    // A blocked account's follow is not shown. The player's own actions above are
                    // never filtered.
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    addActionEntry(notification.Token, SocialNotify.FollowedBy, "SocialNotify_FollowedBy", notification.Other);
                    break;
                }

                case SocialNotify.Block:
                {
                    addActionEntry(notification.Token, SocialNotify.Block, "SocialNotify_Blocking", notification.Other);
                    break;
                }

                case SocialNotify.Unblock:
                {
                    addActionEntry(notification.Token, SocialNotify.Unblock, "SocialNotify_Unblocking", notification.Other);
                    break;
                }

                case SocialNotify.Favorite:
                {
                    addActionEntry(notification.Token, SocialNotify.Favorite, "SocialNotify_Favoriting", notification.Other);
                    break;
                }

                case SocialNotify.Unfavorite:
                {
                    addActionEntry(notification.Token, SocialNotify.Unfavorite, "SocialNotify_Unfavoriting", notification.Other);
                    break;
                }
                
                case SocialNotify.Login:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LoginPrefab, SocialNotify.Login, "SocialNotify_Login", notification.Other);
                    break;
                }
                
                case SocialNotify.Logout:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LogoutPrefab, SocialNotify.Logout, "SocialNotify_Logout", notification.Other);
                    break;
                }
                
                case SocialNotify.EnterGame:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    // The match type is needed to choose both the prefab and the format string, so
                    // a plain relation is rejected.
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }
                    
                    // A match type that getEnterGamePrefab does not list returns null, and no
                    // entry is created.
                    SocialLogEntry prefab = getEnterGamePrefab(csf.MatchType);
                    if (!XDebug.Verify(prefab != null))
                    {
                        break;
                    }
                    
                    // The localization key is built from the base key and the match type instead
                    // of being fixed.
                    string formatString = SocialNotification.GetMatchTypeFormatString("SocialNotify_EnterGame", csf.MatchType);
                    if (!XDebug.Verify(formatString != null))
                    {
                        break;
                    }

                    SocialLogEntry entry = addEntry(notification.Token, prefab, SocialNotify.EnterGame, formatString, csf);

                    DBID frndAid = csf.AccountId;
                    // Clicking the entry asks ClientSocialManager to watch the friend's match,
                    // using the account id read here.
                    setButtonBehavior(entry, () => ClientSocialManager.Instance.WatchMatch(frndAid));
                    break;
                }
                
                case SocialNotify.ExitGame:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LogoutPrefab, SocialNotify.ExitGame, "SocialNotify_ExitGame", notification.Other);
                    break;
                }
                
                // This is an outgoing challenge, so there is no block check.
                case SocialNotify.Challenge1v1:
                {
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LoginPrefab, SocialNotify.Challenge1v1, "SocialNotify_Challenge1v1", csf);
                    break;
                }
                
                case SocialNotify.Challenged1v1By:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }

                    // The entry is stored with Type Challenge1v1, not Challenged1v1By, so code
                    // reading entry.Type sees the outgoing kind.
                    SocialLogEntry entry = addEntry(notification.Token, ChallengePrefab, SocialNotify.Challenge1v1, "SocialNotify_Challenged1v1By", csf);

                    DBID frndAid = csf.AccountId;
                    setButtonBehavior(entry, () => ClientSocialManager.Instance.AcceptChallenge(frndAid));
                    break;
                }
                
                case SocialNotify.Challenged2v2By:
                case SocialNotify.Challenged2v2AllyBy:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }

                    // Both incoming 2v2 variants share one case and differ only in localization
                    // key. Either way the entry's Type is Challenge2v2.
                    string formatString = notification.Type == SocialNotify.Challenged2v2AllyBy ? "SocialNotify_Challenged2v2AllyBy" : "SocialNotify_Challenged2v2By";
                    SocialLogEntry entry = addEntry(notification.Token, ChallengePrefab, SocialNotify.Challenge2v2, formatString, csf);
                    
                    DBID frndAid = csf.AccountId;
                    setButtonBehavior(entry, () => ClientSocialManager.Instance.AcceptChallenge(frndAid));
                    break;
                }
                
                case SocialNotify.CancelChallenge:
                {
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LoginPrefab, SocialNotify.CancelChallenge, "SocialNotify_CancelChallenge", csf);
                    break;
                }
                
                case SocialNotify.CancelChallengeBy:
                {
                    if (ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId))
                    {
                        break;
                    }
                    
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }

                    addEntry(notification.Token, LoginPrefab, SocialNotify.CancelChallengeBy, "SocialNotify_CancelChallengeBy", csf);
                    break;
                }

                case SocialNotify.DeclineChallengeBy:
                {
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LogoutPrefab, SocialNotify.DeclineChallengeBy, "SocialNotify_DeclineChallengeBy", csf);
                    break;
                }

                case SocialNotify.AcceptChallengeBy:
                {
                    ClientSocialFriend csf = notification.Other as ClientSocialFriend;
                    if (!XDebug.Verify(csf != null))
                    {
                        break;
                    }
                    
                    addEntry(notification.Token, LogoutPrefab, SocialNotify.AcceptChallengeBy, "SocialNotify_AcceptChallengeBy", csf);
                    break;
                }

                // These types are accepted without creating an entry, so they do not reach the
                // error in default.
                case SocialNotify.SpectatorEnter:
                case SocialNotify.SpectatorLeave:
                case SocialNotify.Challenge2v2:
                case SocialNotify.Challenge2v2Ally:
                case SocialNotify.BeginChallenge:
                case SocialNotify.BeginChallengeBy:
                case SocialNotify.ChallengePending:
                case SocialNotify.MatchInQueue:
                case SocialNotify.MatchOnDeck:
                {
                    // Unused
                    break;
                }

                default:
                {
                    // Any type not listed above is logged as an error and adds nothing.
                    XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
                    break;
                }
            }
        }

        /// <summary>
        /// Removes only the first entry whose Ticket matches. An unknown ticket returns quietly,
        /// and other entries with the same ticket remain.
        /// </summary>
        public void RemoveNotification(UInt64 ticket)
        {
            if (!XDebug.Verify(Content != null && entries != null))
            {
                return;
            }

            int index = entries.FindIndex((SocialLogEntry entry) => entry.Ticket == ticket);
            if (index < 0 || index >= entries.Count)
            {
                return;
            }
            
            SocialLogEntry entry = entries[index];
            if (XDebug.Verify(entry != null))
            {
                entries.RemoveAt(index);
                // Destroy takes effect at the end of the frame. Detaching first removes the entry
                // from Content's layout right away.
                entry.transform.SetParent(null);
                GameObject.Destroy(entry.gameObject);
            }
        }

        /// <summary>
        /// Every typed character is accepted unchanged; the only input limit is characterLimit.
        /// </summary>
        private char inputValidate(string text, int charIndex, char inchar)
        {
            return inchar;
        }

        /// <summary>
        /// onEndEdit also fires when the field loses focus. Because the text is cleared only when
        /// Return or Submit was pressed this frame, clicking away keeps the typed text.
        /// </summary>
        private void inputEnd(string value)
        {
            if (!XDebug.Verify(InputField != null))
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetButtonDown("Submit"))
            {
                InputField.Instance.text = "";
            }
        }
        
        #region SOCIAL_TEMP
        /// <summary>
        /// Each of the eleven listed match types maps to FightingPrefab. Any other value returns
        /// null, which makes AddNotification skip the EnterGame entry.
        /// </summary>
        public SocialLogEntry getEnterGamePrefab(MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Demo:
                    return FightingPrefab;
                case MatchType.Story:
                    return FightingPrefab;
                case MatchType.Practice:
                    return FightingPrefab;
                case MatchType.Brawl:
                    return FightingPrefab;
                case MatchType.Gauntlet:
                    return FightingPrefab;
                case MatchType.Versus:
                    return FightingPrefab;
                case MatchType.Ranked:
                    return FightingPrefab;
                case MatchType.Arena:
                    return FightingPrefab;
                case MatchType.TwoHG:
                    return FightingPrefab;
                case MatchType.Puzzle:
                    return FightingPrefab;
                case MatchType.Trials:
                    return FightingPrefab;                    
                default:
                    break;
            }
            
            return null;
        }
        #endregion
    }
}
