/*
 * Pointer event kinds, with mouse events from zero and drag events numbered after them.
 */
namespace BrisaTec.Ccg
{
    public enum PointerEventType
    {
        // mouse events
        Enter = 0,
        Exit,
        Down,
        Up,
        Click,

        // drag events
        InitializePotentialDrag,
        BeginDrag,
        Drag,
        EndDrag
    }
}
