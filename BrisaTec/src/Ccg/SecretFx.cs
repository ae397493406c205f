/*
 * Hides a group of effects from viewers who should not see it. During a live game, the group is
 * marked Excluded for spectators and for local players whose relation to the source's player is
 * hostile. Replays, games that are not valid, a missing source or a missing local player leave the
 * group shown.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class SecretFx : FxGroup
    {
        protected override bool OnInitialize(FxRoot fxRoot)
        {
            if(!base.OnInitialize(fxRoot))
            {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }

            if(!XDebug.Verify(
                FxRoot != null &&
                FxRoot.FxParams != null))
            {
                return false;
            }

            FxEntity source = FxRoot.FxParams.Source;
            if(source != null && GameController.IsGameValid &&
               !GameController.Instance.IsReplay)
            {
                if(GameController.Instance.IsSpectator)
                {
                    Status = StatusT.Excluded;
                    // Exclusion still returns true, so initialization succeeds with the group
                    // marked Excluded.
                    return true;
                }

                if(GameController.Instance.LocalPlayer != null)
                {
                    int localIdx = GameController.Instance.LocalPlayer.Index;

                    // If this group is a secret one, and it is being played from the
                    // perspective of an enemy player, don't show the fx at all.
                    if(GlobalExt.IsRelationHostile(
                        GameController.Instance.GetRelation(localIdx, source.PlayerIdx)))
                    {
                        Status = StatusT.Excluded;
                        return true;
                    }
                }
            }

            return true;
        }
    }
}
