/*
 * Swaps this object's local position, rotation and scale to override values while the effect plays
 * for a player flagged as the back player, and can restore the captured values when it ends. The
 * normal transform is captured at node initialization. ExecuteInEditMode lets the component run in
 * the editor as well.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class BackPlayerTransformOverrideFx : FxNode
    {
        public Vector3 OverridePosition;
        [EulerInspector] public Quaternion OverrideRotation;
        public Vector3 OverrideScale;
        public bool ResetOnEnd;

        private Vector3 NormalPosition = new Vector3();
        private Quaternion NormalRotation = new Quaternion();
        private Vector3 NormalScale = new Vector3();

        protected override bool OnInitializeNode()
        {
            if (!base.OnInitializeNode())
            {
                return false;
            }
            NormalPosition = transform.localPosition;
            NormalRotation = transform.localRotation;
            NormalScale = transform.localScale;
            return true;
        }

        protected override void OnStartFx()
        {
            // Resetting to the captured values first means an override left from an earlier run
            // does not persist when this run is for a front player.
            transform.localPosition = NormalPosition;
            transform.localRotation = NormalRotation;
            transform.localScale = NormalScale;

            // The target entity decides which player is checked; the source is used only when
            // there is no target.
            FxEntity fxEntity = FxRoot.FxParams.Target ?? FxRoot.FxParams.Source;
            if (fxEntity != null)
            {
                Player player = GameController.GetPlayer(fxEntity.PlayerIdx);
                if (player != null)
                {
                    if (player.IsBackPlayer)
                    {
                        transform.localPosition = OverridePosition;
                        transform.localRotation = OverrideRotation;
                        transform.localScale = OverrideScale;
                    }
                }
            }
        }
        

        protected override bool OnStopFx(bool hardStop)
        {
            // Without ResetOnEnd, the override stays applied after the effect stops.
            if (ResetOnEnd)
            {
                transform.localPosition = NormalPosition;
                transform.localRotation = NormalRotation;
                transform.localScale = NormalScale;
            }
            return true;
        }
    }
}
