/*
 * Starts an MPlayable partway into its length. A 2D or a parented 3D instance is triggered,
 * wrapped in a new MHandle, then sought and played. PlaySynced derives that offset from the global
 * MTimer.SyncronizationTime callback, so every caller lands at the same point in a repeating
 * cycle. A null target, or an offset at or beyond the object's length, gives a null handle and
 * nothing is triggered.
 */
using UnityEngine;
using Caldavo;

namespace Caldavo.Extended
{
    public static class MPlayableExtension
    {
        /// <summary>
        /// Play Object from a custom offset
        /// </summary>
        public static MHandle Play2DFrom(this MPlayable target, float seekPosition = 0f, MInstanceParameters parameters = null)
        {
            if (target == null)
                return null;
            // Callers may omit parameters; a fresh MInstanceParameters built from -1 values is
            // used instead.
            if (parameters == null)
                parameters = new MInstanceParameters(-1f, -1d);
            // The offset must lie strictly inside the object: with Length 3, a seekPosition of 3
            // returns null rather than playing.
            if (target.Length > seekPosition)
            {
                MHandle handle = new MHandle(MObjectExtension.Trigger2D(target, parameters));
                // Here the seek is applied before Play, whereas PlayFrom below calls Play first
                // and seeks afterwards.
                MHandleExtension.SeekTo(handle, seekPosition);
                MHandleExtension.Play(handle, -1f, 0d);
                return handle;
            }
            return null;
        }
        /// <summary>
        /// Play Object from a custom offset
        /// </summary>
        public static MHandle PlayFrom(this MPlayable target, Transform parent, float seekPosition = 0f, MInstanceParameters parameters = null)
        {
            if (target == null)
                return null;
            if (parameters == null)
                parameters = new MInstanceParameters(-1f, -1d);
            if (target.Length > seekPosition)
            {
                MHandle handle = new MHandle(MObjectExtension.Trigger(target, parent, parameters));
                MHandleExtension.Play(handle, -1f, 0d);
                MHandleExtension.SeekTo(handle, seekPosition);
                return handle;
            }
            return null;
        }

        /// <summary>
        /// Synchronize Caldavo - Make sure to add a synchronization method first
        /// </summary>
        /// <param name="parent">Parent transform, controls 3D position</param>
        public static MHandle PlaySynced(this MPlayable target, Transform parent, MInstanceParameters parameters)
        {
            if (target == null)
                return null;
            if (parameters == null)
                parameters = new MInstanceParameters(-1f, -1d);
            // With no synchronisation callback registered, the object is still played through
            // MObjectExtension.Play, but from its normal start and not from a synced offset.
            if (MTimer.SyncronizationTime == null)
            {
                if (MConfig.DebugMode)
                    Debug.Log("Can't play " + target.name + " synced! No synchronisation method present!");
                return MObjectExtension.Play(target, parent, parameters);
            }
            // The shared clock is wrapped into the object's length, so a sync time of 25 with
            // Length 10 starts playback at 5.
            float realTime = MTimer.SyncronizationTime() % target.Length;
            if (MConfig.DebugMode)
                Debug.Log(target.name + " playing from seektime: " + realTime);
            return PlayFrom(target, parent, realTime, parameters);
        }
    }
}
