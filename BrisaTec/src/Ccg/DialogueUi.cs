/*
 * Holds a dialogue prompt, a portrait and three response buttons with their texts; Hide
 * deactivates the whole object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DialogueUi : MonoBehaviour
    {
        public Image portrait;
        public Button[] responseButtons = new Button[3];
        public Text[] responseText = new Text[3];
        public Text prompt;

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
