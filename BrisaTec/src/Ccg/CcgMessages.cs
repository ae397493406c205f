/*
 * Defines the network messages for matchmaking, game play, replays, leagues, draft, gauntlet,
 * arena, crucible, daily missions, achievements and level-up rewards. Every class derives from
 * NetMessage, either directly or through a parent. The EMessage code is fixed in a constructor
 * that passes it to the base. The public constructors either chain through this() to that code and
 * then set Token, or hand code and token to the base together, before copying their arguments into
 * public fields. A request and its reply often share one EMessage code, as QueueChallengeGame,
 * JoinRanked, DraftPick and DailyMissionClaim do, so the class type, not the code alone, tells
 * them apart.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using Random=System.Random;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Carries one of two results. The id constructor fills MatchGroupId, ChallengerId and DeckId
	/// and leaves Error null. The error constructor sets only Error and leaves the three ids at
	/// their default values.
	/// </summary>
	public class QueueChallengeGame_FeCl : NetMessage
	{
		public DBID MatchGroupId;
		public DBID ChallengerId;
		public DBID DeckId;
		public string Error;

		/// <summary>
		/// The only place this class names its EMessage code. Both public constructors reach it
		/// through this(). Because the one-argument base call takes no token, each public
		/// constructor then assigns Token itself.
		/// </summary>
		private QueueChallengeGame_FeCl() : base(EMessage.QueueChallengeGame) {}

		public QueueChallengeGame_FeCl(ulong token, DBID matchGroupId, DBID challengerId, DBID deckId)
			: this()
		{
			Token         = token;
			MatchGroupId  = matchGroupId;
			ChallengerId  = challengerId;
			DeckId        = deckId;
		}

		public QueueChallengeGame_FeCl(ulong token, string error)
			: this()
		{
			Token = token;
			Error = error;
		}
	}

	#region ReturnToQueue

	/// <summary>
	/// Uses the same QueueChallengeGame code as the class above and carries only the match group
	/// id.
	/// </summary>
	[Readable(MaxLen=120)]
	public class QueueChallengeGame_ClFe : NetMessage
	{
		public DBID MatchGroupId;

		private QueueChallengeGame_ClFe() : base(EMessage.QueueChallengeGame) {}

		public QueueChallengeGame_ClFe(ulong token, DBID matchGroupId)
			: this()
		{
			Token          = token;
			MatchGroupId   = matchGroupId;
		}
	}

	/// <summary>
	/// Reports a change to one matchmaking session. Removed marks that the session is gone, and
	/// Status is passed through unchanged as a raw ulong.
	/// </summary>
	public class MatchmakingQueueUpdate_FeCl : NetMessage
	{
		public DBID MatchSessionId;
		public ulong Status;
		public bool Removed;

		private MatchmakingQueueUpdate_FeCl() : base(EMessage.MatchmakingQueueUpdate) {}

		public MatchmakingQueueUpdate_FeCl(ulong token, DBID matchSessionId, ulong status, bool removed)
			: this()
		{
			Token          = token;
			MatchSessionId = matchSessionId;
			Status         = status;
			Removed        = removed;
		}
	}

	[Readable(MaxLen=120)]
	public class CancelMatchmakingQueue_ClFe : NetMessage
	{
		public DBID MatchSessionId;

		private CancelMatchmakingQueue_ClFe() : base(EMessage.CancelMatchmakingQueue) { }

		/// <summary>
		/// This constructor takes no token and calls the one-argument base directly, so Token is
		/// left as that base constructor sets it.
		/// </summary>
		public CancelMatchmakingQueue_ClFe(DBID matchSessionId)
			: base(EMessage.CancelMatchmakingQueue)
		{
			MatchSessionId = matchSessionId;
		}
	}

	/// <summary>
	/// Every field is copied unchanged from the constructor. PlayerTotal and ExpirationPeriod are
	/// not checked here, so zero or negative values pass through as given.
	/// </summary>
	public class MatchOnDeck_FeCl : NetMessage
	{
		public DBID      MatchSessionId;
		public DBID      GameId;
		public MatchType MatchType;
		public int       PlayerTotal;
		public long      ExpirationPeriod;
		public bool      AllowAutoReady;

		private MatchOnDeck_FeCl() : base(EMessage.MatchOnDeck) {}

		public MatchOnDeck_FeCl(ulong token, DBID matchSessionId, DBID gameId, MatchType matchType, int playerTotal, long expirationPeriod, bool allowAutoReady)
			: this()
		{
			Token             = token;
			MatchSessionId    = matchSessionId;
		    GameId            = gameId;
			MatchType         = matchType;
			PlayerTotal       = playerTotal;
			ExpirationPeriod  = expirationPeriod;
			AllowAutoReady    = allowAutoReady;
		}
	}

	[Readable(MaxLen=80)]
	public class MatchOnDeck_ClFe : NetMessage
	{
		public DBID GameId;
		public bool Ready;

		private MatchOnDeck_ClFe() : base(EMessage.MatchOnDeck) { }

		/// <summary>
		/// Carries no token, only the game id and the ready flag.
		/// </summary>
		public MatchOnDeck_ClFe(DBID gameId, bool ready)
			: this()
		{
			GameId = gameId;
			Ready  = ready;
		}
	}

	/// <summary>
	/// ReadyCount and PlayerTotal travel as a pair, for example 1 and 2 when one of two players is
	/// ready. ReturnToQueue is a separate flag beside them.
	/// </summary>
	public class MatchOnDeckUpdate_FeCl : NetMessage
	{
		public DBID GameId;
		public MatchType MatchType;
		public int ReadyCount;
		public int PlayerTotal;
		public bool ReturnToQueue;

		private MatchOnDeckUpdate_FeCl() : base(EMessage.MatchOnDeckUpdate) { }

		public MatchOnDeckUpdate_FeCl(ulong token, DBID gameId, MatchType matchType, int readyCount, int playerTotal, bool returnToQueue)
			: this()
		{
			Token = token;
			GameId = gameId;
			MatchType = matchType;
			ReadyCount = readyCount;
			PlayerTotal = playerTotal;
			ReturnToQueue = returnToQueue;
		}
	}

	/// <summary>
	/// Packs activity for several queue types into one uint bitmask. Each type owns a low bit at
	/// its own index and an mmr bit five places higher.
	/// </summary>
	public class MatchQueueActivityUpdate_FeCl : NetMessage
	{
		public uint MatchQueueActivityFlags;

		private MatchQueueActivityUpdate_FeCl() : base(EMessage.MatchQueueActivityUpdate) { }

		public MatchQueueActivityUpdate_FeCl(uint matchQueueActivityFlags)
			: this()
		{
			MatchQueueActivityFlags = matchQueueActivityFlags;
		}

		/// <summary>
		/// Shifts 1 left by the queue type value, adding 5 for mmr. A queue type value of 2 gives 1
		/// &lt;&lt; 2 = 4 without mmr and 1 &lt;&lt; 7 = 128 with it. The plain and mmr ranges only
		/// stay apart while queue type values stay within 0 to 4.
		/// </summary>
		public static uint MakeFlag(MatchQueueType queueType, bool mmr) { return (uint)(1 << ((int)queueType + (mmr ? 5 : 0))); }
		/// <summary>
		/// True if either the plain bit or the mmr bit for the type is set. Addition binds tighter
		/// than the shift, so the second term is 1 &lt;&lt; (type + 5). With flags 128 and type 2,
		/// the mask is 4 | 128 and the test returns true.
		/// </summary>
		public static bool HasFlag(uint flags, MatchQueueType queueType) { return ((int)flags & ((1 << (int)queueType) | (1 << (int)queueType + 5))) != 0; }
	}

	/// <summary>
	/// Has no payload beyond the token. It shares the JoinRanked code with JoinLeague_FeCl.
	/// </summary>
	[Readable(MaxLen=50)]
	public class JoinLeague_ClFe : NetMessage
	{
		private JoinLeague_ClFe() : base(EMessage.JoinRanked) { }

		public JoinLeague_ClFe(ulong token)
			: base(EMessage.JoinRanked, token)
		{}
	}

	#endregion // ReturnToQueue

	[Readable(MaxLen=80)] 
	public class Replay_ClFe : NetMessage
	{
		public DBID GameId;

		private Replay_ClFe() : base(EMessage.Replay) { }

		public Replay_ClFe(ulong token, DBID gameId)
			: base(EMessage.Replay, token)
		{
			GameId = gameId;
		}
	}

	/// <summary>
	/// The reply to Replay_ClFe under the same Replay code. It carries the recorded game as a
	/// string, plus any further action nodes.
	/// </summary>
	public class Replay_FeCl : NetMessage
	{
		public DBID GameId;
		public string GameRecord;
		public List<GameHistory.GameActionNode> AdditionalHistory;
		public bool Live;


		private Replay_FeCl() : base(EMessage.Replay) { }

		/// <summary>
		/// additionalHistory defaults to null and live to false. A caller that only has a record
		/// sends a non-live replay with no extra history.
		/// </summary>
		public Replay_FeCl(ulong token, DBID gameId, string gameRecord, List<GameHistory.GameActionNode> additionalHistory = null, bool live = false)
			: base(EMessage.Replay, token)
		{
			GameId            = gameId;
			GameRecord        = gameRecord;
			AdditionalHistory = additionalHistory;
			Live              = live;
		}
	}

	/// <summary>
	/// Carries only the game id and no token.
	/// </summary>
	public class EndBroadCast_FeCl : NetMessage
	{
		public DBID GameId;

		private EndBroadCast_FeCl() : base(EMessage.EndBroadcast) { }

		public EndBroadCast_FeCl(DBID gameId)
			: this()
		{
			GameId = gameId;
		}
	}

	public class JoinLeague_FeCl : NetMessage
	{
		public int    Season;
		public DBID   League;
		public string Name;
		public int    RP;
		public string Status;

		private JoinLeague_FeCl() : base(EMessage.JoinRanked) { }

		/// <summary>
		/// status is optional and stays null when omitted. The other values are copied as given.
		/// </summary>
		public JoinLeague_FeCl(ulong token, int season, DBID league, string name, int rp, string status = null)
			: this()
		{
			Token  = token;
			Season = season;
			League = league;
			Name   = name;
			RP     = rp;
			Status = status;
		}
	}

	public class StartMultiplayerGame_FeCl : NetMessage
	{
		public DBID AccountId;
		public GameSetup GameSetup;

		private StartMultiplayerGame_FeCl() : base(EMessage.StartMultiPlayerGame) { }

		/// <summary>
		/// The arguments come in the order setup then account, which is the reverse of the field
		/// order, so callers must not swap them by position.
		/// </summary>
		public StartMultiplayerGame_FeCl(GameSetup gameSetup, DBID accountId)
			: this()
		{
			GameSetup = gameSetup;
			AccountId = accountId;
		}
	}

	[Readable(MaxLen=80)]
	public class EnterGameMessage : NetMessage
	{
		public DBID GameId;

		private EnterGameMessage() : base(EMessage.EnterGame) { }

		public EnterGameMessage(DBID gameId)
			: this()
		{
			GameId = gameId;
		}
	}

	public class GameResultMessage_FeCl : NetMessage
	{
		public GameResult GameResult;

		private GameResultMessage_FeCl() : base(EMessage.GameResult) {}

		/// <summary>
		/// The parameter is named in the plural but fills the single GameResult field.
		/// </summary>
		public GameResultMessage_FeCl(GameResult gameResults)
			: this()
		{
			GameResult = gameResults;
		}
	}

	[Readable(MaxLen=90)]
	public class ExitGameMessage_ClFe : NetMessage
	{
		public DBID GameId;

		private ExitGameMessage_ClFe() : base(EMessage.ExitGame) { }

		public ExitGameMessage_ClFe(ulong token, DBID gameId) : base(EMessage.ExitGame, token)
		{
			GameId = gameId;
		}
	}

	public class ExitGameMessage_FeCl : NetMessage
	{
		public DBID AccountId;

		private ExitGameMessage_FeCl() : base(EMessage.ExitGame) { }

		public ExitGameMessage_FeCl(ulong token, DBID accountId) : base(EMessage.ExitGame, token)
		{
			AccountId = accountId;
		}
	}

	public class GameEndTurnPlayerUpdate_FeCl : NetMessage
	{
		public DBID GameId;
		public int  Player;
		public PlayerGameAuxInfo PlayerGameAuxInfo;

		private GameEndTurnPlayerUpdate_FeCl() : base(EMessage.GameEndTurnPlayerUpdate) { }

		/// <summary>
		/// Calls the base with the code only and takes no token. Player is an int index alongside
		/// the per-player aux info.
		/// </summary>
		public GameEndTurnPlayerUpdate_FeCl(DBID gameId, int player, PlayerGameAuxInfo playerGameAuxInfo)
			: base(EMessage.GameEndTurnPlayerUpdate)
		{
			GameId              = gameId;
			Player              = player;
			PlayerGameAuxInfo   = playerGameAuxInfo;
		}
	}

	/// <summary>
	/// The MaxLen of 1000 is the largest here apart from the deck messages. It leaves room for the
	/// serialized GameAction together with both checksums, the sync counter, the moves considered
	/// and the timing.
	/// </summary>
	[Readable(MaxLen=1000)]
	public class GameActionMessage : NetMessage
	{
		public DBID      GameId;
		public int       Index;
		public int       Player;
		public GameAction Action;
		public uint      PreChecksum;
		public uint      PostChecksum;
		public int       GameSyncCounter;
		public int       MovesConsidered;
		public long      Msecs;

		private GameActionMessage() : base(EMessage.GameAction) { }

		/// <summary>
		/// msecs defaults to 0, so callers without timing can omit it. Every other argument is
		/// stored unchanged.
		/// </summary>
		public GameActionMessage(ulong token, DBID gameId, int index, int player, GameAction action, uint preChecksum, uint postChecksum, int gameSyncCounter, int movesConsidered, long msecs = 0)
			: this()
		{
			Token           = token;
			GameId          = gameId;
			Index           = index;
			Player          = player;
			Action          = action;
			PreChecksum     = preChecksum;
			PostChecksum    = postChecksum;
			GameSyncCounter = gameSyncCounter;
			MovesConsidered = movesConsidered;
			Msecs           = msecs;
		}
	}

	/// <summary>
	/// A smaller form under the same GameAction code. It carries no token, sync counter, moves
	/// count or timing, only the game, index, player, action and the two checksums.
	/// </summary>
	public class GameActionMessage_FeCl : NetMessage
	{
		public DBID      GameId;
		public int       Index;
		public int       Player;
		public GameAction Action;
		public uint      PreChecksum;
		public uint      PostChecksum;

		private GameActionMessage_FeCl() : base(EMessage.GameAction) { }

		public GameActionMessage_FeCl(DBID gameId, int index, int player, GameAction action, uint preChecksum, uint postChecksum)
			: this()
		{
			GameId          = gameId;
			Index           = index;
			Player          = player;
			Action          = action;
			PreChecksum     = preChecksum;
			PostChecksum    = postChecksum;
		}
	}

	/// <summary>
	/// Repeats the index, checksums and sync counter fields of GameActionMessage, without the
	/// action or player, under the GameError code.
	/// </summary>
	[Readable(MaxLen=250)]
	public class GameErrorMessage_ClFe : NetMessage
	{
		public DBID    GameId;
		public int     Index;
		public uint    PreChecksum;
		public uint    PostChecksum;
		public int     GameSyncCounter;

		private GameErrorMessage_ClFe() : base(EMessage.GameError) {}

		public GameErrorMessage_ClFe(ulong token, DBID gameId, int index, uint preChecksum, uint postChecksum, int gameSyncCounter)
			: this()
		{
			Token           = token;
			GameId          = gameId;
			Index           = index;
			PreChecksum     = preChecksum;
			PostChecksum    = postChecksum;
			GameSyncCounter = gameSyncCounter;
		}
	}

	/// <summary>
	/// The GameError reply. It adds an error string, the acting player and action, and a full
	/// GameRecord to the index, checksum and sync counter fields of the request.
	/// </summary>
	public class GameErrorMessage_FeCl : NetMessage
	{
		public DBID    GameId;
		public string  Error;
		public int     Index;
		public int     Player;
		public GameAction Action;
		public uint    PreChecksum;
		public uint    PostChecksum;
		public int     GameSyncCounter;
		public GameRecord GameRecord;

		private GameErrorMessage_FeCl() : base(EMessage.GameError) {}

		public GameErrorMessage_FeCl(ulong token, DBID gameId, string error, int index, int player, GameAction action, uint preChecksum, uint postChecksum, int gameSyncCounter, GameRecord gameRecord)
			: this()
		{
			Token           = token;
			GameId          = gameId;
			Error           = error;
			Index           = index;
			Player          = player;
			Action          = action;
			PreChecksum     = preChecksum;
			PostChecksum    = postChecksum;
			GameSyncCounter = gameSyncCounter;
			GameRecord      = gameRecord;
		}
	}

	/// <summary>
	/// The game event is held through the IGameEvent interface. The concrete event type is whatever
	/// the caller passes.
	/// </summary>
	[Readable(MaxLen=250)]
	public class GameEventMessage : NetMessage
	{
	    public DBID GameId;
		public IGameEvent GameEvent;

		private GameEventMessage() : base(EMessage.GameEvent) { }

		public GameEventMessage(ulong token, DBID gameId, IGameEvent gameEvent)
			: this()
		{
			Token     = token;
            GameId    = gameId;
            GameEvent = gameEvent;
		}
	}

	public class DisconnectMessage_FeCl : NetMessage
	{
		public NameIdPair         Player;
		public TimeSpan           DisconnectedGracePeriodRemaining;
		/// <summary>
		/// The constructor does not set this field, so it stays at its default until assigned after
		/// construction.
		/// </summary>
		public GameAuxInfo        GameAuxInfo;

		private DisconnectMessage_FeCl() : base(EMessage.Disconnect) { }

		public DisconnectMessage_FeCl(NameIdPair player, TimeSpan disconnectedGracePeriodRemaining)
			: this()
		{
			Player = player;
			DisconnectedGracePeriodRemaining = disconnectedGracePeriodRemaining;
		}
	}

	public class ReconnectOtherMessage_FeCl : NetMessage
	{
		public NameIdPair  Player;
		public GameAuxInfo GameAuxInfo;

		private ReconnectOtherMessage_FeCl() : base(EMessage.ReconnectOther) { }

		/// <summary>
		/// Unlike the disconnect message, this constructor fills GameAuxInfo directly.
		/// </summary>
		public ReconnectOtherMessage_FeCl(NameIdPair player, GameAuxInfo gameAuxInfo)
			: this()
		{
			Player          = player;
			GameAuxInfo     = gameAuxInfo;
		}
	}

	public class ServerAnnouncementMessage_FlCl : NetMessage
	{
		public TitleTextPair Data;

		private ServerAnnouncementMessage_FlCl() : base(EMessage.ServerAnnouncement) {}

		public ServerAnnouncementMessage_FlCl(TitleTextPair data)
			: this()
		{
			Data = data;
		}
	}

	#region Draft

	/// <summary>
	/// Identifies a pick by round, card GUID and index together. The reply, DraftResponse_FeCl,
	/// uses the same DraftPick code.
	/// </summary>
	[Readable(MaxLen = 80)]
	public class DraftPick_ClFe : NetMessage
	{
		public int  Round;
		public GUID CardGuid;
		public int  Index;

		private DraftPick_ClFe() : base(EMessage.DraftPick) { }

		public DraftPick_ClFe(ulong token, int round, GUID cardGuid, int index) : base(EMessage.DraftPick, token)
		{
			Round    = round;
			CardGuid = cardGuid;
			Index    = index;
		}
	}

	public class DraftResponse_FeCl : NetMessage
	{
		public DraftResponse Response;

		private DraftResponse_FeCl() : base(EMessage.DraftPick) { }

		public DraftResponse_FeCl(ulong token, DraftResponse response) : base(EMessage.DraftPick, token)
		{
			Response = response;
		}
	}

	#endregion

	#region Gauntlet

	/// <summary>
	/// A state request with no payload beyond the token. The matching reply under GauntletGetState
	/// is the class below.
	/// </summary>
	[Readable(MaxLen=50)]
	public class GetGauntletState_ClFe : NetMessage
	{
		private GetGauntletState_ClFe() : base(EMessage.GauntletGetState) { }

		public GetGauntletState_ClFe(ulong token) : this()
		{
			Token = token;
		}
	}

	public class GetGauntletState_FeCl : NetMessage
	{
		public GauntletState GauntletState;

		private GetGauntletState_FeCl() : base(EMessage.GauntletGetState) { }

		public GetGauntletState_FeCl(ulong token, GauntletState gauntletState) : this()
		{
			Token          = token;
			GauntletState  = gauntletState;
		}
	}

	[Readable(MaxLen=100)]
	public class GauntletAction_ClFe : NetMessage
	{
		public GauntletState.EAction Action;
		public int                   Value;

		/// <summary>
		/// Protected so that GauntletActionSendDeck_ClFe can build on it through its own
		/// parameterless constructor.
		/// </summary>
		protected GauntletAction_ClFe() : base(EMessage.GauntletAction) { }

		/// <summary>
		/// The base call already receives the token, and Token is then assigned again with the same
		/// value. value defaults to 0 for actions that need no number.
		/// </summary>
		public GauntletAction_ClFe(ulong token, GauntletState.EAction action, int value = 0) : base(EMessage.GauntletAction, token)
		{
			Token  = token;
			Action = action;
			Value  = value;
		}
	}

	/// <summary>
	/// The limit works out to 30*1000 + 1000 = 31000. That is 1000 more than the arena deck message
	/// allows.
	/// </summary>
	[Readable(MaxLen = (30*1000)+1000)]
	public class GauntletActionSendDeck_ClFe : GauntletAction_ClFe
	{
		public List<GUID>    PlayerModifiers;
		public CardList      Deck;
		public string        Name;
		public GUID          Art;
		public DeckCardback  Cardback;


		private GauntletActionSendDeck_ClFe() {}

		/// <summary>
		/// Passes EAction.Deck and no value to the parent, so Action is set to Deck and Value to 0.
		/// The deck, modifiers, name, art and cardback are then copied in.
		/// </summary>
		public GauntletActionSendDeck_ClFe(ulong token, GauntletState.EAction action, CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback) : base(token, GauntletState.EAction.Deck)
		{
			Deck            = deck;
			PlayerModifiers = playerModifiers;
			Name            = name;
			Art             = art;
			Cardback        = cardback;
		}
	}

	public class GauntletAction_FeCl : NetMessage
	{
		public GauntletState.EAction Action;
		public int                   Value;

		/// <summary>
		/// Protected so that the next-bout and rewards replies can derive from it.
		/// </summary>
		protected GauntletAction_FeCl() : base(EMessage.GauntletAction) { }

		public GauntletAction_FeCl(ulong token, GauntletState.EAction action, int value = 0) : base(EMessage.GauntletAction, token)
		{
			Action = action;
			Value  = value;
		}
	}

	public class GauntletActionNextBout_FeCl : GauntletAction_FeCl
	{
		public GauntletState.GauntletStage Stage;
		public GameSetup GameSetup;


		private GauntletActionNextBout_FeCl() {}

		public GauntletActionNextBout_FeCl(ulong                    token,
		                          GauntletState.GauntletStage stage,
		                          GameSetup                   gameSetup) : base(token, GauntletState.EAction.Next, stage.StageIndex)
		{
			GameSetup     = gameSetup;
			Stage         = stage;
		}
	}

	public class GauntletActionRewards_FeCl : GauntletAction_FeCl
	{
		public Rewards Rewards;

		private GauntletActionRewards_FeCl() {}

		/// <summary>
		/// Sends CollectReward with Value 0. The payload is carried only in Rewards.
		/// </summary>
		public GauntletActionRewards_FeCl(ulong token, Rewards rewards) : base(token, GauntletState.EAction.CollectReward, 0)
		{
			Rewards = rewards;
		}
	}
	#endregion

	#region Arena

	/// <summary>
	/// Arena counterpart of the gauntlet state request, with no payload beyond the token.
	/// </summary>
	[Readable(MaxLen=50)]
	public class GetArenaState_ClFe : NetMessage
	{
		private GetArenaState_ClFe() : base(EMessage.ArenaGetState) { }

		public GetArenaState_ClFe(ulong token) : this()
		{
			Token = token;
		}
	}

	public class GetArenaState_FeCl : NetMessage
	{
		public ArenaState ArenaState;

		private GetArenaState_FeCl() : base(EMessage.ArenaGetState) { }

		public GetArenaState_FeCl(ulong token, ArenaState arenaState) : this()
		{
			Token       = token;
			ArenaState  = arenaState;
		}
	}

	/// <summary>
	/// Same shape as GauntletAction_ClFe but under the ArenaAction code, with a MaxLen of 80
	/// instead of 100.
	/// </summary>
	[Readable(MaxLen=80)]
	public class ArenaAction_ClFe : NetMessage
	{
		public ArenaState.EAction Action;
		public int                Value;

		protected ArenaAction_ClFe() : base(EMessage.ArenaAction) { }

		public ArenaAction_ClFe(ulong token, ArenaState.EAction action, int value = 0) : base(EMessage.ArenaAction, token)
		{
			Token  = token;
			Action = action;
			Value  = value;
		}
	}

	/// <summary>
	/// The limit is 30*1000 = 30000, compared with 31000 for the gauntlet deck message.
	/// </summary>
	[Readable(MaxLen = 30*1000)]
	public class ArenaActionSendDeck_ClFe : ArenaAction_ClFe
	{
		public CardList       Deck;
		public List<GUID>     PlayerModifiers;
		public string         Name;
		public GUID           Art;
		public DeckCardback CardBack;


		private ArenaActionSendDeck_ClFe() {}

		/// <summary>
		/// As with the gauntlet version, the parent receives EAction.Deck and the default value 0.
		/// Note that this class stores the cardback in a field spelled CardBack.
		/// </summary>
		public ArenaActionSendDeck_ClFe(ulong token, ArenaState.EAction action, CardList deck, List<GUID> playerModifiers, string name, GUID art, DeckCardback cardback) : base(token, ArenaState.EAction.Deck)
		{
			Deck            = deck;
			PlayerModifiers = playerModifiers;
			Name            = name;
			Art             = art;
			CardBack        = cardback;
		}
	}

	public class ArenaAction_FeCl : NetMessage
	{
		public ArenaState.EAction Action;
		public int                Value;

		protected ArenaAction_FeCl() : base(EMessage.ArenaAction) { }

		public ArenaAction_FeCl(ulong token, ArenaState.EAction action, int value = 0) : base(EMessage.ArenaAction, token)
		{
			Action = action;
			Value = value;
		}
	}

	public class ArenaActionNextBout_FeCl : ArenaAction_FeCl
	{
		public ArenaState.ArenaStage Stage;
		public GameSetup             GameSetup;


		private ArenaActionNextBout_FeCl() {}

		public ArenaActionNextBout_FeCl(ulong                token,
		                                ArenaState.ArenaStage stage,
		                                GameSetup            gameSetup) : base(token, ArenaState.EAction.Next, stage.StageIndex)
		{
			GameSetup     = gameSetup;
			Stage         = stage;
		}
	}

	public class ArenaActionBoutResult_FeCl : ArenaAction_FeCl
	{
		public ArenaState.ArenaStage Stage;
		public ArenaState.EState     State;
		public int Wins;
		public int Losses;


		private ArenaActionBoutResult_FeCl() { }

		public ArenaActionBoutResult_FeCl(ulong                   token,
		                                  ArenaState.ArenaStage   stage,
		                                  ArenaState.EState       state,
		                                  int                     wins,
		                                  int                     losses) : base(token, ArenaState.EAction.Result, 0)
		{
			Stage         = stage;
			State         = state;
			Wins          = wins;
			Losses        = losses;
		}
	}

	public class ArenaActionRewards_FeCl : ArenaAction_FeCl
	{
		public Rewards Rewards;

		private ArenaActionRewards_FeCl() {}

		/// <summary>
		/// Sends CollectReward with Value 0, and the rewards travel in their own field.
		/// </summary>
		public ArenaActionRewards_FeCl(ulong token, Rewards rewards) : base(token, ArenaState.EAction.CollectReward, 0)
		{
			Rewards = rewards;
		}
	}
	#endregion

	#region Crucible
	[Readable(MaxLen=50)]
	public class CrucibleGetState_ClFe : NetMessage
	{
		/// <summary>
		/// Passes a token of 0 explicitly to the base, whereas the public constructor passes the
		/// caller's token.
		/// </summary>
		private CrucibleGetState_ClFe() : base(EMessage.CrucibleGetState, 0)
		{

		}

		public CrucibleGetState_ClFe(ulong token) : base(EMessage.CrucibleGetState, token)
		{

		}
	}

	public class CrucibleGetStateResponse_FeCl : NetMessage
	{
		public CrucibleState                            CrucibleState;
		/// <summary>
		/// A list of deck id and name pairs. An empty or null list is passed on unchanged.
		/// </summary>
		public List<STuple<DBID /* ID */, string /* Name */>> Decks;

		private CrucibleGetStateResponse_FeCl() : base(EMessage.CrucibleGetState, 0)
		{

		}

		public CrucibleGetStateResponse_FeCl(ulong token, CrucibleState crucibleState, List<STuple<DBID /* ID */, string /* Name */>>  decks) : base(EMessage.CrucibleGetState, token)
		{
			CrucibleState = crucibleState;
			Decks         = decks;
		}
	}

	[Readable(MaxLen=80)]
	public class CrucibleStart_ClFe : NetMessage
	{
		/// <summary>
		/// Readonly, so only a constructor of this class can assign it. The same holds for every
		/// readonly field in the crucible messages.
		/// </summary>
		public readonly DBID DeckId;

		private CrucibleStart_ClFe() : base(EMessage.CrucibleStart, 0)
		{

		}

		public CrucibleStart_ClFe(ulong token, DBID deckId) : base(EMessage.CrucibleStart, token)
		{
			DeckId = deckId;
		}
	}

	public class CrucibleStartResponse_FeCl : NetMessage
	{
		public CrucibleState CrucibleState;
		public string        Error;

		private CrucibleStartResponse_FeCl() : base(EMessage.CrucibleStart, 0)
		{

		}

		/// <summary>
		/// Carries both the state and an error string. The constructor sets both, whatever either
		/// value is.
		/// </summary>
		public CrucibleStartResponse_FeCl(ulong token, CrucibleState crucibleState, string error) : base(EMessage.CrucibleStart, token)
		{
			CrucibleState = crucibleState;
			Error = error;
		}
	}

	[Readable(MaxLen=80)]
	public class CrucibleStartMatch_ClFe : NetMessage
	{
		public readonly DBID CrucibleId;
		public readonly int   NodeId;

		private CrucibleStartMatch_ClFe() : base(EMessage.CrucibleStartMatch, 0)
		{

		}

		/// <summary>
		/// Names the crucible and the node within it where the match should start.
		/// </summary>
		public CrucibleStartMatch_ClFe(ulong token, DBID crucibleId, int nodeId) : base(EMessage.CrucibleStartMatch, token)
		{
			CrucibleId = crucibleId;
			NodeId     = nodeId;
		}
	}

	/// <summary>
	/// Shares the CrucibleStartMatch code with the request above. It returns either a GameSetup or
	/// an error string.
	/// </summary>
	public class CrucibleStartMatchResponse_ClFe : NetMessage
	{
		public readonly GameSetup GameSetup;
		public readonly string    Error;

		private CrucibleStartMatchResponse_ClFe() : base(EMessage.CrucibleStartMatch, 0)
		{

		}

		public CrucibleStartMatchResponse_ClFe(ulong token, GameSetup gameSetup, string error) : base(EMessage.CrucibleStartMatch, token)
		{
			GameSetup = gameSetup;
			Error = error;
		}
	}

	public class CrucibleNodeComplete_FeCl : NetMessage
	{
		public readonly DBID CrucibleId;
		public readonly int   NodeId;

		private CrucibleNodeComplete_FeCl() : base(EMessage.CrucibleNodeComplete)
		{

		}

		/// <summary>
		/// Carries no token and calls the base with the code only, as the two reward messages below
		/// also do.
		/// </summary>
		public CrucibleNodeComplete_FeCl(DBID crucibleId, int nodeId) : base(EMessage.CrucibleNodeComplete)
		{
			CrucibleId = crucibleId;
			NodeId     = nodeId;
		}
	}

	public class CrucibleEventRewardGold_FeCl : NetMessage
	{
		public readonly DBID CrucibleId;
		public readonly int   NodeId;
		/// <summary>
		/// The gold amount is a 64-bit integer.
		/// </summary>
		public readonly Int64 Amount;

		private CrucibleEventRewardGold_FeCl() : base(EMessage.CrucibleEventRewardGold)
		{

		}

		public CrucibleEventRewardGold_FeCl(DBID crucibleId, int nodeId, Int64 amount) : base(EMessage.CrucibleEventRewardGold)
		{
			CrucibleId = crucibleId;
			NodeId     = nodeId;
			Amount     = amount;
		}
	}

	public class CrucibleEventRewardChest_FeCl : NetMessage
	{
		public readonly DBID CrucibleId;
		public readonly int   NodeId;
		/// <summary>
		/// The list reference from the caller is stored as given.
		/// </summary>
		public readonly List<Item> Items;

		private CrucibleEventRewardChest_FeCl() : base(EMessage.CrucibleEventRewardChest)
		{

		}

		public CrucibleEventRewardChest_FeCl(DBID crucibleId, int nodeId, List<Item> items) : base(EMessage.CrucibleEventRewardChest)
		{
			CrucibleId = crucibleId;
			NodeId     = nodeId;
			Items      = items;
		}
	}

	#endregion

	#region Daily Missions

	public class DailyMissionsAdded_FeCl : NetMessage
	{
		public List<SDailyMissionState> Missions;
		public DateTime                 LastDailyMissionRefresh;

		private DailyMissionsAdded_FeCl() : base(EMessage.DailyMissionsAdded) { }

		/// <summary>
		/// Sends the missions together with the time of the last refresh.
		/// </summary>
		public DailyMissionsAdded_FeCl(List<SDailyMissionState> missions,
		                               DateTime lastDailyMissionRefresh)
			: this()
		{
			Missions                = missions;
			LastDailyMissionRefresh = lastDailyMissionRefresh;
		}

		/// <summary>
		/// Wraps a single mission into a new one-element list and chains to the list constructor,
		/// so receivers always see a list.
		/// </summary>
		public DailyMissionsAdded_FeCl(SDailyMissionState mission, DateTime lastDailyMissionRefresh)
			: this(new List<SDailyMissionState>{mission}, lastDailyMissionRefresh)
		{
		}
	}

	public class DailyMissionsRemoved_FeCl : NetMessage
	{
		public List<SDailyMissionState> Missions;

		private DailyMissionsRemoved_FeCl() : base(EMessage.DailyMissionsRemoved) { }

		/// <summary>
		/// Calls the base directly rather than through this(). Both routes set the same
		/// DailyMissionsRemoved code.
		/// </summary>
		public DailyMissionsRemoved_FeCl(List<SDailyMissionState> missions)
			: base(EMessage.DailyMissionsRemoved)
		{
			Missions = missions;
		}
	}

	/// <summary>
	/// Names the mission to reroll by GUID. The reply shares the DailyMissionReroll code.
	/// </summary>
	[Readable(MaxLen=80)]
	public class DailyMissionReroll_ClFe : NetMessage
	{
		public GUID MissionGuid;

		private DailyMissionReroll_ClFe() : base(EMessage.DailyMissionReroll) { }

		public DailyMissionReroll_ClFe(ulong token, GUID missionGuid)
			: base(EMessage.DailyMissionReroll, token)
		{
			MissionGuid = missionGuid;
		}
	}

	public class DailyMissionRerollResponse_FeCl : NetMessage
	{
		public GUID                  Guid;
		public SDailyMissionState    Mission;
		public DateTime              LastReroll;

		private DailyMissionRerollResponse_FeCl() : base(EMessage.DailyMissionReroll) { }

		/// <summary>
		/// Returns the GUID from the request beside the replacement mission and the time of this
		/// reroll.
		/// </summary>
		public DailyMissionRerollResponse_FeCl(ulong token, GUID guid, SDailyMissionState mission, DateTime lastReroll)
			: base(EMessage.DailyMissionReroll, token)
		{
			Guid       = guid;
			Mission    = mission;
			LastReroll = lastReroll;
		}
	}

	public class DailyMissionsReset_FeCl : NetMessage
	{
		public SDailyMissionStateCollection DailyMissionStateCollection;

		private DailyMissionsReset_FeCl() : base(EMessage.DailyMissionReset) { }

		/// <summary>
		/// Replaces the whole mission collection in one message, under the DailyMissionReset code.
		/// </summary>
		public DailyMissionsReset_FeCl(ulong token, SDailyMissionStateCollection dailyMissionStateCollection)
			: base(EMessage.DailyMissionReset, token)
		{
			DailyMissionStateCollection = dailyMissionStateCollection;
		}
	}

	public class DailyMissionProgressUpdate_FeCl : NetMessage
	{
		public GUID DailyMissionGuid;
		public Int64 Progress;
		public bool IsComplete;

		private DailyMissionProgressUpdate_FeCl() : base(EMessage.DailyMissionProgressUpdate) { }

		/// <summary>
		/// Progress is a 64-bit count and is sent together with the completion flag.
		/// </summary>
		public DailyMissionProgressUpdate_FeCl(GUID dailyMissionGuid, long progress, bool isComplete)
			: this()
		{
			DailyMissionGuid = dailyMissionGuid;
			Progress         = progress;
			IsComplete       = isComplete;
		}
	}
	#endregion

	#region Save State Reset

	[Readable(MaxLen=50)]
	public class ResetSaveStateMessage : NetMessage
	{
		public MatchType MatchType;

		private ResetSaveStateMessage() : base(EMessage.ResetSaveState) { }

		/// <summary>
		/// Names the match type whose saved state is to be reset.
		/// </summary>
		public ResetSaveStateMessage(ulong token, MatchType matchType) : this()
		{
			Token = token;
			MatchType = matchType;
		}
	}

	[Readable(MaxLen=50)]
	public class DailyMissionGenerateNext_ClFe : NetMessage
	{
		/// <summary>
		/// No Payload.
		/// </summary>
		public DailyMissionGenerateNext_ClFe() : base(EMessage.DailyMissionGenerateNext) { }
	}

	[Readable(MaxLen=80)]
	public class DailyMissionClaim_ClFe : NetMessage
	{
		/// <summary>
		/// The mission to claim, by GUID. The reply carries back a GUID under the same
		/// DailyMissionClaim code.
		/// </summary>
		public GUID DailyMissionGuid;

		private DailyMissionClaim_ClFe() : base(EMessage.DailyMissionClaim) { }

		public DailyMissionClaim_ClFe(ulong token, GUID dailyMissionGuid)
			: base(EMessage.DailyMissionClaim, token)
		{
			DailyMissionGuid = dailyMissionGuid;
		}
	}

	public class DailyMissionClaimResponse_FeCl : NetMessage
	{
		public GUID Guid;

		private DailyMissionClaimResponse_FeCl() : base(EMessage.DailyMissionClaim) { }

		public DailyMissionClaimResponse_FeCl(ulong token, GUID guid)
			: base(EMessage.DailyMissionClaim, token)
		{
			Guid = guid;
		}
	}
	#endregion

	#region Achievements

	public class AchievementProgressUpdate_FeCl : NetMessage
	{
		public GUID AchievementGuid;
		public long Progress;
		public int  Level;
		public int  Reward;

		private AchievementProgressUpdate_FeCl() : base(EMessage.AchievementProgressUpdate) {}

		/// <summary>
		/// The constructor parameters levelCompleted and rewardClaimed fill the fields Level and
		/// Reward.
		/// </summary>
		public AchievementProgressUpdate_FeCl(GUID achievementGuid, long progress, int levelCompleted, int rewardClaimed)
			: this()
		{
			AchievementGuid = achievementGuid;
			Progress        = progress;
			Level           = levelCompleted;
			Reward          = rewardClaimed;
		}
	}

	[Readable(MaxLen=80)]
	public class AchievementRewardClaim_ClFl : NetMessage
	{
		/// <summary>
		/// The achievement to claim, by GUID. It is sent with a token under the
		/// AchievementRewardClaim code.
		/// </summary>
		public GUID AchievementGuid;

		private AchievementRewardClaim_ClFl() : base(EMessage.AchievementRewardClaim) {}

		public AchievementRewardClaim_ClFl(ulong token, GUID achievementGuid)
			: base(EMessage.AchievementRewardClaim, token)
		{
			AchievementGuid = achievementGuid;
		}
	}
	#endregion

	[Readable(MaxLen=80)]
	public class LevelUpRewardClaim_ClFe : NetMessage
	{
		/// <summary>
		/// The level whose reward is claimed. It is sent with a token under the LevelUpRewardClaim
		/// code.
		/// </summary>
		public int Level;
		private LevelUpRewardClaim_ClFe() : base(EMessage.LevelUpRewardClaim) { }
		public LevelUpRewardClaim_ClFe(ulong token, int level) : base(EMessage.LevelUpRewardClaim, token)
		{
			Level = level;
		}
	}
}
