/*
 * Holds the mission definitions keyed by GUID, deserialized from the DailyMissionDb JSON resource.
 * LoadFromResource sets the new instance as pending before PostProcess runs. PostProcess has every
 * entry parse its expressions, stores a CRC32 of the database in checksum, and backs the data up
 * through GameDatabase under that checksum. Init hands the loaded instance back as the ISingleton.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class DailyMissionDatabase : MTSingleton<DailyMissionDatabase>, ISingleton {
        /// <summary>
        /// OmitFromChecksum keeps the marked fields out of the CRC that PostProcess computes over
        /// this object.
        /// </summary>
        [OmitFromChecksum]
        const string filename = "DailyMissionDb";
        [OmitFromChecksum]
        public uint checksum;

        public Dictionary<GUID, DailyMissionData> ByGuid = new Dictionary<GUID, DailyMissionData>();

        public ISingleton Init() { return LoadFromResource(); }

        public static DailyMissionDatabase LoadFromResource() {
            DailyMissionDatabase db = Json.FromJsonResouceFile<DailyMissionDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(db);
            db.PostProcess();
            return db;
        }

        /// <summary>
        /// An unknown GUID logs a warning with the GUID in hex and the caller's debugSource, and
        /// returns null.
        /// </summary>
        public DailyMissionData Get(GUID guid, string debugSource = "") {
            DailyMissionData result;
            if (!ByGuid.TryGetValue(guid, out result))
                XDebug.LogWarning("DailyMissionDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid,
                    guid.value.ToString("X"), debugSource);

            return result;
        }

        void PostProcess() {
            foreach (var v in ByGuid.Values) {
                v.PostProcess();
            }
            checksum = CRC32.AddObject(this);
            XDebug.Log("DailyMissionDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }
    }
}
