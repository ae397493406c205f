using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// IPosition over an editor card's world position.
    /// </summary>
    public class EditorCardPosition : IPosition
    {
        public EditorCardPosition(BaseEditorCard card) { Transform = card.transform; }
        public Transform Transform { get; private set; }
        public Vector3 Position { get { return Transform.position; } set { Transform.position = value; } }
    }
}
