/*
 * Holds one loading tip: a localization key, a weight, and a condition string that PostProcess
 * parses into an evaluable expression, logging a warning with the key if parsing fails.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class LoadingTipData
    {
        public string EvalConditionStr;
        public IEval<long> EvalCondition;
        public float Weight;
        public string StringKey;

        public void PostProcess()
        {
            string error;
            if (!EvalParser.TryParse(EvalConditionStr, out EvalCondition, out error))
            {
                XDebug.LogWarning(
                    "LoadingTipDb {0} Failed to parse condition: {1}: {2}"
                    , StringKey
                    , EvalConditionStr
                    , error);
            }
        }
    }
}
