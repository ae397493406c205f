using System.IO;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
// game setup can be updated by the player outside of a game 
// so if this changes, be sure to update dbid, and update SerializableVersion when you're done
[System.Serializable]
public class GameSetup
{
	[System.NonSerialized]
	[OmitFromChecksum]
	public string filename;
	[System.NonSerialized]
	[OmitFromChecksum]
	public uint checksum;		// used to verify structural integrity of this file

	public int Version;		// update SerializableVersion when you increment this	
	public DBID id;		// ids the current game. updates to this become part of the game history

	public ulong rngSeed = 1;
	public List<PlayerSetup> players = new List<PlayerSetup>();

	public MatchType MatchType;		// Note this is a new field for players. Not all match types can be synthesized from existing gameSetup data (for examples Versus and Ranked are synthesized into the same type).
									// Old versions of the game (e.g. Server command console) that create their own gameSetup don't fill in this field.
									// So if you look it up, check for uninitialized 0 value and try to deduce it instead.
	public GameMode gameMode;
	public GUID MissionGuid;
	public bool CanGiveRewards;
	public ScenarioScript Scenario;
	public string ScenarioScript;
	public ulong CheatSettings;

	[System.NonSerialized]
	[OmitFromChecksum]
	public System.Func<SGame, GameHistory, bool> SaveFunc;

	public GameSetup() {}

	public static GameSetup CreateDummy()
	{
		// Uses seed 0 instead of the default field value of 1.
		return new GameSetup( DBID.Invalid, 0, MatchType.None, GameMode.FreeForAll );
	}

	// constructor
	public GameSetup( DBID dbid, ulong seed, MatchType matchType, GameMode gameMode )
	{
		Version = BrisaTec.Util.XVersion.Current;
		this.id = dbid;
		this.rngSeed = seed;
		this.MatchType = matchType;
		this.gameMode = gameMode;
	}

	public void Checksum()
	{
		checksum = CRC32.AddObject( this );
	}

	public void Init()
	{
		Checksum();
		XDebug.Log( "GameSetup players: {0}   crc: {1:x}", players.Count, checksum );
		// Setups with no filename are backed up under "GameSetup".
		GameDatabase.Backup( this, filename ?? "GameSetup", checksum );
	}

	void PostSerialize()
	{
		Init();
	}

	public static GameSetup ReadFromJson( string json, bool generateBackup = false )
	{
		GameSetup gameSetup;
		XDebug.Verify( Json.Parse( json, out gameSetup, Json.OptionFlags.PerformVersioning ) );

		gameSetup.PostSerialize();

		return gameSetup;
	}

	private static string persistentGameSetupFilePath( string filename )
	{
		return FileSystem.PersistentDataPath + "/Setup/" + filename + ".json";
	}
	/// write a copy of the game setup that can be loaded
	/// it is up to the user of this class to call this appropriately
	public void WriteToPersistence( string filename )
	{
		XDebug.Log( "Writing game setup." );

		// The live id is zeroed only for the write so the saved file always carries id 0, then
		// restored so the in-memory setup keeps its game id.
		DBID upd_id = id;
		id.value = 0;		// we want backup to come out as 0

		string jsonGameSetup = Json.Write( this, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence );

		id = upd_id;

		FileSystem.WriteAllTextRobust( persistentGameSetupFilePath( filename ), jsonGameSetup );
	}

	public static GameSetup LoadFromResource( string filename )
	{
		GameSetup gs = null;
		string fullPath = persistentGameSetupFilePath( filename );
		FileSystem.VerifyDirectoryExists( FileSystem.GetDirectoryFromFilePath( fullPath ) );

		if( FileSystem.FileExists( fullPath ) )
		{
			string error;
			// A file that fails to parse falls back to the bundled resource of the same name
			// instead of returning null.
			if( !Json.Parse(FileSystem.ReadAllText( fullPath ), out gs, out error, Json.OptionFlags.PerformVersioning ) )
			{
				XDebug.Verify( false, "Error parsing game setup: {0} from {1}", error, fullPath );
				gs = Json.FromJsonResouceFile<GameSetup>( filename, true, Json.OptionFlags.PerformVersioning );
			}
		}
		else
		{
			gs = Json.FromJsonResouceFile<GameSetup>( filename, true, Json.OptionFlags.PerformVersioning );
		}

		// The id generator is reset before every load, so each loaded setup gets a freshly
		// generated id rather than the one stored in the file.
		DBID.Init( 0 );

		gs.id = DBID.Generate( DBID.Class.Other );
		gs.filename = filename;

		// Runs after id and filename are set, so the checksum covers the new id and the backup is
		// stored under this filename.
		gs.PostSerialize();

		return gs;
	}

	public bool IsFourPlayer { get { return gameMode == GameMode.TwoHeadedGiant; } }

	public bool IsMultiplayer {
		get {
			bool retVal = false;

			// With no players this verifies false and reports single player. One player, or all
			// players sharing one controller, is also single player.
			if( XDebug.Verify( players.Count > 0 ) )
			{
				DBID checker = players[0].controller;
				for( int i = 1; i < players.Count; ++i )
				{
					if( players[i].controller != checker )
					{
						retVal = true;
						break;
					}
				}
			}

			return retVal;
		}
	}

	public bool UseTrueClientServer { get { return IsMultiplayer; } }

	/// <summary>
	/// UseTrueClientServer currently equals IsMultiplayer, so this reduces to IsMultiplayer.
	/// </summary>
	public bool DisconnectedAutoConcedeEnabled { get { return IsMultiplayer && UseTrueClientServer; } }

	public static GameMode GetGameModeFromMatchType( MatchType matchType )
	{
		switch( matchType )
		{
			case MatchType.Demo:
			case MatchType.Practice:
			case MatchType.Story:
			case MatchType.Brawl:
			case MatchType.Gauntlet:
			case MatchType.Versus:
			case MatchType.Arena:
			case MatchType.Puzzle:
			case MatchType.Trials:
			{
				return GameMode.FreeForAll;
			}
			// Ranked is kept out of the Versus group so that mislabelled setups are reported; it
			// still maps to free for all.
			case MatchType.Ranked:
			{
				XDebug.Verify( false, "Ranked games should have a match type of versus" );
				return GameMode.FreeForAll;
			}
			case MatchType.TwoHG:
			{
				return GameMode.TwoHeadedGiant;
			}
		}

		// Reached by None and any unlisted value, including the uninitialized 0 from setups that
		// never filled MatchType.
		XDebug.Verify( false, "Unexpected match type" );
		return GameMode.FreeForAll;
	}

	// Versus is 1 minute and 15 seconds
	public int GetPlayerTurnTimer( PlayerSetup playerSetup, bool isRanked, bool hasMobs ) {
		switch( MatchType ) {
			case MatchType.Demo:
			case MatchType.Practice:
			case MatchType.Story:
			case MatchType.Brawl:
			case MatchType.Gauntlet:
			case MatchType.Puzzle:
			case MatchType.Trials: {
				return 0;
			}
			case MatchType.Versus:
			case MatchType.Ranked:
			case MatchType.Arena: {
				// 75 seconds is the 1 minute 15 seconds noted above.
				return 75;
			}
			case MatchType.TwoHG: {
				return 90;
			}
		}

		XDebug.Verify( false, "Unexpected match type" );
		return 0;
	}

	public static int GetPlayerCountFromMatchType( MatchType matchType )
	{
		switch( matchType )
		{
			case MatchType.Demo:
			case MatchType.Practice:
			case MatchType.Story:
			case MatchType.Brawl:
			case MatchType.Gauntlet:
			case MatchType.Puzzle:
			case MatchType.Trials:
			{
				return 1;
			}
			case MatchType.Versus:
			case MatchType.Arena:
			{
				return 2;
			}
			case MatchType.Ranked:
			{
				XDebug.Verify( false, "Ranked games should have a match type of versus" );
				return 2;
			}
			case MatchType.TwoHG:
			{
				return 4;
			}
		}

		// Unknown types give 0 players, which IsSinglePlayerFromMatchType treats as single player.
		XDebug.Verify( false, "Unexpected match type: {0}", matchType );
		return 0;
	}

	public static bool IsSinglePlayerFromMatchType( MatchType matchType )
	{
		return GetPlayerCountFromMatchType(matchType) <= 1;
	}

	public GameSetup Clone()
	{
		// Please update other Clone()s when you add new fields here !!!!!!
		XDebug.Verify( Version == BrisaTec.Util.XVersion.Current );
		// The constructor stamps the current Version, so the clone is always current.
		// CanGiveRewards and CheatSettings are not copied and come out false and 0; filename,
		// checksum and SaveFunc stay unset too.
		GameSetup newGameSetup = new GameSetup( id, rngSeed, MatchType, gameMode );
		newGameSetup.players = new List<PlayerSetup>( players.Count );
		newGameSetup.MissionGuid = MissionGuid;

		foreach( PlayerSetup player in players )
			newGameSetup.players.Add( player.Clone() );

		if( Scenario != null )
			newGameSetup.Scenario = Scenario.Clone();

		newGameSetup.ScenarioScript = ScenarioScript;
		return newGameSetup;
	}

	public int FindPlayerIndex( DBID accountId )
	{
		// AI seats are skipped, so an account that only controls an AI player gives -1.
		return players.FindIndex( player => player.id == accountId && !player.isAi );
	}

	public PlayerSetup GetPlayer( DBID accountId )
	{
		// Unlike FindPlayerIndex, this can return an AI player; null when nothing matches.
		return players.Find( player => player.id == accountId );
	}
}

}
