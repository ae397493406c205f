/*
 * Drives the win/lose visuals: it plays a defeated animation on the portraits of players not on
 * the winning side, spawns a screen-shake effect, and forces the full-screen overlay to blur and
 * darken.
 */
namespace BrisaTec.Ccg
{
    using BrisaTec.Util;
    using UnityEngine;

    public class WinLoseGraphicsEvents : MonoBehaviour
    {
        public string PortraitDefeatedTrigger = "Defeated";
        public FxRoot ScreenShakeFxPrefab;

        public void TriggerPortraitDefeated(int winningSide)
        {
            for (int i = 0; i < SceneSingleton<GameController>.Instance.SGame.players.Count; i++)
            {
                var player = GameController.GetPlayer(i);

                if (XDebug.Verify(player != null))
                {
                    // Each player maps to 1 if hostile to the front player and 0 otherwise.
                    // Players whose value differs from winningSide get the trigger, so winningSide
                    // 0 marks the hostile players as defeated.
                    if ((GlobalExt.IsRelationHostile(SceneSingleton<GameController>.Instance.GetRelation(player.Index, SceneSingleton<GameController>.Instance.FrontPlayerIdx)) ? 1 : 0) != winningSide)
                    {
                        var portraitAnimCtrl = player.Portrait.GetComponent<Animator>();
                        if (XDebug.Verify(portraitAnimCtrl != null))
                        {
                            portraitAnimCtrl.SetTrigger(PortraitDefeatedTrigger);
                        }
                    }
                }
            }
        }

        public void TriggerScreenShake(AnimationEvent animationEvent)
        {
            // Without an assigned prefab the shake is silently skipped.
            if (ScreenShakeFxPrefab != null)
            {
                FxRoot.PlayFromPrefab(ScreenShakeFxPrefab, new FxParams(), null);
            }
        }

        public void TriggerBlurDarken()
        {
            // These flags stay forced until other code clears them, because nothing here resets
            // them.
            SceneSingleton<FullScreenOverlay>.Instance.ForceBlur = true;
            SceneSingleton<FullScreenOverlay>.Instance.ForceDarken = true;
            SceneSingleton<FullScreenOverlay>.Instance.ForceDarkenAlpha = GameDatabase.UiData.DarkAlphaLvl1;
        }

    }
}
