using UnityEngine;

/// <summary>
/// A wrapper interface for all things that use the Canvas' SortingLayer and SortingOrder.
/// Specifically it exposes sorting layer id and orderInLayer, as well some other useful attributes.
/// </summary>
internal interface ISortLayerAndOrder
{
    /// <summary>
    /// Mirrors the Canvas sorting layer id and order-in-layer pair.
    /// </summary>
    int SortingLayerId { get; set; }
    int OrderInLayer { get; set; }
    /// <summary>
    /// Lets callers skip objects that no longer exist in the scene.
    /// </summary>
    bool ExistsInScene { get; }
        
    void Update();
}
