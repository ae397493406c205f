/*
 * Brings a stored deck dictionary up to version 19 in place, through a single step that is guarded
 * by both the data version and the target version.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class DbDeckVersioner
{
    /// <summary>
    /// Version 19 drops LastUsed if present; this never fails.
    /// </summary>
    public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
    {
        if ( null != data )
        {
            // v0..18
            int expectedVersion = 19;
            // For example, data at 5 with a target of 19 runs this step, while a target of 18 or
            // data already at 19 skips it.
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                data.TryDeleteKey("LastUsed");
                dataVersion = expectedVersion;
            }
        }
        return true;
    }
}

} // namespace
