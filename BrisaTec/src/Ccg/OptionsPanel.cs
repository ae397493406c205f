/*
 * Tabbed options window kept as a single static instance. InstantiateAndShow reuses the live
 * instance or clones the prefab in a hidden state, and Start then runs init. init drops tabs whose
 * prefab is missing or whose MainMenuOnly or DevOnly condition fails. It then creates a toggle per
 * remaining tab, localizes its labels, puts the toggles in one ToggleGroup and turns on the first.
 * Selecting a toggle creates its page in OptionContainer on first use and shows it; deselecting
 * hides it. Enabling and disabling the panel set and clear the Options modal state, and disabling
 * raises Closed.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsPanel : XPanel
	{
		/// <summary>
		/// One inspector-configured tab; PanelInstance and Tab are filled at runtime and are not
		/// serialized.
		/// </summary>
		[Serializable]
		public class TabItem
		{
			public string TabName;

			public XPanel PanelPrefab;

			public bool MainMenuOnly;

			public bool DevOnly;

			[NonSerialized]
			public XPanel PanelInstance;

			[NonSerialized]
			public Toggle Tab;
		}

		private static OptionsPanel instance;

		public List<TabItem> Tabs = new List<TabItem>();

		public Toggle TabPrefab;

		public RectTransform TabContainer;

		public RectTransform OptionContainer;

		public static OptionsPanel Instance => instance;

		public event EventHandler Closing;

		public event EventHandler Closed;

		protected override void Awake()
		{
			// Only the first Awake claims the instance; a later copy leaves it as it is.
			if (instance == null)
			{
				instance = this;
			}
		}

		protected override void OnDestroy()
		{
			// Destroying the panel clears the static reference, so the next InstantiateAndShow
			// clones a fresh one.
			instance = null;
		}

		public static bool InstantiateAndShow(OptionsPanel prefab, Transform parent, bool immediate = false)
		{
			if (instance != null)
			{
				instance.Show(immediate);
				return true;
			}
			if (!XDebug.Verify(prefab != null && parent != null))
			{
				return false;
			}
			instance = UnityEngine.Object.Instantiate(prefab, parent.transform);
			if (!XDebug.Verify(instance != null))
			{
				return false;
			}
			// The clone is hidden at once and then activated; its Start runs init and Show, so it
			// appears only after the tabs are built.
			instance.Hide(immediate: true);
			instance.gameObject.SetActive(value: true);
			return true;
		}

		protected override void Start()
		{
			init();
			Show();
		}

		public override void Hide(bool immediate = false)
		{
			// Closing fires before the base hide runs; Closed fires later, from OnDisable.
			this.Closing?.Invoke(this, null);
			base.Hide(immediate);
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			ModalStates.Instance.Set(ModalState.Options, null, null);
		}

		protected override void OnDisable()
		{
			ModalStates.Instance.Clear(ModalState.Options, null);
			this.Closed?.Invoke(this, null);
			base.OnDisable();
		}

		private void init()
		{
			GlobalSingleton<SettingsController>.GetOrCreateInstance().Init();
			bool allowStandAlone = (GlobalSingleton<ClientController>.IsInstantiated ? GlobalSingleton<ClientController>.Instance.AllowStandAlone : false);
			int index;
			// Walks backwards so RemoveAt doesn't shift entries still to be checked. DevOnly tabs
			// stay only when a ClientController exists and allows standalone.
			for (index = Tabs.Count - 1; index >= 0; index--)
			{
				if (!XDebug.Verify(Tabs[index].PanelPrefab != null))
				{
					Tabs.RemoveAt(index);
				}
				else if (Tabs[index].MainMenuOnly && !SceneSingleton<MainMenu2>.IsInstantiated)
				{
					Tabs.RemoveAt(index);
				}
				else if (Tabs[index].DevOnly && !allowStandAlone)
				{
					Tabs.RemoveAt(index);
				}
			}
			for (int i = 0; i < Tabs.Count; i++)
			{
				// The listener captures this copy of the index, which stays valid because no tabs
				// are removed after this point.
				int iLocal = i;
				if (Tabs[i].Tab == null)
				{
					Tabs[iLocal].Tab = UnityEngine.Object.Instantiate(TabPrefab, TabContainer);
				}
				TextMeshProUGUI[] tabLabels = Tabs[i].Tab.GetComponentsInChildren<TextMeshProUGUI>();
				foreach (TextMeshProUGUI tabLabel in tabLabels)
				{
					if (XDebug.Verify(tabLabel != null))
					{
						tabLabel.text = Localization.Get(Tabs[i].TabName);
					}
				}
				Tabs[i].Tab.onValueChanged.AddListener(delegate(bool value)
				{
					onTabValueChanged(iLocal, value);
				});
			}
			ToggleGroup toggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
			if (XDebug.Verify(toggleGroup != null))
			{
				foreach (TabItem tab in Tabs)
				{
					Toggle toggle = tab.Tab.GetComponent<Toggle>();
					if (XDebug.Verify(toggle != null))
					{
						toggle.group = toggleGroup;
					}
				}
			}
			if (Tabs.Count > 0)
			{
				// Turning the first tab on fires its listener, which creates and shows that tab's
				// page.
				Tabs[0].Tab.isOn = true;
			}
		}

		private void onTabValueChanged(int index, bool value)
		{
			if (value)
			{
				// A page is created on its first selection and reused after that; deselecting only
				// hides it.
				if (Tabs[index].PanelPrefab != null && Tabs[index].PanelInstance == null)
				{
					Tabs[index].PanelInstance = UnityEngine.Object.Instantiate(Tabs[index].PanelPrefab, OptionContainer);
				}
				if (Tabs[index].PanelInstance != null)
				{
					Tabs[index].PanelInstance.Show();
				}
			}
			else if (Tabs[index].PanelInstance != null)
			{
				Tabs[index].PanelInstance.Hide();
			}
		}
	}
}
