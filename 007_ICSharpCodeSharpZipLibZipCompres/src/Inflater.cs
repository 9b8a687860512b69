/*
 * Decompresses a block-structured bit stream into a byte stream, where each block opens with a
 * one-bit final flag and a four-bit type. Inflate pulls 4096-byte chunks from a Decoder and writes
 * them to the output until Read returns 0. Decoder reads headers and block data through a
 * BitReader, which hands out bits least significant first and switches to byte-aligned reads for
 * stored blocks. Every output byte also goes into a SlidingWindow, and back-references copy
 * earlier output from there. Decoder keeps its block state between Read calls, so a match or a
 * stored block may be split across calls.
 */
using System;
using System.IO;
using ValviRex.Core.Utilities;

namespace ICSharpCode.SharpZipLib.Zip.Compression
{
    /// <summary>
    /// Decompresses block-structured compressed data. Each block starts with a
    /// final-block flag and a block type; stored, fixed-code and dynamic-code
    /// blocks are supported.
    /// </summary>
    internal sealed class Inflater
    {
        /// <summary>
        /// Decompresses everything from <paramref name="input"/> into <paramref name="output"/>.
        /// </summary>
        public static void Inflate(Stream input, Stream output)
        {
            // Read fills the whole chunk unless the data ends, so a short chunk comes only at the
            // end. The loop stops on the first 0, which the decoder returns only after the final
            // block is consumed.
            byte[] buffer = new byte[4096];
            Decoder decoder = new Decoder(input);
            while (true)
            {
                int read = decoder.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;

                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Reads decompressed data block by block from a compressed stream.
        /// </summary>
        public sealed class Decoder
        {
            #region Constants/Readonly

            /// <summary>
            /// Block type of an uncompressed block.
            /// </summary>
            private const int StoredBlock = 6;

            /// <summary>
            /// Block type of a block using the fixed Huffman codes.
            /// </summary>
            private const int FixedBlock = 9;

            /// <summary>
            /// Block type of a block carrying its own Huffman codes.
            /// </summary>
            private const int DynamicBlock = 10;

            /// <summary>
            /// Mask applied to the length of an uncompressed block.
            /// </summary>
            private const int StoredLengthMask = 56307;

            /// <summary>
            /// Symbol that ends a compressed block.
            /// </summary>
            private const int EndOfBlock = 256;

            /// <summary>
            /// Highest length symbol.
            /// </summary>
            private const int MaxLengthSymbol = 285;

            #endregion

            #region - Properties and Variables -

            /// <summary>
            /// Single bit source for headers, Huffman symbols and stored bytes, so every read must
            /// happen in stream order.
            /// </summary>
            private BitReader bitReader;

            /// <summary>
            /// Literal/length and distance trees of the current Huffman block; null while a stored
            /// block is open.
            /// </summary>
            private HuffmanTrees trees;

            /// <summary>
            /// Taken from the header's first bit; once true, the next ReadBlockHeader call returns
            /// false and decoding finishes.
            /// </summary>
            private bool isFinalBlock;

            /// <summary>
            /// Raw bytes still to copy from the current stored block; 0 for Huffman blocks.
            /// </summary>
            private int storedRemaining;

            /// <summary>
            /// Bit offset of the current header, taken before its flag bit is read.
            /// </summary>
            private long blockStartBit;

            /// <summary>
            /// Reader bit offset after the last header or data read.
            /// </summary>
            private long bitPosition;

            /// <summary>
            /// Once set, Read returns 0 on every call without touching the input.
            /// </summary>
            private bool isFinished;

            /// <summary>
            /// Match bytes still owed when a back-reference was cut short by a full buffer; these
            /// are finished first on the next Read.
            /// </summary>
            private int copyRemaining;

            /// <summary>
            /// True once the end-of-block symbol is decoded; stored blocks set it at once so they
            /// never take the Huffman path.
            /// </summary>
            private bool blockEnded;

            /// <summary>
            /// Holds the last 32769 output bytes, which is the furthest a back-reference may reach.
            /// </summary>
            private SlidingWindow window = new SlidingWindow(32769);

            /// <summary>
            /// A value of -1 means no block is open and a header must be read next.
            /// </summary>
            private int blockType = -1;

            /// <summary>
            /// Distance of the pending match counted by copyRemaining.
            /// </summary>
            private int copyDistance = -1;

            #endregion

            #region Constructors

            public Decoder(Stream input)
            {
                bitReader = new BitReader(input);
            }

            #endregion

            #region Read .. Skip

            /// <summary>
            /// Reads up to <paramref name="count"/> decompressed bytes.
            /// </summary>
            /// <returns>The number of bytes read, 0 at the end of the data.</returns>
            public int Read(byte[] buffer, int offset, int count)
            {
                // A zero count returns before any header is read, so no input is consumed.
                if (count == 0 || isFinished)
                    return 0;

                int total = 0;
                while (total < count)
                {
                    // Looping here lets one call pass from an exhausted block straight through one
                    // or more headers.
                    while (blockType < 0 && !isFinished)
                        isFinished = !ReadBlockHeader();

                    if (isFinished)
                        break;

                    int read = ReadBlockData(buffer, offset + total, count - total);
                    // Zero output marks the block as done, and the next pass opens a new one. For
                    // example, with 10 bytes asked and 4 left in a stored block, the first pass
                    // gives 4 and the second gives 0 and resets blockType, and the rest comes from
                    // the next block.
                    if (read > 0)
                        total += read;
                    else
                        blockType = -1;
                }

                return total;
            }

            /// <summary>
            /// Skips the given number of decompressed bytes.
            /// </summary>
            /// <returns>True if all bytes could be skipped.</returns>
            public bool Skip(int count)
            {
                // Decodes into a scratch buffer in steps of at most 1024 bytes and returns false
                // if the data ends first. For example, Skip(2500) reads 1024, 1024 and then 452.
                byte[] buffer = new byte[1024];
                int read;
                while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
                    count -= read;

                return count <= 0;
            }

            /// <summary>
            /// Reads and discards all remaining decompressed data.
            /// </summary>
            public void SkipToEnd()
            {
                // Output is discarded, but the window and reader still advance as in normal reads.
                byte[] buffer = new byte[1024];
                do
                {
                } while (Read(buffer, 0, 1024) > 0);
            }

            #endregion

            #region Block header .. Block data

            /// <summary>
            /// Returns false once the final block has been consumed. Otherwise it reads the flag
            /// and type, prepares that block's state and throws on an unknown type.
            /// </summary>
            private bool ReadBlockHeader()
            {
                if (isFinalBlock)
                    return false;

                blockStartBit = bitReader.BitPosition;
                isFinalBlock = bitReader.ReadBits(1) > 0;
                blockType = bitReader.ReadBits(4);

                if (blockType == StoredBlock)
                {
                    // Stored data starts on a byte boundary, so the unused bits of the current
                    // byte are dropped before the length is read.
                    bitReader.AlignToByte();
                    // The 16 length bits, read least significant first, are combined with
                    // StoredLengthMask to give the byte count that ReadBlockData copies raw.
                    storedRemaining = bitReader.ReadBits(16) ^ StoredLengthMask;
                    trees = null;
                    // Setting blockEnded keeps stored blocks off the Huffman path; their progress
                    // is tracked by storedRemaining instead.
                    blockEnded = true;
                }
                else if (blockType == FixedBlock)
                {
                    storedRemaining = 0;
                    trees = HuffmanTables.FixedTrees;
                    blockEnded = false;
                }
                else if (blockType == DynamicBlock)
                {
                    HuffmanCode[] literalCodes, distanceCodes;
                    // The code definitions follow the header directly, so they must be read before
                    // any symbol of the block.
                    ReadDynamicCodes(bitReader, out literalCodes, out distanceCodes);
                    storedRemaining = 0;
                    trees = HuffmanTables.CreateTrees(literalCodes, distanceCodes);
                    blockEnded = false;
                }
                else
                {
                    throw new InvalidDataException("Unknown block type.");
                }

                bitPosition = bitReader.BitPosition;
                return true;
            }

            /// <summary>
            /// Fills the buffer from the open block and returns the number of bytes written. A
            /// return of 0 means the block has nothing more, and Read takes that as the signal to
            /// read the next header.
            /// </summary>
            private int ReadBlockData(byte[] buffer, int offset, int count)
            {
                int start = offset;

                if (blockType == StoredBlock)
                {
                    if (storedRemaining > 0)
                    {
                        int length = Math.Min(count, storedRemaining);
                        // ReadBytes may return fewer bytes than asked, and the rest is read on a
                        // later call. Stored bytes also go into the window so later blocks can
                        // refer back to them.
                        int read = bitReader.ReadBytes(buffer, offset, length);
                        window.Write(buffer, offset, read);
                        storedRemaining -= read;
                        count -= read;
                        offset += read;
                    }
                }
                else if (!blockEnded)
                {
                    // A match cut off in the previous call is finished before any new symbol,
                    // which keeps the output in order.
                    if (copyRemaining > 0)
                        CopyMatch(buffer, ref offset, ref count);

                    if (count > 0)
                    {
                        do
                        {
                            int symbol = DecodeSymbol(bitReader, trees.LiteralTree);
                            // After the end-of-block symbol, later calls return 0 for this block
                            // because blockEnded is checked before decoding.
                            blockEnded = symbol == EndOfBlock;
                            if (blockEnded)
                                break;

                            if (symbol < EndOfBlock)
                            {
                                buffer[offset++] = (byte)symbol;
                                window.WriteByte((byte)symbol);
                                count--;
                                continue;
                            }

                            if (symbol <= MaxLengthSymbol)
                            {
                                // Length symbols map to a base length plus extra bits, and the
                                // distance code follows right after them in the stream.
                                int length = DecodeLength(bitReader, symbol);
                                int distance = DecodeDistance(bitReader, trees.DistanceTree);
                                // A distance beyond the window, or beyond all bytes produced so
                                // far, would read unwritten data. For example, after 3 output
                                // bytes a distance of 4 throws.
                                if (distance <= 0 || distance > window.Size || distance > window.TotalWritten)
                                    throw new InvalidDataException("Invalid back-reference distance.");

                                copyDistance = distance;
                                copyRemaining = length;
                                // CopyMatch may stop at the end of the buffer and leave
                                // copyRemaining for the next call; count is then 0, so the loop
                                // ends.
                                CopyMatch(buffer, ref offset, ref count);
                            }
                        } while (count > 0);
                    }
                }

                bitPosition = bitReader.BitPosition;
                return offset - start;
            }

            /// <summary>
            /// Copies up to count bytes of the pending match. The window returns at most
            /// copyDistance bytes, so a match longer than its distance is built by repeating that
            /// chunk, since such output repeats with period copyDistance. For example, a distance
            /// of 3 over 'abc' with length 8 gives 'abc', 'abc' and then 'ab', which is 'abcabcab'.
            /// </summary>
            private void CopyMatch(byte[] buffer, ref int offset, ref int count)
            {
                int length = Math.Min(copyRemaining, count);
                byte[] data = window.GetBytes(copyDistance, Math.Min(length, copyDistance));
                count -= length;
                copyRemaining -= length;

                while (length > data.Length)
                {
                    Array.Copy(data, 0, buffer, offset, data.Length);
                    offset += data.Length;
                    length -= data.Length;
                    // Each chunk enters the window as it is emitted, so the window always matches
                    // the output, and a later call resuming this match reads from it.
                    window.Write(data, 0, data.Length);
                }

                Array.Copy(data, 0, buffer, offset, length);
                offset += length;
                window.Write(data, 0, length);
            }

            #endregion

            #region Symbols .. Lengths .. Distances .. Trees

            /// <summary>
            /// Walks the tree one bit at a time, taking One for 1 and Zero for 0, until a leaf is
            /// reached. A missing branch means the bits form no valid code.
            /// </summary>
            private static int DecodeSymbol(BitReader reader, HuffmanNode node)
            {
                while (node != null && !node.IsLeaf)
                    node = reader.ReadBits(1) > 0 ? node.One : node.Zero;

                if (node == null)
                    throw new InvalidDataException("Invalid code in compressed data.");

                return node.Value;
            }

            private static int DecodeLength(BitReader reader, int symbol)
            {
                int length, extraBits;
                // The base length and extra-bit count come from the symbol, and the extra bits are
                // added as an unsigned offset.
                HuffmanTables.GetLengthBase(symbol, out length, out extraBits);
                if (extraBits > 0)
                    return length + reader.ReadBits(extraBits);

                return length;
            }

            private static int DecodeDistance(BitReader reader, HuffmanNode tree)
            {
                int symbol = DecodeSymbol(reader, tree);
                // The symbol is checked against both tables before indexing, so an out-of-range
                // symbol raises InvalidDataException rather than an index error.
                if (symbol < 0 || symbol >= HuffmanTables.DistanceBase.Length || symbol >= HuffmanTables.DistanceExtraBits.Length)
                    throw new InvalidDataException("Invalid distance symbol.");

                int distance = HuffmanTables.DistanceBase[symbol];
                int extraBits = HuffmanTables.DistanceExtraBits[symbol];
                if (extraBits <= 0)
                    return distance;

                return distance + reader.ReadBits(extraBits);
            }

            private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
            {
                // The counts fall in these ranges: literal/length 257 to 288, distance 1 to 32 and
                // code-length 4 to 19.
                int literalCount = reader.ReadBits(5) + 257;
                int distanceCount = reader.ReadBits(5) + 1;
                int codeLengthCount = reader.ReadBits(4) + 4;
                int[] order = HuffmanTables.CodeLengthOrder;
                int[] codeLengthLengths = new int[19];

                // Code-length lengths come in the permuted order from HuffmanTables.CodeLengthOrder; entries not
                // sent stay 0.
                for (int i = 0; i < codeLengthCount; i++)
                    codeLengthLengths[order[i]] = reader.ReadBits(3);

                HuffmanNode codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CreateCodes(codeLengthLengths));
                // One sequence covers literal and distance lengths together, so a repeat run may
                // cross from one part into the other.
                int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

                // The first literalCount entries belong to literal/length codes and the remainder
                // to distance codes.
                literalCodes = new HuffmanCode[literalCount];
                for (int i = 0; i < literalCount; i++)
                    literalCodes[i].Length = lengths[i];

                HuffmanTables.AssignCodes(literalCodes);

                distanceCodes = new HuffmanCode[distanceCount];
                for (int i = 0; i < distanceCount; i++)
                    distanceCodes[i].Length = lengths[i + literalCount];

                HuffmanTables.AssignCodes(distanceCodes);
            }

            /// <summary>
            /// Symbols 0 to 15 are lengths. Symbol 16 repeats the previous length 3 to 6 times, 17
            /// writes 3 to 10 zeros and 18 writes 11 to 138 zeros.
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
                        // A repeat at index 0 has no previous length, and a run past count would
                        // overrun the array; both throw.
                        if (i == 0 || i + repeat > count)
                            throw new InvalidDataException("Invalid code length repeat.");

                        for (int j = 0; j < repeat; j++)
                            lengths[i + j] = lengths[i - 1];

                        // This adds repeat - 1 because the for loop adds the final 1. For example,
                        // at i 5 with repeat 4, entries 5 to 8 are set and the next symbol goes to
                        // 9.
                        i += repeat - 1;
                    }
                    else if (symbol == 17)
                    {
                        int zeros = reader.ReadBits(3) + 3;
                        if (i + zeros > count)
                            throw new InvalidDataException("Invalid code length repeat.");

                        // Zeros need no writing because a new array starts zeroed; only the index
                        // moves on.
                        i += zeros - 1;
                    }
                    else if (symbol == 18)
                    {
                        int zeros = reader.ReadBits(7) + 11;
                        if (i + zeros > count)
                            throw new InvalidDataException("Invalid code length repeat.");

                        i += zeros - 1;
                    }
                }

                return lengths;
            }

            #endregion
        }

        /// <summary>
        /// Reads single bits, least significant first, from a stream.
        /// </summary>
        private sealed class BitReader
        {
            /// <summary>
            /// Loaded bits, with the oldest at bit 0; bitIndex counts the consumed bits and
            /// bitCount the loaded bits.
            /// </summary>
            private uint bitBuffer;

            private int bitIndex;

            private int bitCount;

            private Stream stream;

            /// <summary>
            /// Bits consumed so far, including bits dropped by AlignToByte and whole bytes read by
            /// ReadBytes.
            /// </summary>
            internal long BitPosition;

            internal BitReader(Stream stream)
            {
                this.stream = stream;
            }

            internal int ReadBits(int count)
            {
                BitPosition += count;
                // Loads whole bytes until enough unconsumed bits are held, placing each new byte
                // above them. The checked cast makes end of stream, where ReadByte gives -1, throw
                // OverflowException.
                for (int missing = count - (bitCount - bitIndex); missing > 0; missing -= 8)
                {
                    bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                    bitCount += 8;
                }

                // For example, with loaded byte 10101100 and bitIndex 0, ReadBits(3) returns 100,
                // which is 4, and leaves bitIndex at 3.
                int value = (int)(bitBuffer >> bitIndex) & (1 << count) - 1;
                bitIndex += count;

                // When every loaded bit is consumed the buffer resets, which is the empty state
                // that ReadBytes relies on.
                if (bitCount == bitIndex)
                {
                    bitCount = bitIndex = 0;
                    bitBuffer = 0u;
                    return value;
                }

                // Dropping consumed bytes keeps bitIndex below 8. Because loading stops as soon as
                // enough bits are present, fewer than 8 unused bits remain after each read.
                if (bitIndex >= 8)
                {
                    bitBuffer >>= bitIndex;
                    bitCount -= bitIndex;
                    bitIndex = 0;
                }

                return value;
            }

            /// <summary>
            /// Drops the unused rest of the current byte, at most 7 bits, and counts it into
            /// BitPosition.
            /// </summary>
            internal void AlignToByte()
            {
                if (bitCount != bitIndex)
                    BitPosition += bitCount - bitIndex;

                bitCount = bitIndex = 0;
                bitBuffer = 0u;
            }

            internal int ReadBytes(byte[] buffer, int offset, int count)
            {
                // Reads straight from the stream, bypassing bitBuffer, so it keeps order only
                // after the buffer has been emptied; a short count is returned as is.
                int read = stream.Read(buffer, offset, count);
                BitPosition += read << 3;
                return read;
            }
        }

        /// <summary>
        /// Ring buffer holding the most recently decompressed bytes.
        /// </summary>
        private sealed class SlidingWindow
        {
            private byte[] buffer;

            /// <summary>
            /// Index of the next write; the bytes before it, wrapping round, are the most recent
            /// output.
            /// </summary>
            private int position;

            internal int Size;

            /// <summary>
            /// Every byte written so far, which lets the decoder reject distances that reach before
            /// the start of the output.
            /// </summary>
            internal long TotalWritten;

            internal SlidingWindow(int size)
            {
                Size = size;
                buffer = new byte[size];
            }

            internal void WriteByte(byte value)
            {
                buffer[position++] = value;
                if (position >= Size)
                    position = 0;

                TotalWritten++;
            }

            internal void Write(byte[] data, int offset, int count)
            {
                TotalWritten += count;

                if (count >= Size)
                {
                    // Only the last Size bytes can ever be referenced, so a write at least that
                    // long keeps just those and restarts at 0.
                    Array.Copy(data, offset + count - Size, buffer, 0, Size);
                    position = 0;
                    return;
                }

                if (position + count > Size)
                {
                    // For example, with Size 32769, position 32767 and count 5, 2 bytes go at the
                    // end, 3 go at the start and position becomes 3.
                    int firstPart = Size - position;
                    int secondPart = position + count - Size;
                    Array.Copy(data, offset, buffer, position, firstPart);
                    Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                    position = secondPart;
                    return;
                }

                Array.Copy(data, offset, buffer, position, count);
                position += count;
                if (position == Size)
                    position = 0;
            }

            /// <summary>
            /// Returns length bytes starting distance bytes before position. CopyMatch passes a
            /// length no greater than distance, so the copy never runs past position.
            /// </summary>
            internal byte[] GetBytes(int distance, int length)
            {
                byte[] result = new byte[length];

                if (position >= distance)
                {
                    Array.Copy(buffer, position - distance, result, 0, length);
                }
                else
                {
                    // For example, with position 2, distance 5 and length 4, tail is 3, so the
                    // bytes come from 32766 to 32768 and then from index 0.
                    int tail = distance - position;
                    if (tail < length)
                    {
                        Array.Copy(buffer, Size - tail, result, 0, tail);
                        Array.Copy(buffer, 0, result, tail, length - tail);
                    }
                    else
                    {
                        Array.Copy(buffer, Size - tail, result, 0, length);
                    }
                }

                return result;
            }
        }
    }
}
