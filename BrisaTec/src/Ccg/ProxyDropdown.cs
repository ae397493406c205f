/*
 * Wraps a Unity Dropdown instance, keeping its option list, text processing and navigation in
 * serialized fields. Option texts flow from _Options through ProcessText (localization, then
 * optional uppercase) into the instance. InitializeInstance replaces the instance's options with
 * processed copies, and RefreshText later rewrites them by index. Selection changes travel from
 * the instance's onValueChanged into the proxy's EventClass event, where SetValueChanged keeps a
 * single action supplied by code. RefreshProxyInstance moves the old instance's value-changed
 * event over to the rebuilt instance.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using BrisaTec.Util;

using Debug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Proxy to CommonDropdown prefab.
    /// Offers the ability to configure the dropdown in the inspector.
    /// Supports play mode while editing. (ExecuteInEditMode)
    /// </summary>
    [ExecuteInEditMode]
    public class ProxyDropdown : BrisaTec.Util.ProxyPrefabBase<Dropdown>, IRefreshText
    {
        /// <summary>
        /// Holds the proxy-side value-changed event; InitializeInstance forwards the instance's
        /// event into it, so listeners added here fire on selection changes.
        /// </summary>
        [Serializable]
        public class EventClass
        {
            public Dropdown.DropdownEvent onValueChanged = new Dropdown.DropdownEvent();
        }

        public bool interactable
        {
            get { return Instance.interactable; }
            set { Instance.interactable = value; }
        }

        /// <summary>
        /// Off by default, unlike the button and input field proxies.
        /// </summary>
        [SerializeField]
        bool _CapitalizeText = false;

        public bool CapitalizeText
        {
            get { return _CapitalizeText; }
            set
            {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        [SerializeField]
        bool _LocalizeText = true;

        public bool LocalizeText
        {
            get { return _LocalizeText; }
            set
            {
                _LocalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Source of the option texts, which may be localization keys; the instance holds processed
        /// copies, not these objects.
        /// </summary>
        [SerializeField]
        public List<Dropdown.OptionData> _Options;

        public List<Dropdown.OptionData> Options
        {
            get { return _Options; }
            set
            {
                this._Options = value;
                // RefreshText only rewrites existing entries, so a new list whose length differs
                // from the instance's options is not applied by this setter.
                RefreshText();
            }
        }

        /// <summary>
        /// The selected option index, read and written on the instance.
        /// </summary>
        public int Value
        {
            get { return Instance.value; }

            set
            {
                Instance.value = value;
            }
        }

        [SerializeField]
        public Selectable _NavigationPrevious;

        public Selectable NavigationPrevious
        {
            get { return this._NavigationPrevious; }

            set
            {
                this._NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        [SerializeField]
        public Selectable _NavigationNext;

        public Selectable NavigationNext
        {
            get { return this._NavigationNext; }

            set
            {
                this._NavigationNext = value;
                UpdateNavigation();
            }
        }

        /// <summary>
        /// Tracks the one action added through SetValueChanged so that it can be removed again.
        /// </summary>
        internal UnityAction<int> onValueChangedAction = null;

        [SerializeField]
        private EventClass events = new EventClass();

        public EventClass Events { get { return this.events; } set { this.events = value; } }

        /// <summary>
        /// Rewrites each instance option in place from the source option at the same index, then
        /// refreshes the caption so it shows the processed text of the current selection.
        /// </summary>
        public void RefreshText()
        {
            if (IsInstantiated)
            {
                // A count mismatch skips the whole update: 4 source options against 3 instance
                // options changes nothing.
                if (Debug.Verify(_Options.Count == Instance.options.Count))
                {
                    for (int i = 0; i < _Options.Count; i++)
                    {
                        Dropdown.OptionData source = _Options[i], target = Instance.options[i];
                        target.image = source.image;
                        target.text = ProcessText(source.text);
                    }

                    Instance.RefreshShownValue();
                }
            }
        }

        /// <summary>
        /// Localizes non-empty text when LocalizeText is on, then uppercases it if requested;
        /// InitializeInstance and RefreshText both use it, so they produce the same strings.
        /// </summary>
        private string ProcessText(string rawText)
        {
            string result = (LocalizeText && !string.IsNullOrEmpty(rawText)
                ? Localization.Get(rawText)
                : rawText);

            if (_CapitalizeText)
            {
                result = result.ToUpper();
            }

            return result;
        }

        void UpdateNavigation()
        {
            ProxySelectable.UpdateNavigation<Dropdown>(this, _NavigationNext, _NavigationPrevious);
        }

        private void updateInstanceFromDefaults()
        {
        }

        /// <summary>
        /// Carries the old instance's value-changed event object, with its listeners, over to the
        /// rebuilt instance; if none was captured, the new instance keeps its own event.
        /// </summary>
        public override void RefreshProxyInstance()
        {
            Dropdown.DropdownEvent onValueChanged = null;
            bool wasInstantiated = IsInstantiated;
            if (wasInstantiated)
            {
                onValueChanged = Instance.onValueChanged;
            }

            DestroyInstance();
            CreateProxyInstance();

            if (IsInstantiated && wasInstantiated)
            {
                if (onValueChanged != null) { Instance.onValueChanged = onValueChanged; }
            }
        }

        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);

            if (IsInstantiated)
            {
                // Forwards every value change on the instance into the proxy's own event, where
                // SetValueChanged registers its actions.
                Instance.onValueChanged.AddListener(events.onValueChanged.Invoke);
                // Clearing first keeps the prefab's options from mixing with the serialized ones,
                // which also makes the counts match for RefreshText below.
                Instance.ClearOptions();

                var newOptions = new List<Dropdown.OptionData>();
                foreach (var option in Options)
                {
                    newOptions.Add(new Dropdown.OptionData(ProcessText(option.text), option.image));
                }

                Instance.AddOptions(newOptions);

                updateInstanceFromDefaults();
                RefreshText();
                UpdateNavigation();
            }
        }

        #region Dropdown Wrapper

        /// <summary>
        /// Keeps at most one registered action: setting A and then B leaves only B listening, and
        /// passing null removes the current one.
        /// </summary>
        public void SetValueChanged(UnityAction<int> action)
        {
            if (onValueChangedAction != null)
            {
                events.onValueChanged.RemoveListener(onValueChangedAction);
                onValueChangedAction = null;
            }

            if (action != null)
            {
                onValueChangedAction = action;
                events.onValueChanged.AddListener(onValueChangedAction);
            }
        }

        public static bool VerifySetValueChangedAction(ProxyDropdown dropdown, UnityAction<int> action)
        {
            if (Debug.Verify(dropdown != null))
            {
                dropdown.SetValueChanged(action);
                return true;
            }

            return false;
        }

        public static bool VerifySetInteractable(ProxyDropdown dropdown, bool value)
        {
            if (Debug.Verify(dropdown != null))
            {
                dropdown.Instance.interactable = value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Toggles the proxy's GameObject rather than the Dropdown instance.
        /// </summary>
        public static void VerifySetActive(ProxyDropdown dropdown, bool value)
        {
            if (Debug.Verify(dropdown != null))
            {
                dropdown.gameObject.SetActive(value);
            }
        }

        #endregion //Dropdown Wrapper
    }
}
