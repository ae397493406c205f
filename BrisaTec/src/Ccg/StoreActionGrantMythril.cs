/*
 * Grants premium currency for a store SKU whose action value parses to a positive integer, or
 * takes it back on a refund. Validate and Perform both call one shared routine that runs the same
 * checks and returns the same result. Only Perform, which passes perform as true, changes the
 * player's Premium balance, so a caller can validate first and apply afterwards with matching
 * outcomes.
 */
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// StoreActionHandlerCollection registers this handler under StoreAction.GrantMythril.
    /// </summary>
    internal class StoreActionGrantMythril : IStoreActionHandler
    {
        /// <summary>
        /// Dry run: it runs the same checks as Perform and returns the same result, but leaves
        /// playerData untouched.
        /// </summary>
        public PurchaseResult Validate(IServerSettings serverSettings,
                                       IPlayerData playerData,
                                       StoreSkuData storeData,
                                       int count,
                                       bool isRefund,
                                       SRewardsController rewardsController,
                                       ref List<NetMessage> updateMessages)
        {
            return InternalPerform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, false);
        }

        public PurchaseResult Perform(IServerSettings serverSettings,
                                      IPlayerData playerData,
                                      StoreSkuData storeData,
                                      int count,
                                      bool isRefund,
                                      SRewardsController rewardsController,
                                      ref List<NetMessage> updateMessages)
        {
            return InternalPerform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, true);
        }

        private PurchaseResult InternalPerform(IServerSettings serverSettings,
                                                IPlayerData playerData,
                                                StoreSkuData storeData,
                                                int count,
                                                bool isRefund,
                                                SRewardsController rewardsController,
                                                ref List<NetMessage> updateMessages,
                                                bool perform)
        {
            // ActionValueInt is filled from the string ActionValue by StoreSkuData.PostProcess. A
            // non-numeric value parses to 0, so it is rejected here along with negatives, and a
            // misconfigured SKU fails instead of granting nothing.
            if (storeData.ActionValueInt <= 0)
            {
                XDebug.Verify(false, "storeData: {0}[{1}] is granting {2} mythril. Must be positive", storeData.Name, storeData.Guid, storeData.ActionValueInt);
                return PurchaseResult.Failed("InternalError");
            }

            if (count <= 0)
            {
                XDebug.Verify(false, "storeData: {0}[{1}] is granting {2} mythril. Invalid count", storeData.Name, storeData.Guid, storeData.ActionValueInt);
                return PurchaseResult.Failed("InternalError");
            }

            if (perform)
            {
                // Example: ActionValueInt 100 with count 3 adds 300. With isRefund the sign flips
                // and 300 is subtracted.
                playerData.Premium += storeData.ActionValueInt * (isRefund ? -1 : 1) * count;
            }

            // quantity echoes the requested count. The settings, rewards controller and update
            // message list are not used by this action.
            return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, quantity: count);
        }
    }
}
