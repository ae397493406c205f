/*
 * Combines several conditions with logical OR: each subcondition is initialized with the owning
 * trigger, and evaluation succeeds as soon as any subcondition returns true.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GameScriptConditionOr : IGameScriptCondition
    {
        public List<IGameScriptCondition> Subconditions;

        public void Initialize(GameScriptTrigger trigger)
        {
            if (Subconditions == null) return;

            foreach (var subcondition in Subconditions)
            {
                subcondition.Initialize(trigger);
            }
        }

        public bool Evaluate(ref GameScriptContext context)
        {
            // A null list passes, but an empty list returns false because the loop never runs.
            if (Subconditions == null) return true;

            foreach (var subcondition in Subconditions)
            {
                if (subcondition.Evaluate(ref context)) return true;
            }

            return false;
        }
    }
}
