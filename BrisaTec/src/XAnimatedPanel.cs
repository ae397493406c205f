/*
 * Drives a Unity Animator through a small integer state. initAnimatorData caches, per controller
 * name, the bool parameter ids, clip names and clip lengths in a dictionary shared by every panel.
 * OnEnable, SetAnimState and GetAnimLength then read that cache by the current controller's name.
 * Until initAnimatorData has run for a controller, those lookups find nothing, so states are not
 * applied and lengths read as 0.
 */
using BrisaTec.Ccg;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Util;

public class XAnimatedPanel : XPanel
{
    private class AnimatorData
    {
        public string Key;
        public int[] Bools;
        public string[] Clips;
        public float[] Lengths;
    }

    /// <summary>
    /// Keyed by controller name, so the first panel to register a controller fixes its arrays for
    /// every panel using it; later calls with other arrays are ignored.
    /// </summary>
    private static Dictionary<string, AnimatorData> animatorLookup = new Dictionary<string, AnimatorData>();

    /// <summary>
    /// Index into Bools, Clips and Lengths of the cached data; the same index selects all three.
    /// </summary>
    protected int state;

    public int State { get { return state; } }

    protected virtual void onAnimSetState()
    {
        // Do nothing
    }

    protected void initAnimatorData(int[] bools, string[] clips)
    {
        Animator animator = GetComponent<Animator>();
        if (XDebug.Verify(animator != null))
        {
            RuntimeAnimatorController c = animator.runtimeAnimatorController;
            if (XDebug.Verify(c != null) && !animatorLookup.ContainsKey(c.name))
            {
                // create new data
                AnimatorData data = new AnimatorData();
                data.Key = c.name;
                data.Bools = bools;
                // The clip count must equal the controller's clip count; a mismatch is only
                // reported and setup carries on.
                XDebug.Verify(clips != null && clips.Length == c.animationClips.Length);
                data.Clips = clips;
                data.Lengths = new float[clips.Length];
                for (int ii = 0; ii < clips.Length; ++ii)
                {
                    // Matches clips by exact name; a clip that is not found leaves its length at
                    // 0.
                    AnimationClip clipInfo = System.Array.Find(c.animationClips, cc => string.Compare(cc.name, clips[ii]) == 0);
                    if (XDebug.Verify(clipInfo != null, "Missing clip [{0}] in animator [{1}].", clips[ii], c.name))
                    {
                        data.Lengths[ii] = clipInfo.length;
                    }
                }
                animatorLookup.Add(data.Key, data);
            }
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Animator animator = GetComponent<Animator>();
        if (animator != null)
        {
            AnimatorData data = getAnimatorData(animator);
            // Out-of-range states are skipped rather than applied, so enabling never indexes past
            // the cached arrays.
            if (data != null && state >= 0 && state < data.Bools.Length && state < data.Clips.Length)
            {
                animator.SetBool(data.Bools[state], true);
                // At least with XLogoLoadIn, if we don't explicitly call play, 
                // it actually comes up with the wrong state. 
                animator.Play(data.Clips[state], 0);
                onAnimSetState();
            }
        }
    }

    AnimatorData getAnimatorData(Animator animator)
    {
        RuntimeAnimatorController controller = animator.runtimeAnimatorController;
        AnimatorData data;
        if (XDebug.Verify(controller != null) && animatorLookup.TryGetValue(controller.name, out data))
        {
            return data;
        }
        return null;
    }

    AnimatorData getAnimatorData()
    {
        Animator animator = GetComponent<Animator>();
        if (XDebug.Verify(animator != null))
        {
            return getAnimatorData(animator);
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when no data is cached or the index is out of range, so callers waiting on this
    /// length wait zero time.
    /// </summary>
    public float GetAnimLength(int state)
    {
        AnimatorData data = getAnimatorData();
        if (data != null)
        {
            if (XDebug.Verify(state >= 0 && state < data.Lengths.Length))
            {
                return data.Lengths[state];
            }
        }

        return 0.0f;
    }

    protected void SetAnimState(int state)
    {
        Animator animator = GetComponent<Animator>();
        if (XDebug.Verify(animator != null))
        {
            // An inactive animator ignores parameter changes, so only the index is stored;
            // OnEnable applies it when the object is next enabled.
            if (animator.isActiveAndEnabled)
            {
                AnimatorData data = getAnimatorData(animator);
                if (data != null)
                {
                    // The old state's bool is cleared before the new one is set, so at most one
                    // state bool stays true.
                    animator.SetBool(data.Bools[this.state], false);
                    this.state = state;
                    animator.SetBool(data.Bools[this.state], true);
                    onAnimSetState();
                }
            }
            else
            {
                this.state = state;
            }
        }
    }
}
