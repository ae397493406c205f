using System.Collections.Generic;

namespace BrisaTec.Ccg
{
  // Initialize all Subconditions or evaluate them in order. Returns true if all of the conditions returned true,
  // stopping at the first condition that returns false.
  public class GameScriptConditionAnd : IGameScriptCondition
  {
    public List<IGameScriptCondition> Subconditions;

    public void Initialize(GameScriptTrigger trigger)
    {
      if (Subconditions != null)
      {
        foreach (var sc in Subconditions)
        {
          sc.Initialize(trigger);
        }
      }
    }

    public bool Evaluate(ref GameScriptContext context)
    {
      if (Subconditions == null)
        return true;
      foreach (var sc in Subconditions)
        if (sc.Evaluate(ref context) == false)
          return false;
      return true;
    }
  }
}
