/*
 * Flags naming persistence tables, one bit each from bit 0 to bit 18, so any set of tables fits in
 * one int.
 */
using System;
using System.ComponentModel.Design;

namespace BrisaTec.Ccg
{
    // flags for which objects should appear in a drop
    [Flags]
    public enum PersistenceTableAsFlags {
        None = 0,
        AccountLookupByEmail = 1 << 0x0,
        AccountLookupByPlayerName = 1 << 0x1,
        Account = 1 << 0x2,
        AccountAux = 1 << 0x3,
        Collection = 1 << 0x4,
        DeckList = 1 << 0x5,
        Deck = 1 << 0x6,
        Player = 1 << 0x7,
        Inventory = 1 << 0x8,
        Gauntlet = 1 << 0x9,
        GameRecordings = 1 << 0xa,
        RankedSeason = 1 << 0xb,
        RankedLeague = 1 << 0xc,
        Arena = 1 << 0xd,
        ExternalTxn = 1 << 0xe,
        OAuthGoogleIdToAccountId = 1 << 0xf,
        OAuthFacebookIdToAccountId = 1 << 0x10,
        MatchHistory = 1 << 0x11,
        /// <summary>
        /// Bit 18 is the highest in use, and the int backing leaves bits up to 30 free before the
        /// sign bit.
        /// </summary>
        CodeRedeems = 1 << 0x12
    }
}
