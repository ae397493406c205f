/*
 * Holds one user's Twitch account details as a serializable record: identity fields, an access
 * token with its expiry time, and a refresh token.
 */
using System;

namespace BrisaTec.Ccg
{
    /// Twitch API Info
    [Serializable]
    public class TwitchData
    {
        public string Id;
        public string Login; // user_name
        public string PreferredName; // display_name
        public string Email;
        public string AccessToken;
        public DateTime AccessTokenExpiry;
        public string RefreshToken;

        /// <summary>
        /// The parameterless constructor leaves every field at its default and can be called only
        /// from within the class; the public one copies each argument into its field.
        /// </summary>
        private TwitchData() { }

        public TwitchData(
            string id,
            string login,
            string preferredName,
            string email,
            string accessToken,
            DateTime accessTokenExpiry,
            string refreshToken)
        {
            this.Id = id;
            this.Login = login;
            this.PreferredName = preferredName;
            this.Email = email;
            this.AccessToken = accessToken;
            this.AccessTokenExpiry = accessTokenExpiry;
            this.RefreshToken = refreshToken;
        }
    }
}
