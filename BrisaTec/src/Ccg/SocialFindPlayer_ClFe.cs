/*
 * Player search request and its reply, both under EMessage.SocialFindPlayer with a token. The
 * request holds search text, a result cap and an online-only flag; the reply holds name and id
 * pairs.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	[Readable(MaxLen=150)]
	public class SocialFindPlayer_ClFe : NetMessage
	{
		public string SearchText;
		public int MaxResults;
		public bool OnlineOnly;

		private SocialFindPlayer_ClFe() : base(EMessage.SocialFindPlayer) {}
		public SocialFindPlayer_ClFe(ulong token, string searchText, int maxResults, bool onlineOnly) : base(EMessage.SocialFindPlayer, token)
		{
			SearchText = searchText;
			MaxResults = maxResults;
			OnlineOnly = onlineOnly;
		}
	}

	public class SocialFindPlayerResults_FeCl : NetMessage
	{
		public List<NameIdPair> Results;

		private SocialFindPlayerResults_FeCl() : base(EMessage.SocialFindPlayer)
		{
		}
		public SocialFindPlayerResults_FeCl(ulong token, IEnumerable<NameIdPair> results) : base(EMessage.SocialFindPlayer, token)
		{
			// Results are copied into a new list, so later changes to the source sequence don't
			// reach the message.
			Results = new List<NameIdPair>(results);
		}
	}

}
