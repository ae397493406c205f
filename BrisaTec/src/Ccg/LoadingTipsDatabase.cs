/*
 * Loads the loading-tip list from a JSON resource with versioning and registers it as the pending
 * singleton instance before post-processing. Post-processing parses every tip's condition, then
 * computes a CRC32 checksum over the database, logs it with the tip count, and passes both to
 * GameDatabase.Backup.
 */
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class LoadingTipsDatabase : MTSingleton<LoadingTipsDatabase>, ISingleton
    {
        [OmitFromChecksum]
        const string filename = "LoadingTipsDb";

        [OmitFromChecksum]
        public uint checksum;

        // Data

        public List<LoadingTipData> Tips = new List<LoadingTipData>();

        public ISingleton Init()
        {
            return LoadFromResource();
        }

        public static LoadingTipsDatabase LoadFromResource()
        {
            var instance = Json.FromJsonResouceFile<LoadingTipsDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            MTSingleton<LoadingTipsDatabase>.setPendingInstance(instance);
            instance.PostProcess();
            return instance;
        }

        void PostProcess()
        {
            foreach (var tip in Tips)
            {
                tip.PostProcess();
            }


            // This runs only after every tip has been parsed.
            checksum = CRC32.AddObject(this);
            XDebug.Log("LoadingTipsDb count: {0}   crc: {1:x}", Tips.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }

    }
}
