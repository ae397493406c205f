using UnityEngine;

/// <summary>
/// wrapper for position
/// </summary>
public interface IPosition
{
    /// <summary>
    /// Setting Position moves the object; Transform is exposed read-only so callers cannot swap it
    /// out.
    /// </summary>
    Vector3 Position { get; set; }
    Transform Transform { get; }
}
