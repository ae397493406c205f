// Stand-in for the game's server: one client link, speaking ClientServerConnection's framing
// (7-bit varint length, then "1:" + sequence + the message's JSON; sequence 0 is unreliable).
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BrisaTec;
using BrisaTec.Util;

namespace GameServer
{
    public class StandInConnection : INetSocket
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly StandInGameServer server;
        public Account Account;

        public StandInConnection(StandInGameServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
            new Thread(receive) { IsBackground = true, Name = "StandInConnection" }.Start();
        }

        public bool IsOpen => client.Connected;

        public void Close()
        {
            try { client.Close(); } catch (Exception) { }
        }

        void receive()
        {
            var buffer = new MessageBuffers();
            try
            {
                while (true)
                {
                    var array = buffer.GetReadBuffer(0, out int offset, out int count);
                    int read = stream.Read(array, offset, count);
                    if (read == 0)
                        break;
                    buffer.SetReadCount(read);
                    for (int len; (len = buffer.GetMessageLength()) >= 0 && buffer.GetByteCount() >= len;)
                    {
                        var text = Encoding.UTF8.GetString(buffer.GetConsolidatedBuffer(out _));
                        var message = NetMessageReliableProtocol.GetFromString(text, out ulong seq, ClientServerConnection.DefaultSerializationFlags);
                        if (message != null)
                            server.Receive(this, message, seq);
                    }
                }
            }
            catch (Exception) { }
            Close();
            server.Closed(this);
        }

        public void Send(NetMessage message, ulong seq)
        {
            SendPreserialized(new NetMessageNode(message.EMessage, Json.Write(message, ClientServerConnection.DefaultSerializationFlags), null, seq));
        }

        public void SendUnreliable(NetMessage message)
        {
            Send(message, 0);
        }

        public void SendPreserialized(NetMessageNode node)
        {
            var bytes = Encoding.UTF8.GetBytes(NetMessageReliableProtocol.GetStringForSend(node.Message, node.Seq));
            var frame = new byte[bytes.Length + 8];
            int offset = MessageBuffers.EncodeMessageLength(frame, 8, (uint)bytes.Length);
            Buffer.BlockCopy(bytes, 0, frame, offset, bytes.Length);
            try
            {
                lock (this)
                    stream.Write(frame, 0, offset + bytes.Length);
            }
            catch (Exception) { Close(); }
        }
    }
}
