/*
 * Makes a player show localized emote text, queued on the emote channel of the presentation.
 * Initialize parses the Player text as an entity expression and wraps it so it yields a Player.
 * Execute resolves the text and, if it can, the player right away, so the node can be bound to
 * that player's IID. When the node plays, its callback picks one of four emote calls from
 * ExplicitShowFadeSec and whether EmoteFontSize is zero.
 */
using UnityEngine;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class GameScriptActionEmote : IGameScriptAction
  {
    public string Player;
    public string LocalizationKey;
    /// <summary>
    /// When true, EmoteShowSec and EmoteFadeSec go to the player; the node's length is their sum
    /// either way.
    /// </summary>
    public bool ExplicitShowFadeSec;
    public float EmoteShowSec;
    public float EmoteFadeSec;
    public float EmoteFontSize;

    private IEval<Player> PlayerEval = null;

    public void Initialize(GameScriptTrigger trigger, bool isSessionTrigger)
    {
      IEval<ISEntity> sentityEval;
      if (GameScriptEval.ParseOrLog(Player, out sentityEval))
      {
        PlayerEval = new EvalSEntityToEntity<Player>(sentityEval);
      }
    }

    public void Execute(ref GameScriptContext context)
    {
      if (XDebug.Verify(PlayerEval != null))
      {
        string localizedText = Localization.Get(LocalizationKey);
        if (XDebug.Verify(localizedText != null))
        {
          GameScriptContext contextCopy = context;
          // Resolved now to key the node to this player's IID; if this gives null, the node uses
          // the default IID and the player is resolved again when the node plays.
          Player playerCache = GameScriptEval.Evaluate(PlayerEval, ref contextCopy);
          IID presentationIID = default(IID);
          if (playerCache != null)
            presentationIID = playerCache.Iid;

          context.Presentation.Sequence(presentationIID, PresentationChannel.Emote, 0, EmoteShowSec + EmoteFadeSec, () =>
          {
            if (playerCache == null)
            {
              playerCache = GameScriptEval.Evaluate(PlayerEval, ref contextCopy);
            }

            if (XDebug.Verify(playerCache != null))
            {
              // A font size within float tolerance of zero means no size is passed. For example,
              // explicit timing with size 0 calls EmoteSpecificTime, and no explicit timing with
              // size 24 calls EmoteSpecificSize.
              if (ExplicitShowFadeSec && !Mathf.Approximately(EmoteFontSize, 0f))
              {
                playerCache.Emote(localizedText, EmoteShowSec, EmoteFadeSec, EmoteFontSize, Color.white);
              }
              else if (ExplicitShowFadeSec && Mathf.Approximately(EmoteFontSize, 0f))
              {
                playerCache.EmoteSpecificTime(localizedText, EmoteShowSec, EmoteFadeSec);
              }
              else if (!ExplicitShowFadeSec && !Mathf.Approximately(EmoteFontSize, 0f))
              {
                playerCache.EmoteSpecificSize(localizedText, EmoteFontSize);
              }
              else
              {
                playerCache.Emote(localizedText);
              }
            }
          });
        }
      }
    }
  }
}
