/*
 * An object that can zoom and unzoom, with checks for whether either is allowed.
 */
using UnityEngine;

public interface IZoomableObject
{
    bool IsZoomed { get; }
    bool CanBeZoomed();
    bool CanBeUnzoomed();
    void Zoom();
    void Unzoom();
}
