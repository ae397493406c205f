/*
 * A zoomable object that a SelectionController can ask whether it is selectable and can tell when
 * it is selected or unselected.
 */
using UnityEngine;
using BrisaTec.Ccg;

public interface ISelectableObject : IZoomableObject
{
    bool IsSelectable(SelectionController controller);
    void OnSelected(SelectionController controller);
    void OnUnselected(SelectionController controller);
}
