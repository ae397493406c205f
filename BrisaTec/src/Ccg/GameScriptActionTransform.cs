/*
 * Queues a zero-length presentation node that, when it plays, resolves two object expressions and
 * moves the first onto the second's world position and rotation.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class GameScriptActionTransform : IGameScriptAction
  {
    public string Object;
    public string Target;

    private IEval<GameObject> ObjectEval = null;
    private IEval<GameObject> TargetEval = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
    {
      GameScriptEval.ParseOrLog(Object, out ObjectEval);
      GameScriptEval.ParseOrLog(Target, out TargetEval);
    }

    public void Execute(ref GameScriptContext context)
    {
      if (XDebug.Verify(ObjectEval != null))
      {
        if (XDebug.Verify(TargetEval != null))
        {
          // Both evals are checked before this test, so a failed parse is logged even when the
          // presentation is inactive.
          if (context.Presentation.IsActive == false)
            return;
          GameScriptContext contextCopy = context;
          context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
          {
            // Both objects are resolved when the node plays, not when Execute runs; scale and
            // parent are left unchanged.
            GameObject obj = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
            GameObject target = GameScriptEval.Evaluate(TargetEval, ref contextCopy);
            if (XDebug.Verify(obj != null))
            {
              if (XDebug.Verify(target != null))
              {
                // Copy world position and rotation
                obj.transform.position = target.transform.position;
                obj.transform.rotation = target.transform.rotation;
              }
            }
          });
        }
      }
    }
  }
}
