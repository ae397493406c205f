/*
 * Wraps a UI Slider prefab instance through ProxyPrefabBase and adds navigation links for keyboard
 * or controller focus. Setting either navigation property stores the Selectable and then passes
 * both links to ProxySelectable.UpdateNavigation, next first and previous second, so changing one
 * link re-applies the pair.
 */
using UnityEngine;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    [ExecuteInEditMode]
    public class ProxySlider : ProxyPrefabBase<UnityEngine.UI.Slider>
    {
        #region Serialized Fields

        /// <summary>
        /// Assigning this field directly skips UpdateNavigation; only the property setter
        /// re-applies the links.
        /// </summary>
        [SerializeField]
        public UnityEngine.UI.Selectable _NavigationPrevious = null;

        [SerializeField]
        public UnityEngine.UI.Selectable _NavigationNext = null;

        #endregion

        #region Public Properties

        public UnityEngine.UI.Selectable NavigationPrevious
        {
            get
            {
                return _NavigationPrevious;
            }
            set
            {
                _NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        public UnityEngine.UI.Selectable NavigationNext
        {
            get
            {
                return _NavigationNext;
            }
            set
            {
                _NavigationNext = value;
                UpdateNavigation();
            }
        }

        #endregion

        #region Private Methods

        private void UpdateNavigation()
        {
            ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }

        #endregion
    }
}
