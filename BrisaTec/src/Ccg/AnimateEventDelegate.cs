/*
 * Gives an animation a method to call that invokes Event1, if one is assigned.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg;

public class AnimateEventDelegate : MonoBehaviour
{
    public UnityEvent Event1;

    public void OnEvent1()
    {
        if (Event1 != null)
        {
            Event1.Invoke();
        }
    }
}
