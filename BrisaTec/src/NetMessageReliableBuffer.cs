/*
 * Frames and tracks sequenced messages. NetMessageReliableProtocol builds and reads the text frame
 * "1:", then a decimal sequence number, then the JSON body. NetMessageReliableBuffer numbers
 * outgoing reliable messages and queues them until the peer acknowledges their number. It also
 * checks that incoming numbers rise. Once more than 20 arrive without an ack, it answers with an
 * unreliable SeqAckMessage. Acks from the peer reach RemoveAcknowledgedReliableMessages directly
 * or through Receive.
 */
using System.Threading;
using BrisaTec;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec
{
    public class NetMessageReliableProtocol
    {
        const string HeaderVersion = "1:";

        public static string GetStringForSend(string message, ulong seq)
        {
            // E.g. seq 42 and body {"a":1} give 1:42{"a":1}; the reader ends the number at the
            // first '{', so message must start with '{'.
            return HeaderVersion + seq.ToString() + message;
        }

        public static NetMessage GetFromBytes(byte[] bytes, out ulong seq, Json.OptionFlags optionFlags)
        {
            try
            {
                // Decode errors and anything thrown later end in the catch, giving seq 0 and null.
                var messageString = Encoding.UTF8.GetString(bytes);
                return GetFromString(messageString, out seq, optionFlags);
            }
            catch (Exception ex)
            {
                XDebug.Log("NetMessage.GetFromBytes() exception: {0}", ex.GetBaseException());
                seq = 0;
                return null;
            }
        }

        public static NetMessage GetFromString(string msg, out ulong seq, Json.OptionFlags optionFlags)
        {
            NetMessage message = null;
            try
            {
                // Only the first two characters are compared with "1:".
                if (msg.Length < 2 || msg[0] != HeaderVersion[0] || msg[1] != HeaderVersion[1])
                {
                    XDebug.Log("NetMessage.GetFromBytes() version error: expected={0}  message={1}", HeaderVersion, msg);
                    seq = 0;
                    return null;
                }

                int start = 2, end = start;
                // Scans to the first '{'; when there is none, indexing past the end throws and the
                // catch sets seq 0 and returns null.
                while (msg[end] != '{')
                {
                    if (end == msg.Length)
                    {
                        XDebug.Log("NetMessage.GetFromBytes() failed to find start of json data: message={1}", msg);
                        seq = 0;
                        return null;
                    }
                    ++end;
                }

                seq = 0;
                // Characters between the header and '{' build seq digit by digit, e.g. "1:307{"
                // gives 3, 30, 307; "1:{" gives 0.
                for (int i = start; i < end; ++i)
                {
                    seq *= 10;
                    seq += (uint)(msg[i] - '0');
                }

                string error;
                // Parsing starts at the '{' index; on failure only a warning is logged, seq is
                // kept and whatever Json.Parse put in message is returned.
                if (!Json.Parse(msg, ref end, out message, out error, optionFlags))
                {
                    XDebug.LogWarning("Failed to parse reliable message");
                }
            }
            catch (Exception ex)
            {
                XDebug.Log("NetMessage.GetFromChars() exception: {0}", ex.GetBaseException());
                seq = 0;
            }

            return message;
        }
    }

    public struct NetMessageNode
    {
        public EMessage eMessage;
        public string Message;
        public string LogString;
        public UInt64 Seq;

        public NetMessageNode(EMessage emsg, string msg, string logstr, UInt64 seq)
        {
            eMessage = emsg;
            Message = msg;
            LogString = logstr;
            Seq = seq;
        }
    }

    public class NetMessageReliableBuffer
    {
        /// <summary>
        /// Last number handed out; 0 until the first enqueue, advanced atomically.
        /// </summary>
        long SequenceCounter;
        ulong lastRecvSeq;
        ulong lastRecvAck;
        ulong lastSentAck;

        /// <summary>
        /// Sent reliable messages awaiting an ack, in ascending Seq order because each enqueue
        /// takes the next number.
        /// </summary>
        Queue<NetMessageNode> pendingReliableMessageQueue = new Queue<NetMessageNode>();


        public ulong LastSentSeq => (ulong)SequenceCounter;
        public ulong LastRecvSeq => lastRecvSeq;
        public ulong LastRecvAck => lastRecvAck;
        public ulong LastSentAck => lastSentAck;

        ulong GetNextSeq()
        {
            return (ulong)Interlocked.Increment(ref SequenceCounter);
        }

        public int UnacknowledgedMessageCount => pendingReliableMessageQueue.Count;

        public string GetDebugString()
        {
            return String.Format("[LastSentSeq={0}, LastRecvSeq={1}, LastSentAck={2}, LastRecvAck={3}]",
                LastSentSeq, LastRecvSeq, LastSentAck, LastRecvAck);
        }

        public bool RemoveAcknowledgedReliableMessages(ulong AckSeq)
        {
            // An ack above the last sent number is rejected and the queue left intact.
            if (!XDebug.Verify(AckSeq <= LastSentSeq))
            {
                XDebug.LogWarning("Received invalid sequence ack {0} {1}", AckSeq, GetDebugString());
                return false;
            }

            lastRecvAck = AckSeq;
            // Since numbers ascend, dequeuing from the front while Seq is at most AckSeq removes
            // every acknowledged message, e.g. queue 5, 6, 7 with ack 6 leaves 7.
            while (pendingReliableMessageQueue.Count > 0 && pendingReliableMessageQueue.Peek().Seq <= AckSeq)
            {
                pendingReliableMessageQueue.Dequeue();
            }
            return true;
        }

        public bool ProcessReceivedMessageSeq<T>(T clientConnection, ulong seq) where T : INetSocket
        {
            // Seq 0 is accepted with no check and no state change.
            if (seq != 0)
            {
                // Numbers must strictly rise: a duplicate or older one is rejected and lastRecvSeq
                // stays put.
                if (!XDebug.Verify(seq > lastRecvSeq))
                {
                    XDebug.LogWarning("Received invalid message sequence {0} {1}", seq, GetDebugString());
                    return false;
                }
                lastRecvSeq = seq;

                // With lastSentAck 0, numbers 1 to 20 send nothing and 21 sends SeqAck(21), making
                // 21 the new lastSentAck.
                if ((int)(lastRecvSeq - lastSentAck) > 20)
                {
                    lastSentAck = lastRecvSeq;
                    clientConnection.SendUnreliable(new SeqAckMessage(lastRecvSeq));
                }
            }
            return true;
        }

        public bool EnqueueReliableMessage(EMessage eMessage, string message, string logstr, out ulong seq)
        {
            // Capped at 1000 pending messages; at the cap seq is 0, false is returned and nothing
            // is queued.
            if (pendingReliableMessageQueue.Count < 1000)
            {
                seq = GetNextSeq();
                // True is returned even in the branch that skips queuing.
                if (seq != 0)
                {
                    pendingReliableMessageQueue.Enqueue(new NetMessageNode(eMessage, message, logstr, seq));
                }
                return true;
            }

            XDebug.LogWarning("Reliable message queue with {0} messages overflowed max of {1} {2}",
            pendingReliableMessageQueue.Count, 1000, GetDebugString());
            seq = 0;
            return false;
        }

        public bool Receive(SeqAckMessage message)
        {
            if (!XDebug.Verify(message != null))
            {
                return false;
            }

            // A null message is rejected before any state changes.
            return RemoveAcknowledgedReliableMessages(message.AckSeq);
        }

        public void ResendUnacknowledgedMessages<T>(T clientConnection) where T : INetSocket
        {
            // Sends every pending node in order without removing any; entries leave the queue only
            // through acks.
            foreach (var node in pendingReliableMessageQueue)
            {
                clientConnection.SendPreserialized(node);
            }
        }
    }
}
