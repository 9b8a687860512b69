/*
 * Decompresses a stream of deflate-style blocks into an output stream through a pull loop:
 * Decompress calls Inflater.Read until it returns 0. Each Read reads a block header when none is
 * active, then fills the caller's buffer from that block, moving to the next header when the block
 * yields nothing. BitReader supplies values least-significant-bit first and counts its position in
 * bits. SlidingWindow keeps recent output so that back-references can copy earlier bytes. Match
 * and block state stay in Inflater fields, so a match can be split across Read calls.
 */
using System;
using System.IO;

namespace ValviRex.Core.Utilities
    {
    internal sealed class DeflateDecoder
        {
        /// <summary>
        /// Inflate the input stream into the output stream.
        /// </summary>
        /// <param name="input">The input</param>
        /// <param name="output">The output</param>
        public static void Decompress(Stream input, Stream output)
            {
            // Read may return fewer bytes than requested, so only the returned count is written on
            // each pass.
            byte[] buffer = new byte[4096];
            Inflater inflater = new Inflater(input);
            int len;
            // Read returns 0 only when length is 0 or the last block is drained, so the loop ends
            // at the end of the compressed data.
            while ((len = inflater.Read(buffer, 0, buffer.Length)) > 0)
                {
                output.Write(buffer, 0, len);
                }
            }

        /// <summary>
        /// Decodes compressed blocks from a stream.
        /// </summary>
        public sealed class Inflater
            {
            private BitReader input;
            private HuffmanTrees trees;
            private bool lastBlock;
            /// <summary>
            /// Bytes still to copy from the current type-1 block; when it reaches 0, ReadBlockData
            /// returns 0 and Read moves to the next header.
            /// </summary>
            private int storedRemaining;
            private long blockStart;
            private long blockEnd;
            private bool finished;
            /// <summary>
            /// copyRemaining and copyDistance hold a match that did not fit in the caller's buffer,
            /// so the next Read resumes it before decoding new symbols.
            /// </summary>
            private int copyRemaining;
            /// <summary>
            /// Set when symbol 256 ends a coded block, and set up front for type-1 blocks, so the
            /// Huffman path is skipped and the call returns 0.
            /// </summary>
            private bool blockEnded;

            /// <summary>
            /// The window is one byte larger than 32768, so any distance up to 32769 that passes
            /// the bounds check in ReadBlockData can be served.
            /// </summary>
            private SlidingWindow window = new SlidingWindow(32769);

            /// <summary>
            /// -1 means no block is active and Read must call ReadBlockHeader before producing
            /// data.
            /// </summary>
            private int blockType = -1;
            private int copyDistance = -1;

            public Inflater(Stream input)
                {
                this.input = new BitReader(input);
                }

            public int Read(byte[] buffer, int offset, int length)
                {
                // Once finished is set, every later call returns 0 without touching the stream.
                if (length == 0 || finished)
                    return 0;

                int total = 0;
                while (total < length)
                    {
                    // ReadBlockHeader returns false only after the block flagged as last is done,
                    // which marks the whole stream finished.
                    while (blockType < 0 && !finished)
                        finished = !ReadBlockHeader();
                    if (finished)
                        break;

                    // A result of 0 means the current block is exhausted, so blockType is reset to
                    // -1 and the loop reads the next header. The loop can still exit early with a
                    // partial total when the stream finishes.
                    int got = ReadBlockData(buffer, offset + total, length - total);
                    if (got > 0)
                        total += got;
                    else
                        blockType = -1;
                    }
                return total;
                }

            private bool ReadBlockHeader()
                {
                // The last-block flag comes from the previous header, so no bits are read after
                // the final block.
                if (lastBlock)
                    return false;

                blockStart = input.Position;
                lastBlock = input.ReadBits(1) > 0;
                // The type field is 3 bits wide. Only values 1, 4 and 5 are accepted, and any
                // other value throws.
                blockType = input.ReadBits(3);
                if (blockType == 1)
                    {
                    input.AlignToByte();
                    // Type 1 holds raw bytes starting at the next byte boundary; its 16-bit length
                    // is XORed with a fixed constant before use.
                    storedRemaining = input.ReadBits(16) ^ 15730;
                    trees = null;
                    blockEnded = true;
                    }
                else if (blockType == 4)
                    {
                    storedRemaining = 0;
                    trees = HuffmanTables.FixedTrees;
                    blockEnded = false;
                    }
                else if (blockType == 5)
                    {
                    HuffmanCode[] literalCodes;
                    HuffmanCode[] distanceCodes;
                    // Type 5 carries its own code lengths ahead of the data, and trees are built
                    // from them for this block only.
                    ReadDynamicCodes(input, out literalCodes, out distanceCodes);
                    storedRemaining = 0;
                    trees = HuffmanTables.CreateTrees(literalCodes, distanceCodes);
                    blockEnded = false;
                    }
                else
                    {
                    throw new InvalidDataException("Unknown block type.");
                    }
                blockEnd = input.Position;
                return true;
                }

            /// <summary>
            /// Inflate the current block.
            /// </summary>
            /// <param name="buffer">buffer for decompressed output</param>
            /// <returns>
            /// the number of bytes produced, or 0 if the block has no more data
            /// </returns>
            private int ReadBlockData(byte[] buffer, int offset, int length)
                {
                // The returned count is how far offset moved, so literals, match copies and raw
                // bytes all count the same way.
                int start = offset;
                if (blockType == 1)
                    {
                    if (storedRemaining > 0)
                        {
                        int count = Math.Min(length, storedRemaining);
                        input.ReadBytes(buffer, offset, count);
                        // Raw bytes also go into the window, so later matches can refer back into
                        // them.
                        window.Write(buffer, offset, count);
                        storedRemaining -= count;
                        offset += count;
                        }
                    }
                else if (!blockEnded)
                    {
                    // A match left over from the previous call is finished first. It may use up
                    // the whole buffer, leaving length at 0.
                    if (copyRemaining > 0)
                        CopyMatch(buffer, ref offset, ref length);
                    if (length > 0)
                        {
                        do
                            {
                            int symbol = DecodeSymbol(input, trees.LiteralTree);
                            // Symbol 256 ends the block. If it is the first symbol decoded, the
                            // call returns 0 and Read moves on.
                            blockEnded = symbol == 256;
                            if (blockEnded)
                                break;
                            if (symbol < 256)
                                {
                                buffer[offset++] = (byte)symbol;
                                window.WriteByte((byte)symbol);
                                length--;
                                }
                            else if (symbol <= 285)
                                {
                                // Symbols 257–285 are match lengths with extra bits; a distance
                                // code always follows them.
                                int matchLength = DecodeLength(input, symbol);
                                copyDistance = DecodeDistance(input, trees.DistanceTree);
                                // The distance must reach only bytes already produced and still
                                // held in the window; 0 and negative values are rejected as well.
                                if (copyDistance <= 0 || copyDistance > window.Size || copyDistance > window.TotalWritten)
                                    throw new InvalidDataException("Invalid match distance.");
                                copyRemaining = matchLength;
                                CopyMatch(buffer, ref offset, ref length);
                                }
                            else
                                {
                                throw new InvalidDataException("Invalid literal/length symbol.");
                                }
                            }
                        while (length > 0);
                        }
                    }
                blockEnd = input.Position;
                return offset - start;
                }

            private void CopyMatch(byte[] buffer, ref int offset, ref int length)
                {
                // Only as many bytes as fit in the buffer are copied now; the rest stays in
                // copyRemaining for the next call.
                int count = Math.Min(copyRemaining, length);
                // When the distance is shorter than the match, the source overlaps the output. The
                // code takes one period of distance bytes and repeats it. For example, with
                // distance 2 over "ab" and count 5, the chunk "ab" is copied twice and then one
                // more byte, giving "ababa".
                byte[] chunk = window.GetBytes(copyDistance, Math.Min(count, copyDistance));
                length -= count;
                copyRemaining -= count;
                while (count > chunk.Length)
                    {
                    Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                    offset += chunk.Length;
                    count -= chunk.Length;
                    // Every repeat is also written to the window, so the window tracks the output
                    // byte for byte.
                    window.Write(chunk, 0, chunk.Length);
                    }
                Array.Copy(chunk, 0, buffer, offset, count);
                offset += count;
                window.Write(chunk, 0, count);
                }

            public bool Skip(int count)
                {
                byte[] buffer = new byte[1024];
                int got;
                // Returns true when all count bytes were consumed, or false if the stream ended
                // first.
                while (count > 0 && (got = Read(buffer, 0, Math.Min(1024, count))) > 0)
                    {
                    count -= got;
                    }
                return count <= 0;
                }

            public void SkipToEnd()
                {
                byte[] buffer = new byte[1024];
                while (Read(buffer, 0, 1024) > 0)
                    {
                    }
                }

            private static int DecodeSymbol(BitReader reader, HuffmanNode node)
                {
                // Each bit picks a child, starting from the root, until a leaf is reached. A
                // missing child means the bits match no code.
                while (node != null && !node.IsLeaf)
                    {
                    node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
                    }
                if (node == null)
                    throw new InvalidDataException("Invalid Huffman code.");
                return node.Value;
                }

            private static int DecodeLength(BitReader reader, int symbol)
                {
                int baseLength;
                int extraBits;
                // The base length and the number of extra bits come from the table for the symbol.
                // The extra bits are added to the base.
                HuffmanTables.GetLengthBase(symbol, out baseLength, out extraBits);
                if (extraBits > 0)
                    return baseLength + reader.ReadBits(extraBits);
                return baseLength;
                }

            private static int DecodeDistance(BitReader reader, HuffmanNode tree)
                {
                int code = DecodeSymbol(reader, tree);
                // The code is checked against both tables, so a tree with more symbols than the
                // tables cannot index past them.
                if (code < 0 || code >= HuffmanTables.DistanceBase.Length || code >= HuffmanTables.DistanceExtraBits.Length)
                    throw new InvalidDataException("Invalid distance code.");
                int baseDistance = HuffmanTables.DistanceBase[code];
                int extraBits = HuffmanTables.DistanceExtraBits[code];
                if (extraBits > 0)
                    return baseDistance + reader.ReadBits(extraBits);
                return baseDistance;
                }

            private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
                {
                // The counts are stored with offsets: 257 to 288 literal/length codes, 1 to 32
                // distance codes and 4 to 19 code-length codes.
                int literalCount = reader.ReadBits(5) + 257;
                int distanceCount = reader.ReadBits(5) + 1;
                int codeLengthCount = reader.ReadBits(4) + 4;
                int[] order = HuffmanTables.CodeLengthOrder;
                int[] codeLengths = new int[19];
                for (int i = 0; i < codeLengthCount; i++)
                    {
                    // Code-length lengths arrive in the order given by CodeLengthOrder. Slots not
                    // sent stay 0 and get no code.
                    codeLengths[order[i]] = reader.ReadBits(3);
                    }

                HuffmanNode codeLengthTree = HuffmanTables.BuildTree(HuffmanTables.CreateCodes(codeLengths));
                // Literal and distance lengths are read as one sequence, so a repeat can run from
                // the literal part into the distance part.
                int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

                literalCodes = new HuffmanCode[literalCount];
                for (int i = 0; i < literalCount; i++)
                    {
                    // The first literalCount lengths form the literal/length alphabet and the rest
                    // form the distance alphabet. AssignCodes then derives the codes from the
                    // lengths.
                    literalCodes[i].Length = lengths[i];
                    }
                HuffmanTables.AssignCodes(literalCodes);

                distanceCodes = new HuffmanCode[distanceCount];
                for (int i = 0; i < distanceCount; i++)
                    {
                    distanceCodes[i].Length = lengths[i + literalCount];
                    }
                HuffmanTables.AssignCodes(distanceCodes);
                }

            private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
                {
                int[] lengths = new int[count];
                for (int i = 0; i < count; i++)
                    {
                    int symbol = DecodeSymbol(reader, tree);
                    // Symbols 0–15 are code lengths themselves. Symbols 16–18 are run codes.
                    if (symbol < 16)
                        {
                        lengths[i] = symbol;
                        }
                    else if (symbol == 16)
                        {
                        int repeat = reader.ReadBits(2) + 3;
                        // Symbol 16 repeats the previous length 3 to 6 times, so it cannot be
                        // first and cannot run past count.
                        if (i == 0 || i + repeat > count)
                            throw new InvalidDataException("Invalid code length repeat.");
                        for (int j = 0; j < repeat; j++)
                            {
                            lengths[i + j] = lengths[i - 1];
                            }
                        // The loop's own increment adds the last step. For example, at i = 5 with
                        // repeat 4, slots 5 through 8 are filled and the next symbol goes to slot
                        // 9.
                        i += repeat - 1;
                        }
                    else if (symbol == 17)
                        {
                        // Symbol 17 skips 3 to 10 slots. They stay 0 because the array starts
                        // zeroed.
                        int zeros = reader.ReadBits(3) + 3;
                        if (i + zeros > count)
                            throw new InvalidDataException("Invalid code length repeat.");
                        i += zeros - 1;
                        }
                    else if (symbol == 18)
                        {
                        // Symbol 18 skips 11 to 138 slots in the same way.
                        int zeros = reader.ReadBits(7) + 11;
                        if (i + zeros > count)
                            throw new InvalidDataException("Invalid code length repeat.");
                        i += zeros - 1;
                        }
                    }
                return lengths;
                }
            }

        private sealed class BitReader
            {
            private uint bitBuffer;
            private int bitIndex;
            private int bitCount;
            private Stream stream;
            /// <summary>
            /// Counts bits consumed, including bits dropped by AlignToByte and raw bytes counted as
            /// eight bits each.
            /// </summary>
            internal long Position;

            internal BitReader(Stream stream)
                {
                this.stream = stream;
                }

            internal int ReadBits(int count)
                {
                Position += count;
                // Only the bits not already buffered are fetched, one byte at a time, each placed
                // above the bits already held.
                for (int needed = count - (bitCount - bitIndex); needed > 0; needed -= 8)
                    {
                    // At end of stream ReadByte returns -1. The checked cast then throws
                    // OverflowException instead of reading more bits.
                    bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                    bitCount += 8;
                    }
                // Values come out least-significant-bit first. For example, ReadBits(3) on a fresh
                // byte returns its low three bits and leaves bitIndex at 3.
                int result = (int)(bitBuffer >> bitIndex) & ((1 << count) - 1);
                bitIndex += count;
                if (bitCount == bitIndex)
                    {
                    bitCount = bitIndex = 0;
                    bitBuffer = 0u;
                    return result;
                    }
                // Consumed whole bytes are shifted out so the 32-bit buffer keeps room for the
                // next fetch.
                if (bitIndex >= 8)
                    {
                    bitBuffer >>= bitIndex;
                    bitCount -= bitIndex;
                    bitIndex = 0;
                    }
                return result;
                }

            internal void AlignToByte()
                {
                // Every buffered bit not yet read is discarded and counted in Position, and
                // reading goes on from the stream's current byte.
                if (bitCount != bitIndex)
                    {
                    Position += bitCount - bitIndex;
                    }
                bitCount = bitIndex = 0;
                bitBuffer = 0u;
                }

            internal void ReadBytes(byte[] buffer, int offset, int count)
                {
                // Reads directly from the stream, bypassing the bit buffer, so it must follow
                // AlignToByte.
                stream.ReadExactly(buffer, offset, count);
                Position += count << 3;
                }
            }

        private sealed class SlidingWindow
            {
            private byte[] buffer;
            private int position;
            internal int Size;
            /// <summary>
            /// Counts every byte ever written, with no wrap. ReadBlockData compares it with
            /// distances to reject references to bytes before the start.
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
                    {
                    position = 0;
                    }
                TotalWritten++;
                }

            internal void Write(byte[] bytes, int offset, int count)
                {
                TotalWritten += count;
                // A write at least as long as the window keeps only its last Size bytes, with the
                // oldest at index 0.
                if (count >= Size)
                    {
                    Array.Copy(bytes, offset + count - Size, buffer, 0, Size);
                    position = 0;
                    return;
                    }
                // A write that crosses the end of the buffer is split, and position ends just
                // after the wrapped part.
                if (position + count > Size)
                    {
                    int first = Size - position;
                    int rest = position + count - Size;
                    Array.Copy(bytes, offset, buffer, position, first);
                    Array.Copy(bytes, offset + first, buffer, 0, rest);
                    position = rest;
                    return;
                    }
                Array.Copy(bytes, offset, buffer, position, count);
                position += count;
                if (position == Size)
                    {
                    position = 0;
                    }
                }

            internal byte[] GetBytes(int distance, int count)
                {
                byte[] result = new byte[count];
                // The distance is counted back from position, which is the slot after the newest
                // byte.
                if (position >= distance)
                    {
                    Array.Copy(buffer, position - distance, result, 0, count);
                    }
                else
                    {
                    // The span begins before index 0 and continues from the end of the array. For
                    // example, with Size 10, position 3, distance 5 and count 4, bytes 8–9 are
                    // copied and then bytes 0–1.
                    int wrapped = distance - position;
                    if (wrapped < count)
                        {
                        Array.Copy(buffer, Size - wrapped, result, 0, wrapped);
                        Array.Copy(buffer, 0, result, wrapped, count - wrapped);
                        }
                    else
                        {
                        Array.Copy(buffer, Size - wrapped, result, 0, count);
                        }
                    }
                return result;
                }
            }
        }
    }
