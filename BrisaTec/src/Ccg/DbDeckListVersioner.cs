/*
 * Upgrades a database deck list to version 19 by converting every value of its Decks dictionary
 * with convertEntry, which drops the W, L and T keys from each entry.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class DbDeckListVersioner
{
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
        if ( null != data )
        {
            // v0..18
            int expectedVersion = 19;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                // The result of this pass is ignored, so Convert returns true in every case, even
                // when entries fail.
                VersionerUtil.ConvertSubobjectDictionaryValues(
                    dataVersion, expectedVersion,
                    data, "Decks",
                    convertEntry, true, false);
                dataVersion = expectedVersion;
            }
        }
        return true;
    }

    /// <summary>
    /// Changes only entries below version 19 when the target reaches 19; other entries and null are
    /// returned unchanged with true.
    /// </summary>
    private static bool convertEntry(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            // Convert v0..18 to other versions
            int expectedVersion = 19;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                data.TryDeleteKey("W");
                data.TryDeleteKey("L");
                data.TryDeleteKey("T");
                dataVersion = expectedVersion;
            }
        }
        return true;
    }
}

} // namespace
