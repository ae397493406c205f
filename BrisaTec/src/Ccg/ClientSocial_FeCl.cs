
/*
 * Message carrying an account id and its ClientSocial data; both constructors tag it
 * EMessage.SocialAdd.
 */
namespace BrisaTec.Ccg
{
	public class ClientSocial_FeCl : NetMessage
	{
		public DBID AccountId;
		public ClientSocial Social;

		private ClientSocial_FeCl() : base(EMessage.SocialAdd) { }
		public ClientSocial_FeCl(DBID accountId, ClientSocial social) : this()
		{
			AccountId = accountId;
			Social = social;
		}
	}
}
