using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// One emblem slot of the weekly chest: shown while the player holds that many emblems, animated
    /// when the chest opens.
    /// </summary>
    public class StoreWeeklyChestEmblem : MonoBehaviour
    {
        private static readonly int AnimatorParamShow = Animator.StringToHash("Show");
        private static readonly int AnimatorParamOpen = Animator.StringToHash("Open");

        public Animator Animator;

        private bool show;

        public bool Show
        {
            get { return show; }
            set { show = value; if (Animator != null) Animator.SetBool(AnimatorParamShow, value); }
        }

        public void OnOpen(bool open)
        {
            if (Animator != null) Animator.SetBool(AnimatorParamOpen, open);
        }
    }
}
