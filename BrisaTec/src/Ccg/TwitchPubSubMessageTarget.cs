/*
 * Twitch PubSub message targets; the @ prefix allows the keyword global as a member name.
 */
namespace BrisaTec.Ccg {
	internal enum TwitchPubSubMessageTarget {
		broadcast,
		@global
	}
}
