/*
 * Snaps TargetLerpToggle to Value whenever Value changes. It falls back to a LerpToggle on the
 * same object when enabled.
 */
using UnityEngine;

namespace BrisaTec.Ccg;

public class AnimateLerpToggle : MonoBehaviour
{
    public float Value;

    public LerpToggleBase TargetLerpToggle;

    /// <summary>
    /// NaN never equals anything, so the first Update always snaps.
    /// </summary>
    private float lastValue = float.NaN;

    protected virtual void OnEnable()
    {
        if (TargetLerpToggle == null)
        {
            TargetLerpToggle = GetComponent<LerpToggle>();
        }
    }

    public void Update()
    {
        if (lastValue != Value)
        {
            if (TargetLerpToggle != null)
            {
                TargetLerpToggle.SnapTo(Value);
            }
            lastValue = Value;
        }
    }
}
