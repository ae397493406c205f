using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Serial links the first and second targets of a card.
    /// </summary>
    public enum TargetingMode
    {
        None = 0,
        Single = 1,  // only one item can be selected at a time. further selections will untarget the original target 
        DragSingle = 2,   // an addition to Single (grab index 0 vs index 1)
        Toggle = 3,  // not yet implemented
        Serial = 4,   // Used for playing cards that have target relationships between first and second targets
        SingleTarget = Single,
        Mult = Toggle,
        Multitarget = Toggle,
    }
}
