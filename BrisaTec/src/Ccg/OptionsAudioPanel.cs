/*
 * Binds each configured audio channel's slider and mute toggle to SettingsController, and also
 * sets up a closed-caption toggle and a restore-defaults button. Start wires the controls once
 * from the current settings. After that, slider and toggle changes write straight to
 * SettingsController, and Hide saves. The ignoreChanges flag mutes the change handlers while the
 * panel assigns control values itself.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class OptionsAudioPanel : XPanel
	{
		/// <summary>
		/// There is one entry per channel, filled in the inspector; Slider is resolved at runtime
		/// from SliderObject.
		/// </summary>
		[Serializable]
		public class AudioSetting
		{
			public GameObject SliderObject;
			public ProxyToggle Toggle;
			public SettingsController.EAudio AudioEnum;

			[NonSerialized]
			public Slider Slider;
		}

		public List<AudioSetting> Settings = new List<AudioSetting>();
		public Toggle ClosedCaptionToggle;
		public ProxyButton RestoreDefaultsButton;

		private bool ignoreChanges = false;

		// Use this for initialization
		protected override void Start()
		{
			init();
		}

		private void init()
		{
			// Iterates backwards so that RemoveAt on an invalid entry does not skip the next one.
			// Entries without a slider object, toggle or slider are removed, so later code can
			// assume all are present.
			for (int i = Settings.Count - 1; i >= 0; i--)
			{
				var setting = Settings[i];

				if (!XDebug.Verify(setting != null && setting.SliderObject != null && setting.Toggle != null))
				{
					Settings.RemoveAt(i);
					continue;
				}

				setting.Slider = setting.SliderObject.GetComponentInChildrenCreateProxies<Slider>();
				if (!XDebug.Verify(setting.Slider != null))
				{
					Settings.RemoveAt(i);
					continue;
				}

				var t = setting.SliderObject.GetComponentInChildren<Text>();
				if (XDebug.Verify(t != null))
				{
					t.text = Localization.Get(SettingsController.GetAudioSliderName(setting.AudioEnum));
				}

				// The initial values are assigned before the listeners are added, so these
				// assignments do not call SetVolume or SetMute.
				setting.Slider.value = SettingsController.Instance.GetVolume(setting.AudioEnum, false);
				setting.Slider.interactable = !SettingsController.Instance.GetMute(setting.AudioEnum);
				// setting is declared inside the loop body, so each listener captures its own
				// entry.
				setting.Slider.onValueChanged.AddListener(value => onVolumeSliderChanged(setting, value));

				setting.Toggle.isOn = SettingsController.Instance.GetMute(setting.AudioEnum);
				setting.Toggle.SetValueChanged(value => onMuteToggleChanged(setting, value));
			}

			if (XDebug.Verify(ClosedCaptionToggle != null))
			{
				ClosedCaptionToggle.isOn = SettingsController.Instance.ClosedCaption;
			}

			if (XDebug.Verify(RestoreDefaultsButton != null))
			{
				RestoreDefaultsButton.Events.onSelect.AddListener(x => restoreVolumeDefaults());
			}
		}

		private void restoreVolumeDefaults()
		{
			SettingsController.Instance.RestoreVolumeDefaults();

			// The flag is set around the refresh so that assigning the restored values is not
			// forwarded back as user changes.
			ignoreChanges = true;
			for (int i = Settings.Count - 1; i >= 0; i--)
			{
				var setting = Settings[i];
				setting.Slider.value = SettingsController.Instance.GetVolume(setting.AudioEnum, false);
				setting.Slider.interactable = !SettingsController.Instance.GetMute(setting.AudioEnum);
				setting.Toggle.isOn = SettingsController.Instance.GetMute(setting.AudioEnum);
			}
			ignoreChanges = false;
		}

		public override void Hide(bool immediate = false)
		{
			// Settings are saved before the base hide runs.
			applySettings();

			base.Hide(immediate);
		}

		private void applySettings()
		{
			SettingsController.Instance.Save();
		}

		private void onVolumeSliderChanged(AudioSetting setting, float value)
		{
			if (ignoreChanges)
			{
				return;
			}

			SettingsController.Instance.SetVolume(setting.AudioEnum, value);
		}

		private void onMuteToggleChanged(AudioSetting setting, bool value)
		{
			if (ignoreChanges)
			{
				return;
			}

			SettingsController.Instance.SetMute(setting.AudioEnum, value);

			ignoreChanges = true;
			// A muted channel's slider is disabled, and an unmuted channel's slider is enabled.
			setting.Slider.interactable = !value;
			ignoreChanges = false;
		}
	}
}
