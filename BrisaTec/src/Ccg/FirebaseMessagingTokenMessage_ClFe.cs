
/*
 * Message holding a single Firebase messaging token, tagged EMessage.FirebaseMessagingToken and
 * marked Readable with MaxLen 1600.
 */
namespace BrisaTec.Ccg {
	[Readable(MaxLen=1600)]
	public class FirebaseMessagingTokenMessage_ClFe : NetMessage {
		public string FirebaseToken;

		public FirebaseMessagingTokenMessage_ClFe() : base(EMessage.FirebaseMessagingToken) { }
		public FirebaseMessagingTokenMessage_ClFe(string firebaseMessagingToken) : this() {
			FirebaseToken = firebaseMessagingToken;
		}
	}
}
