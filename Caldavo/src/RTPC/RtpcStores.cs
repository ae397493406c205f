using System.Collections.Generic;

namespace Caldavo.RTPC
{
    /// <summary>
    /// Parameter values (RTPCs and instance parameters) by key.
    /// </summary>
    internal class ParamStore
    {
        Dictionary<MKey, MValue> _values = new Dictionary<MKey, MValue>();
        List<MValue> _dirty = new List<MValue>();

        public MKey GetKey(int hash) { return new MKey(hash); }
        public MKey GetKey(uint id) { return new MKey(id); }
        public MValue GetValue(MKey key) { _values.TryGetValue(key, out MValue v); return v; }
        public void SetValue(MKey key, MValue value) { _values[key] = value; }

        /// <summary>
        /// The values marked dirty since the last call, with their flags cleared; null when none.
        /// </summary>
        public List<MValue> GetDirtyClearFlags()
        {
            _dirty.Clear();
            foreach (MValue v in _values.Values)
                if (v.IsDirty) { v.IsDirty = false; _dirty.Add(v); }
            return _dirty.Count > 0 ? _dirty : null;
        }
    }

    /// <summary>
    /// Links voices to the values they depend on, their modulators and their trigger values.
    /// </summary>
    internal class RelationStore
    {
        Dictionary<MValue, List<Voice>> _voices = new Dictionary<MValue, List<Voice>>(ReferenceEqualityComparer.Instance);
        Dictionary<Voice, List<MValue>> _values = new Dictionary<Voice, List<MValue>>();
        Dictionary<Voice, List<MModulationItem>> _mods = new Dictionary<Voice, List<MModulationItem>>();
        Dictionary<Voice, TriggerRTPCValues> _triggers = new Dictionary<Voice, TriggerRTPCValues>();

        public List<Voice> GetVoices(MValue value) { _voices.TryGetValue(value, out List<Voice> l); return l; }
        public List<MModulationItem> GetMods(Voice voice) { _mods.TryGetValue(voice, out List<MModulationItem> l); return l; }
        public TriggerRTPCValues GetTrigger(Voice voice) { _triggers.TryGetValue(voice, out TriggerRTPCValues t); return t; }
        public void SetTrigger(Voice voice, TriggerRTPCValues trigger) { _triggers[voice] = trigger; }

        public void AddVoice(Voice voice, ref List<MModulationItem> mods, ref List<MValue> values)
        {
            RemoveVoice(voice);
            _mods[voice] = mods;
            _values[voice] = values;
            foreach (MValue v in values)
            {
                if (!_voices.TryGetValue(v, out List<Voice> l)) _voices[v] = l = new List<Voice>();
                l.Add(voice);
            }
        }

        /// <summary>
        /// The list is shared between voices and may be iterated by the caller, so a copy without
        /// the item replaces it.
        /// </summary>
        public void RemoveVoiceMod(Voice voice, MModulationItem item)
        {
            if (!_mods.TryGetValue(voice, out List<MModulationItem> l) || l == null) return;
            l = new List<MModulationItem>(l);
            l.Remove(item);
            _mods[voice] = l;
        }

        public void RemoveVoice(Voice voice)
        {
            if (_values.TryGetValue(voice, out List<MValue> vals))
                foreach (MValue v in vals)
                    if (_voices.TryGetValue(v, out List<Voice> l)) l.Remove(voice);
            _values.Remove(voice);
            _mods.Remove(voice);
            _triggers.Remove(voice);
        }

        public void RemoveValue(MValue value)
        {
            if (!_voices.TryGetValue(value, out List<Voice> l)) return;
            foreach (Voice voice in l)
                if (_values.TryGetValue(voice, out List<MValue> vals)) vals.Remove(value);
            _voices.Remove(value);
        }
    }
}
