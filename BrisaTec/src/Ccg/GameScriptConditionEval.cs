/*
 * True when a script expression evaluates to a non-zero number. The expression is either passed in
 * already parsed or given as text and parsed once in Initialize. A parse failure is logged and
 * leaves EvalParsed null, so Evaluate then returns false.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  public class GameScriptConditionEval : IGameScriptCondition
  {
    public string Eval;

    public IEval<long> EvalParsed = null;

    private GameScriptConditionEval() {}
    public GameScriptConditionEval(string evalStr) { Eval = evalStr; }
    public GameScriptConditionEval(IEval<long> eval) { EvalParsed = eval; }

    public void Initialize(GameScriptTrigger trigger)
    {
      if (EvalParsed == null)
      {
        string parseErr;
        if (EvalParser.TryParse(Eval, out EvalParsed, out parseErr) == false)
        {
          XDebug.LogWarning("Failed to parse game script eval condition: {0}: {1}", Eval, parseErr);
        }
      }
    }

    public bool Evaluate(ref GameScriptContext context)
    {
      return EvalParsed != null &&
        GameScriptEval.Evaluate(EvalParsed, ref context) != 0;
    }
  }
}
