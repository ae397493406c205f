/*
 * Deriving IEventSystemHandler lets Unity's ExecuteEvents deliver settings changes to it.
 */
using UnityEngine.EventSystems;

public interface ISettingsChangeHandler: IEventSystemHandler
{
    void OnSettingsChange();
}
