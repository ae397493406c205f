using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	using BrisaTec.Util;
	using static BrisaTec.Util.Json;

	[Serializable]
	public class GameRecord : IPersistenceData
	{
		/// <summary>
		/// Holds only the current state; the path that led to it lives in History.
		/// </summary>
		public SGame GameState;  // Important to realize this is not a complete history,
		// since it will be returned in the result message of a player move.
		public GameHistory History;

		GameRecord() { }

		public GameRecord( SGame sgame, GameHistory history )
		{
			GameState = sgame;
			History = history;
		}

		/// <summary>
		/// Returns null on a bad version, a version below the minimum, a parse failure, or a
		/// missing state or setup; callers must check for null.
		/// </summary>
		public static GameRecord Parse( string data, OptionFlags flags = OptionFlags.PerformVersioning )
		{
			GameRecord ret = new GameRecord();
			string formatErr;
			var version = Json.ParseVersion( data, out formatErr, flags );
			// A version below zero marks a version header that could not be parsed.
			if( version < XVersion.Zero )
			{
				XDebug.LogError( "Error parsing game state version:\n {0}", formatErr );
				return null;
			}
			if( version < XVersion.MinimumValidGameState )
			{
				XDebug.Log( "Discarded game state with version: {0} (less than minimum)", version );
				return null;
			}

			if( !Json.Parse<GameRecord>( data, out ret, out formatErr, flags ) )
			{
				XDebug.LogError( "Error parsing game state:\n {0}", formatErr );
				return null;
			}
			if( !XDebug.Verify( ret.GameState != null, "Game state missing game state." ) )
				return null;

			if( !XDebug.Verify( ret.GameState.GameSetup != null, "Game state missing setup." ) )
				return null;
			return ret;
		}

		/// <summary>
		/// Replays history from a fresh setup and returns the final state, or null on the first bad
		/// action. endGameActionIndex of -1 replays everything; larger values are clamped to the
		/// action count.
		/// </summary>
		public static SGame Validate( GameSetup gameSetup, GameHistory history, DBID localController, int endGameActionIndex = -1, bool ignoreChecksums = false )
		{
			if( !XDebug.Verify( gameSetup != null ) )
				return null;
			SGame sg = new SGame( gameSetup, simulation: true );
			if( !XDebug.Verify( sg != null && sg.GameSetup != null ) )
				return null;

			// Setup and begin must run before the first action so the starting checksum matches
			// the recorded PreChecksum.
			GameSimulator.SetupGame( sg, localController, resume: false );
			GameSimulator.BeginGame( sg );

			UInt32 checksum = 0;
			UInt32 sum = sg.Checksum();
			if( history != null )
			{
				endGameActionIndex = (endGameActionIndex == -1) ? history.GameActionCount : XMath.Min( endGameActionIndex, history.GameActionCount );
				for( int ii = 0; ii < endGameActionIndex; ii++ )
				{
					var node = history.GameAction( ii );
					checksum = sum;
					// A zero checksum means it was not recorded and is skipped. Under
					// ignoreChecksums the node is rewritten with the computed value, so the
					// history is changed in place.
					if( node.PreChecksum != 0 && checksum != node.PreChecksum )
					{
						if( ignoreChecksums )
						{
							XDebug.Log( string.Format( "GameHistory.Validate() Prechecksum Mismatch. Index:{0}  Expected:{1}  Computed:{2}", ii, node.PreChecksum, checksum ) );
							node.PreChecksum = checksum;
						}
						else
						{
							XDebug.LogWarning( "GameRecord.Validate(). Prechecksum mismatch in node {0}.", ii );
							return null;
						}
					}
					// A negative index means the account is not in this game.
					int playerIndex = sg.GetPlayer( node.AccountId );
					if( playerIndex < 0 )
					{
						XDebug.LogWarning( "GameRecord.Validate(). Invalid player in node {0}.", ii );
						return null;
					}

					uint expectedChecksum;
					string error;
					SGame sgPrior;
					// ValidateAction checks legality against the current state; the action is then
					// applied to a clone so sg is never left half-mutated on failure.
					error = GameSimulator.ValidateAction( sg, playerIndex, node.Action, out sgPrior, out expectedChecksum );
					if( error != null )
					{
						XDebug.LogWarning( "GameRecord.Validate(). ValidateAction error node {0}. Error={1}.", ii, error );
						return null;
					}

					var copy = sg.CloneForValidation(); // to measure the resulting checksum
					error = GameSimulator.ApplyAction( copy, playerIndex, node.Action, false, null );
					if( error != null )
					{
						XDebug.LogWarning( "GameRecord.Validate(). ApplyAction error node {0}. Error={1}.", ii, error );
						return null;
					}

					// The post checksum of this step becomes the next step's expected pre checksum
					// through sum.
					checksum = sum = copy.Checksum();
					if( node.PostChecksum != 0 && checksum != node.PostChecksum )
					{
						if( ignoreChecksums )
						{
							XDebug.Log( string.Format( "GameHistory.Validate() Postchecksum Mismatch. Index:{0}  Expected:{1}  Computed:{2}", ii, node.PostChecksum, checksum ) );
							node.PostChecksum = checksum;
						}
						else
						{
							XDebug.LogWarning( "GameRecord.Validate(). Postchecksum mismatch in node {0}.", ii );
							copy.DebugLog( "LocallyReplayingEachGameActionSGame" );
							return null;
						}
					}
					// Only a fully checked copy replaces the running state.
					sg = copy;
				}
			}
			return sg;
		}
	}

	// These history items track the game as moves occur. 
	// Some may not have corresponding UI representations since
	// they are involved across turn boundaries(a player ending turn, and the next player starting a turn - so summary node types aren't as accurate).
	// In that case, the client may display a more neutral combination represendation, or simulate the game in the client
	// to display the simulated actions after the server accepts the moves.
	[Serializable]
	public class GameHistory : IJsonSerializeReceiver
	{
		/// <summary>
		/// 30 seconds; caps the gap between consecutive action times when times are repaired on
		/// deserialize.
		/// </summary>
		static int MaxTimeDifference = (int)(30 * XTime.MillisecondsPerSecond);

		public enum NodeType
		{
			GameAction = 0,
			EndTurn = 1,
		}

		[System.NonSerialized]
		long beginTime;


		public int Count
		{
			get { return history.Count; }
		}

		/// <summary>
		/// Holds both node kinds in order; gameActionHistory indexes only the action nodes in it.
		/// </summary>
		[SerializeToJson] List< INode > history = new List< INode > ();

		// Note - since GameAction nodes may be in the serialized node list more than once due 
		// to copies for the UI, this list is only maintained in memory because deserializing in 
		// non Transmitted protocol modes will create multiple GameAction nodes on the client that exist only for presentation purposes.

		[System.NonSerialized] List< GameActionNode > gameActionHistory = new List< GameActionNode >();
		public int GameActionCount
		{
			get { return gameActionHistory.Count; }
		}

		public INode this[ int index ] { get { return history[ index ]; } }
		public long BeginTime
		{
			get { return beginTime; }
		}
		public long TimeSinceLastNode
		{
			// Milliseconds since the last action node; with no actions it is time since beginTime.
			get { return XTime.Milliseconds - beginTime - lastNodeTimeOrZero(); }
		}


		public interface  INode
		{
			NodeType NodeType { get; }
			INode Clone();
		};

		public abstract class BaseNode : INode
		{
			public int Index;

			public abstract NodeType NodeType { get; }
			public abstract INode Clone();

			private BaseNode() {}
			protected BaseNode( int index )
			{
				Index = index;
			}

			protected void CloneInternal( BaseNode other )
			{
				other.Index = this.Index;
			}
		}

		public class GameActionNode : BaseNode
		{
			public override NodeType NodeType { get { return NodeType.GameAction; } }

			public ulong Token;
			public DBID AccountId;
			public GameAction Action;
			public uint PreChecksum;			// Computed on the client who executed the action, for reference and for debugging.
			public uint PostChecksum;
			public int MovesConsidered;//   Number of possible actions that were evaluated to compute this action.
			public int Time;			// Milliseconds since the history began.
			[NonSerialized]
			public SGame SGame;		// The state of the simulated game after the action was applied, for reference and debugging.

			private GameActionNode() : base( -1 ) { }
			public GameActionNode( int index, ulong token, DBID accountId, GameAction action,
					uint preChecksum, uint postChecksum, SGame sgame, int movesConsidered, int time ) : base( index )
			{
				Token = token;
				AccountId = accountId;
				Action = action;
				PreChecksum = preChecksum;
				PostChecksum = postChecksum;
				// The snapshot is cloned so later changes to the live game do not alter the
				// recorded state.
				SGame = ( sgame != null ) ? sgame.Clone( cloneLookupEntities: true ) : null;
				MovesConsidered = movesConsidered;
				Time = time;
			}

			public override INode Clone()
			{
				// The clone leaves SGame null, so copies carry no state snapshot.
				var ret = new GameActionNode();
				CloneInternal( ret );
				return ret;
			}

			protected void CloneInternal( GameActionNode other )
			{
				base.CloneInternal( other );
				other.Token = Token;
				other.AccountId = AccountId;
				other.Action = Action;
				other.PreChecksum = PreChecksum;
				other.PostChecksum = PostChecksum;
				other.MovesConsidered = MovesConsidered;
				other.Time = Time;
			}
		}
		public class EndTurnNode : BaseNode
		{
			public override NodeType NodeType { get { return NodeType.EndTurn; } }
			public int Turn;
			private EndTurnNode() : base( -1 ) { }
			public EndTurnNode( int index, int turn ) : base( index )
			{
				Turn = turn;
			}

			public override INode Clone()
			{
				var ret = new EndTurnNode();
				CloneInternal( ret );
				return ret;
			}

			protected void CloneInternal( EndTurnNode other )
			{
				base.CloneInternal( other );
				other.Turn = Turn;
			}
		}

		// There are no 'begin turn' nodes because they are mostly redundant with EndTurnNodes, and are complicated by the delay
		// before the first action.  History.TimeSinceLastNode will report the number of milliseconds since the most recent node was added.
		// If a client wants per-turn graphics, it should display the Time and Summaries to units in a turn.
		public GameHistory()
		{

		}

		/// <summary>
		/// Backdates beginTime by the last node time, so new nodes continue the existing timeline.
		/// Example: last node at 5000 ms and now = 100000 gives beginTime 95000.
		/// </summary>
		public void Init( long timeOffset = 0 )
		{
			beginTime = XTime.Milliseconds;
			beginTime -= lastNodeTimeOrZero();
			beginTime -= timeOffset;
		}

		public GameActionNode GameAction( int ii )
		{
			if( !XDebug.Verify( gameActionHistory.IsValidIdx( ii ) ) ) return null;
			return gameActionHistory[ ii ];
		}

		long lastNodeTimeOrZero()
		{
			return lastGameActionNode()?.Time ?? 0;
		}

		GameActionNode lastGameActionNode()
		{
			if( gameActionHistory.Count > 0 )
				return gameActionHistory[ gameActionHistory.Count - 1 ];
			return null;
		}

		public void Add( ulong token, DBID accountId, GameAction action, uint preChecksum, uint postChecksum, SGame sgame = null, int movesConsidered = 0 )
		{
			var prior = lastGameActionNode();
			// Each action must start from the previous action's post checksum; a mismatch is only
			// reported, the node is still added.
			if( prior != null )
				XDebug.Verify( preChecksum == prior.PostChecksum );

			var item = new GameActionNode( history.Count, token, accountId, action, preChecksum, postChecksum, sgame, movesConsidered, (int)( XTime.Milliseconds - beginTime ) );
			history.Add( item );
			gameActionHistory.Add( item );
		}

		public void AddEndTurn( int turnNumber )
		{
			var item = new EndTurnNode( history.Count, turnNumber );
			history.Add( item );
		}

		// Copies a GameActionNode to this history, but only copies properties relevant when another history is being copied for the UI - no SGame.
		// Only useful for adding a GameAction node - not an EndTurn node since EndTurn nodes have no properties related to player actions.
		public void Add( GameActionNode other )
		{
			// Keeps the source's Index and Time, drops the snapshot and resets MovesConsidered to
			// 0.
			var node = new GameActionNode( other.Index, other.Token, other.AccountId, other.Action, other.PreChecksum, other.PostChecksum, null, 0, other.Time );
			history.Add( node );
			gameActionHistory.Add( node );
		}

		public bool MatchesPlayersLastAction( DBID accountId, GameAction action, uint preChecksum, uint postChecksum )
		{
			// Searches backward, so only the player's most recent action is compared; false when
			// the player has no actions.
			for( int ii = gameActionHistory.Count - 1; ii >= 0; ii-- )
			{
				var node = gameActionHistory[ ii ];
				if( accountId == node.AccountId )
				{
					return ( preChecksum == node.PreChecksum )  &&  ( postChecksum == node.PostChecksum )  &&  ( action == node.Action );
				}
			}
			return false;
		}

		public GameHistory Clone( int gameActionEnd = -1 )
		{
			var ret = new GameHistory();
			if( this.history != null )
			{
				if( gameActionEnd < 0 )
				{
					gameActionEnd = this.GameActionCount;
				}
				gameActionEnd = XMath.Min( gameActionEnd, this.GameActionCount );

				int ii;
				int gameActionCount;
				// Copies nodes in order until gameActionEnd action nodes are taken; end-turn nodes
				// between them come along.
				for( ii = 0, gameActionCount = 0; gameActionCount < gameActionEnd; ii++ )
				{
					var nodeCopy = this.history[ ii ].Clone();
					ret.history.Add( nodeCopy );

					var gameActionCopy = nodeCopy as GameActionNode;
					if( gameActionCopy != null )
					{
						ret.gameActionHistory.Add( gameActionCopy );
						gameActionCount++;
					}
				}
				
				// May need to copy subsequent EndTurnCopies so the clients can track progress, even if simulation is complete.
				for( ; ii < history.Count; ii++ )
				{
					var node = this.history[ ii ];
					if( node is EndTurnNode )
					{
						var nodeCopy = node.Clone();
						ret.history.Add( nodeCopy );
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Removes nodes from history, and the removed action nodes from gameActionHistory.
		/// </summary>
		public void TruncateAtNode( int nodeIndex )
		{
			if( nodeIndex >= 0 && nodeIndex < history.Count )
			{
				history.RemoveRange( nodeIndex, history.Count - nodeIndex );
				gameActionHistory.RemoveAll( node => !history.Contains( node ) );
			}
		}

		public void OnBeforeJsonSerialize( OptionFlags flags )
		{

		}

		public void OnAfterJsonDeserialize( OptionFlags flags )
		{
			if( history != null )
			{
				// gameActionHistory is not serialized, so it is rebuilt from history after every
				// load.
				XList.GetAndCreateIfNull( ref gameActionHistory );
				gameActionHistory.Clear();

				foreach( var node in history )
				{
					if( node is GameActionNode actionNode )
					{
						// Adjust times to be sane in local protocol mode.
						// Transmitted history nodes won't have times for other players that were artificially injected on the initiator's client. 
						// Similarly, nodes played back during repeated Serialize/Deserialize operations in localOnly mode for page transitions
						// don't give the game time to allow simulation playback of turns from the server.
						// They all arrive as fast as possible, supplied with an arbitrarily injected (16 milliseconds * playerCount).
						// However, the time interval between actions in transmitted mode is a more accurate time estimate for the pacing of game events on the server.
						if( ( flags & OptionFlags.Transmit ) == 0 && gameActionHistory.Count > 0 )
						{
							var prevNode = gameActionHistory[ gameActionHistory.Count - 1 ];
							if( actionNode.Time < prevNode.Time )
								actionNode.Time = prevNode.Time;
							else if( actionNode.Time - prevNode.Time > MaxTimeDifference )
								actionNode.Time = prevNode.Time + MaxTimeDifference;
						}
						gameActionHistory.Add( actionNode );
					}
				}
			}
		}
	}
}
