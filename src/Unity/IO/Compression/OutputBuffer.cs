using System;

namespace Unity.IO.Compression
{
    /// <summary>
    /// Where compressed data is written: bytes into a caller-given array, and deflate's bit
    /// fields least-significant bit first, held back until whole bytes can be written.
    /// </summary>
    internal class OutputBuffer
    {
        byte[] byteBuffer;
        int pos;
        uint bitBuf;
        int bitCount;

        /// <summary>
        /// Starts writing at the beginning of output.
        /// </summary>
        public void UpdateBuffer(byte[] output)
        {
            byteBuffer = output;
            pos = 0;
        }

        /// <summary>
        /// Bytes written into the array so far.
        /// </summary>
        public int BytesWritten
        {
            get { return pos; }
        }

        /// <summary>
        /// Room left in the array, in bytes.
        /// </summary>
        public int FreeBytes
        {
            get { return byteBuffer.Length - pos; }
        }

        /// <summary>
        /// Bytes the held-back bits will take once flushed (counted generously, as one more).
        /// </summary>
        public int BitsInBuffer
        {
            get { return (bitCount / 8) + 1; }
        }

        /// <summary>
        /// Appends the low n bits of bits (n at most 16).
        /// </summary>
        public void WriteBits(int n, uint bits)
        {
            bitBuf |= bits << bitCount;
            bitCount += n;
            while (bitCount >= 8)
            {
                byteBuffer[pos++] = (byte)bitBuf;
                bitBuf >>= 8;
                bitCount -= 8;
            }
        }

        /// <summary>
        /// Writes out the held-back bits, padding the last byte with zeros (byte alignment).
        /// </summary>
        public void FlushBits()
        {
            while (bitCount >= 8)
            {
                byteBuffer[pos++] = (byte)bitBuf;
                bitBuf >>= 8;
                bitCount -= 8;
            }
            if (bitCount > 0)
            {
                byteBuffer[pos++] = (byte)bitBuf;
                bitBuf = 0;
                bitCount = 0;
            }
        }

        /// <summary>
        /// Writes a 16-bit value, low byte first.
        /// </summary>
        public void WriteUInt16(ushort value)
        {
            WriteBits(8, (uint)(value & 0xFF));
            WriteBits(8, (uint)(value >> 8));
        }

        /// <summary>
        /// Writes count bytes of data from offset.
        /// </summary>
        public void WriteBytes(byte[] data, int offset, int count)
        {
            if (bitCount == 0)
            {
                Array.Copy(data, offset, byteBuffer, pos, count);
                pos += count;
                return;
            }
            for (int i = 0; i < count; i++)
            {
                WriteBits(8, data[offset + i]);
            }
        }
    }
}
