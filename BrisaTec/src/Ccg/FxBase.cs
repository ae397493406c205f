/*
 * Base for every effect node: Status moves from Uninitialized through Initializing and
 * Initialized, optionally PendingStart, then Started, Stopping and Stopped, with Excluded and
 * Error as side states. Initialize checks activation constraints, finds the FxRoot above the
 * object, stores the effect parameters on it and calls the subclass OnInitialize. StartFx runs
 * OnStartFx at once or after BeginTime seconds, then schedules a soft stop after Duration unless
 * the node is infinite. StopFx calls OnStopFx, which may return false to keep the node in Stopping
 * until it finishes on its own.
 */
using System;
using System.Collections;
using BrisaTec.Util;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public abstract class FxBase : MonoBehaviour
    {
        [UnityEngine.TooltipAttribute("Constraints that govern whether this FX node will be activated.")]
        public ActivationConstraintsType ActivationConstraints = null;
        
		public static bool DebugFx = false;

        /// <summary>
        /// Each non-empty array narrows activation; a null or empty array puts no limit on it.
        /// </summary>
        [System.Serializable]
        public class ActivationConstraintsType
        {
            [UnityEngine.TooltipAttribute("Only activate this FX node if the target entity type is in this list.")]
            public ActionTarget.Type[] TargetEntityTypeConstraints = null;

            [UnityEngine.TooltipAttribute("Only activate this FX node if the source lane constraint is in this list.")]
            public FxLaneConstraintType[] SourceLaneConstraints = null;

            [UnityEngine.TooltipAttribute("Only activate this FX node if the target lane constraint is in this list.")]
            public FxLaneConstraintType[] TargetLaneConstraints = null;
        }

        public enum StatusT
        {
            Uninitialized,
            Initializing,
            Initialized,
            PendingStart,
            Started,
            Stopping,
            Stopped,
            Excluded,
            Error
        }

        public FxRoot FxRoot { get; private set; }
        public StatusT Status
        {
            get
            {
                return initializeStatus;
            }
            set
            {
                if (initializeStatus != value)
                {
                    DebugLog("State set to " + value.ToString());
                }
                initializeStatus = value;
            }
        }

        /// <summary>
        /// Stopping counts as running, so a node still winding down is treated as active.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return Status == StatusT.Started || Status == StatusT.Stopping;
            }
        }

        public bool IsPendingStart
        {
            get
            {
                return Status == StatusT.PendingStart;
            }
        }

        public bool IsInfinite { get; protected set; }
        public float BeginTime { get; protected set; }
        public float EndTime { get; protected set; }
        /// <summary>
        /// Duration is derived, e.g. BeginTime 0.5 and EndTime 2 give 1.5 seconds.
        /// </summary>
        public float Duration { get { return EndTime - BeginTime; } }

        /// <summary>
        /// Overrides call this base first so FxRoot is set; they may set Status to Excluded to opt
        /// out while still returning true.
        /// </summary>
        protected virtual bool OnInitialize(FxRoot inFxRoot)
        { 
            FxRoot = inFxRoot;
            return true;
        }

        public bool Initialize(FxParams inParams)
        {
            // Failing constraints or an inactive or disabled component excludes the node on every
            // call, even when it is already initialized.
            if (!checkActivationConstraints(inParams) || !this.isActiveAndEnabled)
            {
                Status = StatusT.Excluded;
                return false;
            }

            switch (Status)
            {
                case StatusT.Initialized:
                    return true;
                // An excluded node is initialized from scratch once its constraints and enabled
                // state allow it.
                case StatusT.Excluded:
                    Status = StatusT.Uninitialized;
                    goto default;
                case StatusT.Error:
                    return false;
                // Status Initializing here means this node's initialization reached itself again
                // through nested calls.
                case StatusT.Initializing:
                    XDebug.LogWarning("Reference cycle detected while initializing fx " + gameObject.HierarchyPath());
                    return false;
                default:
                    // A node still running or waiting to start is hard-stopped before its state is
                    // rebuilt; Stopped nodes also land here and are re-initialized.
                    if (IsRunning || IsPendingStart)
                    {
                        StopFx(true);
                    }
                    Status = StatusT.Initializing;
                    FxRoot fxRoot = gameObject.GetComponentInParent<FxRoot>();
                    if (fxRoot == null)
                    {
                        XDebug.LogWarning("Failed to find fxRoot in " + gameObject.HierarchyPath());
                        return false;
                    }
                    // The parameters are written onto the shared FxRoot, so nodes under that root
                    // read the ones from the latest Initialize call.
                    fxRoot.FxParams = inParams;
                    if (!OnInitialize(fxRoot))
                    {
                        XDebug.LogWarning("Error initializing fx " + gameObject.HierarchyPath());
                        Status = StatusT.Error;
                        return false;
                    }
                    // OnInitialize may leave Excluded, which counts as success; any other change
                    // of status is treated as an error.
                    if (Status == StatusT.Initializing)
                    {
                        Status = StatusT.Initialized;
                    }
                    else if (Status != StatusT.Excluded)
                    {
                        XDebug.LogWarning(
                            string.Format(
                                "Error initializing fx {0}. Unexpected status: {1}",
                                gameObject.HierarchyPath(),
                                Status
                            )
                        );
                        Status = StatusT.Error;
                        return false;
                    }
                    return true;
            }
        }

        public bool StartFx(FxParams fxParams)
        {
            if (Initialize(fxParams))
            {
                StartFx();
                return true;
            }
            else
            {
                return false;
            }
        }

        public void StartFx()
        {
            if (Status == StatusT.Excluded)
            {
                return;
            }
            if (Status != StatusT.Initialized)
            {
                FxRoot fxRoot = gameObject.GetComponentInParent<FxRoot>();
                if (fxRoot == null)
                {
                    XDebug.LogWarning("Failed to find fxRoot in " + gameObject.HierarchyPath());
                    return;
                }
                // A node not yet initialized, or already stopped, is initialized again with the
                // parameters last stored on its FxRoot.
                if (!Initialize(fxRoot.FxParams))
                {
                    return;
                }
            }
            // A zero begin time starts the node synchronously; otherwise it waits in PendingStart,
            // e.g. BeginTime 0.25 starts it a quarter second later.
            if (BeginTime == 0)
            {
                OnPendingStartComplete();
            }
            else
            {
                Status = StatusT.PendingStart;


                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scheduledStartFxCoroutineEnumerator, doPendingStart());
            }
        }

        Coroutine scheduledStartFxCoroutineEnumerator = null;
        private IEnumerator doPendingStart()
        {
            yield return new WaitForSeconds(BeginTime);
            OnPendingStartComplete();
            scheduledStartFxCoroutineEnumerator = null;
        }

        private void OnPendingStartComplete()
        {
            // Status becomes Started before OnStartFx, so the subclass and any children it starts
            // see this node as running.
            Status = StatusT.Started;
            OnStartFx();
            if (!IsInfinite)
            {
                // A finite node with no positive duration is stopped in the same call right after
                // it starts; infinite nodes are stopped only from outside.
                if (Duration <= 0)
                {
                    StopFx(false);
                }
                else if (Duration > 0)
                {
                    MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref scheduledStopFxCoroutineEnumerator, scheduledStopFxCoroutine());
                }
            }
        }

        private bool checkActivationConstraints(FxParams fxParams)
        {
            if (ActivationConstraints == null)
            {
                // all are allowed by default;
                return true;
            }

            // check the entity type
            ActionTarget.Type[] entityTypeConstraints = ActivationConstraints.TargetEntityTypeConstraints;
            if (entityTypeConstraints != null && entityTypeConstraints.Length > 0)
            {
                // A missing target, entity or IEntity counts as ActionTarget.Type.None, so listing
                // None admits effects with no target.
                ActionTarget.Type targetEntityType = (fxParams.Target?.Entity?.IEntity?.ActionTargetType) ?? ActionTarget.Type.None;
                if (!entityTypeConstraints.Contains(targetEntityType))
                {
                    return false;
                }
            }

            // check the source lane constraint
            FxLaneConstraintType[] sourceLaneConstraints = ActivationConstraints.SourceLaneConstraints;
            if (sourceLaneConstraints != null && sourceLaneConstraints.Length > 0)
            {
                // Unlike the persistent constraints in FxGroup, a source that yields no lane type
                // passes this check.
                FxLaneConstraintType? sourceLaneConstraintTypeMaybe = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Source);
                if (sourceLaneConstraintTypeMaybe != null &&    // ignore constraint for non-lane things
                    !sourceLaneConstraints.Contains((FxLaneConstraintType)sourceLaneConstraintTypeMaybe))
                {
                    return false;
                }
            }


            // check the target lane constraint
            FxLaneConstraintType[] targetLaneConstraints = ActivationConstraints.TargetLaneConstraints;
            if (targetLaneConstraints != null && targetLaneConstraints.Length > 0)
            {
                FxLaneConstraintType? targetLaneConstraintTypeMaybe = FxLaneConstraintTypeFxns.GetLaneConstraintType(fxParams.Target);
                if (targetLaneConstraintTypeMaybe != null &&   // ignore constraint for non-lane things
                    !targetLaneConstraints.Contains((FxLaneConstraintType)targetLaneConstraintTypeMaybe))
                {
                    return false;
                }
            }

            return true;
        }

        Coroutine scheduledStopFxCoroutineEnumerator = null;
        private IEnumerator scheduledStopFxCoroutine()
        {
            // After Duration seconds, the coroutine also yields TempObject.WaitForFixedUpdate
            // before issuing a soft stop.
            yield return new WaitForSeconds(Duration);
            yield return TempObject.WaitForFixedUpdate;
            StopFx(false);
        }

        public void StopFx(bool hardStop = false)
        {
            if (IsRunning)
            {
                // Cancelling the scheduled stop first keeps it from firing again after this stop.
                MonoBehaviourUtil.SafeStopCoroutine(this, ref scheduledStopFxCoroutineEnumerator);
                Status = StatusT.Stopping;
                // A false result leaves Status at Stopping; the subclass then sets Stopped itself
                // once it is done.
                if (!OnStopFx(hardStop))
                {
                    return;
                }
            }
            else if (IsPendingStart)
            {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref scheduledStartFxCoroutineEnumerator);
            }
            // This line is also reached from states such as Initialized, so StopFx on a node that
            // never started still marks it Stopped.
            Status = StatusT.Stopped;
        }

        public void OnDisable()
        {
            // Disabling the component hard-stops it unless ClientController reports that the
            // application has quit.
            if (!ClientController.HasApplicationQuit)
            {
                StopFx(true);
            }
        }

        protected abstract void OnStartFx();
        protected abstract bool OnStopFx(bool hardStop);

        StatusT initializeStatus = StatusT.Uninitialized;

        public void DebugLog(string message)
        {
        }
    }
}
