/*
 * One friend row in the community list, filled from a ClientSocialFriend record. SetData sets the
 * name, portrait, status text and favorite button. getStatus picks the status string from
 * challenge state first and then from online presence. The favorite button sends a Favorite or
 * Unfavorite social action for this AccountId and stays disabled until SetData runs again.
 */
using System;
using UnityEngine;
using BrisaTec.Util;
using D = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    using Button = UnityEngine.UI.Button;
    using RawImage = UnityEngine.UI.RawImage;
    using Text = UnityEngine.UI.Text;

    public class CommunityFriendEntry : CommunityRelationEntry
    {
        public RawImage Portrait;
        public Text Guild;
        public Text Status;
        public Button Favorite;

        /// <summary>
        /// Taken from the friend's SocialFlags in SetData. Clicking uses it to choose between
        /// Favorite and Unfavorite, and the click does not change it.
        /// </summary>
        public bool IsFavorite { get; set; }

        public void SetData(ClientSocialFriend csf, bool canFav)
        {
            AccountId = csf.AccountId;
            if (D.Verify(Name != null))
            {
                Name.text = csf.Name ?? "";
            }
            if (D.Verify(Portrait != null))
            {
                // With an invalid picture ID the texture isn't changed, so a reused row keeps
                // whatever portrait it had before.
                if (csf.Pic != GUID.Invalid)
                {
                    var tex = CardUtil.LoadTexture(csf.Pic);
                    if (D.Verify(tex != null))
                    {
                        Portrait.texture = tex;
                    }
                }
            }
            if (D.Verify(Guild != null))
            {
                Guild.text = "";
            }
            if (D.Verify(Status != null))
            {
                Status.text = getStatus(csf);
            }
            if (D.Verify(Favorite != null))
            {
                Favorite.gameObject.SetActive(canFav);
                if (canFav)
                {
                    // The icon sprites come from the CommunityPanel instance, so favorites are
                    // only set up when that panel and both sprites exist.
                    if (D.Verify(CommunityPanel.Instance != null && CommunityPanel.Instance.FavoriteOn != null && CommunityPanel.Instance.FavoriteOff != null))
                    {
                        IsFavorite = ((csf.Flags & SocialFlags.Favorite) != 0);
                        setFavoriteIcon(IsFavorite);
                        // Removing old listeners first keeps a reused row from sending more than
                        // one action per click. Turning interactable back on undoes the disable
                        // from the previous click.
                        Favorite.onClick.RemoveAllListeners();
                        Favorite.interactable = true;
                        Favorite.onClick.AddListener(() => onClickFavorite());
                    }
                }
            }
            setContextMenu();
        }

        private string getStatus(ClientSocialFriend csf)
        {
            var stat = "";
            MatchType matchType; bool isAccepted; bool isChallengingAlly;
            // A pending challenge wins over presence. Accepted outranks challenging an ally, which
            // outranks a plain challenge, and a TwoHG match gets the 2v2 suffix added.
            if (GlobalSingleton<ClientSocialManager>.Instance.TryGetChallengeInfo(csf.AccountId, out matchType, out isChallengingAlly, out isAccepted))
            {
                if (Localization.TryGet(
                        isAccepted ? "SocialStatus_Accepted" : (isChallengingAlly ? "SocialStatus_ChallengingAlly" : "SocialStatus_Challenging"),
                        out stat))
                {
                    if (matchType == MatchType.TwoHG)
                    {
                        stat += Localization.Get("SocialStatus_2v2");
                    }

                    return stat;
                }
            }

            // DateTime.MaxValue as LastOnline marks the friend as online now. A game ID then means
            // in game when there is a match type, or spectating when there is none. Anything else,
            // or a missing string, falls back to plain Online.
            if (csf.LastOnline == DateTime.MaxValue)
            {
                if (csf.GameId != DBID.Invalid)
                {
                    if (csf.MatchType != MatchType.None)
                    {
                        if (Localization.TryGet(SocialNotification.GetMatchTypeFormatString("SocialStatus_InGame", csf.MatchType), out stat))
                        {
                            return stat;
                        }
                    }
                    else
                    {
                        if (Localization.TryGet("SocialStatus_Spectating", out stat))
                        {
                            return stat;
                        }
                    }
                }

                Localization.TryGet("SocialStatus_Online", out stat);
                return stat;
            }
            else if (csf.LastOnline >= DateTime.MinValue)
            {
                // Any other LastOnline shows as Offline.
                Localization.TryGet("SocialStatus_Offline", out stat);
                return stat;
            }

            return stat;
        }

        private void setFavoriteIcon(bool isFavorite)
        {
            var favImage = Favorite.image;
            if (favImage != null)
            {
                favImage.sprite = isFavorite ? CommunityPanel.Instance.FavoriteOn : CommunityPanel.Instance.FavoriteOff;
            }
        }

        private void onClickFavorite()
        {
            // Favoriting is not allowed in standalone mode, so the click does nothing there.
            if (!D.Verify(!(ClientController.Instance.IsStandAlone)))
            {
                return;
            }
            // Disabled right away so a second click can't send another action before the row is
            // refreshed.
            Favorite.interactable = false;
            string name; GUID pic; long level;
            // The current name and picture are looked up from the social manager, not taken from
            // the row, and sent with the action.
            ClientSocialManager.Instance.Lookup(AccountId, out name, out pic, out level);
            var action = IsFavorite ? SocialAction.Unfavorite : SocialAction.Favorite;
            ClientSocialManager.Instance.PerformSocialAction(action, name, AccountId, pic, DateTime.UtcNow);
        }
    }
}
