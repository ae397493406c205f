/*
 * Writes the local short time into ClockText, then rewrites it at each minute boundary using
 * real-time waits. Nothing runs if ClockText is unassigned at Start.
 */
using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class GameClock : MonoBehaviour
    {
        public Text ClockText;

        public void Start()
        {
            StartCoroutine(this.updateClock());
        }

        private IEnumerator updateClock()
        {
            if (ClockText != null)
            {
                while (true)
                {
                    ClockText.text = XTime.ShortLocalTimeString;
                    // pause until time changes
                    var now = DateTime.Now;
                    var next = now.AddMinutes(1);
                    // Example: at 10:15:42.300, next becomes 10:16:00.000, so the wait is 17.7
                    // seconds.
                    next = next.AddSeconds(-next.Second);
                    next = next.AddMilliseconds(-next.Millisecond);
                    yield return new WaitForSecondsRealtime((float)(next - now).TotalSeconds);
                }
            }
        }
    }
}
