/*
 * Upgrades a saved arena state dictionary step by step toward a target version, handing each
 * nested part to its own versioner. Each step runs only when the data is older than that step's
 * version and the target reaches it. The step then advances the local dataVersion, so later steps
 * see the upgraded state. ArenaStageVersioner handles one stage entry by converting its GameState
 * and GameHistory through SGameVersioner and GameHistoryVersioner. Null data is left alone and
 * reported as success.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class ArenaStateVersioner
{
    /// <summary>
    /// Returns false as soon as XDebug.Verify yields false, and edits made by earlier steps stay in
    /// data. Example: data at version 17 with target 30 runs the version 19 step and then the
    /// version 26 step; with target 20 only the first step runs.
    /// </summary>
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            int expectedVersion = 19;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobjectOptional(
                            dataVersion, expectedVersion,
                            data, "Collection",
                            CardListVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobjectOptional(
                            dataVersion, expectedVersion,
                            data, "Deck",
                            DeckVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                // Unlike the Collection and Deck calls, the result of this Stages pass is not
                // checked, so the step reaches its version bump either way.
                VersionerUtil.ConvertSubobjectListOptional(
                    dataVersion, expectedVersion,
                    data, "Stages",
                    ArenaStageVersioner.Convert, false);
                dataVersion = expectedVersion;
            }

            expectedVersion = 26;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobjectListOptional(
                            dataVersion, expectedVersion,
                            data, "Stages",
                            ArenaStageVersioner.Convert, true),
                        new ParamGuard()) )
                    return false;
                // dataVersion is a by-value parameter, so this only matters to steps placed after
                // it; the caller's value is unchanged.
                dataVersion = expectedVersion;
            }
        }
        
        return true;
    }
}

// ------------------------------------------------------------
public static class ArenaStageVersioner
{
    /// <summary>
    /// A stage already at version 19 skips the first block. With a target of 26 or more, it has
    /// GameState and GameHistory converted from 19 to 26, and either failing returns false.
    /// </summary>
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
                VersionerUtil.ConvertSubobjectOptional(
                    dataVersion, expectedVersion,
                    data, "GameState",
                    SGameVersioner.Convert);
                VersionerUtil.ConvertSubobjectOptional(
                    dataVersion, expectedVersion,
                    data, "GameHistory",
                    GameHistoryVersioner.Convert);
                dataVersion = expectedVersion;
            }
            
            // v0..25
            expectedVersion = 26;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobjectOptional(
                            dataVersion, expectedVersion,
                            data, "GameState",
                            SGameVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobjectOptional(
                            dataVersion, expectedVersion,
                            data, "GameHistory",
                            GameHistoryVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                dataVersion = expectedVersion;
            }
        }
        return true;
    }
}

} // namespace
