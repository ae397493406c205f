/*
 * Destroys a GameObject chosen by a script expression when its presentation node plays; nothing is
 * queued while presentation is inactive.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class GameScriptActionDestroyGameObject : IGameScriptAction
  {
    public string Object;

    private IEval<GameObject> ObjectEval = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
    {
      GameScriptEval.ParseOrLog(Object, out ObjectEval);
    }

    public void Execute(ref GameScriptContext context)
    {
      if (context.Presentation.IsActive)
      {
        if (XDebug.Verify(ObjectEval != null))
        {
          // Copied because the ref context cannot be captured; the object is resolved at play
          // time, not now.
          GameScriptContext contextCopy = context;
          context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f,
            () => UnityEngine.Object.Destroy(GameScriptEval.Evaluate(ObjectEval, ref contextCopy)));
        }
      }
    }
  }
}
