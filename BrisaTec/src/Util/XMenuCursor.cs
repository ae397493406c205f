/*
 * Drives the animated cursor that marks the current menu selection, mapping five states to
 * animator bool hashes and clip names through the XAnimatedPanel base. Init must run first so the
 * base has those tables, and it starts in Idle. Preshow picks Idle when immediate, otherwise
 * Appear; once the Appear clip's length elapses the cursor falls back to Idle unless its state
 * changed meanwhile. The move callbacks switch between Move and Idle.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrisaTec.Util
{
    public class XMenuCursor : XAnimatedPanel
    {
        #region Animation

        public enum EState
        {
            Idle,   // MainMenuCursorIdle
            Move,   // MainMenuCursorMove
            Press,  // MainMenuCursorPress
            Dismiss, // MainMenuCursorDismiss
            Appear, // MainMenuCursorAppear
        };

        public EState State
        {
            // Assigning State only stores the number, while SetState goes through SetAnimState.
            get { return (EState)state; }
            set { state = (int)value; }
        }

        public float GetAnimLength(EState state)
        {
            return GetAnimLength((int)state);
        }

        public void SetState(EState state)
        {
            SetAnimState((int)state);
        }

        /// <summary>
        /// Indexed by the EState value, so this array and animBools must keep the enum's order.
        /// </summary>
        static string[] animClips =
            new string[5] {
                "MainMenuCursorIdle", // Idle
                "MainMenuCursorMove",   // Move
                "MainMenuCursorPress",  // Press
                "MainMenuCursorDismiss", // Dismiss
                "MainMenuCursorAppear", // Appear
            };

        static int[] animBools =
            new int[5] {
            Animator.StringToHash("Idle"), // Idle
            Animator.StringToHash("Move"), // Move
            Animator.StringToHash("Press"), // Press
            Animator.StringToHash("Dismiss"), // Dismiss
            Animator.StringToHash("Appear")  // Appear
            };

        #endregion Animation

        #region Public methods
        public void Init()
        {
            initAnimatorData(animBools, animClips);
            State = EState.Idle;
        }

        public void Preshow(bool immediate)
        {
            if(immediate)
                SetState(EState.Idle);
            else
                SetState(EState.Appear);
        }


        #endregion Public methods

        protected override void onAnimSetState()
        {
            if (State == EState.Appear)
            {
                // The check inside the delay keeps a later state, such as Move or Dismiss during
                // the appear clip, from being overwritten with Idle.
                MonoBehaviourUtil.DoAfterDelay(this, GetAnimLength(EState.Appear), () =>
                {
                    if (State == EState.Appear)
                        SetState(EState.Idle);
                });
            }
        }

        public override void OnMoveBegin()
        {
            SetState(EState.Move);
        }
        public override void OnMoveEnd()
        {
            SetState(EState.Idle);
        }
    }
}
