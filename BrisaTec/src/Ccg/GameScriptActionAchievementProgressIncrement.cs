/*
 * Game script action that adds an evaluated amount to an achievement's progress on the server-side
 * player of one player setup. The constructor stores its dailyMissionGuid argument as
 * AchievementGuid. Execute evaluates ValueEval against the activation context only when the guard
 * passes, and Initialize does nothing.
 */
namespace BrisaTec.Ccg
{
	class GameScriptActionAchievementProgressIncrement : IGameScriptAction
	{
		private readonly PlayerSetup PlayerSetup;
		private readonly GUID AchievementGuid;
		private readonly IEval<long> ValueEval;

		private GameScriptActionAchievementProgressIncrement() { }
		public GameScriptActionAchievementProgressIncrement(PlayerSetup playerSetup, GUID dailyMissionGuid, IEval<long> valueEval)
		{
			PlayerSetup = playerSetup;
			AchievementGuid = dailyMissionGuid;
			ValueEval = valueEval;
		}
		public void Execute(ref GameScriptContext context)
		{
			SActivationContext sActivationContext = context.SActivationContext;
			// No progress is recorded after game over, without a server-side player, or on a clone
			// that only validates an action.
			if (PlayerSetup != null && PlayerSetup.ServerPlayer != null && !context.SGame.IsGameOver && !context.SGame.IsValidateAction)
			{
				PlayerSetup.ServerPlayer.AchievementProgressIncrement(AchievementGuid, ValueEval.Evaluate(ref sActivationContext));
			}
		}
		public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) { }
	}
}
