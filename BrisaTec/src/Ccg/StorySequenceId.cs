/*
 * Names a story sequence by its mission GUID and its trigger event.
 */
using System;

namespace BrisaTec.Ccg {
[Serializable]
public struct StorySequenceId {    
    public GUID Mission;
    public StoryTriggerEvent Trigger;
}
}
