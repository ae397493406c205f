/*
 * Gathers the effect nodes beneath this object and runs them as one node. Initialization walks the
 * child transforms, initializes each FxBase found there and keeps those that succeed, stopping the
 * descent at any object holding another group. The group spans from the earliest child begin to
 * the latest child end, and it is infinite if any child is. Starting starts the kept children, and
 * stopping stops them all, waiting in a coroutine for soft-stopped ones. PersistentConstraints are
 * rechecked every frame to stop or restart a nested group.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Collections;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [DisallowMultipleComponent]
    public class FxGroup : FxBase
    {
        [UnityEngine.TooltipAttribute("Constraints that govern whether this FX node will continue to play.")]
        public ActivationConstraintsType PersistentConstraints = null;

        protected override bool OnInitialize(FxRoot inFxRoot)
        {
            if (!base.OnInitialize(inFxRoot))
            {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }
            initializeFxChildren();
            IsInfinite = false;
            // The extremes seed the min and max below, e.g. children spanning 0.5 to 2 and 1 to 3
            // give BeginTime 0.5 and EndTime 3; no children give 0 and 0.
            BeginTime = fxChildren.Count == 0 ? 0 : float.MaxValue;
            EndTime = fxChildren.Count == 0 ? 0 : float.MinValue;
            foreach (var fxChild in fxChildren)
            {
                IsInfinite = IsInfinite || fxChild.IsInfinite;
                BeginTime = Mathf.Min(BeginTime, fxChild.BeginTime);
                EndTime = Mathf.Max(EndTime, fxChild.EndTime);
            }
            // These seed checks matter only when a child itself reports an extreme time, since any
            // other child time replaces the seed.
            if (BeginTime == float.MaxValue)
            {
                BeginTime = 0;
            }
            if (EndTime == float.MinValue)
            {
                EndTime = 0;
            }
            return true;
        }

        private void initializeFxChildren()
        {
            // Clearing first lets a repeated initialization rebuild the list instead of appending
            // duplicates.
            fxChildren.Clear();
            List<Transform> workingTransformList = new List<Transform>();
            for (int i = 0; i < transform.childCount; ++i)
            {
                workingTransformList.Add(transform.GetChild(i));
            }

            List<FxBase> workingFxBaseList = new List<FxBase>();

            // The list is used as a stack, so the walk is depth-first and visits siblings from
            // last to first, which sets the order in which children start.
            while (workingTransformList.Count > 0)
            {
                Transform transform = workingTransformList[workingTransformList.Count - 1];
                workingTransformList.RemoveAt(workingTransformList.Count - 1);
                workingFxBaseList.Clear();
                transform.GetComponents<FxBase>(workingFxBaseList);
                bool containsGroup = false;
                foreach (var fxBase in workingFxBaseList)
                {
                    // Each child is initialized here as part of the group's own initialization;
                    // children whose Initialize returns false, such as those failing activation
                    // constraints, are left out.
                    if (fxBase.Initialize(FxRoot.FxParams))
                    {
                        fxChildren.Add(fxBase);
                    }
                    containsGroup = containsGroup || fxBase is FxGroup;
                }
                // only continue into descendants if we don't contain an fx group
                if (!containsGroup)
                {
                    // A nested group collects its own descendants in its own Initialize, so this
                    // keeps each node owned by a single group.
                    for (int i = 0; i < transform.childCount; ++i)
                    {
                        workingTransformList.Add(transform.GetChild(i));
                    }
                }
            }
        }

        /// <summary>
        /// Unlike activation constraints, a source or target that yields no lane type fails a
        /// non-empty lane list here.
        /// </summary>
        bool checkPersistentConstraints()
        {
            if (PersistentConstraints == null)
            {
                // all are allowed by default;
                return true;
            }

            var fxParams = FxRoot.FxParams;

            // check the entity type
            ActionTarget.Type[] entityTypeConstraints = PersistentConstraints.TargetEntityTypeConstraints;
            if (entityTypeConstraints != null && entityTypeConstraints.Length > 0)
            {
                ActionTarget.Type targetEntityType = (fxParams.Target?.Entity?.IEntity?.ActionTargetType) ?? ActionTarget.Type.None;
                if (!entityTypeConstraints.Contains(targetEntityType))
                {
                    return false;
                }
            }

            // check the source lane constraint
            FxLaneConstraintType[] sourceLaneConstraints = PersistentConstraints.SourceLaneConstraints;
            if (sourceLaneConstraints != null && sourceLaneConstraints.Length > 0)
            {
                FxLaneConstraintType? sourceLaneConstraintTypeMaybe = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Source);
                if (sourceLaneConstraintTypeMaybe == null ||
                    !sourceLaneConstraints.Contains((FxLaneConstraintType)sourceLaneConstraintTypeMaybe))
                {
                    return false;
                }
            }


            // check the target lane constraint
            FxLaneConstraintType[] targetLaneConstraints = PersistentConstraints.TargetLaneConstraints;
            if (targetLaneConstraints != null && targetLaneConstraints.Length > 0)
            {
                FxLaneConstraintType? targetLaneConstraintTypeMaybe = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Target);
                if (targetLaneConstraintTypeMaybe == null ||
                    !targetLaneConstraints.Contains((FxLaneConstraintType)targetLaneConstraintTypeMaybe))
                {
                    return false;
                }
            }

            return true;
        }

        readonly List<FxBase> fxChildren = new List<FxBase>();

        protected override void OnStartFx()
        {
            if (checkPersistentConstraints())
            {
                foreach (var fxBase in fxChildren)
                {
                    // Children that are Excluded, pending or still running are not started again.
                    if (fxBase.Status == StatusT.Initialized || fxBase.Status == StatusT.Stopped)
                    {
                        fxBase.StartFx();
                    }
                }
            }
        }
    
        private void Update()
        {
            // Only groups with an FxRoot that are in Started, Stopping or Stopped are re-evaluated
            // each frame.
            if (FxRoot != null && (Status == StatusT.Started || Status == StatusT.Stopping || Status == StatusT.Stopped))
            {
                // The controlling node is an FxBase on the parent object; a group whose parent has
                // none is never re-evaluated.
                var animate = gameObject?.transform?.parent?.gameObject?.GetComponent<FxBase>() ?? null;
                if (animate != null)
                {
                    bool keepScaling = checkPersistentConstraints();
                    // Passing constraints restart a stopped group while its parent is Started, and
                    // failing ones soft-stop a started group.
                    if (keepScaling && animate.Status == StatusT.Started)
                    {
                        if (Status == StatusT.Initialized || Status == StatusT.Stopped)
                        {
                            StartFx();
                        }
                    }
                    if (!keepScaling)
                    {
                        if ((Status == StatusT.Started || Status == StatusT.PendingStart))
                        {
                            StopFx(false);
                        }
                    }
                }
            }
        }
        IEnumerator onSoftStopFxCoroutineEnumerator = null;

        protected override bool OnStopFx(bool hardStop)
        {
            // A soft stop already in progress absorbs further soft stops by returning false; a
            // hard stop cancels it and stops the children again.
            if (onSoftStopFxCoroutineEnumerator != null)
            {
                if (hardStop == false)
                {
                    return false;
                }
                StopCoroutine(onSoftStopFxCoroutineEnumerator);
                onSoftStopFxCoroutineEnumerator = null;
            }
            Status = StatusT.Stopping;
            bool allChildrenStopped = true;
            foreach (var fxChild in fxChildren)
            {
                // Each child gets the same hard or soft stop; any child still not Stopped
                // afterwards leaves the group in Stopping.
                fxChild.StopFx(hardStop);
                if (fxChild.Status != StatusT.Stopped)
                {
                    XDebug.Verify(!hardStop, "FxGroup.OnStopFx {0} did not hard stop", fxChild.GetType());
                    allChildrenStopped = false;
                }
            }
            if (!allChildrenStopped)
            {
                onSoftStopFxCoroutineEnumerator = onSoftStopFxCoroutine();
                StartCoroutine(onSoftStopFxCoroutineEnumerator);
                // Returning false keeps FxBase.StopFx from setting Stopped; OnStopped sets it once
                // the coroutine finds every child idle.
                return false;
            }
            OnStopped();
            return true;
        }

        protected virtual void OnStopped()
        {
            // Clearing the handle lets the next soft stop start a fresh wait.
            onSoftStopFxCoroutineEnumerator = null;
            Status = StatusT.Stopped;
        }
        private IEnumerator onSoftStopFxCoroutine()
        {
            // Children are awaited in list order, and one that restarts after being checked is not
            // waited on again.
            foreach (var fxChild in fxChildren)
            {
                while (fxChild.IsRunning)
                {
                    yield return 0;
                }
            }
            OnStopped();
        }
    }
}
