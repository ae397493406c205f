/*
 * Message applying a SocialAction to another account, with a token and an optional game id; marked
 * Readable with MaxLen 150.
 */
using System;

namespace BrisaTec.Ccg
{
	[Readable(MaxLen=150)]
	public class SocialAction_ClFe : NetMessage
	{
		public DBID AccountId;
		public SocialAction Action;
		public DBID GameId;

		private SocialAction_ClFe() : base(EMessage.SocialAction) { }
		public SocialAction_ClFe(ulong token, DBID accountId, SocialAction action) : base(EMessage.SocialAction, token)
		{
			AccountId = accountId;
			Action = action;
			// Without a game id, the field is set to DBID.Invalid rather than left at its default.
			GameId = DBID.Invalid;
		}
		public SocialAction_ClFe(ulong token, DBID accountId, SocialAction action, DBID gameId) : base(EMessage.SocialAction, token)
		{
			AccountId = accountId;
			Action = action;
			GameId = gameId;
		}
	}
}
