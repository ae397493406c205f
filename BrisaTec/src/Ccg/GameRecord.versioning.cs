/*
 * Upgrades a game record through versions 16, 19, 26 and 29. Each step converts the record's
 * GameState with SGameVersioner and, from version 19 on, its History with GameHistoryVersioner. A
 * step runs only when the record is older than its version and the target reaches it. Results of
 * the 16 and 19 steps are not checked; from 26 on, a failed conversion returns false at once.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    
// ------------------------------------------------------------
public static class GameRecordVersioner
{
    public static bool Convert(
        int dataVersion,
        int targetVersion,
        Dictionary<string, object> data)
    {
        if ( null != data )
        {
            int desiredVersion = 16;
            if ( dataVersion < desiredVersion && desiredVersion <= targetVersion )
            {
                VersionerUtil.ConvertSubobject(
                    dataVersion, desiredVersion,
                    data, "GameState",
                    SGameVersioner.Convert);
                dataVersion = desiredVersion;
            }
            
            desiredVersion = 19;
            if ( dataVersion < desiredVersion && desiredVersion <= targetVersion )
            {
                // Both subobjects are converted from the same starting version, kept in
                // oldVersion. Example: a record at 17 with target 29 skips the 16 step and then
                // goes from 17 to 19, 19 to 26 and 26 to 29.
                int oldVersion = dataVersion;
                VersionerUtil.ConvertSubobject(
                    oldVersion, desiredVersion,
                    data, "GameState",
                    SGameVersioner.Convert);
                VersionerUtil.ConvertSubobject(
                    oldVersion, desiredVersion,
                    data, "History",
                    GameHistoryVersioner.Convert);
                dataVersion = desiredVersion;
            }

            // v0..25
            desiredVersion = 26;
            // Whenever the target allows this step, older records have already passed the 19 step,
            // so conversion here starts from 19 or higher.
            if ( dataVersion < desiredVersion && desiredVersion <= targetVersion )
            {
                int oldVersion = dataVersion;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobject(
                            oldVersion, desiredVersion,
                            data, "GameState",
                            SGameVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobject(
                            oldVersion, desiredVersion,
                            data, "History",
                            GameHistoryVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                dataVersion = desiredVersion;
            }

            // v0..28
            desiredVersion = 29;
            // A false result from either subobject conversion returns false before dataVersion is
            // advanced.
            if ( dataVersion < desiredVersion && desiredVersion <= targetVersion )
            {
                int oldVersion = dataVersion;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobject(
                            oldVersion, desiredVersion,
                            data, "GameState",
                            SGameVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobject(
                            oldVersion, desiredVersion,
                            data, "History",
                            GameHistoryVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                dataVersion = desiredVersion;
            }
        }
        
        return true;
    }
}

} // namespace
