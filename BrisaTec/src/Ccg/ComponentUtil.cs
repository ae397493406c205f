using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class ComponentUtil
    {
        /// <summary>Sets the component's object active or inactive; a missing component is skipped.</summary>
        public static void SetActiveIfNotNull(this Component component, bool active)
        {
            if (component != null) component.gameObject.SetActive(active);
        }
    }
}
