/*
 * Processes store purchases and refunds. A ProcessPurchaseWith… entry point looks up the SKU and
 * its action handler, asks the handler to validate, charges or credits the chosen currency through
 * Pay, and then asks the handler to perform the grant. Each step returns a PurchaseResult, and the
 * first result that is not a success is returned unchanged. StoreActionGrantLootTablePurchaseCap
 * is one handler: it checks a per-SKU ownership cap, generates loot-table items from a
 * deterministic seed, and on perform applies them and raises the owned count of the purchase item.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public struct PurchaseResult
	{
		public enum ResolutionT
		{
			Succeeded,
			Failed,
			Canceled,
		}

		/// <summary>
		/// Outcome of the operation. Succeeded is the only value that lets the purchase pipeline
		/// continue.
		/// </summary>
		public readonly ResolutionT Resolution;
		/// <summary>
		/// Defaults to 1 in the constructors that take no quantity.
		/// </summary>
		public readonly Int32 Quantity;
		public readonly String LocalizedMessage;
		public readonly Rewards Rewards;

		public static PurchaseResult Succeeded = new PurchaseResult(ResolutionT.Succeeded);
		public static PurchaseResult Canceled = new PurchaseResult(ResolutionT.Canceled);
		public static PurchaseResult Failed(String message = null, Boolean isLocalized = false)
		{
			return new PurchaseResult(ResolutionT.Failed, message, isLocalized);
		}

		public PurchaseResult(ResolutionT resolution, String message = null, Boolean isLocalized = false)
		{
			this.Resolution = resolution;
			this.Quantity = 1;
			// The message is treated as a localization key and looked up, unless the caller marks
			// it as already localized. A null message stays null.
			this.LocalizedMessage = !isLocalized && message != null ? Localization.Get(message) : message;
			this.Rewards = null;
		}

		public PurchaseResult(ResolutionT resolution, Int32 quantity, String message = null, Boolean isLocalized = false)
		{
			this.Resolution = resolution;
			this.Quantity = quantity;
			this.LocalizedMessage = !isLocalized && message != null ? Localization.Get(message) : message;
			this.Rewards = null;
		}

		public PurchaseResult(ResolutionT resolution, Rewards rewards, String message = null, Boolean isLocalized = false)
		{
			this.Resolution = resolution;
			this.Quantity = 1;
			this.LocalizedMessage = !isLocalized && message != null ? Localization.Get(message) : message;
			this.Rewards = rewards;
		}
	}

	public class SStore
	{
		public delegate PurchaseResult ProcessPurchaseDelegate(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages);

		public static PurchaseResult ProcessPurchaseWithGold(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages)
		{
			return ProcessPurchase(
				serverSettings: serverSettings,
				playerData: playerData,
				storeItemGuid: storeItemGuid,
				count: count,
				isRefund: isRefund,
				rewardsController: rewardsController,
				updateMessages: ref updateMessages,
				pay: PayWithGold);
		}

		public static PurchaseResult ProcessPurchaseWithMythril(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages)
		{
			return ProcessPurchase(
				serverSettings: serverSettings,
				playerData: playerData,
				storeItemGuid: storeItemGuid,
				count: count,
				isRefund: isRefund,
				rewardsController: rewardsController,
				updateMessages: ref updateMessages,
				pay: PayWithMythril);
		}

		public static PurchaseResult ProcessPurchaseWithUsd(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages)
		{
			// Count is forced to 1 for USD. Because PayWithUsd always fails, a USD purchase that
			// passes validation ends with a failed result.
			return ProcessPurchase(
				serverSettings: serverSettings,
				playerData: playerData,
				storeItemGuid: storeItemGuid,
				count: 1,
				isRefund: isRefund,
				rewardsController: rewardsController,
				updateMessages: ref updateMessages,
				pay: PayWithUsd);
		}

		// Call these to validate a potential purchase without actually making the purchase
		public static PurchaseResult ValidatePurchase(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController)
		{
			var storeData = StoreSkuDatabase.Instance.Get(storeItemGuid);
			if (storeData == null)
			{
				XDebug.LogError("Failed to find store item guid: {0} for purchase", storeItemGuid);
				return PurchaseResult.Failed("Store_ItemNotFound");
			}

			var actionHandler = StoreActionHandlerCollection.Instance.Get(storeData.Action);
			if (actionHandler == null)
			{
				XDebug.LogError("Failed to find store action handler: {0} for {1}[{2}]", storeData.Action, storeData.Name, storeData.Guid);
				return PurchaseResult.Failed("InternalError");
			}

			// Messages produced during validation go into a throwaway list, so the caller's
			// updateMessages are not touched.
			List<NetMessage> dummy = null;
			return actionHandler.Validate(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref dummy);
		}

		private static PurchaseResult ProcessPurchase(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages,
			Func<StoreSkuData, Int32, Boolean, IPlayerData, PurchaseResult> pay)
		{
			var storeData = StoreSkuDatabase.Instance.Get(storeItemGuid);
			if (storeData == null)
			{
				XDebug.LogError("Failed to find store item guid: {0} for purchase", storeItemGuid);
				return PurchaseResult.Failed("Store_ItemNotFound");
			}

			var actionHandler = StoreActionHandlerCollection.Instance.Get(storeData.Action);
			if (actionHandler == null)
			{
				XDebug.LogError("Failed to find store action handler: {0} for {1}[{2}]", storeData.Action, storeData.Name, storeData.Guid);
				return PurchaseResult.Failed("InternalError");
			}

			List<NetMessage> dummy = null;
			// Validation runs first, so Pay never changes a balance for a request the handler
			// would reject.
			var validationResult = actionHandler.Validate(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref dummy);
			if (validationResult.Resolution != PurchaseResult.ResolutionT.Succeeded)
			{
				return validationResult;
			}

			// The balance is updated before Perform runs. A Perform failure after this point is
			// logged and returned.
			var payResult = pay(storeData, count, isRefund, playerData);
			if (payResult.Resolution != PurchaseResult.ResolutionT.Succeeded)
			{
				return payResult;
			}

			var performResult = actionHandler.Perform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages);
			if (performResult.Resolution != PurchaseResult.ResolutionT.Succeeded)
			{
				XDebug.LogError("StoreActionHandler returned success on validation and failed on perform: {0}", performResult);
				return performResult;
			}

			return performResult;
		}

		public static PurchaseResult PayWithGold(StoreSkuData storeData, Int32 count, Boolean isRefund, IPlayerData playerData)
		{
			return Pay(
				storeData: storeData,
				count: count,
				isRefund: isRefund,
				playerData: playerData,
				getPrice: GetPriceGold,
				getBalance: GetBalanceGold,
				setBalance: SetBalanceGold,
				insufficientBalance: "Store_NotEnoughGold");
		}

		public static PurchaseResult PayWithMythril(StoreSkuData storeData, Int32 count, Boolean isRefund, IPlayerData playerData)
		{
			return Pay(
				storeData: storeData,
				count: count,
				isRefund: isRefund,
				playerData: playerData,
				getPrice: GetPriceMythril,
				getBalance: GetBalanceMythril,
				setBalance: SetBalanceMythril,
				insufficientBalance: "Store_NotEnoughMythril");
		}

		public static PurchaseResult PayWithUsd(StoreSkuData storeData, Int32 count, Boolean isRefund, IPlayerData playerData)
		{
			return PurchaseResult.Failed("PaymentsDisabled");
		}

		static Int32 GetPriceGold(StoreSkuData storeData) => storeData.PriceGold;
		static Int32 GetPriceMythril(StoreSkuData storeData) => storeData.PriceMythril;

		static Int32 GetBalanceGold(IPlayerData playerData) => playerData.Gold;
		static Int32 GetBalanceMythril(IPlayerData playerData) => playerData.Premium;
		
		static void SetBalanceGold(IPlayerData playerData, Int32 value) => playerData.Gold = value;
		static void SetBalanceMythril(IPlayerData playerData, Int32 value) => playerData.Premium = value;

		private static PurchaseResult Pay(
			StoreSkuData storeData,
			Int32 count,
			Boolean isRefund,
			IPlayerData playerData,
			Func<StoreSkuData, Int32> getPrice,
			Func<IPlayerData, Int32> getBalance,
			Action<IPlayerData, Int32> setBalance,
			String insufficientBalance)
		{
			// Premium is checked here whatever the currency being charged.
			if (playerData.Premium < 0) // check for mythril as a general sanity test
			{
				return PurchaseResult.Failed("Store_NegativeMythrilBalance");
			}

			if (count <= 0)
			{
				return PurchaseResult.Failed("Store_InvalidQuantity");
			}

			// The price is widened to Int64 before multiplying, so a large price times a large
			// count cannot overflow. A price of zero or below makes the item unavailable.
			var cost = (Int64)getPrice(storeData) * count;
			if (cost <= 0)
			{
				return PurchaseResult.Failed("Store_ItemUnavailable");
			}

			var balance = getBalance(playerData);
			if (balance < cost)
			{
				return PurchaseResult.Failed(insufficientBalance);
			}
			// A refund adds the cost and a purchase subtracts it. For example, a balance of 500
			// and a cost of 300 (price 100, count 3) gives 200 on purchase.
			var newBalance = balance + cost * (isRefund ? 1 : -1);
			// The result must fit in Int32 before it is written back.
			if (newBalance > Int32.MaxValue || newBalance < Int32.MinValue)
			{
				return PurchaseResult.Failed("Store_InvalidQuantity");
			}
			setBalance(playerData, (Int32)newBalance);

			// Reports the number of units paid for.
			return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, count);
		}
	}

	public class StoreActionGrantLootTablePurchaseCap : IStoreActionHandler
	{
		public PurchaseResult Validate(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages)
		{
			// Validate and Perform share one code path. With perform false, every check runs and
			// items are still generated, but nothing is applied to the player.
			return InternalPerform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, perform: false);
		}

		public PurchaseResult Perform(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages)
		{
			return InternalPerform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, perform: true);
		}

		private PurchaseResult InternalPerform(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			Int32 count,
			Boolean isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages,
			Boolean perform)
		{
			if (count <= 0)
			{
				XDebug.LogError<Int32>("Invalid quantity {0}", count);
				return PurchaseResult.Failed("Store_InvalidQuantity");
			}

			// ActionValue must parse as the GUID of the loot table to roll.
			if (!GUID.TryParse(storeData.ActionValue, out GUID lootTableGuid))
			{
				XDebug.LogError("Failed to parse {0} as loot table guid", storeData.ActionValue);
				return PurchaseResult.Failed("Store_SubitemNotFound");
			}
			var lootTable = LootTableDatabase.Instance.Get(lootTableGuid);
			if (lootTable == null)
			{
				XDebug.LogError("Failed to find loot table guid: {0}", lootTableGuid);
				return PurchaseResult.Failed("Store_SubitemNotFound");
			}

			// A refund skips the cap and loot generation. On perform it deducts
			// RefundPenaltyMythril per unit from Premium.
			if (isRefund)
			{
				if (perform)
				{
					playerData.Premium -= storeData.RefundPenaltyMythril * count;
				}
				return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, count);
			}

			var currentItemCount = 0;
			// A negative cap means unlimited, and then currentItemCount stays 0. The sum is
			// widened to Int64; for example, with cap 5, 4 owned and a count of 2, the total of 6
			// exceeds the cap and the purchase fails.
			if (storeData.PurchaseCap >= 0)
			{
				var item = playerData.Inventory.GetByTypeGuid(storeData.Guid);
				if (item != null)
				{
					currentItemCount = item.Quantity;
				}
				if ((Int64)currentItemCount + count > storeData.PurchaseCap)
				{
					XDebug.LogError(
						"Failed purchase {0} of {1}[{2}]. Owned: {3}, but limit is {4}",
						count, storeData.Name, storeData.Guid, currentItemCount, storeData.PurchaseCap);
					return PurchaseResult.Failed("Store_PurchaseCapExceeded");
				}
			}

			// Generate the items from the loot table
			var allGeneratedItems = new List<Item>();
			// Shared across every roll of this purchase and passed to GenerateItems with each one.
			var uniqueItemDefs = new HashSet<GUID>();
			for (int i = 0; i < count; ++i)
			{
				// Calculate separate unique seed for each item
				var rng = new Rng((uint)((playerData.AccountId.value ^ storeData.Guid.value) ^ (ulong)((long)currentItemCount + i)));
				if (lootTable.GenerateItems(allGeneratedItems, serverSettings, playerData, rng, uniqueItemDefs) != LootTableResult.Success)
				{
					XDebug.LogError($"Failed to generate items on loot table guid: {lootTableGuid}.");
					return PurchaseResult.Failed("InternalError");
				}
			}

			// Create a rewards object and apply it
			var rewards = new Rewards();
			rewards.AddLootTableResults(allGeneratedItems);

			if (perform)
			{
				var actionCode = $"StoreItem{storeData.Guid}";
				// The action code records the SKU GUID for this apply.
				var persistenceFlags = rewardsController.Apply(rewards, ref updateMessages, MatchType.None, actionCode);

				const PersistenceTableAsFlags allowedFlags = PersistenceTableAsFlags.Player | PersistenceTableAsFlags.Inventory;
				// Persistence flags outside Player and Inventory are only logged, and the purchase
				// still succeeds.
				if ((persistenceFlags & ~allowedFlags) != PersistenceTableAsFlags.None)
				{
					XDebug.LogError($"Unexpected persistenceFlags {persistenceFlags} on loot table guid: {lootTableGuid}.");
				}

				// Update the players inventory for the quantity of the purchase item.
				// The rewards will not add new purchase items because those item defs are marked ExcludeFromRewards
				var existingItem = playerData.Inventory.GetByTypeGuid(storeData.Guid);
				if (existingItem == null)
				{
					// A new purchase item starts at quantity 0, so the increment below sets it to
					// count.
					existingItem = new Item(DBID.Generate(DBID.Class.Other), storeData.Guid, 0);
					playerData.Inventory.Add(existingItem);
				}
				existingItem.Quantity += count;

				// Make sure the client knows about the count change
				rewards.AddItems(existingItem.ItemTypeGuid, existingItem.Quantity);
			}

			// The returned result carries the generated rewards, with Quantity left at the default
			// of 1.
			return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, rewards);
		}
	}
}
