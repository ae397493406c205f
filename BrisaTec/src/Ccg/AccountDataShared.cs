/*
 * Each check yields localization keys for what is wrong and nothing when the input passes; results
 * are produced lazily, so a check runs only when its result is enumerated.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Account form checks; each yields the localization keys of what is wrong, nothing when valid.
    /// </summary>
    public static class AccountDataShared
    {
        public static IEnumerable<string> ValidateEmail(string email)
        {
            if (!XString.IsValidEmail(email))
                yield return "MainMenu_InvalidEmail";
        }

        public static IEnumerable<string> ValidatePassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                yield return "MainMenu_InvalidPassword";
        }

        /// <summary>
        /// A blank name yields only the invalid-name key. The chat filter is consulted only for a
        /// non-blank name, and a null filter skips that check.
        /// </summary>
        public static IEnumerable<string> ValidatePlayerName(ChatFilter chatFilter, string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                yield return "MainMenu_InvalidPlayerName";
            else if (chatFilter != null && chatFilter.ContainsFilterable(playerName))
                yield return "MainMenu_PlayerNameFiltered";
        }
    }
}
