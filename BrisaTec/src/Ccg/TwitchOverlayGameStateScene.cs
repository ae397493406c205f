/*
 * Scenes a Twitch overlay game state can report: main menu or combat.
 */
namespace BrisaTec.Ccg {
	internal enum TwitchOverlayGameStateScene {
		MainMenu,
		Combat
	}
}
