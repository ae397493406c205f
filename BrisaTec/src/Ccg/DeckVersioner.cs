/*
 * Upgrades a single deck dictionary through versions 1, 3, 4 and 19, in that order. Each step runs
 * only when the deck is older than that version and the target reaches it. Card data goes to
 * CardListVersioner, first on the deck itself and later on its nested Cards dictionary. Any
 * verified step that fails makes Convert return false, and earlier edits stay in data.
 */
using System.Collections.Generic;
using static BrisaTec.Util.XVersion;
using BrisaTec.Util.Versioner;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

// ------------------------------------------------------------
public static class DeckVersioner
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
                if ( !XDebug.Verify(
                        data.Rename("name", "Name"),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        data.RenameOptional("playerModifiers", "PlayerModifiers"),
                        new ParamGuard()) )
                    return false;
                // Dictionary.Remove returns false when flags is absent, so a deck going through
                // this step must carry that key.
                if ( !XDebug.Verify(
                        data.Remove("flags"),
                        new ParamGuard()) )
                    return false;
                // Runs on the deck itself, which still holds the card entries directly, so
                // lowercase cards becomes Cards and each card entry is upgraded to version 1.
                if ( !XDebug.Verify(
                        CardListVersioner.Convert(dataVersion, expectedVersion, data),
                        new ParamGuard()) )
                    return false;
                
                // The Cards dictionary is lifted out and wrapped, so {cards: X} ends up as {Cards:
                // {Cards: X}}. The removal frees the key for the TryAdd below.
                if ( !XDebug.Verify(
                        data.Remove("Cards", out Dictionary<string, object> cardsData),
                        new ParamGuard()) )
                    return false;
                
                Dictionary<string, object> internalData = new Dictionary<string, object>();
                if ( !XDebug.Verify(
                        internalData.TryAdd("Cards", cardsData),
                        new ParamGuard()) )
                    return false;
                
                // Sample.json was the first case to test versioning
                // In this case, this function is called not from DeckList,
                // but from ArenaState. So I put the new layer of dictionary.
                if ( !XDebug.Verify(
                        data.TryAdd("Cards", internalData),
                        new ParamGuard()) )
                    return false;
                
                dataVersion = expectedVersion;
            }

            expectedVersion = 3;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                // For a deck that started at version 0 this is 1, so CardListVersioner skips its
                // version 1 rename on the nested dictionary, which already has a capitalised Cards
                // key.
                int oldVersion = dataVersion;
                // A newly generated deck DBID is stored under Id. The step fails when the deck
                // already has an Id.
                if ( !XDebug.Verify(
                        data.TryAdd(
                            "Id", DBID.Generate(DBID.Class.Deck)),
                        new ParamGuard()) )
                    return false;
                if ( !XDebug.Verify(
                        VersionerUtil.ConvertSubobject(
                            oldVersion, expectedVersion,
                            data, "Cards",
                            CardListVersioner.Convert),
                        new ParamGuard()) )
                    return false;
                dataVersion = expectedVersion;
            }

            expectedVersion = 4;
            if ( dataVersion < expectedVersion && expectedVersion <= targetVersion )
            {
                // Renames the Id added at version 3, so a deck reaching this step must have that
                // key.
                if ( !XDebug.Verify(
                        data.Rename("Id", "Dbid"),
                        new ParamGuard()) )
                    return false;
                dataVersion = expectedVersion;
            }
            
            // v0..18
            expectedVersion = 19;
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
