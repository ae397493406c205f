/*
 * Starts and stops MObjects. Each overload that takes loose arguments builds an
 * MInstanceParameters and forwards it to an overload that triggers an instance and starts it.
 * These return the resulting handle, or null when the object is null or triggering gives nothing.
 * Sounds can be played in 2D with panning, attached to a Transform, at a world position, or flat.
 * The flat mode positions the instance through MFlatPanning and calls PlayInternal directly. Stop
 * picks active instances by mode, and ContainsQuadAmbience searches nested playables.
 */
using UnityEngine;
using static Caldavo.MUtil;

namespace Caldavo
{
    public static partial class MObjectExtension
    {
        public static MHandle Play2D(this MObject obj, float panning = 0 , float inputParameter=-1, float volume = 1, float delayTime = 0)
        {
            if(obj == null) return null;
            // Only volume, delay and pan come from the arguments. The constructor supplies the
            // other defaults, such as pitch 1 and the filter cutoffs.
            var parameters = new MInstanceParameters(inputParameter){Volume=volume , Delay=delayTime, Pan=panning};
            return obj.Play2D(parameters);
        }


        public static MHandle Play2D (this MObject obj, MInstanceParameters parameters)
        {
            if(obj == null) return null;
            var inst = obj.Trigger2D(parameters);
            return inst!=null ? inst.Play(-1, -1) : null;
        }

        public static MHandle PlayFlat(this MObject obj, Transform parent, float volume = 1f, float inputParameter = -1)
        {
            if(obj == null) return null;
            var parameters = new MInstanceParameters(inputParameter) { Volume = volume};
            return PlayFlat(obj, parent, parameters);
        }

        public static MHandle PlayFlat(this MObject obj, Transform parent, MInstanceParameters parameters )
        {
            if(obj == null) return null;
            // The flat position must be set before PlayInternal starts playback.
            var inst = obj.Trigger(parent, parameters);
            if (inst == null) return null;
            MFlatPanning.SetFlatPosition(inst, parent);
            inst.PlayInternal(-1, -1);
                    
            // Returns the instance's own Handle property, not a value from PlayInternal.
            return inst.Handle;
        }

        public static MHandle Play(this MObject obj, Transform parent, float inputParameter, float volume = 1, float delayTime = 0)
        {
            if(obj == null) return null;
            var parameters = new MInstanceParameters(inputParameter){Volume=volume, Delay = delayTime};
            return obj.Play(parent, parameters);
        }

        public static MHandle Play(this MObject obj, Transform parent, MInstanceParameters parameters = null)
        {
            if(obj == null) return null;
            // The parameters may be null here; they are passed to Trigger unchanged.
            var inst = obj.Trigger(parent, parameters);
            return inst!=null ? inst.Play(-1, -1) : null;
        }

        public static MHandle Play(this MObject obj, Vector3 position, float inputParameter = -1, float volume = 1, float delayTime = 0)
        {
            if(obj == null) return null;
            var parameters = new MInstanceParameters(inputParameter){Volume=volume,Delay=delayTime};
            return obj.Play(position, parameters);
        }

        public static MHandle Play(this MObject obj, Vector3 position, MInstanceParameters parameters)
        {
            if(obj == null) return null;
            var inst = obj.Trigger(position, parameters);
            return inst!=null ? inst.Play(-1, -1) : null;
        }

        public static bool Stop(this MObject input, StopMode stopMode = StopMode.all, float fadeTime = -1, EasingCurve fadeOutCurve = EasingCurve.linear)
        {
            if(input==null) return false;
            var instances = input.activeInstances;
            // No active instances counts as success, so the result is true even though nothing was
            // stopped.
            if (instances == null || instances.Count <= 0) return true;

            switch (stopMode)
            {
                case StopMode.all:
                    for (var i = 0; i < instances.Count; i++)
                        if (instances[i] != null) instances[i].Stop(fadeTime, false, fadeOutCurve);
                    return true;

                // The oldest instance is the one with the largest Age. With ages 1.2, 3.5 and 0.4,
                // it stops the 3.5 one. The comparison is strict, so on a tie the first one found
                // wins.
                case StopMode.oldest:
                    Instance oldest = null;
                    for (var i = 0; i < instances.Count; i++)
                        if (oldest == null)
                        {
                            if (instances[i] != null)
                                oldest = instances[i];
                        }
                        else if (instances[i] != null && oldest.Age < instances[i].Age)
                            oldest = instances[i];

                    if (oldest != null)
                    {
                        oldest.Stop(fadeTime, false, fadeOutCurve);
                        return true;
                    }
                    // Reached only when every entry is null; the method then falls through and
                    // returns false.
                    break;

                // The youngest instance is the one with the smallest Age. With the same ages it
                // picks 0.4.
                case StopMode.youngest:
                    Instance youngest = null;
                    for (int i = 0; i < instances.Count; i++)
                        if (youngest == null)
                        {
                            if (instances[i] != null)
                                youngest = instances[i];
                        }
                        else if (instances[i] != null && youngest.Age > instances[i].Age)
                            youngest = instances[i];

                    if (youngest != null)
                    {
                        youngest.Stop(fadeTime, false, fadeOutCurve);
                        return true;
                    }
                    break;
            }
            // Returns false only for the oldest or youngest mode when no non-null instance was
            // found, or for a stop mode that none of the cases handles.
            return false;
        }


        public static bool ContainsQuadAmbience(this MObject obj)
        {
            if(obj is MQuadAmbience) return true;
            if(obj is MPlayable)
            {
                foreach(MPlayableItem innerItem in (obj as MPlayable).PItems)
                {
                    // If the cast gives null, the recursive call returns false rather than
                    // throwing, because a null object matches neither type test.
                    if(innerItem.Type == MPlayableType.MObject && (innerItem.Content as MObject).ContainsQuadAmbience())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
