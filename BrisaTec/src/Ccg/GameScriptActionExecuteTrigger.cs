/*
 * Finds a scenario trigger by name on first use, caches it, then queues a presentation node that
 * runs that trigger through the scenario script.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
  public class GameScriptActionExecuteTrigger : IGameScriptAction
  {
    public string TriggerName;

    /// <summary>
    /// Set by the first successful lookup and reused after that; while it is null, each Execute
    /// searches the triggers again.
    /// </summary>
    private GameScriptTrigger CachedTrigger = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      if (XDebug.Verify(!string.IsNullOrEmpty(TriggerName)))
      {
        ScenarioScript scenarioScript = context.SGame.ScenarioScript;

        if (XDebug.Verify(scenarioScript != null))
        {
          // Cache the trigger
          if (CachedTrigger == null)
          {
            foreach (GameScriptTrigger trigger in scenarioScript.Triggers)
            {
              // Names must match exactly, and if two triggers share a name the first one in the
              // list is used.
              if (trigger.Name == TriggerName)
              {
                CachedTrigger = trigger;
                break;
              }
            }
            XDebug.Verify(CachedTrigger != null, "Failed to find trigger named: {0}", TriggerName);
          }

          // With an inactive presentation nothing is queued, though the lookup above still runs.
          if (CachedTrigger != null && context.Presentation.IsActive)
          {
            // These values go into locals because the lambda cannot capture the ref parameter
            // context.
            SGame sgame = context.SGame;
            var keyValueStore = context.KeyValueStore;
            // The trigger runs inside its own Presentation, built when this node plays, and shares
            // this context's key-value store so variables carry across.
            context.Presentation.Sequence(default(IID), 0, () =>
            {
              using (Presentation presentation = Presentation.Build(sgame, string.Format("ExecuteTrigger.{0}", TriggerName)))
              {
                GameScriptContext contextCopy = GameScriptContext.None(sgame, presentation);
                contextCopy.KeyValueStore = keyValueStore;
                scenarioScript.TryExecuteTrigger(CachedTrigger, ref contextCopy);
              }
            });
          }
        }
      }
    }
  }
}
