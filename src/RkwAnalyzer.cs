/*
 * Loads a whole firmware image into memory, finds its index by an 8-byte signature, parses the
 * index records into rkIndex entries with copies of their content, and can write the image back
 * with rebuilt offsets. The constructor reads the file, then runs getIndexOffset before
 * getIndexArray, because parsing starts from the offset the search sets. saveToFile in turn relies
 * on indexEnd, fileEnd and the tails that getIndexArray computes. Failures show a message box and
 * leave fileLength at -1 or firmIndex null, which callers check instead of catching exceptions.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RkwExplorer
{
    class RkwAnalyzer
    {
        private long _fileLength;
        private long _indexOffset;
        public byte[] fileBuffer;
        public string fileName;
        public rkIndex[] firmIndex;
        /// <summary>
        /// Position just past the four-byte zero terminator of the index; saveToFile copies the
        /// bytes from here up to the first content as padding.
        /// </summary>
        public long indexEnd;
        /// <summary>
        /// End of the last index entry's content, or indexEnd when the index is empty; every byte
        /// after it is written back unchanged on save.
        /// </summary>
        public long fileEnd;

        public long fileLength { get { return _fileLength; } }
        public long indexOffset { get { return _indexOffset; } }

        public RkwAnalyzer(string firmFileName)
        {
            // -1 marks a failed load; both values stay -1 if the file cannot be opened.
            _fileLength = -1L;
            _indexOffset = -1L;

            FileStream fs;
            try
            {
                fs = File.OpenRead(firmFileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open the file! Message: " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            fileName = firmFileName;
            _fileLength = fs.Length;
            // The whole file is held in memory, and all later parsing and saving index into this
            // buffer.
            fileBuffer = new byte[fileLength];
            try
            {
                fs.Read(fileBuffer, 0, fileBuffer.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to read the file! Message: " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // Order matters: getIndexArray starts from the offset that getIndexOffset stores.
            getIndexOffset();
            getIndexArray();
            fs.Close();
        }

        /// <summary>
        /// Linear search that returns the content offset of the first entry whose decoded name
        /// equals fname exactly, or -1. Names are compared untrimmed, so any trailing NUL padding
        /// in the stored name must also be part of fname.
        /// </summary>
        public int getFile(string fname)
        {
            for (int i = 0; i < firmIndex.Length; i++)
            {
                if (firmIndex[i].binFileName == fname)
                    return firmIndex[i].binOffset;
            }
            return -1;
        }

        /// <summary>
        /// Same search, but also reports the content length; binLength stays 0 when no entry
        /// matches.
        /// </summary>
        public int getFile(string fname, out int binLength)
        {
            binLength = 0;
            for (int i = 0; i < firmIndex.Length; i++)
            {
                if (firmIndex[i].binFileName == fname)
                {
                    binLength = firmIndex[i].binFileLength;
                    return firmIndex[i].binOffset;
                }
            }
            return -1;
        }

        /// <summary>
        /// Walks variable-length records from 40 bytes past the signature until it reads a record
        /// whose length field is zero. Each record holds four 32-bit fields read with BitConverter
        /// (record length, type, content offset relative to the signature position, content
        /// length), followed by record length minus 16 name bytes. Any bounds failure shows an
        /// error and leaves firmIndex null.
        /// </summary>
        public void getIndexArray()
        {
            firmIndex = null;
            ArrayList entries = new ArrayList();
            // getIndexOffset found no signature.
            if (indexOffset == -1L)
            {
                MessageBox.Show("Object not initialized properly!", "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            int pos = (int)(indexOffset + 40L);
            fileEnd = -1L;
            while (true)
            {
                // At least four bytes must remain to read the length field.
                if (pos < 0 || pos > fileBuffer.Length - 4)
                {
                    showIndexError();
                    return;
                }

                rkIndex entry = new rkIndex();
                entry.indexLength = BitConverter.ToInt32(fileBuffer, pos);
                if (entry.indexLength == 0)
                    break;

                // A record shorter than its 16-byte header, or one that runs past the buffer, is
                // rejected; this also keeps the three field reads below in range.
                if (entry.indexLength < 16 || entry.indexLength > fileBuffer.Length - pos)
                {
                    showIndexError();
                    return;
                }

                entry.fileType = BitConverter.ToInt32(fileBuffer, pos + 4);
                // The offset field is unsigned and relative to the signature, e.g. indexOffset 100
                // and a field of 512 put the content at 612. The sum is held as a long so it is
                // checked before being narrowed to int.
                long binOffset = indexOffset + BitConverter.ToUInt32(fileBuffer, pos + 8);
                entry.binFileLength = BitConverter.ToInt32(fileBuffer, pos + 12);
                if (entry.binFileLength < 0 || binOffset + entry.binFileLength > fileBuffer.Length)
                {
                    showIndexError();
                    return;
                }
                entry.binOffset = (int)binOffset;
                if (entry.indexLength > 16)
                {
                    // Name bytes are kept raw so saveToFile can write them back unchanged.
                    entry.filenameBuffer = new byte[entry.indexLength - 16];
                    Buffer.BlockCopy(fileBuffer, pos + 16, entry.filenameBuffer, 0, entry.indexLength - 16);
                }
                if (entry.filenameBuffer != null)
                    entry.binFileName = Encoding.Default.GetString(entry.filenameBuffer, 0, entry.filenameBuffer.Length);
                if (entry.binFileLength > 0)
                {
                    // Zero-length entries keep content null.
                    entry.content = new byte[entry.binFileLength];
                    Buffer.BlockCopy(fileBuffer, entry.binOffset, entry.content, 0, entry.binFileLength);
                }
                pos += entry.indexLength;
                entries.Add(entry);
            }

            firmIndex = new rkIndex[entries.Count];
            for (int i = 0; i < entries.Count; i++)
                firmIndex[i] = (rkIndex)entries[i];

            // pos now points at the zero terminator, so indexEnd is the byte after it.
            indexEnd = pos + 4;
            fileEnd = indexEnd;
            // fileEnd follows the last entry in index order, not the highest content offset.
            if (firmIndex.Length > 0)
                fileEnd = firmIndex[firmIndex.Length - 1].binOffset + firmIndex[firmIndex.Length - 1].binFileLength;

            // Bytes between one file's content and the next are kept as that file's tail.
            int gap = 0;
            // Only positive gaps are kept; overlapping or out-of-order contents give a zero or
            // negative gap and no tail. For example, entry 0 at 612 with length 100 and entry 1 at
            // 720 give an 8-byte tail copied from 712. The last entry never gets a tail, since the
            // bytes after it are covered by fileEnd.
            for (int i = 0; i < firmIndex.Length - 1; i++)
            {
                gap = firmIndex[i + 1].binOffset - (firmIndex[i].binOffset + firmIndex[i].binFileLength);
                if (gap > 0)
                {
                    firmIndex[i].tail = new byte[gap];
                    Buffer.BlockCopy(fileBuffer, firmIndex[i].binOffset + firmIndex[i].binFileLength, firmIndex[i].tail, 0, firmIndex[i].tail.Length);
                }
            }
        }

        private void showIndexError()
        {
            MessageBox.Show("The file index is damaged!", "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Scans byte by byte for the first occurrence of the signature and stores its position, or
        /// -1 when none is found.
        /// </summary>
        private void getIndexOffset()
        {
            byte[] signature = new byte[] { 40, 0, 0, 0, 82, 75, 84, 83 };
            for (int pos = 0; pos < fileLength - signature.Length; pos++)
            {
                int matched = 0;
                for (; matched < signature.Length; matched++)
                {
                    if (fileBuffer[pos + matched] != signature[matched])
                        break;
                }
                if (matched == signature.Length)
                {
                    _indexOffset = pos;
                    return;
                }
            }
            _indexOffset = -1L;
        }

        /// <summary>
        /// Writes a new image in this order: the original bytes up to the first record, a rebuilt
        /// index, the original padding between index and content, each entry's content and tail in
        /// index order, and finally the original bytes after fileEnd. Content offsets are
        /// recomputed, so a replaced content of a new length shifts every later entry.
        /// </summary>
        public void saveToFile(string filename)
        {
            DialogResult answer = MessageBox.Show("I don't promise the saved file is ok! Continue? \n我不保证保存的文件能正常刷机！继续吗？", "Confirm", MessageBoxButtons.YesNo);
            if (answer != DialogResult.Yes)
                return;

            FileStream fs = null;
            try
            {
                fs = File.Open(filename, FileMode.Create);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create the file! Message" + ex.Message);
                return;
            }

            fs.Seek(0L, SeekOrigin.Begin);
            // The header and every byte up to the first record are copied verbatim.
            fs.Write(fileBuffer, 0, (int)(indexOffset + 40L));

            // dataOffset starts where content will begin: after the records, the four-byte
            // terminator and the original gap. Example: indexOffset 100 with two 36-byte records
            // gives 140 + 72 + 4 = 216, and an 8-byte gap moves the first content to 224.
            int dataOffset = (int)(indexOffset + 40L);
            for (int i = 0; i < firmIndex.Length; i++)
                dataOffset += firmIndex[i].length();
            dataOffset += 4;

            int gap = 0;
            if (firmIndex.Length > 0)
                gap = firmIndex[0].binOffset - (int)indexEnd;
            dataOffset += gap;

            for (int i = 0; i < firmIndex.Length; i++)
            {
                fs.Write(BitConverter.GetBytes(firmIndex[i].length()), 0, 4);
                fs.Write(BitConverter.GetBytes(firmIndex[i].fileType), 0, 4);
                // Stored relative to indexOffset, the same way getIndexArray reads it; the 224
                // above is written as 124.
                fs.Write(BitConverter.GetBytes(dataOffset - indexOffset), 0, 4);
                fs.Write(BitConverter.GetBytes(firmIndex[i].binFileLength), 0, 4);
                if (firmIndex[i].filenameBuffer != null && firmIndex[i].filenameBuffer.Length > 0)
                    fs.Write(firmIndex[i].filenameBuffer, 0, firmIndex[i].filenameBuffer.Length);
                dataOffset += firmIndex[i].binFileLength;
                // Each tail is written after its content, so the next offset skips the tail as
                // well.
                dataOffset += firmIndex[i].getTailLength();
            }

            // The zero length field is what stops getIndexArray when the file is parsed again.
            byte[] terminator = new byte[4];
            fs.Write(terminator, 0, terminator.Length);
            if (gap > 0)
                fs.Write(fileBuffer, (int)indexEnd, gap);

            // Must follow the same order as the offset loop above, or the written offsets would
            // not match the data.
            for (int i = 0; i < firmIndex.Length; i++)
            {
                if (firmIndex[i].binFileLength > 0)
                    fs.Write(firmIndex[i].content, 0, firmIndex[i].content.Length);
                if (firmIndex[i].tail != null)
                    fs.Write(firmIndex[i].tail, 0, firmIndex[i].tail.Length);
            }

            // Bytes after the original fileEnd are appended unchanged.
            if ((int)fileEnd < fileBuffer.Length)
                fs.Write(fileBuffer, (int)fileEnd, fileBuffer.Length - (int)fileEnd);
            fs.Close();
        }
    }
}
