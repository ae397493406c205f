/*
 * Moves the presentation's current time to a fixed value, so nodes sequenced afterward start from
 * there; ignored when presentation is inactive.
 */
namespace BrisaTec.Ccg
{
  // Set the Presentation Node's current time.
  public class GameScriptActionPresentationSetTime : IGameScriptAction
  {
    public float CurrentTime;
    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      if (context.Presentation.IsActive)
      {
        context.Presentation.SetCurrentTime(CurrentTime);
      }
    }
  }
}
