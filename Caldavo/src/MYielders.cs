/*
 * Caches Unity yield instructions so coroutines reuse them instead of creating new ones. It keeps
 * one end-of-frame wait, one fixed-update wait, and one WaitForSeconds for each distinct duration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Caldavo
{
    public static class MYielders
    {

        public static WaitForEndOfFrame EndOfFrame
        {
            get { return _endOfFrame; }
        }
        
        public static WaitForFixedUpdate FixedUpdate
        {
            get { return _fixedUpdate; }
        }

        private class FloatComparer : IEqualityComparer<float>
        {
            bool IEqualityComparer<float>.Equals(float x, float y) {return x == y;}
            int IEqualityComparer<float>.GetHashCode(float obj)    {return obj.GetHashCode();}
        }
        /// <summary>
        /// Keys match exact float values, so 0.5f and 0.50001f get separate entries. The shown code
        /// never removes an entry.
        /// </summary>
        private static Dictionary<float, WaitForSeconds> _timeInterval = new Dictionary<float, WaitForSeconds>(100, new FloatComparer());
        private static WaitForEndOfFrame _endOfFrame = new WaitForEndOfFrame();
        private static WaitForFixedUpdate _fixedUpdate = new WaitForFixedUpdate();

        public static YieldInstruction Get(float seconds)
        {
            // Zero or negative durations wait for the end of the frame, so Get(0) still waits one
            // frame.
            if (seconds <= 0) return EndOfFrame;

            WaitForSeconds wfs;
            if (!_timeInterval.TryGetValue(seconds, out wfs))
                _timeInterval.Add(seconds, wfs = new WaitForSeconds(seconds));
            return wfs;
        }
    }
}
