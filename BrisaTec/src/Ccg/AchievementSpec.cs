/*
 * Describes an achievement loaded from data and hooks it into a game's scenario script.
 * PostProcess must run after loading: it parses TriggerConditionEvalStr and ValueEvalStr into the
 * non-serialized evaluators. InitializeScript then looks the spec up by GUID. If the spec is
 * enabled, it adds one session trigger for the given player. That trigger fires on the spec's
 * events, checks the combined target and trigger conditions, and raises the player's progress by
 * ValueEval.
 */
namespace BrisaTec.Ccg {
  using BrisaTec.Util;

  using System;



  public class AchievementSpec {
    public GUID Guid;
    public bool Enabled;
    public string Name;
    public string Instructions;

    public int SortOrder;

    public string ConditionContext;

    public GameScriptEventSet GameScriptEvent;
    public TargetFlagSet TargetFlags;
    public string TriggerConditionEvalStr;
    public string ValueEvalStr;


    public AchievementAggregationMethod AggregationMethod;

    public AchievementLevelSpec[] Levels;
    public const int LevelCount = 3;

    /// <summary>
    /// Filled by PostProcess rather than by deserialization, so these are unset until PostProcess
    /// has run.
    /// </summary>
    [NonSerialized] public IEval<long> TriggerConditionEval;
    [NonSerialized] public IEval<long> ValueEval;

    public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, PlayerSetup playerSetup, GUID achievementGuid) {
      AchievementSpec spec = MTSingleton<AchievementDatabase>.Instance.Get(achievementGuid);
      if (spec == null) {
        XDebug.LogWarning("Failed to get achievement guid: {0} on player: {1}", achievementGuid, playerSetup != null ? playerSetup.id : DBID.Invalid);
        return;
      }

      if (spec.Enabled) {
        int playerIndex = gameSetup.FindPlayerIndex(playerSetup.id);
        GameScriptTrigger trigger = new GameScriptTrigger();
        trigger.Name = AchievementSpec.GetScriptTriggerName(playerIndex, achievementGuid);
        trigger.Events = spec.GameScriptEvent;

        IEval<long> targetConditionEval = null;
        IEval<long> triggerConditionEval = spec.TriggerConditionEval;

        // Target checking is only added when TargetFlags has some flag set, and it is evaluated
        // for this player's index.
        if (spec.TargetFlags.HasAnyFlags()) {
          targetConditionEval = new EvalCanTarget(gameSetup.FindPlayerIndex(playerSetup.id), spec.TargetFlags);
        }

        // If both conditions exist, they are ANDed together. If only one exists, it is used alone.
        // With neither, the trigger has no condition and fires on every event in GameScriptEvent.
        if (targetConditionEval != null && triggerConditionEval != null) {
          trigger.AddCondition(new GameScriptConditionEval(new EvalBoolAnd(targetConditionEval, triggerConditionEval)));
        } else if (targetConditionEval != null || triggerConditionEval != null) {
          trigger.AddCondition(new GameScriptConditionEval(targetConditionEval ?? triggerConditionEval));
        }

        trigger.AddAction(new GameScriptActionAchievementProgressIncrement(playerSetup, achievementGuid, spec.ValueEval));

        script.AddSessionTrigger(trigger);
      }
    }

    /// <summary>
    /// Example: player index 1 gives "Player[1].Achievement[&lt;guid&gt;]". Because the index is
    /// part of the name, each player gets a distinct trigger for the same achievement.
    /// </summary>
    public static string GetScriptTriggerName(int playerIndex, GUID achievementGuid) { return string.Format("Player[{0}].Achievement[{1}]", playerIndex, achievementGuid); }

    public void PostProcess() {
      string parseError;
      if (!EvalParser.TryParse(TriggerConditionEvalStr, out TriggerConditionEval, out parseError)) {
        XDebug.VerifyWarn(false, "Failed to parse {0}.TriggerConditionEval: {1}: {2}", this, TriggerConditionEvalStr, parseError);
      }

      // An empty or null ValueEvalStr means each firing of the trigger adds 1 to progress.
      if (string.IsNullOrEmpty(ValueEvalStr)) {
        ValueEval = new EvalConstant<long>(1);
        return;
      }

      if (!EvalParser.TryParse(ValueEvalStr, out ValueEval, out parseError)) {
        XDebug.VerifyWarn(false, "Failed to parse {0}.ValueEval: {1}: {2}", this, ValueEvalStr, parseError);
      }
    }

    public override string ToString() { return string.Format("AchievementSpec({0}[{1}])", Name, Guid); }
  }
}
