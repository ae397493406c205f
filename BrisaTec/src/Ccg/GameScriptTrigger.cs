/*
 * Binds a named set of events to conditions and actions: Initialize hands each condition and
 * action its owning trigger, and TryExecute runs the actions in order only when all conditions
 * pass for a context. An exception from a single condition or action is caught and logged with its
 * index. The Conditions and Actions lists may stay null until AddCondition or AddAction creates
 * them.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    using XDebug = BrisaTec.Util.XDebug;

    public class GameScriptTrigger
    {
        public string Name;
        public GameScriptEventSet Events;
        public List<IGameScriptCondition> Conditions;
        public List<IGameScriptAction> Actions;

        public void Initialize(bool isSessionTrigger)
        {
            if (Conditions != null)
            {
                for (var i = 0; i < Conditions.Count; ++i)
                {
                    try
                    {
                        // Each entry is initialized separately, so one that throws is logged and
                        // the rest still initialize.
                        Conditions[i].Initialize(this);
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to initialize {0}.Condition[{1}]: {2}", Name, i, e);
                    }
                }
            }
            if (Actions != null)
            {
                for (var i = 0; i < Actions.Count; ++i)
                {
                    try
                    {
                        Actions[i].Initialize(this, isSessionTrigger);
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to initialize {0}.Action[{1}]: {2}", Name, i, e);
                    }
                }
            }
        }

        /// <summary>
        /// With a null or empty Conditions list, the actions run unconditionally.
        /// </summary>
        public void TryExecute(ref GameScriptContext context)
        {
            if (Conditions != null)
            {
                for (var i = 0; i < Conditions.Count; ++i)
                {
                    try
                    {
                        // Conditions are ANDed in list order and stop at the first false, so later
                        // conditions are not evaluated.
                        if (!Conditions[i].Evaluate(ref context)) return;
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to evaluate {0}.Condition[{1}]: {2}", Name, i, e);
                        // A throwing condition counts as failure, so no action runs.
                        return;
                    }
                }
            }
            if (Actions != null)
            {
                for (var i = 0; i < Actions.Count; ++i)
                {
                    try
                    {
                        Actions[i].Execute(ref context);
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogWarning("Failed to evaluate {0}.Action[{1}]: {2}", Name, i, e);
                        // A throwing action ends execution, so later actions are skipped while
                        // earlier ones have already run.
                        break;
                    }
                }
            }
        }

        public void AddCondition(IGameScriptCondition condition)
        {
            GetOrCreateListAndAdd(ref Conditions, condition);
        }

        public void AddAction(IGameScriptAction action)
        {
            GetOrCreateListAndAdd(ref Actions, action);
        }

        /// <summary>
        /// The ref lets the helper replace a null field with a new list that the trigger keeps.
        /// </summary>
        static void GetOrCreateListAndAdd<T>(ref List<T> list, T item)
        {
            if (list == null) list = new List<T>();
            list.Add(item);
        }

        public override string ToString()
        {
            return string.Format("GameScriptTrigger({0})", Name);
        }
    }
}
