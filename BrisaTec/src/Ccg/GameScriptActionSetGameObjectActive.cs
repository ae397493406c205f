/*
 * Queues a zero-length presentation node that, when it plays, resolves an object expression and
 * activates or deactivates that object.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class GameScriptActionSetGameObjectActive : IGameScriptAction
  {
    public string Object;
    public bool SetActive;

    private IEval<GameObject> ObjectEval = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
    {
      // If parsing leaves ObjectEval null, each Execute fails the Verify below and queues nothing.
      GameScriptEval.ParseOrLog(Object, out ObjectEval);
    }

    public void Execute(ref GameScriptContext context)
    {
      if (context.Presentation.IsActive)
      {
        if (XDebug.Verify(ObjectEval != null))
        {
          // The copy exists because the lambda cannot capture a ref parameter; the object is
          // looked up only when the node plays.
          GameScriptContext contextCopy = context;
          // A missing object is skipped silently here, unlike the other object actions, which log
          // through Verify.
          context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
          {
            GameObject go = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
            if (go != null)
              go.SetActive(SetActive);
          });
        }
      }
    }
  }
}
