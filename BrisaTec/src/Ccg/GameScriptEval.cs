/*
 * Runs parsed eval expressions against a game script context by first converting it to an
 * SActivationContext, and parses expressions, logging failures.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    static class GameScriptEval
    {
        public static object Evaluate(IEval eval, ref GameScriptContext context)
        {
            var actx = context.SActivationContext;
            return eval.EvaluateUntyped(ref actx);
        }

        public static TResult Evaluate<TResult>(IEval<TResult> eval, ref GameScriptContext context)
        {
            var actx = context.SActivationContext;
            return eval.Evaluate(ref actx);
        }

        public static bool ParseOrLog<TResult>(string expression, out IEval<TResult> eval)
        {
            var success = EvalParser.TryParse(expression, out eval, out string errorMessage);
            // The parse result and the parser's error text go to XDebug.Verify, whose return value
            // is passed on.
            return XDebug.Verify(success, "Failed to parse eval: {0}", errorMessage);
        }
    }
}
