/*
 * Closes the top band panel of the main menu when this panel is clicked, unless an open modal
 * state consumes the click as an escape first.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class MainMenuBandPanel : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
            {
                if (ModalStates.TryEscape())
                {
                    return;
                }
                
                MainMenu2.Instance.TryPopBandPanel();
            }
        }
    }
}
