/*
 * Validate and Perform take the same arguments, covering a purchase or, with isRefund, a refund of
 * count units of a SKU. Both return a PurchaseResult and share updateMessages by ref for outgoing
 * NetMessages.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public interface IStoreActionHandler
    {
        PurchaseResult Validate(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData,
            int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages);

        PurchaseResult Perform(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData,
            int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages);
    }
}
