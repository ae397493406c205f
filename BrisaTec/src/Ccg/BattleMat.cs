/*
 * Plays a click effect at the world point under the pointer whenever the mat is pressed, but only
 * if an effect prefab is assigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
public class BattleMat : MonoBehaviour, IPointerDownHandler
{
    public FxRoot ClickFxPrefab;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (ClickFxPrefab != null)
        {
            // The position is the world point hit by the raycast that delivered this press.
            FxEntity origin = new FxEntity(0, eventData.pointerCurrentRaycast.worldPosition, Vector3.zero, Vector3.one);
            FxRoot.PlayFromPrefab(ClickFxPrefab, new FxParams(origin));
        }
    }
}
}
