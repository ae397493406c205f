/*
 * Carries the arguments for opening a player profile: the account id, whether to clear history,
 * the page name, the scroll position and an optional profile. One constructor takes these values
 * directly, and the other derives them from a player entry.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ShowPlayerProfileParams
    {
        public DBID AccountId;
        public bool ClearHistory;
        public string Page;
        public float ScrollPos;
        public PlayerProfileData Profile;

        /// <summary>
        /// When called with only the first three arguments, this starts at scroll position 0 with
        /// no profile.
        /// </summary>
        public ShowPlayerProfileParams(DBID accountId, bool clearHistory, string page, float scrollPos = 0f, PlayerProfileData profileData = null)
        {
            AccountId = accountId;
            ClearHistory = clearHistory;
            Page = page;
            ScrollPos = scrollPos;
            Profile = profileData;
        }

        /// <summary>
        /// Mob entries get a generated profile and always open on the "LorePanel" page, ignoring
        /// the page argument; real players leave Profile null and use the requested page.
        /// </summary>
        public ShowPlayerProfileParams(PlayerEntryContext playerEntry, string page, bool clearHistory)
        {
            if (playerEntry.IsMob)
            {
                this.Profile = PlayerProfileDetailsPanel.GenerateMobProfileData(playerEntry);
                this.AccountId = playerEntry.Id;
                this.ClearHistory = clearHistory;
                this.Page = "LorePanel";
                // Both branches start at scroll position 1, unlike the first constructor's default
                // of 0.
                this.ScrollPos = 1f;
            }
            else
            {
                this.Profile = null;
                this.AccountId = playerEntry.Id;
                this.ClearHistory = clearHistory;
                this.Page = page;
                this.ScrollPos = 1f;
            }
        }
    }
}
