/*
 * Decompresses a stream of Huffman-coded blocks with back-references into plain bytes. Decompress
 * pulls 4096-byte chunks from a Decoder until its Read returns 0. The Decoder reads each block
 * header through a BitReader. It then produces output in one of two ways: by copying stored bytes
 * straight from the stream, or by decoding literal/length and distance symbols with trees from
 * HuffmanTables. Every produced byte also goes into a SlidingWindow, which back-references read
 * from, so window writes must follow output order exactly. A back-reference that does not fit in
 * the caller's buffer is held in Decoder fields and resumed on the next Read.
 */
using System;
using System.IO;
using ValviRex.Core.Utilities;

sealed class Inflater
{
    public static void Decompress(Stream input, Stream output)
    {
        // Read returns 0 only after the final block is exhausted (count is never 0 here), so this
        // loop ends exactly at the end of the data whatever the chunk size.
        byte[] buffer = new byte[4096];
        Decoder decoder = new Decoder(input);
        int count;
        while (0 < (count = decoder.Read(buffer, 0, buffer.Length)))
        {
            output.Write(buffer, 0, count);
        }
    }

    /// <summary>
    /// Produces decompressed bytes on demand; the current block type, remaining stored bytes and
    /// any pending match live in fields, so Read can stop after any byte and resume on the next
    /// call.
    /// </summary>
    public sealed class Decoder
    {
        /// <summary>
        /// Block type codes come from the 4-bit field after the final-block flag; ReadBlockHeader
        /// throws for any other value.
        /// </summary>
        private const int StoredBlockType = 3;

        private const int FixedBlockType = 6;

        private const int DynamicBlockType = 8;

        /// <summary>
        /// The 16-bit stored-block length field is XORed with this value to get the byte count.
        /// </summary>
        private const int StoredLengthKey = 10242;

        /// <summary>
        /// Literal/length symbols below this value are output bytes, this value ends a Huffman
        /// block, values up to LastLengthSymbol are match lengths, and anything larger throws.
        /// </summary>
        private const int EndOfBlockSymbol = 256;

        private const int LastLengthSymbol = 285;

        public Decoder(Stream input)
        {
            this.bitReader = new BitReader(input);
        }

        /// <summary>
        /// Fills up to count bytes, reading a new block header whenever blockType is -1. A block
        /// signals it is finished by making ReadBlockData return 0, which resets blockType so the
        /// next pass reads the following header. Returns fewer than count bytes only when the final
        /// block has ended, and 0 on every call after that.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || this.endOfStream)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                while (this.blockType < 0 && !this.endOfStream)
                {
                    // ReadBlockHeader returns false only when the previous block carried the final
                    // flag, so endOfStream becomes true once the last block is exhausted.
                    this.endOfStream = !this.ReadBlockHeader();
                }
                if (this.endOfStream)
                {
                    break;
                }
                int read = this.ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    // Zero means the block has nothing left: stored bytes ran out, or the
                    // end-of-block symbol was decoded on an earlier call.
                    this.blockType = -1;
                }
            }
            return total;
        }

        /// <summary>
        /// Reads a 1-bit final flag and a 4-bit type, then sets per-type state. A stored block gets
        /// a byte count. A fixed block uses the shared trees. A dynamic block builds trees from
        /// code lengths carried in the stream. Returns false without reading once a final block has
        /// been handled.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (this.isFinalBlock)
            {
                return false;
            }
            this.blockStartBits = this.bitReader.Position;
            this.isFinalBlock = this.bitReader.ReadBits(1) > 0;
            // The type takes 4 bits after the final flag. A type matching none of the three codes
            // is refused.
            this.blockType = this.bitReader.ReadBits(4);
            if (this.blockType == StoredBlockType)
            {
                // AlignToByte drops the unread bits of the current byte. The 16-bit read then
                // consumes exactly two whole bytes and leaves the bit buffer empty, so ReadBytes
                // can take data straight from the stream.
                this.bitReader.AlignToByte();
                this.storedBytesLeft = this.bitReader.ReadBits(16) ^ StoredLengthKey;
                this.huffmanTrees = null;
                this.blockEnded = true;
            }
            else if (this.blockType == FixedBlockType)
            {
                this.storedBytesLeft = 0;
                this.huffmanTrees = HuffmanTables.FixedTrees;
                this.blockEnded = false;
            }
            else if (this.blockType == DynamicBlockType)
            {
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                this.ReadDynamicCodes(this.bitReader, out literalCodes, out distanceCodes);
                this.storedBytesLeft = 0;
                this.huffmanTrees = HuffmanTables.CreateTrees(literalCodes, distanceCodes);
                this.blockEnded = false;
            }
            else
            {
                throw new InvalidDataException("Unknown block type.");
            }
            this.bitPosition = this.bitReader.Position;
            return true;
        }

        /// <summary>
        /// Writes into buffer starting at offset and returns how many bytes were written. A stored
        /// block copies bytes until none remain. A Huffman block stops when count bytes are written
        /// or the end-of-block symbol appears; a match cut short by count stays pending in
        /// matchBytesLeft.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (this.blockType == StoredBlockType)
            {
                if (this.storedBytesLeft > 0)
                {
                    int length = Math.Min(count, this.storedBytesLeft);
                    this.bitReader.ReadBytes(buffer, offset, length);
                    this.window.Write(buffer, offset, length);
                    this.storedBytesLeft -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!this.blockEnded)
            {
                // Finish a back-reference left over from the previous call before decoding new
                // symbols.
                if (this.matchBytesLeft > 0)
                {
                    this.CopyMatch(buffer, ref offset, ref count);
                }
                // CopyMatch may already have filled the caller's buffer.
                if (count > 0)
                {
                    do
                    {
                        int symbol = DecodeSymbol(this.bitReader, this.huffmanTrees.LiteralTree);
                        this.blockEnded = symbol == EndOfBlockSymbol;
                        if (this.blockEnded)
                        {
                            break;
                        }
                        if (symbol < EndOfBlockSymbol)
                        {
                            // Literals also go to the window so later back-references can reach
                            // them.
                            buffer[offset++] = (byte)symbol;
                            this.window.WriteByte((byte)symbol);
                            count -= 1;
                            continue;
                        }
                        if (symbol > LastLengthSymbol)
                        {
                            throw new InvalidDataException("Invalid literal/length symbol.");
                        }
                        if (symbol <= LastLengthSymbol)
                        {
                            // The length is a table base plus extra bits. The distance is then
                            // decoded from the distance tree and is rejected if zero or beyond the
                            // window capacity.
                            int length = ReadLength(this.bitReader, symbol);
                            int distance = ReadDistance(this.bitReader, this.huffmanTrees.DistanceTree);
                            if (distance <= 0 || distance > this.window.Size)
                            {
                                throw new InvalidDataException("Invalid back-reference distance.");
                            }
                            this.matchDistance = distance;
                            this.matchBytesLeft = length;
                            // Only the bytes that fit are copied; any remainder waits in
                            // matchBytesLeft, and count is then 0, so the loop exits.
                            this.CopyMatch(buffer, ref offset, ref count);
                        }
                    }
                    while (count > 0);
                }
            }
            this.bitPosition = this.bitReader.Position;
            return offset - start;
        }

        /// <summary>
        /// Copies a match in chunks of at most distance bytes, because a match longer than its
        /// distance repeats bytes the match itself produces. For example, with the window ending
        /// "ab", distance 2, length 5 and room for all of it, the chunk is "ab", the loop writes
        /// "ab" twice and the final copy writes "a", giving "ababa". Each chunk also goes to the
        /// window, so a match resumed later with the same distance still reads the right bytes.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(this.matchBytesLeft, count);
            byte[] chunk = this.window.ReadBack(this.matchDistance, Math.Min(length, this.matchDistance));
            // count and matchBytesLeft drop by the full length up front; the loop below only
            // advances offset.
            count -= length;
            this.matchBytesLeft -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                this.window.Write(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            this.window.Write(chunk, 0, length);
        }

        /// <summary>
        /// Decodes and discards up to count bytes in 1024-byte steps. Returns true if all of them
        /// were available, false if the data ended first; a count of zero or less returns true
        /// without reading.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = this.Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards everything up to the end of the final block.
        /// </summary>
        public void SkipToEnd()
        {
            byte[] buffer = new byte[1024];
            while (this.Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// A tree whose root is already a leaf returns its symbol without reading any bits.
        /// </summary>
        private static int DecodeSymbol(BitReader reader, HuffmanNode node)
        {
            // Leaves carry the symbol. A 1-bit follows One and a 0-bit follows Zero. Reaching
            // null means the bits match no code.
            while (node != null && !node.IsLeaf)
            {
                node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
            }
            if (node == null)
            {
                throw new InvalidDataException("Invalid Huffman code.");
            }
            return node.Value;
        }

        /// <summary>
        /// The extra bits follow the Huffman symbol as a plain number added to the base from
        /// HuffmanTables.GetLengthBase.
        /// </summary>
        private static int ReadLength(BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            HuffmanTables.GetLengthBase(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }
            return baseLength;
        }

        /// <summary>
        /// The decoded distance symbol indexes both DistanceBase and DistanceExtraBits.
        /// </summary>
        private static int ReadDistance(BitReader reader, HuffmanNode tree)
        {
            int code = DecodeSymbol(reader, tree);
            int baseDistance = HuffmanTables.DistanceBase[code];
            int extraBits = HuffmanTables.DistanceExtraBits[code];
            if (extraBits > 0)
            {
                return baseDistance + reader.ReadBits(extraBits);
            }
            return baseDistance;
        }

        /// <summary>
        /// The header holds three counts minus their minimums: 5 bits for literal/length lengths
        /// (plus 257), 5 bits for distance lengths (plus 1) and 4 bits for code-length lengths
        /// (plus 4). For example, fields 29, 29 and 15 give 286, 30 and 19. 3-bit lengths for the
        /// code-length tree follow.
        /// </summary>
        private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = HuffmanTables.CodeLengthOrder;
            int[] codeLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
            {
                // Code-length code lengths arrive in the permuted order from HuffmanTables.CodeLengthOrder. Entries
                // not sent stay 0.
                codeLengths[order[i]] = reader.ReadBits(3);
            }
            HuffmanNode codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CreateCodes(codeLengths));
            // Both alphabets' lengths are read as one sequence, so a repeat run can cross from
            // literal lengths into distance lengths before the split below.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (int j = 0; j < literalCount; j++)
            {
                literalCodes[j].Length = lengths[j];
            }
            HuffmanTables.AssignCodes(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (int k = 0; k < distanceCount; k++)
            {
                distanceCodes[k].Length = lengths[k + literalCount];
            }
            HuffmanTables.AssignCodes(distanceCodes);
        }

        /// <summary>
        /// Symbols 0 to 15 are lengths themselves. 16 repeats the previous length 3 to 6 times (2
        /// extra bits). 17 writes 3 to 10 zeros (3 bits). 18 writes 11 to 138 zeros (7 bits). A run
        /// past count, or 16 at the first position, throws.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            for (int i = 0; i < count; i++)
            {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[i] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    if (i == 0 || i + repeat > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    for (int j = 0; j < repeat; j++)
                    {
                        lengths[i + j] = lengths[i - 1];
                    }
                    // The -1 leaves the for loop's i++ to step past the last filled entry; for
                    // example, i = 4 and repeat = 3 fill entries 4 to 6, and the next symbol goes
                    // to 7.
                    i += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    if (i + zeros > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    // Zero runs need no writes because a new int array starts all zeros.
                    i += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    if (i + zeros > count)
                    {
                        throw new InvalidDataException("Invalid code length repeat.");
                    }
                    i += zeros - 1;
                }
            }
            return lengths;
        }

        private BitReader bitReader;

        /// <summary>
        /// Null for stored blocks, which never decode symbols.
        /// </summary>
        private HuffmanTrees huffmanTrees;

        private bool isFinalBlock;

        private int storedBytesLeft;

        private long blockStartBits;

        private long bitPosition;

        private bool endOfStream;

        /// <summary>
        /// Bytes of the current back-reference not yet copied; matchDistance keeps its distance so
        /// CopyMatch can resume.
        /// </summary>
        private int matchBytesLeft;

        /// <summary>
        /// Set once the end-of-block symbol is decoded; the next ReadBlockData for that block then
        /// returns 0.
        /// </summary>
        private bool blockEnded;

        private SlidingWindow window = new SlidingWindow(32769);

        /// <summary>
        /// -1 means no block is open and Read must read a header first.
        /// </summary>
        private int blockType = -1;

        private int matchDistance = -1;
    }

    /// <summary>
    /// Values come from the lowest unread bits first, with each new byte placed above the bits
    /// already buffered. Position counts consumed bits, including bits skipped by AlignToByte.
    /// </summary>
    private sealed class BitReader
    {
        internal BitReader(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// For example, on an empty buffer ReadBits(3) loads one byte, returns its low 3 bits and
        /// sets bitIndex to 3. ReadBits(6) then needs one bit more than the 5 left, so it loads a
        /// byte at bit 8 and returns bits 3 to 8. bitIndex reaches 9, so the buffer shifts right by
        /// 9, leaving bitCount 7 and bitIndex 0.
        /// </summary>
        internal int ReadBits(int count)
        {
            this.Position += count;
            for (int needed = count - (this.bitCount - this.bitIndex); needed > 0; needed -= 8)
            {
                // At end of stream ReadByte returns -1, and the checked conversion throws
                // OverflowException.
                this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitCount;
                this.bitCount += 8;
            }
            int value = (int)(this.bitBuffer >> this.bitIndex) & ((1 << count) - 1);
            this.bitIndex += count;
            if (this.bitCount == this.bitIndex)
            {
                this.bitCount = this.bitIndex = 0;
                this.bitBuffer = 0u;
                return value;
            }
            // Dropping consumed bits keeps bitIndex below 8, so unread bits stay at the bottom of
            // the 32-bit buffer.
            if (this.bitIndex >= 8)
            {
                this.bitBuffer >>= this.bitIndex;
                this.bitCount -= this.bitIndex;
                this.bitIndex = 0;
            }
            return value;
        }

        /// <summary>
        /// Counts the discarded bits in Position and empties the buffer, so the next read starts at
        /// the stream's next whole byte.
        /// </summary>
        internal void AlignToByte()
        {
            if (this.bitCount != this.bitIndex)
            {
                this.Position += this.bitCount - this.bitIndex;
            }
            this.bitCount = this.bitIndex = 0;
            this.bitBuffer = 0u;
        }

        /// <summary>
        /// Reads from the stream directly, bypassing the bit buffer; ReadExactly throws
        /// EndOfStreamException if the stream ends first, and Position advances by count * 8 bits.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            this.stream.ReadExactly(buffer, offset, count);
            this.Position += count << 3;
        }

        private uint bitBuffer;

        private int bitIndex;

        private int bitCount;

        private Stream stream;

        internal long Position;
    }

    /// <summary>
    /// Circular buffer of the most recent Size bytes; position is the next write index and wraps to
    /// 0.
    /// </summary>
    private sealed class SlidingWindow
    {
        internal SlidingWindow(int size)
        {
            this.Size = size;
            this.buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            this.buffer[this.position++] = value;
            if (this.position >= this.Size)
            {
                this.position = 0;
            }
            this.TotalWritten++;
        }

        internal void Write(byte[] data, int offset, int count)
        {
            this.TotalWritten += count;
            // Only the last Size bytes of a long write survive, stored from index 0.
            if (count >= this.Size)
            {
                Array.Copy(data, offset + count - this.Size, this.buffer, 0, this.Size);
                this.position = 0;
                return;
            }
            // For example, Size 10, position 8 and count 5 put 2 bytes at 8 and 9, 3 bytes at 0 to
            // 2, and leave position at 3.
            if (this.position + count > this.Size)
            {
                int first = this.Size - this.position;
                int second = this.position + count - this.Size;
                Array.Copy(data, offset, this.buffer, this.position, first);
                Array.Copy(data, offset + first, this.buffer, 0, second);
                this.position = second;
                return;
            }
            Array.Copy(data, offset, this.buffer, this.position, count);
            this.position += count;
            if (this.position == this.Size)
            {
                this.position = 0;
            }
        }

        /// <summary>
        /// Returns length bytes starting distance bytes before position, wrapping through the end
        /// of the buffer. CopyMatch keeps length no larger than distance. For example, Size 10,
        /// position 2, distance 5 and length 4 give back 3, so the result is buffer[7..9] and then
        /// buffer[0].
        /// </summary>
        internal byte[] ReadBack(int distance, int length)
        {
            byte[] result = new byte[length];
            if (this.position >= distance)
            {
                Array.Copy(this.buffer, this.position - distance, result, 0, length);
                return result;
            }
            int back = distance - this.position;
            if (back < length)
            {
                Array.Copy(this.buffer, this.Size - back, result, 0, back);
                Array.Copy(this.buffer, 0, result, back, length - back);
            }
            else
            {
                Array.Copy(this.buffer, this.Size - back, result, 0, length);
            }
            return result;
        }

        private byte[] buffer;

        private int position;

        internal int Size;

        /// <summary>
        /// Counts every byte passed in, including bytes later overwritten.
        /// </summary>
        internal long TotalWritten;
    }
}
