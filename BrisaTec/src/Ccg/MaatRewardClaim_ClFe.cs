/*
 * Message carrying a token and an Index under EMessage.MaatRewardClaim, marked Readable with
 * MaxLen 80.
 */
using System;

namespace BrisaTec.Ccg {
	[Readable(MaxLen=80)]
	public class MaatRewardClaim_ClFe : NetMessage
	{
		public int Index;

		private MaatRewardClaim_ClFe() : base(EMessage.MaatRewardClaim) { }
		public MaatRewardClaim_ClFe(ulong token, int index) : base(EMessage.MaatRewardClaim, token)
		{
			Index = index;
		}
	}
}
