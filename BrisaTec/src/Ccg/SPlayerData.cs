/*
 * Public account identity, plus two enums that name player values: assets that are not currencies,
 * and player properties by number.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Non-sensitive information about a player account
    /// </summary>
    public struct SAccountData
    {
        public DBID AccountId;
        public DBID PlayerId;
        public string Handle;
    }

    public enum NonCurrencyAsset
    {
        Experience = 0,
        Maat = 1,
        RP = 2,
        MMR = 3,
        Portrait = 4,
        Cardback = 5,
        PlayerModifier = 6,
        Card = 7,
        Item = 8,
    }

    /// <summary>
    /// Experience and Maat appear in both enums with different numbers, 0 and 1 there but 3 and 4
    /// here, so casting between the two enums mixes them up.
    /// </summary>
    public enum Property
    {
        Gold = 0,
        Essence = 1,
        Mythril = 2,
        Experience = 3,
        Maat = 4,
        Emblems = 5,
        RP = 6,
        MMR = 7,
        PveBonusEarnedToday = 8,
        PvpBonusEarnedToday = 9,
        PersistentBonusEarnedToday = 10,
        PersistentBonus = 11,
        DailyWins = 12,
        Karma = 13,
    }
}
