
/*
 * Message naming a login notification by GUID under EMessage.LoginNotification, the code its
 * acknowledgement also uses.
 */
namespace BrisaTec.Ccg
{
	public class LoginNotificationMessage_FeCl : NetMessage
	{
		public GUID LoginNotificationDataGuid;

		private LoginNotificationMessage_FeCl() : base(EMessage.LoginNotification) { }
		public LoginNotificationMessage_FeCl(GUID loginNotificationDataGuid) : this()
		{
			LoginNotificationDataGuid = loginNotificationDataGuid;
		}
	}
}
