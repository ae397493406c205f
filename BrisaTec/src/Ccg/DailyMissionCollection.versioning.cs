/*
 * Upgrades a daily mission collection through versions 10, 28 and 33. The mission list key is
 * renamed, duplicate mission records are dropped from two lists, and two time fields are deleted.
 * Each step runs only when the data is older than that version and the target reaches it. A
 * verified step that fails returns false at once, and any edits made so far stay in place.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class DailyMissionCollectionVersioner
{
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            int expectedVersion = 10;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                if ( !XDebug.Verify(
                        data.Rename("Missions", "DailyMissions"),
                        new ParamGuard()) )
                    return false;
                dataVersion = expectedVersion;
            }

            // Keeps the first record for each parsed Guid and removes later ones. Example: records
            // with Guids A, B, A lose the third record. A list that TryGetSubobject does not find
            // is left alone.
            expectedVersion = 28;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                List<object> records;
                if (VersionerUtil.TryGetSubobject(data, "DailyMissions", out records))
                {
                    HashSet<GUID> guidSet = new HashSet<GUID>();
                    // Iterates a copy, so removing from records does not disturb the enumeration.
                    // Entries that are not dictionaries are skipped and kept.
                    foreach(object entry in new List<object>(records))
                    {
                        Dictionary<string, object> recordData = entry as Dictionary<string, object>;
                        if ( null != recordData )
                        {
                            string guidString;
                            // A record without a Guid string, or with one that GUID.TryParse
                            // rejects, stops the whole conversion with false, possibly after
                            // earlier duplicates were already removed.
                            if ( !XDebug.Verify(
                                    VersionerUtil.TryGetSubobject(
                                        recordData, "Guid", out guidString), new ParamGuard()) )
                                return false;

                            GUID guid;
                            if ( !XDebug.Verify(
                                    GUID.TryParse(guidString, out guid), new ParamGuard()) )
                                return false;
                            if ( guidSet.Add(guid) )
                                continue;

                            // Duplicate Guid found. Just remove this record and move on.
                            if ( !XDebug.Verify(records.Remove(entry), new ParamGuard()) )
                                return false;
                        }
                    }
                }

                // The breadcrumb list gets the same pass with its own set, so a Guid that appears
                // once in each list is not treated as a duplicate.
                if (VersionerUtil.TryGetSubobject(data, "BreadcrumbMissions", out records))
                {
                    HashSet<GUID> guidSet = new HashSet<GUID>();
                    foreach(object entry in new List<object>(records))
                    {
                        Dictionary<string, object> recordData = entry as Dictionary<string, object>;
                        if ( null != recordData )
                        {
                            string guidString;
                            if ( !XDebug.Verify(
                                    VersionerUtil.TryGetSubobject(
                                        recordData, "Guid", out guidString), new ParamGuard()) )
                                return false;

                            GUID guid;
                            if ( !XDebug.Verify(
                                    GUID.TryParse(guidString, out guid), new ParamGuard()) )
                                return false;
                            if ( guidSet.Add(guid) )
                                continue;

                            // Duplicate Guid found. Just remove this record and move on.
                            if ( !XDebug.Verify(records.Remove(entry), new ParamGuard()) )
                                return false;
                        }
                    }
                }

                dataVersion = expectedVersion;
            }

            expectedVersion = 33;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                // Neither delete is verified, so the step advances whether or not the keys were
                // present.
                data.TryDeleteKey("EnergyTimestamp");
                data.TryDeleteKey("LastClaimTime");
                dataVersion = expectedVersion;
            }
        }
        return true;
    }
}

} // namespace
