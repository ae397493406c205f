using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  // Set a variable to some value.
  // Variable: key in the KeyValueStore. Must not be null or empty.
  // Value: the value to set the key to. Can be null.
  public class GameScriptActionSetVariable : IGameScriptAction
  {
    public string Variable;
    public object Value;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      // With no store, the action does nothing and logs nothing.
      if (context.KeyValueStore != null)
      {
        if (XDebug.Verify(!string.IsNullOrEmpty(Variable)))
        {
          context.KeyValueStore[Variable] = Value;
        }
      }
    }
  }
}
