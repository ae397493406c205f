/*
 * Message pairing an Index with its Rewards and a token, under the same EMessage.MaatRewardClaim
 * code as MaatRewardClaim_ClFe.
 */
using System;

namespace BrisaTec.Ccg
{
	public class MaatRewardClaim_FeCl : NetMessage
	{
		public int Index;
		public Rewards Rewards;

		private MaatRewardClaim_FeCl() : base(EMessage.MaatRewardClaim) { }
		public MaatRewardClaim_FeCl(ulong token, int index, Rewards rewards) : base(EMessage.MaatRewardClaim, token)
		{
			Index = index;
			Rewards = rewards;
		}
	}
}
