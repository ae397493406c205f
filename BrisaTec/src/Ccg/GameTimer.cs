/*
 * Shows a countdown made of a dial, a fill image and a seconds label, and runs an optional
 * callback when it expires. SetTimer fades the display in and starts one per-frame coroutine that
 * turns the rotator from 360 to 0 degrees and drains the fill from 1 to 0 over the duration.
 * CancelTimer fades the display out, drops the callback and stops the coroutine, so a cancelled
 * timer never calls back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class GameTimer : MonoBehaviour
    {
        [SerializeField]
        public GameObject Rotator;

        [SerializeField]
        public Image Fill;

        [SerializeField]
        public LerpToggleBase LerpToggle;

        [SerializeField]
        public TMPro.TextMeshProUGUI Text;

        public Animator Animator;

        private Coroutine timerUpdate;

        private Action onTimerAction;

        private IEnumerator updateTimer(float timer)
        {
            float timeStart = Time.time;
            float timeEnd = timeStart + timer;

            float now;
            while ((now = Time.time) < timeEnd)
            {
                if (Rotator != null)
                {
                    float eulerAngle = XMath.LerpRef(360, 0, now, timeStart, timeEnd);
                    Rotator.transform.localEulerAngles = new Vector3(Rotator.transform.localEulerAngles.x, Rotator.transform.localEulerAngles.y, eulerAngle);
                }

                if (Fill != null)
                {
                    Fill.fillAmount = XMath.LerpRef(1, 0, now, timeStart, timeEnd);
                }

                if (Text != null)
                {
                    // Remaining seconds are rounded and never shown below zero. A 10 s timer at
                    // 3.4 s elapsed shows 7.
                    Text.text = Math.Max(0, Mathf.RoundToInt((timer - (now - timeStart)))).ToString();
                }

                yield return null;
            }

            // The callback fires after the last frame. A duration of zero or less skips the loop
            // and fires it on the coroutine's first step.
            if (onTimerAction != null)
            {
                onTimerAction();
            }
        }

        private void Awake()
        {

        }

        private void Start()
        {
            if (XDebug.Verify(LerpToggle != null, XDebug.Params))
            {
                // Starts hidden until SetTimer turns the toggle on.
                LerpToggle.SnapTo(0);
            }
        }

        public void SetTimer(float timerValue, Action action = null)
        {
            // Replaces any earlier callback, and the timerUpdate slot holds the single countdown
            // coroutine.
            onTimerAction = action;

            if (XDebug.Verify(LerpToggle != null, XDebug.Params))
            {
                LerpToggle.IsOn = true;
            }

            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref timerUpdate, updateTimer(timerValue));
        }

        public void CancelTimer()
        {
            if (XDebug.Verify(LerpToggle != null, XDebug.Params))
            {
                LerpToggle.IsOn = false;
            }

            onTimerAction = null;

            MonoBehaviourUtil.SafeStopCoroutine(this, ref timerUpdate);
        }
    }
}
