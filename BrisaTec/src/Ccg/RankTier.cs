/*
 * Rank tiers from Bronze to Mythril, where Start aliases Bronze and Last is 5.
 */
namespace BrisaTec.Ccg
{
    public enum RankTier
    {
        None = 0,
        Bronze = 1,
        Silver = 2,
        Gold = 3,
        Mythril = 4,
        Last = 5,

        Start = Bronze,
    }
}
