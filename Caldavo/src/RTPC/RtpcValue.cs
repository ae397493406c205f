/*
 * RtpcValue tracks one keyed real-time parameter with a dirty flag, and TriggerRTPCValues bundles
 * volume, pitch and filter values.
 */
using UnityEngine;

namespace Caldavo.RTPC
{
    internal class RtpcValue : MValue
    {
        public int Key;

        float _value = -1f;

        public float GetValue()
        {
            // Reads are clamped to 0..1, so the initial -1 reads as 0.
            return Mathf.Clamp01(_value);
        }

        public bool SetValue(float val)
        {
            if (_value != val)
            {
                _value = val;
                IsDirty = true;
            }
            // IsDirty is set only when the value changes and is never cleared here, so true may
            // come from an earlier change.
            return IsDirty;
        }

        public RtpcValue(int key)
        {
            Key = key;
            // _value already starts at -1, so this call changes nothing and leaves IsDirty
            // untouched.
            SetValue(-1f);
        }
    }

    public class TriggerRTPCValues
    {
        public float Volume;
        public float Pitch;
        public float Lpf;
        public float Hpf;

        public TriggerRTPCValues()
        {
        }
    }
}
