
/*
 * Send takes a sequence number; SendUnreliable takes none; SendPreserialized takes a node.
 */
namespace BrisaTec {
	public interface INetSocket {

		void Send(NetMessage message, ulong seq);
		void SendUnreliable(NetMessage message);

		void SendPreserialized(NetMessageNode messageNode);
	}
}
