/*
 * Loads the achievement definitions from the AchievementDb JSON resource, with versioning, into a
 * map keyed by identifier, and registers the result as the pending singleton instance. PostProcess
 * then runs each spec's post-processing, computes a CRC32 checksum over the whole database, logs
 * the count and checksum, and passes the database to GameDatabase.Backup. Get looks up one spec.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Access point for the AchievementSpec definitions
    /// </summary>
    public class AchievementDatabase : MTSingleton<AchievementDatabase>, ISingleton
    {
        [OmitFromChecksum]
        const string filename = "AchievementDb";
        [OmitFromChecksum]
        public uint checksum;

        public Dictionary<GUID, AchievementSpec> ByGuid = new Dictionary<GUID, AchievementSpec>();

        public ISingleton Init() { return LoadFromResource(); }

        public static AchievementDatabase LoadFromResource()
        {
            AchievementDatabase achievementDef = Json.FromJsonResouceFile<AchievementDatabase>(filename,
                throwExceptionIfNotFound: true,
                flags: Json.OptionFlags.PerformVersioning);
            setPendingInstance(achievementDef);

            achievementDef.PostProcess();
            return achievementDef;
        }

        public AchievementSpec Get(GUID guid, string debugSource = "")
        {
            AchievementSpec achievementSpec;
            // A missing identifier is not an error here: a warning names the identifier and the
            // caller's debugSource, and null is returned.
            if (!ByGuid.TryGetValue(guid, out achievementSpec))
            {
                XDebug.LogWarning("DailyMissionDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
            }

            return achievementSpec;
        }

        void PostProcess()
        {
            foreach (AchievementSpec achievementSpec in ByGuid.Values)
            {
                achievementSpec.PostProcess();
            }

            // The checksum is computed after every spec is post-processed, so it covers their
            // final state.
            checksum = CRC32.AddObject(this);
            XDebug.Log("AchievementDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }

    }
}
