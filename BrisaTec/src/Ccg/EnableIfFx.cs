/*
 * An FxGroup that excludes itself at initialization depending on whether a TopBar scene singleton
 * exists.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class EnableIfFx : FxGroup
    {
        public bool IsTopBarAvailableConsidered;
        public bool IsTopBarAvailable;

        protected override bool OnInitialize(FxRoot inFxRoot)
        {
            if (!base.OnInitialize(inFxRoot))
            {
                XDebug.LogWarning("Failed to initialize base");
                return false;
            }
            // When IsTopBarAvailableConsidered is false the group is always enabled.
            if (!IsTopBarAvailableConsidered || SceneSingleton<TopBar>.IsInstantiated == IsTopBarAvailable)
            {
                return true;
            }
            // Excluded with a true result: Initialize reports success, but StartFx skips the
            // group. E.g. considered and expected both true with no TopBar gives Excluded.
            Status = StatusT.Excluded;
            return true;
        }
    }
}
