/*
 * Emits a deflate stored block, meaning uncompressed data. It writes a 3-bit header, aligns to a
 * byte, writes the LEN/NLEN pair and then copies raw input bytes into the output buffer.
 */
using System;

namespace Unity.IO.Compression
{
    internal class CopyEncoder
    {
        const int PaddingSize     = 5;
        const int MaxUncompressedBlockSize = 65536;
        
        public CopyEncoder()
        {
        }

        public void GetBlock(DeflateInput input, OutputBuffer output, bool isFinal)
        {
            int len = 0;
            if (input != null)
            {
                // The length is capped by the input left and by the output space minus padding and
                // pending bits. It is then capped at 65531. For example, 100000 input bytes with
                // ample space yields 65531, which fits the ushort cast.
                len = Math.Min(input.Count, output.FreeBytes - PaddingSize - output.BitsInBuffer);
                if (len > MaxUncompressedBlockSize - PaddingSize)
                    len = MaxUncompressedBlockSize - PaddingSize;
            }

            // output the block type and align the bit position
            if (isFinal)
                output.WriteBits(3, 1);
            else 
                output.WriteBits(3, 0);
            // Stored blocks require the length fields to start on a byte boundary, hence the flush
            // after the 3-bit header.
            output.FlushBits();


            // Set len and nlen
            WriteLenNLen((ushort)len, output);


            // write the bytes
            if (input != null && len > 0)
            {
                output.WriteBytes(input.Buffer, input.StartIndex, len);
                input.ConsumeBytes(len);
            }
        }
        void WriteLenNLen(ushort len, OutputBuffer output)
        {
            output.WriteUInt16(len);

            // NLEN is the one's complement of LEN, for example LEN 5 (0x0005) gives 0xFFFA, so a
            // decoder can check the two fields.
            ushort notLen = (ushort)~len;
            output.WriteUInt16(notLen);
        }
    }
}
