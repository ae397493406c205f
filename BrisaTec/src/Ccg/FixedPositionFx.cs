/*
 * Keeps this object placed at a resolved FxPosition, the effect target by default, at start and in
 * every LateUpdate while the node runs. When the node's end time point is infinite, it also
 * gathers its FxBase children at initialization. A soft stop then stays in Stopping until each of
 * those children has finished, using a coroutine tracked in onStopFxCoroutineEnumerator.
 */
using UnityEngine;
using BrisaTec.Util;
using System.Collections.Generic;
using System.Collections;

namespace BrisaTec.Ccg
{
    public class FixedPositionFx : FxNode
    {
        public FxPosition Position = new FxPosition(FxPosition.Type.FxTarget);

        private readonly List<FxBase> fxChildren = new List<FxBase>();

        protected override bool OnInitialize(FxRoot inFxRoot)
        {
            if (!base.OnInitialize(inFxRoot))
            {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }
            if (EndTimePoint.TimePointType == EndTimePointT.Type.Infinite)
            {
                gameObject.GetComponentsInChildrenOnly(true, fxChildren);
            }
            return true;
        }

        protected override void OnStartFx()
        {
            updatePosition();
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if (EndTimePoint.TimePointType != EndTimePointT.Type.Infinite)
            {
                return true;
            }
            // A hard stop cancels any pending wait and lets the base mark the node Stopped at
            // once.
            if (hardStop)
            {
                if (onStopFxCoroutineEnumerator != null)
                {
                    StopCoroutine(onStopFxCoroutineEnumerator);
                    onStopFxCoroutineEnumerator = null;
                }
                return true;
            }
            else if (IsRunning && onStopFxCoroutineEnumerator == null)
            {
                Status = StatusT.Stopping;
                onStopFxCoroutineEnumerator = onStopFxCoroutine();
                StartCoroutine(onStopFxCoroutineEnumerator);
            }
            // Returning false while Stopping keeps the base StopFx from setting Stopped, because
            // the coroutine sets it later; a second soft stop while the coroutine runs starts no
            // second one.
            return Status != StatusT.Stopping;
        }

        private IEnumerator onStopFxCoroutineEnumerator = null;
        private IEnumerator onStopFxCoroutine()
        {
            foreach (var fxChild in fxChildren)
            {
                // A child that is only Initialized is waited on too, not just a running one.
                while (fxChild.Status == StatusT.Initialized || fxChild.IsRunning)
                {
                    yield return 0;
                }
            }
            Status = StatusT.Stopped;
            onStopFxCoroutineEnumerator = null;
        }

        public void LateUpdate()
        {
            // LateUpdate runs after the frame's Update calls, so the position is reapplied after
            // other per-frame movement.
            if (IsRunning)
            {
                updatePosition();
            }
        }

        private void updatePosition()
        {
            Position.ResolveToTransform(FxRoot, transform);
        }
    }
}
