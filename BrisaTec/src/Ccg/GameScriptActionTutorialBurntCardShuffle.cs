/*
 * Moves the current player's first burned library card to the library's last index, Count() - 1.
 */
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  internal class GameScriptActionTutorialBurntCardShuffle : IGameScriptAction
  {
    public void Execute(ref GameScriptContext context)
    {
      var player = context.SGame.GetPlayer(context.SGame.CurrentPlayerIdx);
      if (XDebug.Verify(player != null))
      {
        int burntCardIdx = player.library.FindIndex(libCard => libCard.BurnState == BurnState.Burned);
        if (XDebug.Verify(burntCardIdx >= 0))
        {
          // For example, with 10 cards and the burned card at index 2, that card moves to index 9.
          player.library.MoveCardAt(burntCardIdx, player.library.Count() - 1);
        }
      }
    }

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger) {}
  }
}
