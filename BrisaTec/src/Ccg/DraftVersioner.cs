/*
 * Upgrades a draft dictionary below version 15 by setting Round to -1, and the indexer overwrites
 * any existing value. Null or newer data is left alone and returns true.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class DraftVersioner
{
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            int desiredVersion = 15;
            if ( dataVersion < desiredVersion && desiredVersion <= targetVersion )
            {
                data["Round"] = -1;
                dataVersion = desiredVersion;
            }
        }
        
        return true;
    }
}

} // namespace
