/*
 * Collects bytes read from a stream into a chain of byte arrays and splits them into messages,
 * each preceded by a variable-length size prefix that carries 7 bits per byte, with the high bit
 * set when more bytes follow. A reader calls GetReadBuffer, fills the returned array from the
 * given offset, then reports the count with SetReadCount. GetMessageLength parses and consumes the
 * prefix and caches the size in msglen. GetConsolidatedBuffer then copies that many bytes into a
 * new array and clears the cache. Emptied Buffer wrappers are pooled in recycleList with their
 * arrays dropped.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec
{
    public class MessageBuffers
    {
        /// <summary>
        /// A new buffer is never smaller than DEFAULT_BUFFER_SIZE. MIN_BUFFER_SIZE is the least
        /// free space for which a lone buffer is still reused.
        /// </summary>
        public const int DEFAULT_BUFFER_SIZE = 512;
        public const int MIN_BUFFER_SIZE = 32;

        private List<Buffer> buffers = new List<Buffer>();
        private List<Buffer> recycleList = new List<Buffer>();
        /// <summary>
        /// Payload size whose prefix has already been consumed, or -1 when no size is pending.
        /// </summary>
        private int msglen = -1;

        /// <summary>
        /// bytes[start, end) holds unread data and bytes[end, size) is free space for the next
        /// read; buffers are consumed from index 0 and filled at the last index.
        /// </summary>
        private class Buffer
        {
            public byte[] bytes;
            public int start, end, size;
        }

        /// <summary>
        /// Takes a pooled wrapper when one exists and clears every field; otherwise allocates a new
        /// one.
        /// </summary>
        private Buffer getBuffer()
        {
            if (recycleList.Count > 0)
            {
                Buffer buffer = recycleList[recycleList.Count - 1];
                recycleList.RemoveAt(recycleList.Count - 1);
                buffer.bytes = null;
                buffer.start = buffer.end = buffer.size = 0;
                return buffer;
            }
            else
            {
                return new Buffer();
            }
        }

        /// <summary>
        /// Returns the array, offset and length to read into. Any request is raised to at least
        /// 512, so a request of 100 still needs 512 free bytes, or 32 free bytes when only one
        /// buffer exists. For example, a single 512-byte buffer with end 500 has 12 free, so a new
        /// 512-byte buffer is appended.
        /// </summary>
        public byte[] GetReadBuffer(int requestlen, out int offset, out int buflen)
        {
            if (requestlen <= 0)
            {
                requestlen = DEFAULT_BUFFER_SIZE;
            }
            requestlen = XMath.Max(requestlen, DEFAULT_BUFFER_SIZE);

            if (buffers.Count > 0)
            {
                Buffer last = buffers[buffers.Count - 1];
                int free = last.size - last.end;
                if (free >= requestlen ||
                    (buffers.Count == 1 && free >= MIN_BUFFER_SIZE))
                {
                    offset = last.end;
                    buflen = last.size - last.end;
                    return last.bytes;
                }
            }

            // If we haven't returned by this point, create a new buffer
            Buffer buffer = getBuffer();
            buffer.bytes = new byte[requestlen];
            buffer.size = requestlen;
            buffers.Add(buffer);

            offset = 0;
            buflen = buffer.size;
            return buffer.bytes;
        }

        /// <summary>
        /// Must follow GetReadBuffer, because it advances end of the last buffer; the count is
        /// applied only when a buffer exists and it fits the free space.
        /// </summary>
        public void SetReadCount(int bytes)
        {
            if (XDebug.Verify(buffers.Count > 0))
            {
                int free = buffers[buffers.Count - 1].size - buffers[buffers.Count - 1].end;
                if (XDebug.Verify(bytes <= free))
                {
                    buffers[buffers.Count - 1].end += bytes;
                }
            }
        }

        /// <summary>
        /// Counts unread bytes in all buffers, including a size prefix not yet parsed by
        /// GetMessageLength.
        /// </summary>
        public int GetByteCount()
        {
            int total = 0;
            foreach (Buffer buffer in buffers)
            {
                total += buffer.end - buffer.start;
            }
            return total;
        }

        /// <summary>
        /// Drops the front buffer and pools its wrapper, so buffers[0] becomes the next one.
        /// </summary>
        private void recycleBuffer()
        {
            if (XDebug.Verify(buffers.Count > 0))
            {
                Buffer buffer = buffers[0];
                buffers.RemoveAt(0);

                buffer.bytes = null; // Let GC collected big buffer in bytes
                recycleList.Add(buffer);
            }
        }

        /// <summary>
        /// Discards index whole buffers, then moves the read position to offset in the new front
        /// buffer; a buffer read to its end is discarded when others follow, or reset to empty so
        /// its array is reused.
        /// </summary>
        private void advance(int index, int offset)
        {
            for (; index > 0; index--)
            {
                recycleBuffer();
            }

            // From here on, buffers[0] is the active buffer to use

            // Check if we're still inside the offset inside the buffer
            if (offset < buffers[0].end)
            {
                buffers[0].start = offset;
            }
            else if (buffers.Count > 1)
            {
                recycleBuffer();
            }
            else
            {
                // Buffer is empty, set to default state
                buffers[0].start = 0;
                buffers[0].end = 0;
            }
        }

        /// <summary>
        /// Returns -1 while no unread byte exists, even if a size is already cached, and -1 when
        /// the prefix is still incomplete.
        /// </summary>
        public int GetMessageLength()
        {
            if (buffers.Count <= 0 || buffers[0].end <= buffers[0].start)
            {
                return -1;
            }

            // A cached size means the prefix was consumed and must not be parsed again.
            if (msglen != -1)
            {
                return msglen;
            }

            int value = 0;
            int shift = 0;
            int bidx = 0;
            int boff = buffers[0].start;

            for (;;)
            {
                // Example: bytes 0xAC 0x02 give 0x2C = 44, then 2 << 7 = 256, for a total of 300.
                int v = buffers[bidx].bytes[boff];
                value |= (v & 0x7F) << shift;
                if ((v & 0x80) == 0)
                {
                    break;
                }

                shift += 7;
                // At most four prefix bytes are accepted (up to 2^28 - 1); a fourth byte with its
                // high bit set throws.
                if (!XDebug.Verify(shift <= 21, "Message length out of bounds."))
                {
                    throw new ApplicationException("Message length out of bounds.");
                }

                // The prefix may span buffers; when it runs out, nothing is consumed and the next
                // call parses it again from the start.
                if (++boff >= buffers[bidx].end)
                {
                    if (++bidx >= buffers.Count)
                    {
                        return -1;
                    }

                    boff = buffers[bidx].start;
                    if (boff >= buffers[bidx].end)
                    {
                        return -1;
                    }
                }
            }

            msglen = value;
            // Consumes the prefix so the read position sits on the first payload byte.
            advance(bidx, boff + 1);
            return msglen;
        }

        /// <summary>
        /// Requires a size from GetMessageLength and copies that many bytes from the front of the
        /// chain, freeing the buffers it uses up.
        /// </summary>
        public byte[] GetConsolidatedBuffer(out int bufsize)
        {
            if (!XDebug.Verify(msglen >= 0))
            {
                bufsize = 0;
                return null;
            }

            byte[] bytes = new byte[msglen];
            bufsize = msglen;
            int offset = 0;
            for (int bidx = 0; bidx < buffers.Count; bidx++)
            {
                Buffer buffer = buffers[bidx];
                // Takes the whole unread part of a buffer, or only what the message still needs.
                int count = XMath.Min(buffer.end - buffer.start, msglen);
                System.Buffer.BlockCopy(buffer.bytes, buffer.start, bytes, offset, count);
                // msglen counts down the bytes still to copy until it is reset below.
                msglen -= count;
                offset += count;

                if (msglen <= 0)
                {
                    // Leaves any bytes after the message unread for the next prefix.
                    advance(bidx, buffer.start + count);
                    break;
                }
            }

            msglen = -1;
            return bytes;
        }

        /// <summary>
        /// Counts 7-bit groups, at least one: 0 gives 1, 127 gives 1, 300 gives 2.
        /// </summary>
        public static int CalculateMessageLengthEncodingLength(uint len)
        {
            int length = 0;
            do
            {
                length++;
                len >>= 7;
            } while (len != 0);
            return length;
        }

        /// <summary>
        /// Writes the same format GetMessageLength reads, starting at bytes[0], and returns the
        /// number of bytes written; 300 gives 0xAC 0x02 and returns 2.
        /// </summary>
        public static int EncodeMessageLength(byte[] bytes, int buflen, uint len)
        {
            int index = 0;
            for (;;)
            {
                // When buflen runs out, it stops and returns the count written so far.
                if (!XDebug.Verify(index < buflen))
                {
                    return index;
                }

                byte val = (byte)(len & 0x7F);
                len >>= 7;
                if (len > 0)
                {
                    bytes[index++] = (byte)(val | 0x80);
                    continue;
                }

                bytes[index++] = val;
                return index;
            }
        }
    }
}
