/*
 * When a trigger collider carrying an MReverbTrigger is entered, hands that trigger's preset to
 * the listener's head reverb; a null preset turns the reverb off.
 */
using UnityEngine;
namespace Caldavo {
    public class MReverbOnCollision : MonoBehaviour {
        void OnTriggerEnter(Collider col) {
            MReverbTrigger trigger = col.gameObject.GetComponent<MReverbTrigger>();
            if(trigger == null) {
                return;
            }
            if (MConfig.VerboseLogging) {
                Debug.Log("Verb Trigger Enter " + trigger);
            }
            MManager.Listener.Reverb.SetReverb(trigger.Preset);
        }
    }
}
