/*
 * Plays a Caldavo sound as an effect node. Initialization takes the node's duration from the
 * sound's length when the sound is an MPlayable. Start plays it attached to this transform, or in
 * 2D when Play2D is set, and stop halts the kept handle.
 */
using Caldavo;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CaldavoAudioFx : FxNode
    {
        [Space(10f)]
        [Header("Caldavo Audio Object")]
        public MObject Sound;
        public bool Play2D;
        private MHandle _handle;

        protected override bool OnInitializeNode()
        {
            if ((Sound != null) && (Sound is MPlayable))
            {
                IntrinsicDuration = (Sound as MPlayable).Length;
            }

            return true;
        }

        protected override void OnStartFx()
        {
            _handle = !Play2D ? Sound?.Play(transform) : Sound?.Play2D();
        }

        protected override bool OnStopFx(bool hardStop)
        {
            if (MManager.Instance != null)
            {
                // Hard stops pass 0 and other stops pass -1. The call is skipped when
                // MManager.Instance is null, but the handle is cleared either way.
                _handle?.Stop(hardStop ? 0.0f : -1.0f);
            }

            _handle = null;
            return true;
        }
    }
}
