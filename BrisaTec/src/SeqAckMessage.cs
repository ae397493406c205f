/*
 * Carries the highest received sequence number so a NetMessageReliableBuffer can drop queued
 * messages up to it.
 */
using BrisaTec;

namespace BrisaTec
{
    [Readable(MaxLen = 80)]
    public class SeqAckMessage : NetMessage
    {
        public ulong AckSeq;

        public SeqAckMessage() : base(EMessage.SeqAck) { }
        public SeqAckMessage(ulong ackseq) : this()
        {
            AckSeq = ackseq;
        }
    }
}
