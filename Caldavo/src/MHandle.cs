/*
 * Wraps an Instance so callers can control a playing sound through a handle that may become empty.
 * Every extension method first checks for a null handle or a missing instance and then returns
 * quietly, or returns null, so calls on an empty handle do nothing. The property getters return -1
 * when there is no instance. Play can hand back a different handle than the one it was called on.
 * When it does, the old handle is emptied, so callers must keep and use the returned handle.
 */
using UnityEngine;
using Caldavo.Extended;

namespace Caldavo
{
    public class MHandle
    {
        /// <summary>
        /// The extension methods below read this field directly. A null value means the handle is
        /// empty.
        /// </summary>
        internal Instance _instance;

        public bool HasInstance
        {
            get { return _instance != null; }
        }

        public float TimeStamp
        {
            get
            {
                // -1 stands for "no instance" in both this getter and Age.
                if (_instance == null) return -1;
                return _instance.TimeStamp;
            }
        }

        public float Age
        {
            get
            {
                if(!HasInstance) return -1f;
                return _instance.Age;
            }
        }

        /// <summary>
        /// The instance is bound through the SetInstance extension, the same call Play uses to
        /// detach it from a handle that has been replaced.
        /// </summary>
        public MHandle(Instance inst)
        {
            this.SetInstance(inst);
        }
    }

    public static partial class MHandleExtension
    {
        // Checks if the handle instance is playing right now
        public static bool IsPlaying(this MHandle handle)
        {
            // Any state other than Stopped counts as playing. A null handle or an empty handle
            // gives false.
            return handle != null && handle.HasInstance && handle.GetInstance().State != EntityState.Stopped;
        }

        /// <summary>
        /// Plays the handle's instance
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="fadeTime"></param>
        public static MHandle Play(this MHandle handle, float fadeTime = -1, double scheduledTime = 0)
        {
            if (handle == null || !handle.HasInstance) return null;
            // PlayInternal returns the handle that now owns the playing instance, and that handle
            // need not be this one.
            var result = handle._instance.PlayInternal(fadeTime, scheduledTime);

            // if its a new copy, remove the instance from old handle
            if(handle != result)
                handle.SetInstance(null);
            
            // After a copy the original handle is empty, so later calls on it do nothing.
            return result;
        }

        /// <summary>
        /// Stops the handle instance
        /// </summary>
        /// <param name="handle"></param>
        public static void Stop(this MHandle handle, float fadeTime = -1)
        {
            if (handle == null || !handle.HasInstance) return;
            handle._instance.Stop(fadeTime, false);
        }

        /// <summary>
        /// Pause the instance
        /// </summary>
        /// <param name="handle"></param>
        public static void Pause(this MHandle handle, float fadeTime = -1)
        {
            if (handle == null || !handle.HasInstance) return;
            handle._instance.Pause(fadeTime);
        }

        public static void SetPanning(this MHandle handle, float pan)
        {
            if (handle == null || !handle.HasInstance) return;
            handle._instance.Pan = pan;
        }

        public static void SetInputParameter(this MHandle target, float value)
        {
            if(target == null || !target.HasInstance)
                return;
            target._instance.InputParameter = value;
        }

        public static void SetParameters(this MHandle handle, MInstanceParameters parameters)
        {
            if(handle == null || !handle.HasInstance)
                return;
            // Parameters are applied through MRtpcManager, not by setting the instance's fields
            // one by one.
            MRtpcManager.SetInstanceParameters(handle._instance, parameters);
        }

        public static void SetParent(this MHandle handle, Transform parent)
        {
            if(handle == null || !handle.HasInstance) return;
            handle._instance.Parent = parent;
        }

        public static void SetPosition(this MHandle handle, Vector3 position)
        {
            if(handle == null || !handle.HasInstance) return;
            handle._instance.Position = position;
        }

        public static void SetVolume(this MHandle handle, float volume)
        {
            if (handle == null || !handle.HasInstance) return;
            handle._instance.Volume = volume;
        }

        public static void SetPitch(this MHandle handle, float pitch)
        {
            if (handle == null || !handle.HasInstance) return;
            handle._instance.Pitch = pitch;
        }
    }
}
