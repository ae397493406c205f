namespace BrisaTec.Ccg
{
  internal class GameScriptActionDailyMissionProgressIncrement : IGameScriptAction
  {
    private readonly PlayerSetup PlayerSetup;
    private readonly GUID DailyMissionGuid  = default;
    private readonly IEval<long> ValueEval  = null;

    private GameScriptActionDailyMissionProgressIncrement() {}

    public GameScriptActionDailyMissionProgressIncrement(PlayerSetup playerSetup,
      GUID dailyMissionGuid, IEval<long> valueEval)
    {
      PlayerSetup       = playerSetup;
      DailyMissionGuid  = dailyMissionGuid;
      ValueEval         = valueEval;
    }

    public void Execute(ref GameScriptContext context)
    {
      SActivationContext activationContext = context.SActivationContext;

      // No progress is recorded once the game is over, when there is no server player, or on a
      // clone that only validates an action (the action is applied again to the kept copy).
      if (PlayerSetup != null && PlayerSetup.ServerPlayer != null && context.SGame.IsGameOver == false && context.SGame.IsValidateAction == false)
      {
        // ValueEval is evaluated against the activation context rather than the script context.
        PlayerSetup.ServerPlayer.DailyMissionProgressIncrement(DailyMissionGuid,
          ValueEval.Evaluate(ref activationContext));
      }
    }

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}
  }
}
