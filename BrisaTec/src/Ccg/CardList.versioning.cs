/*
 * Upgrades a card list dictionary to version 1 by capitalising its card collection key and then
 * upgrading each card entry the same way. CardInfoVersioner does the per-entry work. Both steps
 * run only when the data is below version 1 and the target allows it.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class CardListVersioner
{
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            int expectedVersion = 1;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                // The rename must come first, since the following pass looks the entries up under
                // the new Cards key.
                if ( !XDebug.Verify(
                        data.Rename("cards", "Cards"),
                        new ParamGuard()) )
                    return false;
                // Each value of the Cards dictionary is passed to CardInfoVersioner.Convert, and a
                // false result stops this conversion.
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobjectDictionaryValues(
                            dataVersion, expectedVersion,
                            data, "Cards",
                            CardInfoVersioner.Convert, false, false),
                        new ParamGuard()) )
                    return false;
                dataVersion = expectedVersion;
            }
        }
        
        return true;
    }
}
    
// ------------------------------------------------------------
public static class CardInfoVersioner
{
    /// <summary>
    /// Converts one card entry. A false result from either rename makes Convert return false, while
    /// null data or data already at version 1 or newer is returned as success untouched.
    /// </summary>
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            int expectedVersion = 1;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                if ( !XDebug.Verify(
                        data.Rename("cardguid", "CardGuid"),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        data.Rename("count", "Count"),
                        new ParamGuard()) )
                    return false;
                dataVersion = expectedVersion;
            }
        }
        
        return true;
    }
}

} // namespace
