using UnityEngine;

/// <summary>
/// IPosition over a transform's world position.
/// </summary>
public class TransformPosition : IPosition
{
    public TransformPosition(Transform transform) { Transform = transform; }
    public Transform Transform { get; private set; }
    public Vector3 Position { get { return Transform.position; } set { Transform.position = value; } }
}
