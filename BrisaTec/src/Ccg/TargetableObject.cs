/*
 * Registers each live instance in a shared static list and relays pointer enter, exit and click on
 * this object to the TargetingController singleton, doing nothing while that controller does not
 * exist. The controller's verdict comes back through ApplyTargetState, which stores it and passes
 * it on to whatever handler is attached to SetTargetState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Marks an entity's object as a target for the TargetingController: forwards pointer enter, exit
    /// and click to it and receives the target state through SetTargetState.
    /// </summary>
    public class TargetableObject : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Untargetable is an alias of None, so the two compare equal and a state set as
        /// Untargetable reads back as None.
        /// </summary>
        public enum TargetStateT { None, Targetable, Targeted, Untargetable = None }

        public static readonly List<TargetableObject> All = new List<TargetableObject>();

        public Canvas modalSelectionCanvas;

        public Action<TargetStateT> SetTargetState;

        public Entity Entity { get; private set; }

        public TargetStateT TargetState { get; private set; }

        public void Awake()
        {
            // The Contains check keeps an instance from being listed twice, and OnDestroy takes it
            // out again, so destroyed instances leave the list.
            if (!All.Contains(this)) All.Add(this);
        }

        public void OnDestroy()
        {
            All.Remove(this);
        }

        public void Init(Entity entity)
        {
            Entity = entity;
        }

        public void ApplyTargetState(TargetStateT targetState)
        {
            TargetState = targetState;
            // The state is stored before the callback runs, so a handler that reads TargetState
            // sees the new value; with no handler attached, only the property changes.
            SetTargetState?.Invoke(targetState);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (TargetingController.IsInstantiated) TargetingController.Instance.OnPointerEnter(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (TargetingController.IsInstantiated) TargetingController.Instance.OnPointerExit(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (TargetingController.IsInstantiated) TargetingController.Instance.OnPointerClick(this);
        }
    }
}
