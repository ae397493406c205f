/*
 * Plays the story sequence stored for the current mission and the given trigger. The node is
 * appended after the presentation's last node and lasts the sequence's computed length. With an
 * invalid mission GUID, no lookup happens, so seq stays null and only a warning is logged.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class GameScriptActionPlaySequence : IGameScriptAction
  {
    public StoryTriggerEvent Trigger;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}

    public void Execute(ref GameScriptContext context)
    {
      GUID missionGuid = context.SGame.GameSetup.MissionGuid;
      StoryTriggerEvent storyTrigger = Trigger;
      StorySequence seq = null;
      if(missionGuid != GUID.Invalid)
      {
        seq = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionGuid, storyTrigger);
      }
      if (XDebug.VerifyWarn(seq != null, "Missing story sequence for mission guid='{0}' trigger='{1}", missionGuid, storyTrigger))
      {
        context.Presentation.Sequence(IID.Invalid, context.Presentation.GetLastNodeEndTime(), seq.CalcSequenceLength(), () =>
        {
          SceneSingleton<GameController>.Instance.StoryController.Show(missionGuid, storyTrigger);
        });
      }
    }
  }
}
