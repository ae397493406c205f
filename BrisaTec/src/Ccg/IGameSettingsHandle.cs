/*
 * Exposes GameSettings plus an OnGameSettingsChanged event carrying SettingsChangedArgs.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public interface IGameSettingsHandle {
		GameSettings GameSettings { get; }
		event EventHandler<SettingsChangedArgs> OnGameSettingsChanged;
	}
}
