/*
 * Grants copies of one item for a store SKU whose ActionValue is a key in Item.ItemLookup. As with
 * the mythril handler, Validate and Perform go through one shared routine, and only Perform
 * changes the player. A purchase adds one newly identified inventory item per unit, and a refund
 * deducts the SKU's per-unit refund penalty from Premium.
 */
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StoreActionGrantPack : IStoreActionHandler
    {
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
            // The quantity is checked before the item lookup, so a bad count reports
            // Store_InvalidQuantity even when the item name is also wrong.
            if (count <= 0)
            {
                XDebug.Verify(false, "Invalid quantity {0}", count);
                return PurchaseResult.Failed("Store_InvalidQuantity");
            }

            GUID itemGuid;
            // ActionValue is the lookup key for the item's GUID. A missing key makes both
            // validation and performing fail, so nothing is granted or charged.
            if (!Item.ItemLookup.TryGetValue(storeData.ActionValue, out itemGuid))
            {
                XDebug.Verify(false, "Failed to find item {0}", storeData.ActionValue);
                return PurchaseResult.Failed("Store_SubitemNotFound");
            }

            if (perform)
            {
                if (isRefund)
                {
                    // A refund charges RefundPenaltyMythril for each unit: a penalty of 50 with
                    // count 2 subtracts 100 from Premium. The inventory is not changed on this
                    // path.
                    playerData.Premium -= storeData.RefundPenaltyMythril * count;
                }
                else
                {
                    // Each unit gets its own Item with a freshly generated DBID, so count 3 adds
                    // three separate inventory entries that share the same item GUID.
                    for (int i = count; i > 0; --i)
                    {
                        playerData.Inventory.Add(new Item(DBID.Generate(DBID.Class.Other), itemGuid));
                    }
                }
            }

            // Validation and performing return the same success result, so a successful Validate
            // predicts what Perform will report.
            return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, quantity: count);
        }
    }
}
