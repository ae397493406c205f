/*
 * Keeps a cache of other players' names, portraits, live match, sequence number and time, keyed by
 * account id. Game setups, match histories, league data and server social replies feed it, and it
 * is merged both ways with the followed, blocked and follower lists held in
 * ClientController.Social. Follow, block, favourite and challenge requests go out through
 * ClientController.Send, each with its own response handler. The server's SocialAction_FeCl
 * messages arrive through HandleSocialActionMessage, which updates those lists, the outgoing
 * CurrentChallenge and the incoming Challengers map. Many handlers also add a token-numbered
 * notification to a list capped at 200, which the social log panel and a registered popup show and
 * later update or remove by that token.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Caches other players' names, portraits and live-match info by account id, sends social and
    /// challenge requests, applies the server's replies to the client's social lists, and keeps a
    /// bounded list of social notifications shared with the social log and the popup.
    /// </summary>
    public class ClientSocialManager : GlobalSingleton<ClientSocialManager>
    {
        /// <summary>
        /// Read by CanChallenge, which compares it with Unity's Time.time, in seconds, for its
        /// 30-second hold-off on new challenges. No method here assigns it.
        /// </summary>
        private float lastChallengeTime;
        /// <summary>
        /// Returns the live list itself, not a copy. Later culls, removals and clears change what a
        /// caller already holds, so an index taken before adding a notification may point at a
        /// different entry afterwards.
        /// </summary>
        public List<Notification> Notifications { get { return notifications; } }

        /// <summary>
        /// Raised from the handler that registerResponseHandler installs for each outgoing request,
        /// with the reply's action, game id, other party and error text. Subscribers see every
        /// reply to a request sent through this class, including replies that carry an error.
        /// </summary>
        public event Action<SocialAction, DBID, ClientSocialRelation, string> SocialActionResponse;

        /// <summary>
        /// Empties the player cache and the notification list, and resets the token counter so that
        /// the next notification gets token 1 again. The social log panel and the popup are not
        /// told. They keep whatever entries they already show, and those entries can share token
        /// numbers with notifications added after the reset.
        /// </summary>
        public void Clear()
        {
            lookup.Clear();

            notifications.Clear();
            curNotification = 0;
        }

        /// <summary>
        /// Returns false when no social data is loaded yet, rather than failing on a null Social.
        /// </summary>
        public bool IsBlocking(DBID id)
        {
            return GlobalSingleton<ClientController>.Instance.Social != null && GlobalSingleton<ClientController>.Instance.Social.IsBlocking(id);
        }

        /// <summary>
        /// Returns null for an account that was never registered. TryGetValue leaves the out
        /// variable at its default when the key is missing.
        /// </summary>
        private Node lookupByAccountId(DBID id)
        {
            Node node;
            lookup.TryGetValue(id, out node);
            return node;
        }

        /// <summary>
        /// On a miss every out value is set to its empty form and false is returned. A hit can
        /// still yield a null or empty name, because Register stores whatever name the first report
        /// carried.
        /// </summary>
        public bool Lookup(DBID id, out string name)
        {
            Node node = lookupByAccountId(id);
            if (node == null) {
                name = null;
                return false;
            }

            name = node.Name;
            return true;
        }

        /// <summary>
        /// lastOnline is the time of the report that last won the Seq and time comparison in
        /// Register, or the time of the first report if none has won since.
        /// </summary>
        public bool Lookup(DBID id, out string name, out DateTime lastOnline)
        {
            Node node = lookupByAccountId(id);
            if (node == null) {
                name = null;
                lastOnline = DateTime.MinValue;
                return false;
            }

            name = node.Name;
            lastOnline = node.Time;
            return true;
        }

        /// <summary>
        /// seq is the stored sequence. A first report is always stored with Seq 0, and a report
        /// passed with Int64.MaxValue never changes it.
        /// </summary>
        public bool Lookup(DBID id, out string name, out GUID pic, out long seq)
        {
            Node node = lookupByAccountId(id);
            if (node == null) {
                name = null;
                pic = GUID.Invalid;
                seq = 0;
                return false;
            }

            name = node.Name;
            pic = node.Pic;
            seq = node.Seq;
            return true;
        }

        /// <summary>
        /// Used by WatchMatch, which needs a valid gameId. matchType and gameId keep the values
        /// from the last report that won in Register, or from the first report.
        /// </summary>
        public bool Lookup(DBID id, out string name, out GUID pic, out MatchType matchType, out DBID gameId)
        {
            Node node = lookupByAccountId(id);
            if (node == null) {
                name = null;
                pic = GUID.Invalid;
                matchType = MatchType.None;
                gameId = DBID.Invalid;
                return false;
            }

            name = node.Name;
            pic = node.Pic;
            matchType = node.MatchType;
            gameId = node.GameId;
            return true;
        }

        /// <summary>
        /// Builds a context from the cache only and returns null for an unknown account. The fourth
        /// constructor argument is always 0 here, and node.Time is passed as the last one.
        /// </summary>
        public PlayerEntryContext GetPlayerEntryContext(DBID id)
        {
            Node node = lookupByAccountId(id);
            if (node == null) {
                return null;
            }
            
            return new PlayerEntryContext(id, node.Name, node.Pic, 0, node.Time);
        }

        /// <summary>
        /// Merges one report about an account into the cache. A first report is stored with Seq 0
        /// whatever seq it carries. Example: a first report with seq 9 is stored as Seq 0, so a
        /// later report with seq 1 already counts as newer and replaces its match type and game id.
        /// Because Node is a class, the edits below change the cached entry in place.
        /// </summary>
        public void Register(DBID id, string name, GUID pic, MatchType matchType, DBID gameId, long seq, DateTime dateTime)
        {
            if (!lookup.ContainsKey(id)) {
                lookup.Add(id, new Node(id, name, pic, matchType, gameId, 0, dateTime));
                return;
            }
            Node node = lookup[id];
            // A newer report wins when its Seq is higher, or when Seq ties and its time is later.
            // Example: a stored Seq 5 at 10:00 is replaced by Seq 5 at 10:01 or by Seq 6 at any
            // time, but not by Seq 4.
            bool updatedByPriority = node.Seq < seq || (node.Seq == seq && dateTime > node.Time);
            // A name is filled in whenever the cache has none, even from an older report. A newer
            // report never blanks a known name with an empty one.
            if (String.IsNullOrEmpty(node.Name) || (updatedByPriority && !String.IsNullOrEmpty(name))) {
                node.Name = name;
            }
            // The portrait follows the same rule as the name: GUID.Invalid is never written over a
            // valid portrait by a newer report, but an older one may fill an empty slot.
            if (node.Pic == GUID.Invalid || (updatedByPriority && pic != GUID.Invalid)) {
                node.Pic = pic;
            }
            if (updatedByPriority) {
                node.MatchType = matchType;
                node.GameId = gameId;
                // Int64.MaxValue makes a report always win the comparison above without being
                // stored. Otherwise no later report could ever pass it and the entry would stay
                // frozen.
                if (seq != Int64.MaxValue) {
                    node.Seq = seq;
                }
                node.Time = dateTime;
            }
        }

        /// <summary>
        /// Registers a player with no live match, sequence 0. Such a call only wins by a later time
        /// when the stored Seq is also 0.
        /// </summary>
        public void Register(DBID id, string name, GUID pic, DateTime dateTime)
        {
            // Finished matches, ladder entries and first sightings of blocked players come in
            // through here.
            Register(id, name, pic, MatchType.None, DBID.Invalid, 0, dateTime);
        }

        /// <summary>
        /// Public entry point that refreshes every social list entry from the cache.
        /// </summary>
        public void ReceiveSocial()
        {
            updateSocial();
        }

        /// <summary>
        /// Pushes cached name, portrait and match info into every followed, blocked and follower
        /// entry. It does nothing in standalone mode, where there is no server-side social data.
        /// </summary>
        private void updateSocial()
        {
            // Called from ReceiveSocial, ProcessMatchHistory and ProcessLeagueInfo, so none of
            // these touch the social lists in standalone mode.
            if (GlobalSingleton<ClientController>.Instance.IsStandAlone) {
                return;
            }

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            // Verify returns the condition it checked, so a missing Social ends the call here
            // instead of throwing.
            if (!XDebug.Verify(social != null, ParamGuard.IGNORE)) {
                return;
            }

            if (XDebug.Verify(social.Following != null, ParamGuard.IGNORE)) {
                // live is false, so list entries only read from the cache or seed it. Only
                // changing the entry objects is safe inside this loop; adding to or removing from
                // the dictionary being enumerated would throw.
                foreach (KeyValuePair<DBID, ClientSocialFriend> kv in social.Following) {
                    updateClientSocialFriend(kv.Value, false);
                }
            }

            if (XDebug.Verify(social.Blocking != null, ParamGuard.IGNORE)) {
                foreach (KeyValuePair<DBID, ClientSocialRelation> kv in social.Blocking) {
                    updateClientSocialRelation(kv.Value, false);
                }
            }

            if (XDebug.Verify(social.Followers != null, ParamGuard.IGNORE)) {
                foreach (KeyValuePair<DBID, ClientSocialFriend> kv in social.Followers) {
                    updateClientSocialFriend(kv.Value, false);
                }
            }
        }

        /// <summary>
        /// Copies the cache into each of the three social lists that hold this account, so all of
        /// them show the same data.
        /// </summary>
        private void updateSocial(DBID accountId)
        {
            // Unlike the parameterless overload, this one does not check standalone mode. It is
            // only reached from updateClientSocialFriend in live mode. Each list is looked up
            // separately, because one account can be followed, blocked and a follower at the same
            // time.
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (!XDebug.Verify(social != null, ParamGuard.IGNORE)) {
                return;
            }

            ClientSocialFriend csf;
            if (XDebug.Verify(social.Following != null, ParamGuard.IGNORE) && social.Following.TryGetValue(accountId, out csf)) {
                forceUpdate(csf);
            }

            ClientSocialRelation csr;
            if (XDebug.Verify(social.Blocking != null, ParamGuard.IGNORE) && social.Blocking.TryGetValue(accountId, out csr)) {
                forceUpdate(csr);
            }

            if (XDebug.Verify(social.Followers != null, ParamGuard.IGNORE) && social.Followers.TryGetValue(accountId, out csf)) {
                forceUpdate(csf);
            }
        }

        /// <summary>
        /// Registers every other player named in a new game. Null entries and the local account are
        /// skipped, so the local player never enters the cache from here. The social lists are not
        /// refreshed afterwards.
        /// </summary>
        public void ProcessGameSetup(GameSetup gameSetup)
        {
            if (gameSetup == null || gameSetup.players == null) {
                return;
            }

            foreach (PlayerSetup player in gameSetup.players) {
                if (player == null || player.id == GlobalSingleton<ClientController>.Instance.AccountId) {
                    continue;
                }

                // Int64.MaxValue ranks this live game above any stored sequence, so the match type
                // and game id it names always replace the cached ones.
                Register(player.id, player.name, player.portrait, gameSetup.MatchType, gameSetup.id, Int64.MaxValue, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Feeds the cache from a match history, skipping null matches, matches with no player list
        /// and the local account. updateSocial runs once at the end, after all matches, so each
        /// list entry is merged with the final cached state.
        /// </summary>
        public void ProcessMatchHistory(MatchHistory matchHistory)
        {
            if (matchHistory == null || matchHistory.Matches == null) {
                return;
            }

            foreach (MatchEntry match in matchHistory.Matches) {
                if (match == null || match.Players == null) {
                    continue;
                }

                foreach (BaseMatchEntry.Player player in match.Players) {
                    if (player.Id == GlobalSingleton<ClientController>.Instance.AccountId) {
                        continue;
                    }

                    // Live matches carry match type and game id and use the current time. Finished
                    // matches record only name and portrait at the match's own time, so they
                    // cannot outrank fresher data.
                    if (match.IsLive) {
                        // A live match passes Seq 0 with the current time. Example: a stored entry
                        // with Seq 0 from an hour ago is replaced, while one with Seq 3 keeps its
                        // match info and only gains a missing name or portrait.
                        Register(player.Id, player.Name, player.Pic, match.MatchType, match.GameId, 0, DateTime.UtcNow);
                    } else {
                        Register(player.Id, player.Name, player.Pic, match.Time);
                    }
                }
            }

            updateSocial();
        }

        /// <summary>
        /// Feeds the cache from league data in two passes, first the ladder and then the ranked
        /// matches. The local account is skipped in both. The social lists are refreshed once at
        /// the end.
        /// </summary>
        public void ProcessLeagueInfo(LeagueInfo leagueInfo)
        {
            if (leagueInfo == null) {
                return;
            }

            if (leagueInfo.Ladder != null) {
                foreach (LeagueInfo.LadderEntry entry in leagueInfo.Ladder) {
                    if (entry.Id == GlobalSingleton<ClientController>.Instance.AccountId) {
                        continue;
                    }
                    // Ladder entries carry no match info, so they register with Seq 0 at the
                    // entry's Last time and only win against a stored Seq 0 that has an earlier
                    // time.
                    Register(entry.Id, entry.Name, entry.Pic, entry.Last);
                }
            }

            if (leagueInfo.Matches != null) {
                foreach (RnkMatchEntry match in leagueInfo.Matches) {
                    if (match == null || match.Players == null) {
                        continue;
                    }

                    foreach (BaseMatchEntry.Player player in match.Players) {
                        if (player.Id == GlobalSingleton<ClientController>.Instance.AccountId) {
                            continue;
                        }

                        if (match.IsLive) {
                            // Live ranked matches are stamped Versus with the Int64.MaxValue
                            // override, like a game setup. These times are local (DateTime.Now),
                            // while other callers pass UTC.
                            Register(player.Id, player.Name, player.Pic, MatchType.Versus, match.GameId, Int64.MaxValue, DateTime.Now);
                        } else {
                            Register(player.Id, player.Name, player.Pic, DateTime.Now);
                        }
                    }
                }
            }

            updateSocial();
        }

        /// <summary>
        /// Routes a UI action to the request sender for that action. Each sender passes only the
        /// account id and the action to the server, plus the game id for a cancel. The name,
        /// portrait and time are accepted here but are not part of any request. An action with no
        /// case is logged and nothing is sent.
        /// </summary>
        public void PerformSocialAction(SocialAction action, string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
        {
            switch (action)
            {
                case SocialAction.Follow:
                    Follow(name, id, pic, dateTime, matchType, gameId);
                    break;

                case SocialAction.Unfollow:
                    Unfollow(name, id, pic, dateTime, matchType, gameId);
                    break;

                case SocialAction.Block:
                    Block(name, id, pic, dateTime);
                    break;

                case SocialAction.Unblock:
                    Unblock(name, id, pic, dateTime);
                    break;

                case SocialAction.Favorite:
                    Favorite(name, id, pic, dateTime, matchType, gameId);
                    break;

                case SocialAction.Unfavorite:
                    Unfavorite(name, id, pic, dateTime, matchType, gameId);
                    break;

                case SocialAction.Challenge1v1:
                case SocialAction.Challenge2v2:
                case SocialAction.Challenge2v2Ally:
                    Challenge(action, name, id, pic);
                    break;

                case SocialAction.CancelChallenge:
                    CancelChallenge(name, id, pic, gameId);
                    break;

                default:
                    XDebug.LogError("Unexpected social action: {0}", action);
                    break;
            }
        }

        /// <summary>
        /// For actions that need no match context. MatchType.None and DBID.Invalid fill the missing
        /// arguments.
        /// </summary>
        public void PerformSocialAction(SocialAction action, string name, DBID id, GUID pic, DateTime dateTime)
        {
            PerformSocialAction(action, name, id, pic, dateTime, MatchType.None, DBID.Invalid);
        }

        /// <summary>
        /// Each request gets its own handler and sequence number. Replies are only forwarded to the
        /// SocialActionResponse event; the list changes are made in HandleSocialActionMessage.
        /// </summary>
        ulong registerResponseHandler()
        {
            // RegisterMessageHandler returns the sequence number that the request must carry so
            // that the reply finds this handler. A reply that is not a SocialAction_FeCl, or one
            // that arrives while nobody is subscribed, is dropped without notice.
            return GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, (untypedResponse, callbackContext) => {
                SocialAction_FeCl response = untypedResponse as SocialAction_FeCl;
                if (response != null && SocialActionResponse != null) {
                    SocialActionResponse(response.Action, response.GameId, response.Other, response.Error);
                }
            });
        }

        /// <summary>
        /// Fire-and-forget: the handler must be registered before Send so that its seq goes out
        /// with the request. The following list changes only once the server's Follow message
        /// reaches HandleSocialActionMessage.
        /// </summary>
        public void Follow(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.Follow));
        }

        public void Unfollow(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.Unfollow));
        }

        public void Block(string name, DBID id, GUID pic, DateTime dateTime)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.Block));
        }

        public void Unblock(string name, DBID id, GUID pic, DateTime dateTime)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.Unblock));
        }

        public void Favorite(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.Favorite));
        }

        public void Unfavorite(string name, DBID id, GUID pic, DateTime dateTime, MatchType matchType, DBID gameId)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.Unfavorite));
        }

        /// <summary>
        /// The caller's action goes out unchanged, so it alone decides whether this is a 1v1, 2v2
        /// or 2v2 ally challenge.
        /// </summary>
        public void Challenge(SocialAction action, string name, DBID id, GUID pic)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, action));
        }

        /// <summary>
        /// gameId is sent as the match group to cancel, and id names the opponent within that
        /// group.
        /// </summary>
        public void CancelChallenge(string name, DBID id, GUID pic, DBID gameId)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, id, SocialAction.CancelChallenge, gameId));
        }

        /// <summary>
        /// Cancels a whole challenge group rather than one opponent, so no account id is sent.
        /// </summary>
        public void CancelChallenge(DBID matchGroupId)
        {
            ulong seq = registerResponseHandler();
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, DBID.Invalid, SocialAction.CancelChallenge, matchGroupId));
        }

        /// <summary>
        /// The format key is chosen by match type through GetMatchTypeFormatString and then
        /// localized. The notification goes to the popup only, with no social log entry.
        /// </summary>
        public void NotifyChallengePending(MatchType matchType)
        {
            string text = Localization.Get(SocialNotification.GetMatchTypeFormatString("SocialNotify_ChallengePending", matchType));
            // Only one ChallengePending notification exists at a time. The newest one is updated
            // in place, and a new one is added only if none is found.
            if (!updateNotification(ii => ii.Type == SocialNotify.ChallengePending, text)) {
                addNotification(SocialNotify.ChallengePending, null, text, null, NotificationFlag.Popup);
            }
        }

        /// <summary>
        /// A queue of one player uses the shorter text. Any other count also fills in the player
        /// count. On an update the existing notification keeps its token, and only the popup text
        /// and click action change.
        /// </summary>
        public void NotifyMatchInQueue(MatchType matchType, long timeInQueue, int playerCount, Action clickAction)
        {
            // The queue time is in milliseconds. Example: 125000 ms gives TotalMinutes 2
            // (truncated by the cast) and Seconds 5.
            TimeSpan ts = TimeSpan.FromMilliseconds(timeInQueue);
            string text = playerCount == 1
                ? Localization.GetFormatted(SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchInQueue", matchType), (int)ts.TotalMinutes, ts.Seconds)
                : Localization.GetFormatted(SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchInQueueWithCount", matchType), (int)ts.TotalMinutes, ts.Seconds, playerCount);
            if (!updateNotification(ii => ii.Type == SocialNotify.MatchInQueue, text, clickAction)) {
                addNotification(SocialNotify.MatchInQueue, null, text, clickAction, NotificationFlag.Popup);
            }
        }

        /// <summary>
        /// The expiry is in milliseconds, like the queue time. Example: 59999 ms gives 0 minutes
        /// and 59 seconds.
        /// </summary>
        public void NotifyMatchOnDeck(MatchType matchType, long timeOnDeckExpiry, Action clickAction)
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(timeOnDeckExpiry);
            string text = Localization.GetFormatted(SocialNotification.GetMatchTypeFormatString("SocialNotify_MatchOnDeck", matchType), (int)ts.TotalMinutes, ts.Seconds);
            if (!updateNotification(ii => ii.Type == SocialNotify.MatchOnDeck, text, clickAction)) {
                addNotification(SocialNotify.MatchOnDeck, null, text, clickAction, NotificationFlag.Popup);
            }
        }

        /// <summary>
        /// Unlike the other Notify methods, each broadcast always adds a new notification and never
        /// updates an earlier one. When localize is false, the message text is shown as given.
        /// </summary>
        public void NotifyNotificationBroadcast(bool localize, string message)
        {
            string formattedMessage = localize ? Localization.Get(message) : message;
            addNotification(SocialNotify.NotificationBroadcast, null, formattedMessage, null, NotificationFlag.Popup);
        }

        /// <summary>
        /// Runs the handler only if the message has the derived type; otherwise it logs through
        /// Verify and reports false.
        /// </summary>
        private bool handleTypedMessage<T>(NetMessage message, Func<T, bool> handler) where T : NetMessage
        {
            bool result = false;
            T typedMessage = message as T;
            if (XDebug.Verify(typedMessage != null, ParamGuard.IGNORE)) {
                result = handler(typedMessage);
            }
            return result;
        }

        /// <summary>
        /// Returns true when the message was applied. If no social data is loaded, every message is
        /// refused before the error check.
        /// </summary>
        public bool HandleSocialActionMessage(SocialAction_FeCl message)
        {
            if (!XDebug.Verify(GlobalSingleton<ClientController>.Instance.Social != null, ParamGuard.IGNORE)) {
                return false;
            }

            // Any message that carries an error goes to handleError before the action is looked
            // at.
            if (message.Error != null) {
                return handleError(message);
            }

            // Challenge1v1, Challenge2v2, Challenge2v2Ally and AcceptChallenge need fields of a
            // derived message type, so they go through handleTypedMessage. That returns false when
            // the message is only the base type. The other actions use the base message directly.
            switch (message.Action) {
                case SocialAction.Follow:
                    return handleFollowMessage(message);

                case SocialAction.Unfollow:
                    return handleUnfollowMessage(message);

                case SocialAction.Block:
                    return handleBlockMessage(message);

                case SocialAction.Unblock:
                    return handleUnblockMessage(message);

                case SocialAction.Favorite:
                    return handleFavoriteMessage(message, true);

                case SocialAction.Unfavorite:
                    return handleFavoriteMessage(message, false);

                case SocialAction.FollowedBy:
                    return handleFollowedByMessage(message);

                case SocialAction.UnfollowedBy:
                    // Blocked-by and unblocked-by messages reach handlers that only return true,
                    // so nothing changes in the lists.
                    return handleUnfollowedByMessage(message);

                case SocialAction.FollowedByLink:
                    return handleFollowedByLinkMessage(message);

                case SocialAction.BlockedBy:
                    return handleBlockedByMessage(message);

                case SocialAction.UnblockedBy:
                    return handleUnblockedByMessage(message);

                case SocialAction.Challenge1v1:
                    return handleTypedMessage(message, (SocialActionChallenge_FeCl msg) => handleChallengeMessage(msg, msg.Action, MatchType.Versus, SocialNotify.Challenge1v1));

                case SocialAction.Challenge2v2:
                    return handleTypedMessage(message, (SocialActionChallenge_FeCl msg) => handleChallengeMessage(msg, msg.Action, MatchType.TwoHG, SocialNotify.Challenge2v2));

                case SocialAction.Challenge2v2Ally:
                    return handleTypedMessage(message, (SocialActionChallenge_FeCl msg) => handleChallengeMessage(msg, msg.Action, MatchType.TwoHG, SocialNotify.Challenge2v2Ally));

                case SocialAction.Challenge1v1By:
                    return handleChallengedByMessage(message, message.Action, MatchType.Versus, SocialNotify.Challenged1v1By);

                case SocialAction.Challenge2v2By:
                    return handleChallengedByMessage(message, message.Action, MatchType.TwoHG, SocialNotify.Challenged2v2By);

                case SocialAction.Challenge2v2AllyBy:
                    return handleChallengedByMessage(message, message.Action, MatchType.TwoHG, SocialNotify.Challenged2v2AllyBy);

                case SocialAction.CancelChallenge:
                    return handleCancelChallengeMessage(message);

                case SocialAction.CancelChallengeBy:
                    return handleCancelChallengeByMessage(message);

                case SocialAction.DeclineChallenge:
                    return handleDeclineChallengeMessage(message);

                case SocialAction.DeclineChallengeBy:
                    return handleDeclineChallengeByMessage(message);

                case SocialAction.AcceptChallenge:
                    return handleTypedMessage(message, (SocialActionAcceptChallenge_FeCl msg) => handleAcceptChallengeMessage(msg));

                case SocialAction.AcceptChallengeBy:
                    return handleAcceptChallengeByMessage(message, message.Action);

                case SocialAction.BeginChallenge:
                    return handleBeginChallengeMessage(message);

                default:
                    XDebug.LogError("Unexpected social action: {0}", message.Action);
                    return false;
            }
        }

        private bool handleError(SocialAction_FeCl message)
        {
            return false;
        }

        /// <summary>
        /// Merges a server entry with the cache both ways. If live, the server data first refreshes
        /// the cache and the other social lists. The entry is then filled from the cache wherever
        /// the cache has a higher Seq or the entry has a blank field.
        /// </summary>
        private void updateClientSocialFriend(ClientSocialFriend csf, bool live)
        {
            // A cached Node is looked up once. Register inside the first branch does not affect
            // the rest of the method, because it returns right after.
            Node node;
            if (!lookup.TryGetValue(csf.AccountId, out node)) {
                // A first sighting only seeds the cache. The entry itself is left as received.
                Register(csf.AccountId, csf.Name, csf.Pic, csf.MatchType, csf.GameId, csf.Seq, csf.LastOnline);
                return;
            }
            
            if (live) {
                // The cached Seq only moves forward, even in live updates.
                if (csf.Seq > node.Seq) {
                    node.Seq = csf.Seq;
                }
                if (!String.IsNullOrEmpty(csf.Name)) {
                    node.Name = csf.Name;
                }
                if (csf.Pic != GUID.Invalid) {
                    node.Pic = csf.Pic;
                }
                // In live mode the time, match type and game id are taken from the server entry
                // even when its Seq is lower than the cache's. Name and portrait are replaced only
                // by non-blank values.
                node.Time = csf.LastOnline;
                node.MatchType = csf.MatchType;
                node.GameId = csf.GameId;
                // Called before the entry is filled back from the cache below, so the other list
                // entries for this account get the freshly merged cache values.
                updateSocial(csf.AccountId);
            }

            // An empty name is always filled from the cache. A present name is overwritten only
            // when the cache is strictly newer and has a name of its own.
            if (String.IsNullOrEmpty(csf.Name) || (!String.IsNullOrEmpty(node.Name) && node.Seq > csf.Seq)) {
                csf.Name = node.Name;
            }
            if (csf.Pic == GUID.Invalid || (node.Pic != GUID.Invalid && node.Seq > csf.Seq)) {
                csf.Pic = node.Pic;
            }
            // Example: cache Seq 7 and entry Seq 5 give the entry the cache's match type, game id
            // and Seq 7. With equal Seq the entry keeps its own values.
            if (node.Seq > csf.Seq) {
                csf.MatchType = node.MatchType;
                csf.GameId = node.GameId;
                csf.Seq = node.Seq;
            }
        }

        /// <summary>
        /// Blocked entries carry no portrait or match info, so only the name and Seq are
        /// reconciled.
        /// </summary>
        private void updateClientSocialRelation(ClientSocialRelation csr, bool live)
        {
            // The live flag does not change anything here. The relation is reconciled the same way
            // in both modes.
            Node node;
            if (!lookup.TryGetValue(csr.AccountId, out node)) {
                // DateTime.MinValue as time means that any later report with Seq 0 outranks this
                // entry, because its time is later.
                Register(csr.AccountId, csr.Name, GUID.Invalid, DateTime.MinValue);
                return;
            }
            
            if (String.IsNullOrEmpty(csr.Name) || (!String.IsNullOrEmpty(node.Name) && node.Seq > csr.Seq)) {
                csr.Name = node.Name;
            }
            if (node.Seq > csr.Seq) {
                csr.Seq = node.Seq;
            }
        }

        /// <summary>
        /// Overwrites the entry with cached data regardless of Seq. Name and portrait are copied
        /// only when the cache holds a valid value.
        /// </summary>
        private void forceUpdate(ClientSocialFriend csf)
        {
            // Unlike updateClientSocialFriend, no Seq is compared or copied, and the match type,
            // game id and last-online time are always overwritten. Accounts that are not cached
            // are left untouched.
            Node node;
            if (!lookup.TryGetValue(csf.AccountId, out node)) {
                return;
            }

            if (!String.IsNullOrEmpty(node.Name)) {
                csf.Name = node.Name;
            }
            if (node.Pic != GUID.Invalid) {
                csf.Pic = node.Pic;
            }
            csf.MatchType = node.MatchType;
            csf.GameId = node.GameId;
            csf.LastOnline = node.Time;
        }

        /// <summary>
        /// Relations hold only a name, so nothing else is copied. A blank cached name never wipes a
        /// present one.
        /// </summary>
        private void forceUpdate(ClientSocialRelation csf)
        {
            Node node;
            if (!lookup.TryGetValue(csf.AccountId, out node)) {
                return;
            }

            if (!String.IsNullOrEmpty(node.Name)) {
                csf.Name = node.Name;
            }
        }

        /// <summary>
        /// Refreshes the community and social log panels only if they currently exist, so it is
        /// safe to call when no UI is loaded.
        /// </summary>
        private void updateCommunityPanel()
        {
            if (CommunityPanel.IsInstantiated) {
                CommunityPanel.Instance.UpdateData();
            }
            if (SocialLogPanel.IsInstantiated) {
                SocialLogPanel.Instance.UpdateData();
            }
        }

        /// <summary>
        /// The 2v2 panel's challenge state and the main menu profile cues are refreshed only when
        /// they exist. The profile is also checked for null.
        /// </summary>
        private void updateChallengePanel()
        {
            if (XBandPanel<Casual2v2Panel>.IsInstantiated) {
                XBandPanel<Casual2v2Panel>.Instance.RefreshChallengeState();
            }
            if (SceneSingleton<MainMenu2>.IsInstantiated && SceneSingleton<MainMenu2>.Instance.PlayerProfile != null) {
                SceneSingleton<MainMenu2>.Instance.PlayerProfile.UpdateCues();
            }
        }

        /// <summary>
        /// The entry is merged with the cache before it is added, so the following list stores the
        /// filled-in name, portrait and match info. addNotification then refreshes the community
        /// panel.
        /// </summary>
        public bool handleFollowMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);
            GlobalSingleton<ClientController>.Instance.Social.AddFollowing(csf);
            addNotification(SocialNotify.Follow, csf);
            return true;
        }

        /// <summary>
        /// Other is used as a plain relation, because an unfollow only needs the account id and
        /// name.
        /// </summary>
        public bool handleUnfollowMessage(SocialAction_FeCl message)
        {
            ClientSocialRelation csr = message.Other;
            if (!XDebug.Verify(csr != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialRelation(csr, true);
            GlobalSingleton<ClientController>.Instance.Social.RemoveFollowing(csr);
            addNotification(SocialNotify.Unfollow, csr);
            return true;
        }

        /// <summary>
        /// Block and unblock messages run the same three steps: merge with the cache, change the
        /// blocking list, then add a notification.
        /// </summary>
        public bool handleBlockMessage(SocialAction_FeCl message)
        {
            ClientSocialRelation csr = message.Other;
            if (!XDebug.Verify(csr != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialRelation(csr, true);
            GlobalSingleton<ClientController>.Instance.Social.AddBlocking(csr);
            addNotification(SocialNotify.Block, csr);
            return true;
        }

        public bool handleUnblockMessage(SocialAction_FeCl message)
        {
            ClientSocialRelation csr = message.Other;
            if (!XDebug.Verify(csr != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialRelation(csr, true);
            GlobalSingleton<ClientController>.Instance.Social.RemoveBlocking(csr);
            addNotification(SocialNotify.Unblock, csr);
            return true;
        }

        /// <summary>
        /// value selects the notification type only. The favourite state itself travels in the
        /// entry that the server sent.
        /// </summary>
        public bool handleFavoriteMessage(SocialAction_FeCl message, bool value)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);
            // Favouriting reuses AddFollowing, so the reply's entry replaces or adds the following
            // record with its new favourite state.
            GlobalSingleton<ClientController>.Instance.Social.AddFollowing(csf);
            addNotification(value ? SocialNotify.Favorite : SocialNotify.Unfavorite, csf);
            return true;
        }

        /// <summary>
        /// Someone followed the local player: the merged entry joins the followers list and a
        /// FollowedBy notification is added.
        /// </summary>
        public bool handleFollowedByMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);
            GlobalSingleton<ClientController>.Instance.Social.AddFollower(csf);
            addNotification(SocialNotify.FollowedBy, csf);
            return true;
        }

        /// <summary>
        /// Same list change as FollowedBy, but no notification is added. Only the community and log
        /// panels are refreshed.
        /// </summary>
        public bool handleFollowedByLinkMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);
            GlobalSingleton<ClientController>.Instance.Social.AddFollower(csf);
            updateCommunityPanel();
            return true;
        }

        /// <summary>
        /// The follower is removed with no notification. The panels are refreshed directly, because
        /// no addNotification call runs to refresh them.
        /// </summary>
        public bool handleUnfollowedByMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);
            GlobalSingleton<ClientController>.Instance.Social.RemoveFollower(csf);
            updateCommunityPanel();
            return true;
        }

        public bool handleBlockedByMessage(SocialAction_FeCl message)
        {
            return true;
        }

        public bool handleUnblockedByMessage(SocialAction_FeCl message)
        {
            return true;
        }

        /// <summary>
        /// Handles the server's confirmation of a challenge the local player sent. Its game id
        /// names the match group, and its deck id is stored in a new Challenge when the group
        /// changes.
        /// </summary>
        public bool handleChallengeMessage(SocialActionChallenge_FeCl message, SocialAction challengeAction, MatchType matchType, SocialNotify notifyType)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            // The outgoing challenge is rebuilt whenever the reply names a different match group.
            // This drops the slots of any earlier group, with the local player as its owner.
            if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId) {
                social.CurrentChallenge = new Challenge(
                    matchType,
                    message.GameId,
                    new NameIdPair(GlobalSingleton<ClientController>.Instance.AccountId, GlobalSingleton<ClientController>.Instance.PlayerName),
                    message.DeckId);
            }

            // If Add rejects the opponent, no notification is shown and the panels are not
            // refreshed.
            if (!XDebug.Verify(social.CurrentChallenge.Add(challengeAction, new NameIdPair(csf.AccountId, csf.Name)), ParamGuard.IGNORE)) {
                return false;
            }

            addNotification(notifyType, csf);
            updateChallengePanel();
            return true;
        }

        /// <summary>
        /// Handles a challenge sent to the local player. The Challengers map is created on first
        /// use and holds one Challenger per account.
        /// </summary>
        public bool handleChallengedByMessage(SocialAction_FeCl message, SocialAction challengeAction, MatchType matchType, SocialNotify notifyType)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social.Challengers == null) {
                social.Challengers = new Dictionary<DBID, Challenger>();
            } else {
                // Each account can have only one pending challenge to us. The old one is removed
                // first because Dictionary.Add throws on a duplicate key.
                social.Challengers.Remove(csf.AccountId);
            }

            // The check only reports an invalid game id. The challenger is still stored with it.
            XDebug.Verify(message.GameId != DBID.Invalid, ParamGuard.IGNORE);

            bool isAlly = challengeAction == SocialAction.Challenge2v2AllyBy;
            // The deck id starts as DBID.Invalid and is set only when the local player's accept
            // reply arrives in handleAcceptChallengeMessage.
            Challenger challenger = new Challenger(matchType, message.GameId, new NameIdPair(csf.AccountId, csf.Name), isAlly, DBID.Invalid);
            social.Challengers.Add(csf.AccountId, challenger);

            addNotification(notifyType, csf);
            updateCommunityPanel();
            updateChallengePanel();
            return true;
        }

        /// <summary>
        /// Handles the server's confirmation of the local player's own cancel. A failed Remove
        /// returns false before any panel refresh or notification.
        /// </summary>
        public bool handleCancelChallengeMessage(SocialAction_FeCl message)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            // Replies for a match group other than the current challenge are ignored.
            if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId) {
                return false;
            }

            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            // With a named opponent, only that slot goes, and the challenge is dropped once empty.
            // With no opponent, the whole challenge is cleared.
            if (csf != null) {
                updateClientSocialFriend(csf, true);
                if (!social.CurrentChallenge.Remove(csf.AccountId)) {
                    return false;
                }

                addNotification(SocialNotify.CancelChallenge, csf);

                if (social.CurrentChallenge.IsEmpty) {
                    social.CurrentChallenge = null;
                }
            } else {
                social.CurrentChallenge = null;
            }

            updateCommunityPanel();
            updateChallengePanel();
            return true;
        }

        /// <summary>
        /// The challenger cancelled their challenge to us. The pending Challenged*By notification
        /// is removed before the CancelChallengeBy notification is added. Returns true even when no
        /// matching challenger was found.
        /// </summary>
        public bool handleCancelChallengeByMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            Challenger challenger;
            // The cancel applies only if it names the same match group as the stored challenger. A
            // stale cancel for an older group leaves a newer challenge in place.
            if (social.Challengers != null && social.Challengers.TryGetValue(csf.AccountId, out challenger) && challenger.MatchGroupId == message.GameId) {
                social.Challengers.Remove(csf.AccountId);
                removeChallengeByNotification(csf.AccountId);
                addNotification(SocialNotify.CancelChallengeBy, csf);
                updateChallengePanel();
            }

            return true;
        }

        /// <summary>
        /// Confirms the local player's decline. The Challenged*By notification was already removed
        /// when the request was sent in ChallengeResponse, so no notification is added here.
        /// </summary>
        public bool handleDeclineChallengeMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            Challenger challenger;
            if (social.Challengers != null && social.Challengers.TryGetValue(csf.AccountId, out challenger) && challenger.MatchGroupId == message.GameId) {
                social.Challengers.Remove(csf.AccountId);
                updateCommunityPanel();
                updateChallengePanel();
            }

            return true;
        }

        /// <summary>
        /// An opponent declined our challenge. When the last opponent leaves, the whole challenge
        /// is dropped, so CanChallenge stops applying its hold-off.
        /// </summary>
        public bool handleDeclineChallengeByMessage(SocialAction_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            // A decline counts only when it matches the current group and the opponent's slot is
            // actually removed.
            if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId || !social.CurrentChallenge.Remove(csf.AccountId)) {
                return false;
            }

            if (social.CurrentChallenge.IsEmpty) {
                social.CurrentChallenge = null;
            }

            addNotification(SocialNotify.DeclineChallengeBy, csf);
            updateChallengePanel();
            return true;
        }

        /// <summary>
        /// Confirms the local player's accept. The challenger stays in the map, marked accepted
        /// with the deck id from the reply, until a begin or cancel message removes it.
        /// </summary>
        public bool handleAcceptChallengeMessage(SocialActionAcceptChallenge_FeCl message)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            Challenger challenger;
            if (social.Challengers != null && social.Challengers.TryGetValue(csf.AccountId, out challenger) && challenger.MatchGroupId == message.GameId) {
                challenger.Accepted = true;
                challenger.DeckId = message.DeckId;
                updateCommunityPanel();
                updateChallengePanel();

                // Accepting a 2v2 challenge opens the 2v2 panel when the main menu exists.
                if (SceneSingleton<MainMenu2>.IsInstantiated && challenger.MatchType == MatchType.TwoHG) {
                    SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.Casual2v2);
                }
            }

            return true;
        }

        /// <summary>
        /// An opponent accepted our challenge. Challenge.Accept must succeed for the notification
        /// and the panel refresh to happen; otherwise false is returned.
        /// </summary>
        public bool handleAcceptChallengeByMessage(SocialAction_FeCl message, SocialAction challengeAction)
        {
            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social.CurrentChallenge == null || social.CurrentChallenge.MatchGroupId != message.GameId || !social.CurrentChallenge.Accept(csf.AccountId)) {
                return false;
            }

            addNotification(SocialNotify.AcceptChallengeBy, csf);
            updateChallengePanel();
            return true;
        }

        /// <summary>
        /// The begin message is matched only by match group. Other is needed only for the
        /// incoming-challenge path.
        /// </summary>
        public bool handleBeginChallengeMessage(SocialAction_FeCl message)
        {
            DBID matchGroupId = message.GameId;

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            // If the group is our own outgoing challenge, it is cleared. Otherwise the message is
            // treated as the start of a challenge someone sent us, and the matching challenger is
            // removed.
            if (social.CurrentChallenge != null && social.CurrentChallenge.MatchGroupId == matchGroupId) {
                social.CurrentChallenge = null;
                // The notification carries no relation, since the outgoing challenge may have had
                // several opponents.
                addNotification(SocialNotify.BeginChallenge, null);
            } else {
                ClientSocialFriend csf = message.Other as ClientSocialFriend;
                if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                    return false;
                }

                updateClientSocialFriend(csf, true);

                Challenger challenger;
                if (social.Challengers != null && social.Challengers.TryGetValue(csf.AccountId, out challenger) && challenger.MatchGroupId == matchGroupId) {
                    social.Challengers.Remove(csf.AccountId);
                    addNotification(SocialNotify.BeginChallengeBy, csf);
                }
            }

            updateChallengePanel();
            return true;
        }

        /// <summary>
        /// Copies a challenger's new state when the challenger and match group match. Any other
        /// message is ignored, and true is returned either way.
        /// </summary>
        public bool HandleSocialChallengeStateUpdateMessage(SocialChallengeStateUpdate_FeCl message)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            Challenger challenger;
            if (social != null && social.Challengers != null && social.Challengers.TryGetValue(message.ChallengerId, out challenger) && challenger.MatchGroupId == message.GameId) {
                challenger.ChallengeState = message.ChallengeState;
                updateChallengePanel();
            }
            return true;
        }

        /// <summary>
        /// Handles server-pushed social notices. Only the five listed types are accepted; any other
        /// type is logged and refused.
        /// </summary>
        public bool HandleSocialNotifyMessage(SocialNotify_FeCl message)
        {
            switch (message.Type) {
                case SocialNotify.Follow:
                case SocialNotify.Unfollow:
                case SocialNotify.Block:
                case SocialNotify.Unblock:
                case SocialNotify.FollowedBy:
                    return handleSocialNotifyFriend(message);

                default:
                    XDebug.LogError("Unexpected social notify type: {0}", message.Type);
                    return false;
            }
        }

        /// <summary>
        /// The two checks are kept apart, so a missing relation and a relation that is not a
        /// ClientSocialFriend are reported by separate Verify calls.
        /// </summary>
        private bool handleSocialNotifyFriend(SocialNotify_FeCl message)
        {
            if (!XDebug.Verify(message.Other != null, ParamGuard.IGNORE)) {
                return false;
            }

            ClientSocialFriend csf = message.Other as ClientSocialFriend;
            if (!XDebug.Verify(csf != null, ParamGuard.IGNORE)) {
                return false;
            }

            updateClientSocialFriend(csf, true);
            // The notice's own type is reused as the notification type. There is no list change
            // here, unlike the matching action replies.
            addNotification(message.Type, csf);
            return true;
        }

        /// <summary>
        /// Replaces any popup registered before. Notifications already in the list are not pushed
        /// to the new popup; only later adds and updates reach it.
        /// </summary>
        public void RegisterPopup(SocialNotification popup)
        {
            notificationPopup = popup;
        }

        /// <summary>
        /// Clears the slot only if this popup is the one registered, so a stale popup going away
        /// cannot detach a newer one.
        /// </summary>
        public void UnregisterPopup(SocialNotification popup)
        {
            if (notificationPopup == popup) {
                notificationPopup = null;
            }
        }

        /// <summary>
        /// Upper bound on kept notifications; older ones are dropped from the front.
        /// </summary>
        const int NotificationBuffer = 200;

        /// <summary>
        /// Runs before each add and removes Count - 200 + 1 of the oldest entries. Example: with
        /// 201 entries it removes 2, leaving 199, so the list holds 200 after the add. Removed
        /// entries are also taken out of the log panel and the popup by token.
        /// </summary>
        private void cullNotifications()
        {
            if (notifications.Count <= NotificationBuffer) {
                return;
            }

            for (int ii = notifications.Count - NotificationBuffer; ii >= 0; --ii) {
                Notification notification = notifications[0];
                notifications.RemoveAt(0);

                if (SocialLogPanel.IsInstantiated) {
                    SocialLogPanel.Instance.RemoveNotification(notification.Data.Token);
                }
                if (notificationPopup != null) {
                    notificationPopup.RemoveNotification(notification.Data.Token);
                }
            }
        }

        /// <summary>
        /// With the default flags a notification goes to both the social log and the popup. The
        /// Notify* methods pass Popup alone. The community panel is refreshed last, whichever flags
        /// are set.
        /// </summary>
        private void addNotification(SocialNotify type, ClientSocialRelation rel, string customText = null, Action clickAction = null, NotificationFlag flags = NotificationFlag.All)
        {
            cullNotifications();

            // Tokens start at 1 and grow by one per notification. Clear resets the counter to 0.
            // Panels use the token to update or remove the notification.
            SocialNotify_FeCl data = new SocialNotify_FeCl(type, rel) { Token = ++curNotification };
            DateTime time = DateTime.UtcNow;
            notifications.Add(new Notification(data, time, flags));

            // The flags decide which views get the notification; it is always kept in the list
            // whatever the flags.
            if ((flags & NotificationFlag.SocialLog) != 0 && SocialLogPanel.IsInstantiated) {
                SocialLogPanel.Instance.AddNotification(data, time);
            }
            if ((flags & NotificationFlag.Popup) != 0 && notificationPopup != null) {
                notificationPopup.AddNotification(data, time, customText, clickAction);
            }

            updateCommunityPanel();
        }

        /// <summary>
        /// Asks the player to confirm before blockAction runs. The block is not sent from here;
        /// blockAction decides what happens.
        /// </summary>
        public void ConfirmBlock(DBID accountId, Action blockAction)
        {
            if (!XDebug.Verify(blockAction != null, ParamGuard.IGNORE)) {
                return;
            }

            string name;
            // No dialog is shown for a player who is not in the cache or has no name.
            if (!Lookup(accountId, out name) || name == null) {
                return;
            }

            // Each button hides the dialog by the token it is given. Only OK runs blockAction.
            GameDialog.Show(Localization.GetFormatted("BlockConfirmation", name), Localization.Get("OK"), tok => {
                blockAction();
                GameDialog.Hide(tok);
            }, Localization.Get("Cancel"), tok => {
                GameDialog.Hide(tok);
            });
        }

        /// <summary>
        /// Runs its gates in order: a callback is required, CanChallenge must pass, the player must
        /// be cached with a name, and social data must exist. Only then is the coin limit warning
        /// offered.
        /// </summary>
        public void ConfirmChallenge(DBID accountId, Action<SocialAction> challengeAction)
        {
            if (!XDebug.Verify(challengeAction != null, ParamGuard.IGNORE)) {
                return;
            }

            if (!CanChallenge(accountId)) {
                return;
            }

            string name;
            if (!Lookup(accountId, out name) || name == null) {
                return;
            }

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (!XDebug.Verify(social != null, ParamGuard.IGNORE)) {
                return;
            }

            //  Coin Queue Limits
            int reward;
            bool onDeckPreviewBool;
            int onDeckPrevewInt, winBonus, uniqueBonus;
            // Only reward is used. The other preview outputs are needed by the call's signature
            // and are discarded.
            BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, MatchType.Versus, GlobalSingleton<ClientController>.Instance.PlayerData, true, out reward, out onDeckPreviewBool, out onDeckPrevewInt, out winBonus, out uniqueBonus);

            // The reward preview is always computed for Versus, since the confirmation only offers
            // a 1v1 challenge.
            CoinLimitWarning.ShowIfNeeded(reward, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) => {
                if (continueAnyway) {
                    // With no challenge pending, a plain confirmation is shown. A pending Versus
                    // challenge gets the override text, and a pending challenge of any other type
                    // shows no dialog.
                    if (social.CurrentChallenge == null) {
                        GameDialog.Show(Localization.GetFormatted("ChallengeConfirmation", name), Localization.Get("Challenge1v1"), tok => {
                            challengeAction(SocialAction.Challenge1v1);
                            GameDialog.Hide(tok);
                        }, Localization.Get("Cancel"), tok => {
                            GameDialog.Hide(tok);
                        });
                    } else if (social.CurrentChallenge.MatchType == MatchType.Versus) {
                        GameDialog.Show(Localization.GetFormatted("ChallengeConfirmationOverride", name), Localization.Get("Challenge1v1"), tok => {
                            challengeAction(SocialAction.Challenge1v1);
                            GameDialog.Hide(tok);
                        }, Localization.Get("Cancel"), tok => {
                            GameDialog.Hide(tok);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only for a followed or following player whose entry holds a valid game id,
        /// meaning a live match that WatchMatch can request.
        /// </summary>
        public bool CanWatch(DBID accountId)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null) {
                return false;
            }

            ClientSocialFriend csf = null;
            // Following is checked first, then Followers. A player in neither cannot be watched.
            if (social.Following == null || !social.Following.TryGetValue(accountId, out csf)) {
                if (social.Followers == null || !social.Followers.TryGetValue(accountId, out csf)) {
                    return false;
                }
            }

            if (csf == null) {
                return false;
            }

            return csf.GameId != DBID.Invalid;
        }

        /// <summary>
        /// Describes any challenge that involves the given player. On any false return, all out
        /// values are reset to their empty form.
        /// </summary>
        public bool TryGetChallengeInfo(DBID accountId, out MatchType matchType, out bool isAlly, out bool hasAccepted)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null) {
                matchType = MatchType.None;
                isAlly = false;
                hasAccepted = false;
                return false;
            }

            Challenger challenger;
            if (social.Challengers != null && social.Challengers.TryGetValue(accountId, out challenger)) {
                matchType = challenger.MatchType;
                isAlly = challenger.IsAlly;
                hasAccepted = challenger.Accepted;
                return true;
            }

            // Incoming challenges take priority; our own outgoing challenge is consulted only if
            // this player has not challenged us.
            Challenge.ChallengeSlot challengeSlot;
            if (social.CurrentChallenge != null && social.CurrentChallenge.TryGetOther(accountId, out challengeSlot)) {
                matchType = social.CurrentChallenge.MatchType;
                isAlly = challengeSlot.IsAlly;
                hasAccepted = challengeSlot.Accepted;
                return true;
            }

            matchType = MatchType.None;
            isAlly = false;
            hasAccepted = false;
            return false;
        }

        /// <summary>
        /// True for any stored challenger, accepted or not.
        /// </summary>
        public bool IsBeingChallengedBy(DBID accountId)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null || social.Challengers == null) {
                return false;
            }

            return social.Challengers.ContainsKey(accountId);
        }

        /// <summary>
        /// False for an unknown challenger or one that has already been accepted, so the same
        /// challenge cannot be accepted twice.
        /// </summary>
        public bool CanAcceptChallenge(DBID accountId)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null || social.Challengers == null) {
                return false;
            }

            Challenger challenger;
            if (!social.Challengers.TryGetValue(accountId, out challenger) || challenger.Accepted) {
                return false;
            }

            // Even a pending, not yet accepted challenge can be accepted only with a usable
            // equipped deck and while not in a game.
            return GlobalSingleton<ClientController>.Instance.IsEquippedDeckUsable && !GlobalSingleton<ClientController>.Instance.IsInGame;
        }

        /// <summary>
        /// Any stored challenger can be declined, including one that has already been accepted.
        /// </summary>
        public bool CanDeclineChallenge(DBID accountId)
        {
            return IsBeingChallengedBy(accountId);
        }

        /// <summary>
        /// The gates are checked in order: social data exists, the player is not already in our
        /// challenge, the hold-off has passed or no challenge is pending, the player is followed or
        /// a follower, and the player's LastOnline marks them as online.
        /// </summary>
        public bool CanChallenge(DBID accountId)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null) {
                return false;
            }

            if (social.CurrentChallenge != null && social.CurrentChallenge.ContainsOther(accountId)) {
                return false;
            }

            // For 30 seconds of Time.time after lastChallengeTime, a new challenge is refused
            // while one is still pending.
            if (Time.time - lastChallengeTime <= 30 && social.CurrentChallenge != null) {
                return false;
            }

            ClientSocialFriend csf = null;
            if (social.Following == null || !social.Following.TryGetValue(accountId, out csf)) {
                if (social.Followers == null || !social.Followers.TryGetValue(accountId, out csf)) {
                    return false;
                }
            }

            if (csf == null) {
                return false;
            }

            // Only a friend whose LastOnline is exactly DateTime.MaxValue can be challenged.
            if (csf.LastOnline != DateTime.MaxValue) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when the player holds a slot in our own outgoing challenge.
        /// </summary>
        public bool IsChallenging(DBID accountId)
        {
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null) {
                return false;
            }

            if (social.CurrentChallenge == null) {
                return false;
            }

            return social.CurrentChallenge.ContainsOther(accountId);
        }

        /// <summary>
        /// Only players in our outgoing challenge can be cancelled, so a cancel always has a match
        /// group to name.
        /// </summary>
        public bool CanCancelChallenge(DBID accountId)
        {
            return IsChallenging(accountId);
        }

        /// <summary>
        /// Requests a replay of a cached player's live game. It does nothing in standalone mode,
        /// when logged out, or for an invalid id.
        /// </summary>
        public void WatchMatch(DBID accountId)
        {
            if (GlobalSingleton<ClientController>.Instance.IsStandAlone || !GlobalSingleton<ClientController>.Instance.IsLoggedIn || !XDebug.Verify(accountId != DBID.Invalid, ParamGuard.IGNORE)) {
                return;
            }

            string watcherName;
            GUID watcherPic;
            MatchType matchType;
            DBID gameId;
            // Watching needs a cached live game id. An account with no game, or not in the cache,
            // is skipped silently.
            if (!Lookup(accountId, out watcherName, out watcherPic, out matchType, out gameId) || gameId == DBID.Invalid) {
                return;
            }

            // The reply is matched by replaySeq. An error reply is reported through Verify. A
            // replay is handed to ClientController together with the watched account. Any other
            // message type is reported as unexpected.
            ulong replaySeq = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, (untypedResponse, callbackContext) => {
                switch (untypedResponse.EMessage) {
                    case EMessage.Error:
                        ErrorMessage error = untypedResponse as ErrorMessage;
                        string msg = error == null ? "Cast error" : error.Error;
                        XDebug.Verify(false, "Error={0}", msg, ParamGuard.IGNORE);
                        break;

                    case EMessage.Replay:
                        GlobalSingleton<ClientController>.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, accountId);
                        break;

                    default:
                        XDebug.Verify(false, "Unexpected response");
                        break;
                }
            });
            // Only the game id from the lookup reaches the request. The name and portrait outputs
            // are filled but not sent.
            GlobalSingleton<ClientController>.Instance.Send(new Replay_ClFe(replaySeq, gameId));
        }

        /// <summary>
        /// Accepting is gated by CanAcceptChallenge, and then by the coin limit warning for the
        /// challenger's match type.
        /// </summary>
        public void AcceptChallenge(DBID accountId)
        {
            if (!CanAcceptChallenge(accountId)) {
                return;
            }

            //  Coin Queue Limits
            int reward = 0;
            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            Challenger challenger;
            if (social != null && social.Challengers != null) {
                if (social.Challengers.TryGetValue(accountId, out challenger)) {
                    bool onDeckPreviewBool;
                    int onDeckPrevewInt, winBonus, uniqueBonus;
                    BaseGameMode.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, challenger.MatchType, GlobalSingleton<ClientController>.Instance.PlayerData, true, out reward, out onDeckPreviewBool, out onDeckPrevewInt, out winBonus, out uniqueBonus);
                }
            }

            // The callback can run later, so ChallengeResponse checks the login state and the
            // challenger again before sending.
            CoinLimitWarning.ShowIfNeeded(reward, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent, (bool continueAnyway) => {
                if (continueAnyway) {
                    ChallengeResponse(accountId, SocialAction.AcceptChallenge);
                }
            });
        }

        /// <summary>
        /// Declining skips the coin warning and goes straight to the response.
        /// </summary>
        public void DeclineChallenge(DBID accountId)
        {
            if (!CanDeclineChallenge(accountId)) {
                return;
            }

            ChallengeResponse(accountId, SocialAction.DeclineChallenge);
        }

        /// <summary>
        /// Sends an accept or decline for a stored challenger, using that challenger's match group.
        /// It does nothing in standalone mode, when logged out, for an invalid id, or when the
        /// account has no pending challenge.
        /// </summary>
        public void ChallengeResponse(DBID accountId, SocialAction action)
        {
            if (GlobalSingleton<ClientController>.Instance.IsStandAlone || !GlobalSingleton<ClientController>.Instance.IsLoggedIn || !XDebug.Verify(accountId != DBID.Invalid, ParamGuard.IGNORE)) {
                return;
            }

            ClientSocial social = GlobalSingleton<ClientController>.Instance.Social;
            if (social == null) {
                return;
            }

            if (social.Challengers == null) {
                return;
            }

            Challenger challenger;
            if (!social.Challengers.TryGetValue(accountId, out challenger)) {
                return;
            }

            // The reply is handled only for errors; the notification is removed right after
            // sending, without waiting for the server.
            ulong seq = GlobalSingleton<ClientController>.Instance.RegisterErrorMessageHandler(false);
            GlobalSingleton<ClientController>.Instance.Send(new SocialAction_ClFe(seq, accountId, action, challenger.MatchGroupId));

            removeChallengeByNotification(accountId);
        }

        /// <summary>
        /// Removes every incoming-challenge notification from this account, whichever of the three
        /// challenge types it has.
        /// </summary>
        private void removeChallengeByNotification(DBID accountId)
        {
            removeNotification(
                ii => (ii.Type == SocialNotify.Challenged1v1By || ii.Type == SocialNotify.Challenged2v2By || ii.Type == SocialNotify.Challenged2v2AllyBy) && ii.Other != null && ii.Other.AccountId == accountId);
        }

        /// <summary>
        /// Removes every notification of the given type from the list, the log panel and the popup.
        /// </summary>
        public void RemoveNotificationsOfType(SocialNotify socialNotify)
        {
            removeNotification(ii => ii.Type == socialNotify);
        }

        /// <summary>
        /// Returns true when a matching notification exists, even when no popup is registered and
        /// nothing was shown. The social log entry is never updated here.
        /// </summary>
        private bool updateNotification(Func<SocialNotify_FeCl, bool> predicate, string text, Action onClick = null)
        {
            // Searches newest first and updates only the first match. If the popup no longer shows
            // that token, it is added back with the new text.
            for (int ii = notifications.Count - 1; ii >= 0; --ii) {
                Notification notification = notifications[ii];
                if (predicate(notification.Data)) {
                    ulong token = notification.Data.Token;
                    if (notificationPopup != null && !notificationPopup.UpdateNotification(token, text, onClick)) {
                        notificationPopup.AddNotification(notification.Data, notification.Time, text, onClick);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works on the shared list and both views together, so the list and the panels drop the
        /// same tokens.
        /// </summary>
        private void removeNotification(Func<SocialNotify_FeCl, bool> predicate)
        {
            // Iterates backwards so that RemoveAt does not shift entries not yet visited. Every
            // match is removed, not just the first.
            for (int ii = notifications.Count - 1; ii >= 0; --ii) {
                Notification notification = notifications[ii];
                if (predicate(notification.Data)) {
                    notifications.RemoveAt(ii);

                    if (SocialLogPanel.IsInstantiated) {
                        SocialLogPanel.Instance.RemoveNotification(notification.Data.Token);
                    }
                    if (notificationPopup != null) {
                        notificationPopup.RemoveNotification(notification.Data.Token);
                    }
                }
            }
        }

        /// <summary>
        /// Cache entry for one account. Seq and Time decide which report is newest in Register.
        /// </summary>
        private class Node
        {
            /// <summary>
            /// Account id the entry is keyed by in lookup.
            /// </summary>
            public DBID Id;
            public string Name;
            public GUID Pic;
            public MatchType MatchType;
            public DBID GameId;
            /// <summary>
            /// Report sequence. It is compared first in Register, and a higher value wins.
            /// </summary>
            public long Seq;
            /// <summary>
            /// Report time, compared only when Seq ties. It is also returned as last-online time
            /// and copied to LastOnline by forceUpdate.
            /// </summary>
            public DateTime Time;

            public Node(DBID id, string name, GUID pic, MatchType matchType, DBID gameId, long seq, DateTime time)
            {
                Id = id;
                Name = name;
                Pic = pic;
                MatchType = matchType;
                GameId = gameId;
                Seq = seq;
                Time = time;
            }
        }

        /// <summary>
        /// One kept notification: the message with its token, the UTC time it was added, and the
        /// flags that chose its views.
        /// </summary>
        public class Notification
        {
            public SocialNotify_FeCl Data;
            public DateTime Time;
            public NotificationFlag Flags;

            public Notification(SocialNotify_FeCl data, DateTime time, NotificationFlag flags)
            {
                Data = data;
                Time = time;
                Flags = flags;
            }
        }

        /// <summary>
        /// Player cache keyed by account id. Register adds entries, and only Clear removes them.
        /// </summary>
        private Dictionary<DBID, Node> lookup = new Dictionary<DBID, Node>();

        /// <summary>
        /// Oldest first, so cullNotifications drops from index 0 and updateNotification searches
        /// from the end.
        /// </summary>
        private List<Notification> notifications = new List<Notification>();
        /// <summary>
        /// The single popup view set by RegisterPopup. Every popup call checks it for null first.
        /// </summary>
        private SocialNotification notificationPopup;
        /// <summary>
        /// Last token handed out. addNotification pre-increments it, so tokens start at 1.
        /// </summary>
        private ulong curNotification;
    }
}
