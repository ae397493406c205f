/*
 * Loads the store display entries from a JSON resource, links each entry to its SKU, and records a
 * checksum of the loaded data. LoadFromResource reads the file, registers the result as the
 * pending singleton, and then post-processes it. StoreSkuDatabase must already be loaded, because
 * linking reads its ByGuid table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StoreDisplayDatabase
        : MTSingleton<StoreDisplayDatabase>, ISingleton
    {
        [OmitFromChecksum]
        const string filename = "StoreDisplay";

        [OmitFromChecksum]
        public uint checksum;

        public ISingleton Init()
        {
            return LoadFromResource();
        }

        public static StoreDisplayDatabase LoadFromResource()
        {
            var inst = BrisaTec.Util.Json.FromJsonResouceFile<StoreDisplayDatabase>(filename, versionThrow: true,
                            options: BrisaTec.Util.Json.OptionFlags.PerformVersioning);
            MTSingleton<StoreDisplayDatabase>.setPendingInstance(inst);
            inst.PostProcess();
            return inst;
        }

        public List<StoreDisplayData> Entries = new List<StoreDisplayData>();

        private void PostProcess()
        {
            foreach (var entry in this.Entries)
            {
                if (entry.ItemLinkGuid != GUID.Invalid)
                {
                    // TryGetValue writes directly into entry.ItemLink. A miss leaves it null and
                    // only raises a verification failure, so loading carries on with the remaining
                    // entries.
                    if (!MTSingleton<StoreSkuDatabase>.Instance.ByGuid.TryGetValue(entry.ItemLinkGuid, out entry.ItemLink))
                    {
                        XDebug.Verify(false, "Failed to find store sku {0} for store display entry: {1}", entry.ItemLinkGuid, entry.Name);
                    }
                }
            }

            // The checksum is computed after links are resolved. It is then logged and passed to
            // the backup together with the data.
            checksum = CRC32.AddObject(this, 0);

            XDebug.Log("StoreDisplayDatabase count: {0}   crc: {1:x}", Entries.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }

        public StoreDisplayData GetByName(string key)
        {
            // A linear scan that returns the first entry with exactly this name, or null if there
            // is none; later entries with the same name are never returned.
            return this.Entries.FirstOrDefault(ii => ii.Name == key);
        }
    }
}
