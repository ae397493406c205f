/*
 * Sets or resets an Animator trigger when the effect starts and stops, as chosen by StartAction
 * and StopAction; by default it sets the trigger on start and does nothing on stop.
 */
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
    public class AnimatorParamTriggerFx : AnimatorParamBaseFx
    {
        public enum Action
        {
            NoAction,
            Set,  
            Reset
        }

        public Action StartAction = Action.Set;
        public Action StopAction;

        protected override void OnStartFx()
        {
            base.OnStartFx();
            doAction(StartAction);
        }

        protected override bool OnStopFx(bool hardStop)
        {
            doAction(StopAction);
            return true;
        }

        /// <summary>
        /// Does nothing when the base class found no Animator at start.
        /// </summary>
        private void doAction(Action action)
        {
            if (animator != null)
            {
                switch (action)
                {
                    case Action.NoAction:
                        break;
                    case Action.Set:
                        // The trigger is addressed here by its name string, not by the hash from
                        // the base class.
                        animator.SetTrigger(AnimatorParam);
                        break;
                    case Action.Reset:
                        animator.ResetTrigger(AnimatorParam);
                        break;
                    default:
                        XDebug.LogWarning("Unhandled action: {0} in {1}", action, this);
                        break;
                }
            }
        }
    }
}
