
/*
 * Message carrying a text Message and a Localize flag under EMessage.NotificationBroadcast; it has
 * no token.
 */
namespace BrisaTec.Ccg {
	public class NotificationBroadcastMessage : NetMessage {
		public bool Localize;
		public string Message;

		private NotificationBroadcastMessage() : base(EMessage.NotificationBroadcast) { }
		public NotificationBroadcastMessage(bool localize, string message) : this() {
			Localize = localize;
			Message = message;
		}
	}
}
