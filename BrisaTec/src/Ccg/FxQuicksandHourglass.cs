/*
 * For a persistent effect whose source is a PlayerModifier, retargets the effect onto a lane. It
 * finds the modifier's ability with a fixed GUID, evaluates that ability's value at index 1 as an
 * integer lane index in an activation context for the modifier's game entity, and wraps that lane
 * of the modifier's player as the target. If no such ability exists or any step fails, it logs a
 * warning where relevant and uses the base class target.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class FxQuicksandHourglass : FxPersistentParamOverride
    {
        /// <summary>
        /// The GUID of the ability that holds the lane index.
        /// </summary>
        private static readonly GUID TargetAbilityGuid = new GUID(443141045780009599ul);
        /// <summary>
        /// Position of the lane index within the ability's value list.
        /// </summary>
        private const int LaneIndexValueIndex = 1;

        protected override FxEntity GetTarget(FxRoot fxRoot)
        {
            PlayerModifier sourcePlayerModifier = fxRoot.FxParams.Source.Entity as PlayerModifier;
            if (sourcePlayerModifier != null)
            {
                var abilities = sourcePlayerModifier.Abilities.GetAbilities(sourcePlayerModifier.CardData);
                // Only the first ability with the matching GUID is used; each failure branch
                // breaks out of the loop and falls back to the base target.
                foreach (SCardAbility ability in abilities)
                {
                    if (ability.Data.guid == TargetAbilityGuid)
                    {
                        if (!ability.Values.IsValidIdx(LaneIndexValueIndex))
                        {
                            XDebug.LogWarning("Failed to quicksand hourglass lane from values. values index: {0} is invalid", LaneIndexValueIndex);
                            break;
                        }

                        ISEntity entity = SceneSingleton<GameController>.Instance.SGame.GetEntity(sourcePlayerModifier.Iid);
                        if (entity == null)
                        {
                            XDebug.LogWarning("Failed to quicksand hourglass ssourcePlayerModifier from iid: {0}", sourcePlayerModifier.Iid);
                            break;
                        }
                        // The value may be an expression, so it is evaluated against the live game
                        // state and the modifier's game entity rather than read as a constant.
                        SActivationContext activationContext = new SActivationContext(SceneSingleton<GameController>.Instance.SGame, entity);
                        int laneIdx = ability.Values[LaneIndexValueIndex].EvaluateInteger(ref activationContext);

                        Lane targetLane = sourcePlayerModifier.Player.GetLaneByIndex(laneIdx);
                        if (targetLane != null)
                        {
                            return new FxEntity(targetLane);
                        }
                        else
                        {
                            XDebug.LogWarning("Failed to quicksand hourglass target lane from lane index: {0}", laneIdx);
                            break;
                        }
                    }
                }
            }

            // Also reached when the source is not a PlayerModifier or has no matching ability.
            return base.GetTarget(fxRoot);
        }
    }
}
