/*
 * Drives a button that shows a count: SetClickAction swaps every click listener on the sibling
 * Button for one action, and UpdateCount writes the number into Count, each skipping its work when
 * the component is missing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class HandButton : MonoBehaviour
    {
        public Text Count;
        Button button;

        public void SetClickAction( UnityAction action ) {
            if (XDebug.Verify( (button = GetComponent<Button>()) != null )) {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener( action );
            }
        }

        public void UpdateCount( int count ) {
            if (XDebug.Verify( Count != null )) {
                Count.text = count.ToString();
            }
        }
    }
}
