/*
 * Drives a tutorial hint that aims one targeting arrow from a creature at CombatArrowTarget, and
 * sets up a LerpToggleTransform whose off end is the creature and whose on end is an opposing
 * lane. Init must run first. It activates the object and caches the Animator. It creates the arrow
 * only once, re-aims it at the new creature and leaves it transparent. ShowArrow and HideArrow
 * change only the arrow's tint alpha. Update sets the inherited show flag on the animator every
 * frame, turning it off while a creature is dragged or HideTutorial is set.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TutorialHelperAttack : TutorialHelperBase
    {
        /// <summary>
        /// Created by the first Init and reused by later calls, parented under this object.
        /// </summary>
        private TargetingArrowBase CombatArrow;
        public Transform CombatArrowTarget;
        public LerpToggleTransform lerpToggleTransform;

        public void ShowArrow()
        {
            if (XDebug.Verify(CombatArrow != null))
            {
                // Only alpha changes; the RGB set by Begin is kept, and 0.65 leaves the arrow
                // partly see-through.
                var color = CombatArrow.TintColor;
                color.a = 0.65f;
                CombatArrow.TintColor = color;
            }
        }

        public void HideArrow()
        {
            if (XDebug.Verify(CombatArrow != null))
            {
                // Alpha 0 hides the arrow while its object stays active and aimed.
                var color = CombatArrow.TintColor;
                color.a = 0f;
                CombatArrow.TintColor = color;
            }
        }

        /// <summary>
        /// Expects creature to have an AnimationRoot and attackLane to be a valid lane index on the
        /// opposing team.
        /// </summary>
        public void Init(Player tutorialPlayer, Creature creature, int attackLane)
        {
            gameObject.SetActive(true);
            TutorialPlayer = tutorialPlayer;
            HideTutorial = false;
            HelperAnimator = GetComponent<Animator>();
            if (XDebug.Verify(HelperAnimator != null))
            {
                // Starts hidden; the next Update turns the flag on unless a drag or HideTutorial
                // says otherwise.
                HelperAnimator.SetBool(AnimatorParamShow, false);
            }

            if (CombatArrow == null)
            {
                CombatArrow = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.TargetingArrow, transform);
            }

            if (XDebug.Verify(CombatArrow != null && CombatArrowTarget != null))
            {
                CombatArrow.Begin(GlobalSingleton<GameDatabase>.Instance.uiData.StandardActionTargetingArrowColor,
                    creature.AnimationRoot.transform, CombatArrowTarget);
                // Hidden straight after Begin, so the arrow starts invisible whatever alpha the
                // color carries.
                HideArrow();
            }

            if (XDebug.Verify(lerpToggleTransform != null))
            {
                lerpToggleTransform.PositionOff = creature.AnimationRoot.transform.position;
                // The opponent is looked up from the tutorial player's index, so Init needs
                // tutorialPlayer set on the line above.
                lerpToggleTransform.PositionOn = SceneSingleton<GameController>.Instance.GetOppositePlayer(TutorialPlayer.Index).Team.GetLaneByIndex(attackLane).transform.position;
            }
        }

        /// <summary>
        /// Recomputed each frame, so a drag hides the hint only while it lasts; an unset or
        /// destroyed Animator is skipped.
        /// </summary>
        private void Update()
        {
            var hideArrow = false;

            if (SceneSingleton<GameController>.Instance.IsCreatureDragging())
            {
                hideArrow = true;
            }

            hideArrow |= HideTutorial;

            if (HelperAnimator)
            {
                HelperAnimator.SetBool(AnimatorParamShow, !hideArrow);
            }
        }
    }
}
