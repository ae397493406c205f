/*
 * Assigns a value to a public property or field, named by text, on a GameObject chosen by a script
 * expression or on one of its components, when the presentation node plays. The GameObject itself
 * is tried first, then each MonoBehaviour in order. The first type with a matching member name
 * receives the value, which ends the search.
 */
using BrisaTec.Util;
using System;
using System.Reflection;
using UnityEngine;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Given a GameObject, set a property or field on it or its components by string name to a value. Ex: Object.HealthListener.DisplayValue
  /// </summary>
  public class GameScriptActionSetGameObjectValue : IGameScriptAction
  {
    public string Object;
    public string FieldName;
    /// <summary>
    /// Not converted: it must already be assignable to the member's type, or the setter or SetValue
    /// throws.
    /// </summary>
    public object Value;

    public IEval<GameObject> ObjectEval = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
    {
      // Verify only reports; parsing still goes ahead for session triggers.
      XDebug.Verify(isSessionTrigger == false);
      GameScriptEval.ParseOrLog(Object, out ObjectEval);
    }

    public void Execute(ref GameScriptContext context)
    {
      if (XDebug.Verify(ObjectEval != null))
      {
        if (XDebug.Verify(!String.IsNullOrEmpty(FieldName)))
        {
          if (context.Presentation.IsActive == false)
            return;
          // Copied because the ref context cannot be captured; the object is resolved when the
          // node plays.
          GameScriptContext contextCopy = context;
          context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
          {
            GameObject obj = GameScriptEval.Evaluate(ObjectEval, ref contextCopy);
            if (XDebug.Verify(obj != null))
            {
              if (TrySetValue(obj, FieldName, Value))
                return;
              foreach (var mb in obj.GetComponents<MonoBehaviour>())
              {
                if (TrySetValue(mb, FieldName, Value))
                  return;
              }
              XDebug.Verify(false, "Failed to find property or field named: {0} on {1} to set to {2}",
                FieldName, obj, Value);
            }
          });
        }
      }
    }

    /// <summary>
    /// Names are matched case-sensitively against public members only, properties before fields.
    /// </summary>
    private static bool TrySetValue(object obj, string name, object value)
    {
      var type = obj.GetType();
      foreach (var p in type.GetProperties())
      {
        if (name == p.Name)
        {
          var setMethod = p.GetSetMethod();
          setMethod.Invoke(obj, new object[] { value });
          return true;
        }
      }
      foreach (var f in type.GetFields())
      {
        if (name == f.Name)
        {
          f.SetValue(obj, value);
          return true;
        }
      }
      return false;
    }
  }
}
