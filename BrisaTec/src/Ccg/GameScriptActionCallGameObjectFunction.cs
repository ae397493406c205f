/*
 * Calls a named public method on a scene GameObject chosen by a script expression, during
 * presentation playback. Initialize parses the Object text into an evaluator once. Execute queues
 * a presentation node, so the object is looked up and the method invoked when that node plays, not
 * when the action runs. The method is searched for first on the GameObject itself, then on each
 * MonoBehaviour component in order, and the first successful call ends the search.
 */
using BrisaTec.Util;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class GameScriptActionCallGameObjectFunction : IGameScriptAction
  {
    public string Object;
    public string Function;
    /// <summary>
    /// Passed as-is to the invoked method; if they don't match its parameters, Invoke throws and
    /// that candidate is skipped.
    /// </summary>
    public object[] Arguments;

    private IEval<GameObject> ObjectEval = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
    {
      GameScriptEval.ParseOrLog(Object, out ObjectEval);
    }

    public void Execute(ref GameScriptContext context)
    {
      if (XDebug.Verify(ObjectEval != null))
      {
        if (XDebug.Verify(!String.IsNullOrEmpty(Function)))
        {
          if (context.Presentation.IsActive == false)
            return;
          // A ref parameter cannot be captured by a lambda, so a copy is taken; evaluation later
          // sees the context as it stood when the node was queued.
          GameScriptContext contextCopy = context;
          context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
          {
            GameObject obj = GameScriptEval.Evaluate(ObjectEval, ref contextCopy)
                             ;
            if (XDebug.Verify(obj != null))
            {
              if (TryCallFunction(obj, Function, Arguments))
                return;
              foreach (var mb in obj.GetComponents<MonoBehaviour>())
              {
                if (TryCallFunction(mb, Function, Arguments))
                  return;
              }
              XDebug.Verify(false, "Failed to find function named: {0} on {1} to call",
                Function, obj);
            }
          });
        }
      }
    }

    private static bool TryCallFunction(object obj, string name, object[] args)
    {
      // Type.GetMethod(string) looks only at public methods, instance or static.
      var methodInfo = obj.GetType().GetMethod(name);
      if (null != methodInfo)
      {
        try
        {
          // If the call throws, because of bad arguments or an error inside the method, the
          // exception is logged and false is returned, so the caller moves on to the next
          // component.
          methodInfo.Invoke(obj, args);
          return true;
        }
        catch (Exception e)
        {
          XDebug.LogWarning("Exception occurred while invoking {0} on {1}. Ex: {2}", name, obj, e);
        }
      }
      return false;
    }
  }
}
