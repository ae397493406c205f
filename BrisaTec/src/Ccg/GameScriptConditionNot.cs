using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  // Initialize and evaluate the subcondition, return the boolean negation of the subcondition evaluation.
  public class GameScriptConditionNot : IGameScriptCondition
  {
    public IGameScriptCondition Subcondition;

    public void Initialize(GameScriptTrigger trigger)
    {
      if (XDebug.Verify(Subcondition != null))
        Subcondition.Initialize(trigger);
    }

    public bool Evaluate(ref GameScriptContext context)
    {
      // A missing subcondition gives false, not the negation of false.
      return XDebug.Verify(Subcondition != null) &&
        Subcondition.Evaluate(ref context) == false;
    }
  }
}
