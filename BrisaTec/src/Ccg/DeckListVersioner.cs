/*
 * Upgrades a deck list to version 19 by running DeckVersioner.Convert over each deck in its Decks
 * list. The pass's result is not checked, so Convert returns true in every case.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class DeckListVersioner
{
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            // v0..18
            int expectedVersion = 19;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                VersionerUtil.ConvertSubobjectList(
                    dataVersion, expectedVersion,
                    data, "Decks",
                    DeckVersioner.Convert, false);
                dataVersion = expectedVersion;
            }
        }
        return true;
    }
}

} // namespace
