/*
 * Status bits kept on a player's data, one per in-progress mode or account property, plus combined
 * masks.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [Flags]
    public enum PlayerDataStatusFlags {
        None = 0,
        GauntletInProgress = 1 << 0,
        HasNewCards = 1 << 1,
        IsGuestAccount = 1 << 2,
        IsAccountPendingVerification = 1 << 3,
        StoryGameInProgress = 1 << 4,
        BrawlGameInProgress = 1 << 5,
        DailyMissionsUnlocked = 1 << 6,
        ArenaInProgress = 1 << 7,
        PracticeGameInProgress = 1 << 8,
        PuzzleGameInProgress = 1 << 9,
        TrialsInProgress = 1 << 10,
        HasPlayed2v2 = 1 << 11,
        Developer = 1 << 12,
        ExternalTester = 1 << 13,
        QMode = 1 << 14,

        /// <summary>
        /// Both badge bits, so (flags &amp; AccountBadges) != 0 holds when either is set.
        /// </summary>
        AccountBadges = Developer | ExternalTester,
        /// <summary>
        /// Same value as AccountBadges, 0x3000, so either badge bit matches it.
        /// </summary>
        QModeAvailable = AccountBadges,
    }
}
