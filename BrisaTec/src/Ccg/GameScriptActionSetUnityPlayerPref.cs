/*
 * Writes a Unity PlayerPrefs entry when its presentation node plays, choosing the setter from the
 * runtime type of Value. Strings, ints and floats use the matching setter, null deletes the key,
 * and any other type is reported and nothing is written. Save is called only after a write or a
 * deletion.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  public class GameScriptActionSetUnityPlayerPref : IGameScriptAction
  {
    public string Key;
    public object Value;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      if (context.Presentation.IsActive)
      {
        context.Presentation.Sequence(default(IID), PresentationChannel.None, 0f, () =>
        {
          string stringValue = Value as string;

          bool valueChanged = true;
          if (stringValue != null)
          {
            UnityEngine.PlayerPrefs.SetString(Key, stringValue);
          }
          else if (Value is int)
          {
            // Only a boxed int matches here; a long such as 5L or a double falls through to the
            // unhandled branch.
            UnityEngine.PlayerPrefs.SetInt(Key, (int)Value);
          }
          else if (Value is float)
          {
            UnityEngine.PlayerPrefs.SetFloat(Key, (float)Value);
          }
          else if (Value == null)
          {
            UnityEngine.PlayerPrefs.DeleteKey(Key);
          }
          else
          {
            valueChanged = false;
            XDebug.Verify(false, "Failed to set unity player prefs key: {0} to value: {1}. Unhandled type: {2}",
              Key, Value, Value != null ? Value.GetType().ToString() : "(null)");
          }

          if (valueChanged)
          {
            UnityEngine.PlayerPrefs.Save();
          }
        });
      }
    }
  }
}
