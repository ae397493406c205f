
/*
 * Message carrying a level and its Rewards under EMessage.LevelUpRewardClaim; the public
 * constructor also passes a token.
 */
namespace BrisaTec.Ccg
{
	public class LevelUpRewardClaim_FeCl : NetMessage
	{
		public int Level;
		public Rewards Rewards;

		private LevelUpRewardClaim_FeCl() : base(EMessage.LevelUpRewardClaim) { }
		public LevelUpRewardClaim_FeCl(ulong token, int level, Rewards rewards) : base(EMessage.LevelUpRewardClaim, token)
		{
			Level = level;
			Rewards = rewards;
		}
	}
}
