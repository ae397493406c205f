/*
 * Advances the presentation's current time by Seconds, so nodes sequenced afterward begin that
 * much later; ignored when presentation is inactive.
 */
namespace BrisaTec.Ccg
{
  public class GameScriptActionWaitForSeconds : IGameScriptAction
  {
    public float Seconds;
    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      if (context.Presentation.IsActive)
      {
        context.Presentation.IncrementCurrentTime(Seconds);
      }
    }
  }
}
