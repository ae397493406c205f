namespace BrisaTec.Ccg
{
    /// <summary>
    /// Values are explicit and cross the client/server boundary; never renumber.
    /// </summary>
    public enum SocialAction
    {
        Follow = 0,              // client->server
        Unfollow = 1,            // client->server
        Block = 2,               // client->server
        Unblock = 3,             // client->server
        Favorite = 4,            // client->server
        Unfavorite = 5,          // client->server
        Challenge1v1 = 6,        // client->server
        Challenge2v2 = 7,        // client->server
        Challenge2v2Ally = 8,                           // gui->client
        CancelChallenge = 9,     // client->server
        AcceptChallenge = 10,                           // client->server
        DeclineChallenge = 11,                          // client->server
        BeginChallenge = 12,                            // server->client only; challenged player has joined queue

        /// <summary>
        /// Values below LastFromClient are the actions a client may send; values above it come only
        /// from the server.
        /// </summary>
        LastFromClient = 13,    // a sentinel, not an actual parameter

        FollowedBy = 14,         // server->client only
        UnfollowedBy = 15,       // server->client only
        FollowedByLink = 16,     // server->client only
        BlockedBy = 17,          // server->client only
        UnblockedBy = 18,        // server->client only
        FavoritedBy = 19,        // server->client only
        UnfavoritedBy = 20,      // server->client only
        EnterGame = 21,          // server->client only
        ExitGame = 22,           // server->client only
        Challenge1v1By = 23,     // server->client only
        Challenge2v2By = 24,     // server->client only
        Challenge2v2AllyBy = 25, // server->client only
        CancelChallengeBy = 26,  // server->client only
        AcceptChallengeBy = 27, // server->client only
        DeclineChallengeBy = 28, // server->client only
        /// <summary>
        /// Blocked carries no direction note, unlike its neighbours.
        /// </summary>
        Blocked = 29,
        /// <summary>
        /// Last is a sentinel and must stay above every real action.
        /// </summary>
        Last = 30               // just a sentinel
    }

    // bits a client can send in SSocialNotify to control what subset of relationship notifications
    // will be sent from server to client.
    [System.Flags]
    public enum NotificationFlag
    {
        /// <summary>
        /// Bit 0x02 is unused; All is SocialLog | Popup = 0x05.
        /// </summary>
        SocialLog = 0x01,
        Popup = 0x04,
        All = SocialLog | Popup
    }

    [System.Flags]
    public enum SocialFlags
    {
        /// <summary>
        /// Favorite and Blocked are separate bits, so both could be set at once.
        /// </summary>
        None = 0x0,
        // positive relationship
        // neutral: nothing
        Favorite = 0x1,
        // negative relationship
        Blocked = 0x2
    }

    // To help guard against invalid transitions, these are serialized as integers for the server but as strings for the client  
    public enum SocialNotify
    {
        // General
        Login = 0,       // both directions
        /// <summary>
        /// Values are implicit and follow declaration order, so inserting a member shifts every
        /// later number sent to the server.
        /// </summary>
        Logout,          // server->client only
        // Spectator(?)
        EnterGame,       // server->client only
        ExitGame,        // server->client only
        // Client GUI, which should (mostly) match the action semantics
        SpectatorEnter,  // client->server
        SpectatorLeave,  // client->server
        Follow,          // both directions
        Unfollow,        // both directions
        FollowedBy,      // server->client only
        Block,           // both directions
        Unblock,         // both directions
        Favorite,        // both directions
        Unfavorite,      // both directions
        Challenge1v1,      // both directions
        Challenge2v2,      // both directions
        Challenge2v2Ally,  // both directions
        Challenged1v1By,  // server->client only
        Challenged2v2By,  // server->client only
        Challenged2v2AllyBy,  // server->client only
        CancelChallenge,  // both directions
        CancelChallengeBy,  // server->client only
        DeclineChallengeBy,  // client->server
        AcceptChallengeBy,  // server->client only
        BeginChallenge,  // client->server
        BeginChallengeBy,  // server->client only
        // Async notifications
        ChallengePending, // server->client only. Your challenge is pending
        MatchInQueue,     // server->client only. Your have joined the matchmaking queue
        MatchOnDeck,      // server->client only. Your match is ready, and lobby can start
        // Messaging
        NotificationBroadcast // server->client, general purpose message that has a string for subject and message
    }
}
