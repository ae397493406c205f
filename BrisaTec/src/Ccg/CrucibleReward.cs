/*
 * Shows a reward text under the controller's RewardTarget and registers it as a modal state. Any
 * pointer-down reported by InputController clears that modal state. The state's end handler fires
 * the End trigger, runs the caller's callback and destroys the object, and OnDestroy removes the
 * pointer subscription again.
 */
using System;

using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CrucibleReward : MonoBehaviour
    {
        private static readonly int animatorParamEnd = Animator.StringToHash("End");

        public TypogenicText Text;
        public Animator Animator;

        private Action callback;

        public void Initialize(long amount, string text, Action callback)
        {
            this.callback = callback;
            Text.Text = text;
            transform.SetParent(BrisaTec.Util.SceneSingleton<CrucibleController>.Instance.RewardTarget, false);

            ModalStates.Instance.Set(ModalState.CrucibleReward, this, OnModalStateEnd);

            BrisaTec.Util.GlobalSingleton<InputController>.Instance.OnPointerDown += OnPointerDown;
        }

        private void OnDestroy()
        {
            BrisaTec.Util.GlobalSingleton<InputController>.Instance.OnPointerDown -= OnPointerDown;
        }

        private void OnPointerDown(object sender, EventArgs args)
        {
            ModalStates.Instance.Clear(ModalState.CrucibleReward);
        }

        private void OnModalStateEnd()
        {
            Animator.SetTrigger(animatorParamEnd);

            if (this.callback != null)
            {
                this.callback();
            }
            Destroy(gameObject);
        }
    }
}
