/*
 * Messages about social actions and challenges. SocialAction_FeCl carries the action, the other
 * party's relation, an optional game id and an optional error string. The two challenge subclasses
 * add a DeckId, always take a game id, and reuse the EMessage.SocialAction code through the base
 * constructor. SocialChallengeStateUpdate_FeCl is a separate message that reports a challenger's
 * challenge state for a game.
 */
using System;

namespace BrisaTec.Ccg
{
	public class SocialAction_FeCl : NetMessage
	{
		public SocialAction Action;
		public ClientSocialRelation Other;
		public DBID GameId;
		public string Error;

		protected SocialAction_FeCl() : base(EMessage.SocialAction) {}
		public SocialAction_FeCl(ulong token, SocialAction action, ClientSocialRelation other, string error = null) : base(EMessage.SocialAction, token)
		{
			Action = action;
			Other = other;
			// GameId becomes DBID.Invalid when none is given, and Error stays null unless one is
			// passed.
			GameId = DBID.Invalid;
			Error = error;
		}
		public SocialAction_FeCl(ulong token, SocialAction action, ClientSocialRelation other, DBID gameId, string error = null) : base(EMessage.SocialAction, token)
		{
			Action = action;
			Other = other;
			GameId = gameId;
			Error = error;
		}
	}

	public class SocialActionChallenge_FeCl : SocialAction_FeCl
	{
		public DBID DeckId;

		protected SocialActionChallenge_FeCl() {}
		public SocialActionChallenge_FeCl(ulong token, SocialAction action, ClientSocialRelation other, DBID gameId, DBID deckId, string error = null) : base(token, action, other, gameId, error)
		{
			DeckId = deckId;
		}
	}

	public class SocialActionAcceptChallenge_FeCl : SocialAction_FeCl
	{
		public DBID DeckId;

		protected SocialActionAcceptChallenge_FeCl() {}
		public SocialActionAcceptChallenge_FeCl(ulong token, SocialAction action, ClientSocialRelation other, DBID gameId, DBID deckId, string error = null) : base(token, action, other, gameId, error)
		{
			DeckId = deckId;
		}
	}

	public class SocialChallengeStateUpdate_FeCl : NetMessage
	{
		public DBID ChallengerId;
		public DBID GameId;
		public ClientChallengeState ChallengeState;
		/// <summary>
		/// Unlike the other messages in this file, this one takes no token.
		/// </summary>
		protected SocialChallengeStateUpdate_FeCl() : base(EMessage.SocialChallengeUpdate) { }
		public SocialChallengeStateUpdate_FeCl(DBID challengerId, DBID gameId, ClientChallengeState challengeState)
			: base(EMessage.SocialChallengeUpdate)
		{
			ChallengerId = challengerId;
			GameId = gameId;
			ChallengeState = challengeState;
		}
	}
}
