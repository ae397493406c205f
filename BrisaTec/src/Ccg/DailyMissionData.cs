/*
 * Holds one mission definition from the mission database: its text, type, selection fields, the
 * script events it listens to, its target flags, its threshold and reward, and two expression
 * strings. PostProcess turns those strings into IEval<long> evaluators once after loading. Game
 * scripts then use TriggerConditionEval to gate a trigger and ValueEval to compute each progress
 * increment.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class DailyMissionData {
        public GUID Guid;
        public string Name;
        public string Instructions;
        public DailyMissionType Type;
        public string ConditionContext;
        public HashSet<string> ExclusiveTags;
        public int MinLevel;
        public int PickWeight;
        public GameScriptEventSet GameScriptEvent;
        public TargetFlagSet TargetFlags;
        public string TriggerConditionEvalStr;
        public string ValueEvalStr;
        public long Threshold;
        public int RewardGold;

        public HashSet<GUID> FollowedByGuid;

        public IEval<long> ValueEval;
        public IEval<long> TriggerConditionEval;

        public void PostProcess() {
            string error;
            // An empty value expression makes each trigger add a constant 1 to progress.
            if (string.IsNullOrEmpty(ValueEvalStr)) {
                ValueEval = new EvalConstant<long>(1);
            }
            else if (!EvalParser.TryParse(ValueEvalStr, out ValueEval, out error)) {
                XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, ValueEvalStr, error);    
            }

            // There is no default for an empty trigger string, and a failed parse is only logged.
            // If TriggerConditionEval ends up null, InitializeScript adds no trigger condition of
            // its own.
            if (!EvalParser.TryParse(TriggerConditionEvalStr, out TriggerConditionEval, out error)) {
                XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, TriggerConditionEvalStr, error);    
            }   
        }

        public override string ToString() {
            return string.Format("DailyMissionData({0}[{1}])", Name, Guid);
        }
    }
}
