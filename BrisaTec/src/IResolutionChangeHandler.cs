/*
 * Deriving IEventSystemHandler lets Unity's ExecuteEvents deliver resolution changes to it.
 */
using UnityEngine.EventSystems;

public interface IResolutionChangeHandler: IEventSystemHandler
{
    void OnResolutionChange();
}
