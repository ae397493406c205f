/*
 * Like a plain event relay, but it passes itself to listeners. EventHandler is the concrete
 * subclass used for the default instance.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BrisaTec.Ccg;

public class AnimateEventDelegateThis : MonoBehaviour
{
    private class EventHandler : UnityEvent<AnimateEventDelegateThis>
    {
    }

    public UnityEvent<AnimateEventDelegateThis> Event1 = new EventHandler();

    public void OnEvent1()
    {
        if (Event1 != null)
        {
            Event1.Invoke(this);
        }
    }
}
