/*
 * Works out what a player earns at the end of a match. GetRewards and GetRewardsPreview pass this
 * mode's fixed arguments to the shared reward routines of the base game mode. GetRpReward and
 * GetMmrReward each read both players of a two-player SGame and return a Rewards object holding a
 * rating change, or null when nothing changes. Ranked-point changes depend on the player's tier,
 * on whether the opponent is AI, and on the rating gap between the players; they are then held at
 * tier and sub-rank floors and can merge in a season promotion reward. The file also declares
 * message keys and a data record for redemption codes.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Ranked : BaseGameMode
    {
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult)
        {
            // The literal arguments fix this mode's name and its 1f multiplier; their meaning is
            // defined by GetStandardRewards in the base game mode.
            return GetStandardRewards(rng, gameSetup, serverSettings, playerData, gameResult, "Ranked", 1f, true, true, true, true, false, true, true);
        }

        public static void GetRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, bool humanOpponent, out int Coin, out bool BonusCoin, out int Xp, out int EmblemChance, out int SingleCardReward)
        {
            // Uses the same 1f multiplier as GetRewards.
            GetStandardRewardsPreview(serverSettings, playerData, 1f, humanOpponent, out Coin, out BonusCoin, out Xp, out EmblemChance, out SingleCardReward);
        }

        /// <summary>
        /// Values inside this method are ranked points scaled by 10. The original comparison
        /// thresholds are multiplied by 10 to match, so 1000 points make one sub-rank and 10000
        /// points make one tier. The method returns null for a non-ranked player, for a player with
        /// negative RP, for a game without exactly two players, or when the final change is zero.
        /// </summary>
        public static Rewards GetRpReward(IServerSettings serverSettings, SGame sgame, SPlayer splayer)
        {
            if (splayer.SetupData.MatchType != MatchType.Ranked || splayer.SetupData.RP < 0)
            {
                return null;
            }

            if (!XDebug.Verify(sgame.players.Count == 2))
            {
                return null;
            }

            var sopponent = sgame.GetOppositePlayer(splayer.Index);
            bool bWon = splayer.IsWinner;
            bool bLost = splayer.IsLoser;

            int rp = splayer.SetupData.RP;
            RankTier tier = Ranking.GetRankTierFromRP(rp);
            // Clamps the index to 0..4 so that it can index the per-tier arrays in serverSettings.
            int tierIndex = XMath.Clamp((int)tier, 0, 4);

            // A valid mob GUID marks the opponent as AI. That opponent's RP and MMR are not used.
            bool isOppositeAiOpponent = sopponent.SetupData.mobGuid != GUID.Invalid;

            int deltaPointDec100 = 0;

            if (isOppositeAiOpponent)
            {
                if (bWon)
                    deltaPointDec100 = serverSettings.RankedRewardWinVsAi[tierIndex] * 10;
                else if (bLost)
                    deltaPointDec100 = serverSettings.RankedRewardLossVsAi[tierIndex] * 10;
                else /*disconnected, neighter won or lost */
                    deltaPointDec100 = serverSettings.RankedRewardWinVsAi[tierIndex] * 10 / 2;
            }
            else
            {
                int graduation;
                int graduationRate = 0;
                int opponentRp = sopponent.SetupData.RP;
                // If the opponent has RP, the players are compared by RP gap. Otherwise they are
                // compared by MMR gap, and the MMR settings are not scaled by 10.
                if (opponentRp >= 0) //RP mode?
                {

                    int deltaRp = rp - opponentRp;
                    int deltaRpEvenDec100 = serverSettings.RankedEven * 10;
                    // The gap between the even band and the tier limit is the span that is
                    // interpolated over. It is at least 1, which keeps the division that follows
                    // from dividing by zero.
                    int deltaRpMaxDec100 = XMath.Max(serverSettings.RankedLimitRP[tierIndex] * 10 - deltaRpEvenDec100, 1);

                    if (deltaRp > deltaRpEvenDec100)
                    {
                        graduation = 1;
                        // Gives a percentage from 0 to 100 of how far the gap reaches past the
                        // even band. For example, with RankedEven 50 (500), RankedLimitRP 150
                        // (1500) and a gap of 1000: (1000-500)*100/1000 = 50.
                        graduationRate = XMath.Clamp(deltaRp - deltaRpEvenDec100, 0, deltaRpMaxDec100) * 100 / deltaRpMaxDec100;
                    }
                    else if (deltaRp < -deltaRpEvenDec100)
                    {
                        graduation = -1;
                        graduationRate = XMath.Clamp(-deltaRp - deltaRpEvenDec100, 0, deltaRpMaxDec100) * 100 / deltaRpMaxDec100;
                    }
                    else
                    {
                        graduation = 0;
                    }
                }
                else
                {
                    int pMMR = splayer.SetupData.MMR;
                    int opMMR = sopponent.SetupData.MMR;
                    int deltaMMR = pMMR - opMMR;
                    int deltaMmrEven = serverSettings.MmrEven;
                    int deltaMmrMax = XMath.Max(serverSettings.RankedLimitMMR[tierIndex] - deltaMmrEven, 1);

                    if (deltaMMR > deltaMmrEven)
                    {
                        graduation = 1;
                        graduationRate = XMath.Clamp(deltaMMR - deltaMmrEven, 0, deltaMmrMax) * 100 / deltaMmrMax;
                    }
                    else if (deltaMMR < -deltaMmrEven)
                    {
                        graduation = -1;
                        graduationRate = XMath.Clamp(-deltaMMR - deltaMmrEven, 0, deltaMmrMax) * 100 / deltaMmrMax;
                    }
                    else
                    {
                        graduation = 0;
                    }
                }

                // The player is rated above the opponent. The reward moves from the even value
                // toward the lower-opponent value as graduationRate rises.
                if (graduation > 0) // vs lower
                {
                    if (!bLost)
                    {
                        int delta = (serverSettings.RankedRewardWinVsEven[tierIndex] - serverSettings.RankedRewardWinVsLower[tierIndex]) * 10;
                        XDebug.Verify(delta >= 0);
                        // For example, WinVsEven 20 and WinVsLower 10 at a rate of 50 give delta
                        // 100 and 200 - 100*50/100 = 150. A draw halves this to 75.
                        deltaPointDec100 = serverSettings.RankedRewardWinVsEven[tierIndex] * 10 - delta * graduationRate / 100;
                        if (!bWon)
                            deltaPointDec100 /= 2;
                    }
                    else
                    {
                        int deltaLoss = (serverSettings.RankedRewardLossVsEven[tierIndex] - serverSettings.RankedRewardLossVsLower[tierIndex]) * 10;
                        XDebug.Verify(deltaLoss >= 0);
                        deltaPointDec100 = serverSettings.RankedRewardLossVsEven[tierIndex] * 10 - deltaLoss * graduationRate / 100;
                    }
                }
                else if (graduation < 0) // vs higher
                {
                    if (!bLost)
                    {
                        int delta = (serverSettings.RankedRewardWinVsHigher[tierIndex] - serverSettings.RankedRewardWinVsEven[tierIndex]) * 10;
                        XDebug.Verify(delta >= 0);
                        deltaPointDec100 = serverSettings.RankedRewardWinVsEven[tierIndex] * 10 + delta * graduationRate / 100;
                        if (!bWon)
                            deltaPointDec100 /= 2;
                    }
                    else
                    {
                        int deltaLoss = (serverSettings.RankedRewardLossVsHigher[tierIndex] - serverSettings.RankedRewardLossVsEven[tierIndex]) * 10;
                        XDebug.Verify(deltaLoss >= 0);
                        deltaPointDec100 = serverSettings.RankedRewardLossVsEven[tierIndex] * 10 + deltaLoss * graduationRate / 100;
                    }
                }
                else // vs even
                {
                    if (!bLost)
                    {
                        deltaPointDec100 = serverSettings.RankedRewardWinVsEven[tierIndex] * 10;
                        if (!bWon)
                            deltaPointDec100 /= 2;
                    }
                    else
                        deltaPointDec100 = serverSettings.RankedRewardLossVsEven[tierIndex] * 10;
                }
            }

            // This is the lowest RP of the current tier. A loss never takes the player below it.
            // For example, at tier 2 the floor is 10000, so a player at 10200 who loses 500 loses
            // only 200.
            int baseTierMultipliedDec100 = ((int)tier - 1) * 10 * 100 * 10;
            if (rp + deltaPointDec100 < baseTierMultipliedDec100)
            {
                deltaPointDec100 = baseTierMultipliedDec100 - rp;
            }

            int subRankMinRp = 1000;
            // Rounds RP down to a multiple of 1000. A player strictly inside a sub-rank cannot
            // fall below its start: 12300 minus 500 is held at 12000, giving -300. A player
            // sitting exactly on 12000 is held only by the tier floor.
            int subRankTopRp = rp / subRankMinRp * subRankMinRp;
            if (subRankTopRp < rp)
            {
                if (rp + deltaPointDec100 < subRankTopRp)
                    deltaPointDec100 = subRankTopRp - rp;
            }

            if (deltaPointDec100 == 0)
                return null;

            int NeededDeltaRp = rp + deltaPointDec100;
            int windowRp = NeededDeltaRp / subRankMinRp * subRankMinRp;
            // A gain that lands exactly on a sub-rank boundary gets one extra point. For example,
            // 11800 + 200 becomes 12001, so the player ends strictly inside the new sub-rank.
            if (deltaPointDec100 > 0 && NeededDeltaRp == windowRp)
                deltaPointDec100++;

            var rewards = new Rewards();
            // The change is passed together with the resulting total RP.
            rewards.AddRp(deltaPointDec100, rp + deltaPointDec100);

            // promotion
            if (deltaPointDec100 > 0)
            {
                RankTier steppedNewTier = Ranking.GetRankTierFromRP(rp + deltaPointDec100);
                if (steppedNewTier != tier)
                {
                    // Season rewards are indexed by new tier minus one. The bounds and null checks
                    // below skip the merge when there is no matching entry.
                    var tierIndexNeeded = (int)steppedNewTier - 1;
                    var seasonData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.GetSeasonData();
                    if (seasonData != null)
                    {
                        if (seasonData.Rewards != null && tierIndexNeeded >= 0 && seasonData.Rewards.Length > tierIndexNeeded)
                        {
                            if (seasonData.Rewards[tierIndexNeeded] != null)
                                rewards.Merge(seasonData.Rewards[tierIndexNeeded]);
                        }
                    }
                }
            }

            return rewards;
        }


        /// <summary>
        /// Produces an MMR change only for human-against-human Ranked or Versus matches that end in
        /// a win or a loss. The step is 100 points. The gap is measured against a 5000 span and
        /// multiplied by 4 in the upset case.
        /// </summary>
        public static Rewards GetMmrReward(IServerSettings serverSettings, SGame sgame, SPlayer splayer)
        {
            if (sgame.MatchType != MatchType.Ranked && sgame.MatchType != MatchType.Versus)
            {
                return null;
            }

            XDebug.Verify(sgame.players.Count == 2);

            var sopponent = sgame.GetOppositePlayer(splayer.Index);

            if (sopponent.SetupData.mobGuid != GUID.Invalid)
            {
                return null;
            }

            bool bWon = splayer.IsWinner;
            bool bLost = splayer.IsLoser;

            if (!bWon && !bLost)
            {
                return null;
            }

            int delta = 0;

            int deltaMmrMin = 0;
            int deltaMmrMax = 5000;
            int deltaPoint = 100;
            int deltarate = 4;

            // A negative MMR is treated as 0, both for the calculation and for the total passed to
            // AddMmr.
            int mmr = XMath.Max(0, splayer.SetupData.MMR);
            int opponentMmr = XMath.Max(0, sopponent.SetupData.MMR);

            if (bWon)
            {
                if (mmr >= opponentMmr)
                {
                    // When the winner was rated higher, the gain shrinks as the gap grows. A gap
                    // of 2500 gives 100 - 50 = 50, and a gap over 5000 gives 0, which returns
                    // null.
                    if (mmr <= opponentMmr + deltaMmrMax)
                    {
                        int rate = mmr - opponentMmr;
                        delta = deltaPoint - deltaPoint * rate / deltaMmrMax;
                    }
                }
                else
                {
                    var deltaMmr = XMath.Clamp(opponentMmr - mmr, deltaMmrMin, deltaMmrMax);
                    // An upset win gains 100 plus up to 400 more, with the gap clamped to 5000. A
                    // gap of 2500 gives 100 + 200 = 300, and the most possible is 500.
                    delta = deltaPoint + deltarate * deltaPoint * deltaMmr / deltaMmrMax;
                }
            }
            else
            {
                if (mmr >= opponentMmr)
                {
                    var deltaMmr = XMath.Clamp(mmr - opponentMmr, deltaMmrMin, deltaMmrMax);
                    // When the loser was rated higher, the loss mirrors the upset win: a gap of
                    // 2500 costs 300, and the most it can cost is 500.
                    delta = -(deltaPoint + deltarate * deltaPoint * deltaMmr / deltaMmrMax);
                }
                else
                {
                    // When the loser was rated lower, the loss shrinks with the gap, and no change
                    // is made once the gap passes 5000.
                    if (mmr >= opponentMmr - deltaMmrMax)
                    {
                        int rate = opponentMmr - mmr;
                        delta = -(deltaPoint - deltaPoint * rate / deltaMmrMax);
                    }
                }
            }

            if (delta == 0)
                return null;

            var rewards = new Rewards();
            rewards.AddMmr(delta, mmr + delta);
            return rewards;
        }
    }

    /// <summary>
    /// Holds string keys, one for each way a redemption attempt can be refused.
    /// </summary>
    public class SRedemptionCode
    {
        public const string KeyCodeInvalid = "RedemptionCodeInvalid";
        public const string KeyCodeInactive = "RedemptionCodeInactive";
        public const string KeyCodeExpired = "RedemptionCodeExpired";
        public const string KeyAlreadyRedeemed = "RedemptionCodeAlreadyRedeemed";
    }

    /// <summary>
    /// Holds the settings and counters of a redemption code. This file only declares its fields and
    /// attaches no behaviour to them.
    /// </summary>
    public class RedemptionCodeData
    {
        public int Id;
        public string Name;
        public bool IsEnabled;
        /// <summary>
        /// This field is nullable. When it has no value, no delete time has been recorded.
        /// </summary>
        public DateTime? DeleteTimestamp;
        public DateTime AvailableStart;
        public DateTime AvailableEnd;
        /// <summary>
        /// The redeem limit is declared next to RedeemCount, which holds the number of times the
        /// code has been redeemed.
        /// </summary>
        public long RedeemCountLimit;
        public GUID RewardLootTable;
        public bool IsMultipleRedeemsPerGroupEnabled;
        public int CodeId;
        public long RedeemCount;
    }
}
