/*
 * Decides whether the weekly chest may be opened, and opens it using a loot table fixed at
 * construction. The cooldown combines a daily refresh boundary with an energy meter that refills
 * over elapsed time up to a cap. All saved state (emblems, last open time, energy timestamp and
 * RNG seed) is read and written through the injected data accessor. OpenChest checks eligibility,
 * rolls loot from the stored seed, and only on success saves the next seed and spends energy and
 * emblems.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class SStoreWeeklyChest
    {
        const string ErrorNotEnoughEmblems = "WeeklyChestNotEnoughEmblems";
        const string ErrorOnCooldown = "WeeklyChestOnCooldown";

        readonly IStoreWeeklyChestDataAccessor DataAccess;
        public readonly LootTable LootTable;

        public bool IsOnCooldown(DateTime serverTimeUtc)
        {
            return this.isOnCooldownInternal(serverTimeUtc);
        }

        public TimeSpan GetCooldown(DateTime serverTimeUtc)
        {
            return this.getCooldownInternal(serverTimeUtc);
        }

        public SStoreWeeklyChest(IStoreWeeklyChestDataAccessor dataAccess)
        {
            ArgumentNull.ThrowIf(dataAccess, "dataAccess");
            this.DataAccess = dataAccess;
            // The loot table is looked up once by a fixed GUID when the object is constructed.
            this.LootTable = LootTableDatabase.Instance.Get(new GUID(668970731049259562UL));
        }

        public string CanOpen()
        {
            return this.CanOpenInternal(DateTime.UtcNow);
        }

        bool isOnCooldownInternal(DateTime now)
        {
            return this.getCooldownInternal(now) > TimeSpan.FromSeconds(0);
        }

        /// <summary>
        /// mostRecentEnergyConsumption is the point at which enough energy for one open will be or
        /// was available. Example: with a cost of 2 days and only 1 day of energy stored, it lands
        /// 1 day in the future and becomes the reference time used to find the refresh boundary.
        /// </summary>
        TimeSpan getCooldownInternal(DateTime now)
        {
            var mostRecentEnergyConsumption = now + this.DataAccess.GameSettings.WeeklyChestEnergyCost
                - this.AvailableEnergy(now);
            // LastOpen is clamped to now, so a stored future time cannot go beyond the present.
            // The later of that value and the energy point wins.
            var relevantLastOpen = XTime.Max(XTime.Min(this.DataAccess.LastOpen, now), mostRecentEnergyConsumption);
            var mostRecentUsageLimitOpen = this.DataAccess.GameSettings.GetLastRewardsRefreshTime(relevantLastOpen);
            var nextCooldownExpiration = mostRecentUsageLimitOpen + TimeSpan.FromDays(+1);
            return nextCooldownExpiration - now;
        }

        TimeSpan AvailableEnergy(DateTime now)
        {
            // Energy is measured as time elapsed since EnergyTimestamp, capped at
            // WeeklyChestMaxEnergy.
            return XTime.Min(now - this.DataAccess.EnergyTimestamp, this.DataAccess.GameSettings.WeeklyChestMaxEnergy);
        }

        string CanOpenInternal(DateTime now)
        {
            // The cooldown is checked before emblems, so a player short on both gets the cooldown
            // error.
            if (this.isOnCooldownInternal(now))
                return ErrorOnCooldown;

            if (this.DataAccess.Emblems < this.DataAccess.GameSettings.WeeklyChestEmblemCost)
                return ErrorNotEnoughEmblems;

            // null means the chest may be opened.
            return null;
        }

        public WeeklyChestOpenResponse_FeCl OpenChest(IServerSettings serverSettings, IPlayerData playerData)
        {
            var now = DateTime.UtcNow;
            var errorTag = this.CanOpenInternal(now);

            Rewards rewards = null;
            if (errorTag == null)
            {
                // The saved 64-bit seed is cast to uint, so only its low 32 bits seed the roll.
                var rng = new Rng((uint)this.DataAccess.ChestSeed);
                var items = new System.Collections.Generic.List<Item>();
                // State changes only when loot generation succeeds. Otherwise nothing is spent,
                // the rewards stay null, and InternalError is returned.
                if (XDebug.Verify(this.LootTable.GenerateItems(items, serverSettings, playerData, rng) == LootTableResult.Success))
                {
                    rewards = new Rewards();
                    rewards.AddLootTableResults(items);
                    rewards.ConvertCoinToPacksAtCoinCap(playerData);

                    // The next seed is drawn from the same generator after the roll, so the
                    // following open starts from a different seed.
                    this.DataAccess.ChestSeed = rng.GenerateUlong();

                    // Spending moves EnergyTimestamp forward: with 5 days available and a cost of
                    // 2, the consumed value becomes 3 days, so the timestamp is set to now minus 3
                    // days and 3 days of energy remain.
                    var energyConsumed = this.AvailableEnergy(now);
                    energyConsumed -= this.DataAccess.GameSettings.WeeklyChestEnergyCost;
                    this.DataAccess.EnergyTimestamp = now - energyConsumed;

                    this.DataAccess.LastOpen = now;
                    this.DataAccess.Emblems -= this.DataAccess.GameSettings.WeeklyChestEmblemCost;
                }
                else
                {
                    errorTag = "InternalError";
                }
            }

            // The response carries the rewards (null on error), the open time, the energy
            // timestamp after any spend, and the error tag.
            var response = new WeeklyChestOpenResponse_FeCl(0, rewards, now, this.DataAccess.EnergyTimestamp, errorTag);
            return response;
        }
    }
}
