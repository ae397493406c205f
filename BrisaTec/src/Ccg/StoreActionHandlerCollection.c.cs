/*
 * Maps each StoreAction to the single handler instance that validates and performs it.
 * StaticInitialize must run before Instance is read, or Instance is null. The constructor is
 * private, so the registry is built once and its handlers are shared by every caller.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class StoreActionHandlerCollection
    {
        public static StoreActionHandlerCollection Instance { get; private set; }
        private readonly Dictionary<StoreAction, IStoreActionHandler> Handlers = new Dictionary<StoreAction, IStoreActionHandler>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so registering the same action twice fails
        /// when the registry is constructed.
        /// </summary>
        StoreActionHandlerCollection()
        {
            this.Handlers.Add(StoreAction.GrantMythril, new StoreActionGrantMythril());
            this.Handlers.Add(StoreAction.GrantPack, new StoreActionGrantPack());
            this.Handlers.Add(StoreAction.GrantLootTablePurchaseCap, new StoreActionGrantLootTablePurchaseCap());
        }

        public static void StaticInitialize()
        {
            if (Instance == null)
            {
                Instance = new StoreActionHandlerCollection();
            }
        }

        public IStoreActionHandler Get(StoreAction storeAction)
        {
            // An unregistered action returns null instead of throwing, so callers must check the
            // result.
            this.Handlers.TryGetValue(storeAction, out IStoreActionHandler handler);
            return handler;
        }
    }
}
