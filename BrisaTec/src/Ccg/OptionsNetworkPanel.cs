/*
 * Options tab that switches the client between standalone mode and a server connection. Show loads
 * the current mode, server address and saved player name into the controls and wires change
 * handlers. Any edit through those handlers sets HasServerSettingChanged, which is what enables
 * the Apply button. applySettings then cancels any pending connect and passes the mode and address
 * to the ClientController. It also stores a newly chosen standalone profile under the "PlayerName"
 * preference and reloads the main menu.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsNetworkPanel : XPanel
	{
		/// <summary>
		/// Dropdown index of the profile that matched the saved player name on Show or on the last
		/// apply. It is -1 when nothing matched, so any selection then counts as a new profile.
		/// </summary>
		private int currentStandAlonePlayerIndex = -1;

		public ProxyToggle StandAloneToggle;

		public Dropdown StandAloneProfileDropdown;

		public ProxyButton ApplyButton;

		public CanvasGroup ServerGroup;

		public InputField ServerField;

		public ProxyToggle SendClientPingsToggle;

		private bool _hasServerSettingChanged;

		/// <summary>
		/// The setter also sets Apply's interactability, so assigning this property is how the
		/// panel enables or disables Apply.
		/// </summary>
		public bool HasServerSettingChanged
		{
			get
			{
				return _hasServerSettingChanged;
			}
			set
			{
				_hasServerSettingChanged = value;
				ProxyButton.VerifySetButtonInteractable(ApplyButton, _hasServerSettingChanged);
			}
		}

		protected override void Awake()
		{
			base.Awake();
			ProxyButton.VerifySetButtonClickHandler(ApplyButton, applySettings);
			// Apply stays disabled until an edit marks the settings changed.
			ProxyButton.VerifySetButtonInteractable(ApplyButton, false);
		}

		public override void Show(bool immediate = false)
		{
			base.Show(immediate);
			if (XDebug.Verify(StandAloneToggle != null && ServerField != null))
			{
				StandAloneToggle.SetValueChanged(delegate(bool val)
				{
					onStandaloneValueChanged(val);
				});
				StandAloneToggle.isOn = GlobalSingleton<ClientController>.Instance.IsStandAlone;
				ServerField.text = GlobalSingleton<ClientController>.Instance.ServerAddress;
				ServerField.onValueChanged.RemoveAllListeners();
				ServerField.onValueChanged.AddListener(delegate(string value)
				{
					onServerFieldValueChanged(value);
				});
				string @string = PlayerPrefs.GetString("PlayerName");
				// Matching uses exact option text. With an empty or missing saved name, or no
				// match, the index stays -1 and the dropdown keeps its current value.
				currentStandAlonePlayerIndex = -1;
				if (!string.IsNullOrEmpty(@string))
				{
					for (int i = 0; i < StandAloneProfileDropdown.options.Count; i++)
					{
						if (!(StandAloneProfileDropdown.options[i].text == @string))
						{
							continue;
						}
						StandAloneProfileDropdown.value = i;
						currentStandAlonePlayerIndex = i;
						break;
					}
				}
			}
			// Clears any change flag raised while the initial values were loaded, so Apply is
			// disabled right after Show.
			HasServerSettingChanged = false;
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		private void applySettings()
		{
			if (XDebug.Verify(SceneSingleton<MainMenu2>.IsInstantiated))
			{
				if (HasServerSettingChanged)
				{
					GlobalSingleton<ClientController>.Instance.CancelConnectAndLogin();
					GlobalSingleton<ClientController>.Instance.SetStandAlone(StandAloneToggle.isOn);
					// In server mode an empty field leaves the stored address unchanged.
					if (!StandAloneToggle.isOn && !string.IsNullOrEmpty(ServerField.text))
					{
						GlobalSingleton<ClientController>.Instance.SetServerAddress(ServerField.text);
					}
					// The profile switches only in standalone mode, with an in-range selection
					// that differs from the recorded one. For example, choosing index 2 while 0 is
					// recorded stores option 2's text, calls onLogin(false) and records 2.
					if (GlobalSingleton<ClientController>.Instance.IsStandAlone && StandAloneProfileDropdown != null && StandAloneProfileDropdown.options != null && StandAloneProfileDropdown.value < StandAloneProfileDropdown.options.Count && StandAloneProfileDropdown.value != currentStandAlonePlayerIndex)
					{
						Dropdown.OptionData optionData = StandAloneProfileDropdown.options[StandAloneProfileDropdown.value];
						PlayerPrefs.SetString("PlayerName", optionData.text);
						SceneSingleton<MainMenu2>.Instance.onLogin(false);
						currentStandAlonePlayerIndex = StandAloneProfileDropdown.value;
					}
					if (HasServerSettingChanged)
					{
						// Resetting the flag disables Apply before the main menu is reloaded.
						HasServerSettingChanged = false;
						GlobalSingleton<ClientController>.Instance.LoadMainMenu();
					}
					else if (GlobalSingleton<ClientController>.Instance.IsStandAlone)
					{
						SceneSingleton<MainMenu2>.Instance.PopPanel(EPanel.Login, false, false);
					}
				}
			}
		}

		private void onStandaloneValueChanged(bool value)
		{
			if (XDebug.Verify(ServerField != null && ServerGroup != null))
			{
				// Standalone shows the profile dropdown and hides the server group; server mode
				// does the reverse.
				StandAloneProfileDropdown.gameObject.SetActive(value);
				ServerGroup.gameObject.SetActive(!value);
			}
			HasServerSettingChanged = true;
		}

		private void onServerFieldValueChanged(string value)
		{
			HasServerSettingChanged = true;
		}
	}
}
