/*
 * Loads every store SKU from a JSON resource into a table keyed by GUID, then post-processes each
 * SKU and computes, logs and backs up a checksum of the table. Get is the lookup for callers.
 * StoreDisplayDatabase reads ByGuid directly when it links display entries, so this database must
 * be loaded first.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StoreSkuDatabase
        : MTSingleton<StoreSkuDatabase>, ISingleton
    {
        [OmitFromChecksum]
        const string filename = "StoreSku";

        [OmitFromChecksum]
        public uint checksum;

        public Dictionary < GUID, StoreSkuData > ByGuid = new Dictionary < GUID, StoreSkuData >();

        public ISingleton Init()
        {
            return LoadFromResource();
        }

        public static StoreSkuDatabase LoadFromResource()
        {
            var inst =  BrisaTec.Util.Json.FromJsonResouceFile<StoreSkuDatabase>(filename, versionThrow: true,
                            options: BrisaTec.Util.Json.OptionFlags.PerformVersioning);
            MTSingleton<StoreSkuDatabase>.setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        /// <summary>
        /// A GUID that is not found logs a warning naming debugSource and returns null instead of
        /// throwing, so callers must check for null.
        /// </summary>
        public StoreSkuData Get(GUID guid, string debugSource="")
        {
            StoreSkuData storeData;
            if (!this.ByGuid.TryGetValue(guid, out storeData))
            {
                XDebug.LogWarning("StoreData: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
            }

            return storeData;
        }

        void PostProcess()
        {
            foreach (var item in this.ByGuid.Values)
            {
                // Each SKU's PostProcess fills ActionValueInt. This has to happen before any store
                // action handler reads that value.
                item.PostProcess();
            }

            // The checksum is computed only after every SKU has been post-processed.
            checksum = CRC32.AddObject(this, 0);

            XDebug.Log("StoreDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }
    }
}
