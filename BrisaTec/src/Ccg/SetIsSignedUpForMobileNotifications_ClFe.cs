
/*
 * Message carrying a token and a single IsEnabled flag under
 * EMessage.SetIsSignedUpForMobileNotifications, marked Readable with MaxLen 80.
 */
namespace BrisaTec.Ccg {
	[Readable(MaxLen=80)]
	public class SetIsSignedUpForMobileNotifications_ClFe : NetMessage {
		public bool IsEnabled;

		private SetIsSignedUpForMobileNotifications_ClFe() : base(EMessage.SetIsSignedUpForMobileNotifications) { }
		public SetIsSignedUpForMobileNotifications_ClFe(ulong token, bool isEnabled) : base(EMessage.SetIsSignedUpForMobileNotifications, token) {
			IsEnabled = isEnabled;
		}
	}
}
