/*
 * Holds the values preset when an instance starts: volume, pitch, pan, input parameter, velocity,
 * distance, filter cutoffs and delay. It also carries the IsDirty flag from MValue. Set copies
 * another object's values or resets to the defaults, and reports whether anything was written.
 * Equals compares every field and also the dirty flag.
 */
namespace Caldavo
{
    /// <summary>
    /// These are the parameters that can be preset when playing a Caldavo object.
    /// </summary>
    public class MInstanceParameters : MValue
    {

        #region Parameters

        public float Volume = 1f;
        public float Pitch = 1f;
        public float Pan = 0f; // -1 left, 1 right
        /// <summary>
        /// The constructor and the null reset both use -1 as the default for InputParameter,
        /// Velocity and Distance.
        /// </summary>
        public float InputParameter = -1f;

        public float Velocity = -1;
        public double Distance = -1;

        public float LpfCutoff = 22000f;
        public float HpfCutoff = 10f;

        public float Delay = 0;

        #endregion
        /// <summary>
        /// Returns true when values were written and marked dirty. Returns false only when the
        /// input already equals this object.
        /// </summary>
        public bool Set(MInstanceParameters input)
        {
            // A null input restores the defaults of a constructor called with no arguments. It
            // always marks the object dirty and returns true, even if those values were already in
            // place.
            if (input == null)
            {
                Volume = 1;
                Pitch = 1;
                Pan = 0f;
                InputParameter = -1;
                Velocity = -1;
                Distance = -1;
                LpfCutoff = 22000;
                HpfCutoff = 10;
                Delay = 0;
                IsDirty = true;
                return IsDirty;
            }
            // Equals also compares IsDirty. So an input with the same values but a different dirty
            // flag still gets copied. For example, a clean object given a dirty copy of itself
            // returns true.
            if (Equals(input)) return false;
            Volume = input.Volume;
            Pitch = input.Pitch;
            Pan = input.Pan;
            InputParameter = input.InputParameter;
            Velocity = input.Velocity;
            Distance = input.Distance;
            LpfCutoff = input.LpfCutoff;
            HpfCutoff = input.HpfCutoff;
            Delay = input.Delay;
            IsDirty = true;
            return IsDirty;
        }

        /// <summary>
        /// A new object starts out dirty.
        /// </summary>
        public MInstanceParameters(float inputParameter = -1, double distance = -1)
        {
            Volume = 1;
            Pitch = 1;
            Pan = 0;
            InputParameter = inputParameter;
            Velocity = -1;
            Distance = distance;
            LpfCutoff = 22000;
            HpfCutoff = 10;
            Delay = 0;
            IsDirty = true;
        }

        public override bool Equals(object obj)
        {
            var m = obj as MInstanceParameters;
            if(m == null) return false;
            // The dirty flag is part of equality, not just the parameter values.
            return IsDirty    == m.IsDirty
                   && Volume  == m.Volume
                   && Pitch   == m.Pitch
                   && Pan     == m.Pan
                   && InputParameter == m.InputParameter
                   && Velocity == m.Velocity
                   && Distance == m.Distance
                   && LpfCutoff == m.LpfCutoff
                   && HpfCutoff == m.HpfCutoff
                   && Delay     == m.Delay;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
