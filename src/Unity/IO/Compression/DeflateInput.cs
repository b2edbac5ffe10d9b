namespace Unity.IO.Compression
{
    /// <summary>
    /// The bytes still to be compressed: a window (StartIndex, Count) of Buffer.
    /// </summary>
    internal class DeflateInput
    {
        public byte[] Buffer { get; set; }

        public int Count { get; set; }

        public int StartIndex { get; set; }

        /// <summary>
        /// Drops n bytes from the front of the window once they have been written out.
        /// </summary>
        public void ConsumeBytes(int n)
        {
            StartIndex += n;
            Count -= n;
        }
    }
}
