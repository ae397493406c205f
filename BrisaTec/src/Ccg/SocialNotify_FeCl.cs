/*
 * Social notification about another player, stamped with the UTC time at construction; the
 * parameterless constructor leaves Time at its default.
 */
using System;

namespace BrisaTec.Ccg
{
	public class SocialNotify_FeCl : NetMessage
	{
		public SocialNotify Type;
		public ClientSocialRelation Other;
		public DateTime Time;

		private SocialNotify_FeCl() : base(EMessage.SocialNotify) {}
		public SocialNotify_FeCl(SocialNotify type, ClientSocialRelation other) : base(EMessage.SocialNotify)
		{
			Type = type;
			Other = other;
			Time = DateTime.UtcNow;
		}
	}
}
