/*
 * A slug exposes its GameObject and Transform, selected and invalid flags, one of four visual
 * states, and a click handler.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public interface ISlug
{
    GameObject GameObject { get; }
    Transform Transform { get; }
    bool Selected { get; set; }
    bool Invalid { get; set; }
    SlugState State { get; set; }
    void OnPointerClick(PointerEventData eventData);
}

public enum SlugState
{
    Disabled = 0,
    Normal = 1,
    Highlighted = 2,
    Selected = 3,
}
