/*
 * Kinds of Twitch overlay hotspot: a card, the boneyard or the deck.
 */
namespace BrisaTec.Ccg {
	internal enum TwitchOverlayHotspotType {
		Card,
		Boneyard,
		Deck
	}
}
