/*
 * Holds one parsed index record: its header fields, raw name bytes, content copy and trailing gap
 * bytes, which saveToFile writes back in that order.
 */
using System;

namespace RkwExplorer
{
    struct rkIndex
    {
        public int indexLength;
        public int fileType;
        public int binFileLength;
        public int binOffset;
        public string binFileName;
        public byte[] filenameBuffer;
        public byte[] content;
        public byte[] tail;

        /// <summary>
        /// Copies data and updates binFileLength, so the next save recomputes offsets; a null
        /// argument throws.
        /// </summary>
        public void setContent(byte[] data)
        {
            if (data == null)
                throw new Exception("null content won't be replaced!");

            content = null;
            content = new byte[data.Length];
            Buffer.BlockCopy(data, 0, content, 0, data.Length);
            binFileLength = data.Length;
        }

        /// <summary>
        /// Record size on disk: the 16-byte header plus the name bytes.
        /// </summary>
        public int length()
        {
            return 16 + (filenameBuffer != null ? filenameBuffer.Length : 0);
        }

        public int getTailLength()
        {
            if (tail == null)
                return 0;
            return tail.Length;
        }
    }
}
