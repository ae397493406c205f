
/*
 * Message naming one login notification by GUID, marked Readable with MaxLen 250; it uses the same
 * EMessage.LoginNotification code as LoginNotificationMessage_FeCl.
 */
namespace BrisaTec.Ccg
{
	[Readable(MaxLen=250)]
	public class LoginNotificationAcknowledged_ClFe : NetMessage
	{
		public GUID LoginNotificationDataGuid;

		private LoginNotificationAcknowledged_ClFe() : base(EMessage.LoginNotification) { }
		public LoginNotificationAcknowledged_ClFe(GUID loginNotificationDataGuid) : this()
		{
			LoginNotificationDataGuid = loginNotificationDataGuid;
		}
	}
}
