/*
 * Sets a bool Animator parameter to SetOnStartValue when the effect starts and to SetOnStopValue
 * (false by default) when it stops; each step is skipped when its SetOn flag is off or no Animator
 * was found.
 */
namespace BrisaTec.Ccg
{
    public class AnimatorParamBoolFx : AnimatorParamBaseFx
    {
        public bool SetOnStart = true;
        public bool SetOnStartValue = true;
        public bool SetOnStop = true;
        public bool SetOnStopValue;

        protected override void OnStartFx()
        {
            base.OnStartFx();
            if (animator != null && SetOnStart)
            {
                animator.SetBool(animatorParamHash, SetOnStartValue);
            }
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if (animator != null && SetOnStop)
            {
                animator.SetBool(animatorParamHash, SetOnStopValue);
            }

            return true;
        }
    }
}
