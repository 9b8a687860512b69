/*
 * Compresses written bytes into deflate-style blocks. CompressingStream gathers writes in an
 * 8192-byte buffer and passes them to BlockEncoder as full buffers, or as large writes cut into
 * chunks of at most 32768 bytes. BlockEncoder has a Matcher turn each chunk into a TokenList of
 * literals and back-references, counts symbol frequencies, prices stored, fixed-code and
 * dynamic-code forms, and writes the cheapest through a BitWriter. The Matcher keeps earlier
 * chunks in a SlidingWindow indexed by a HashChain, so matches can reach into previous blocks
 * until Reset. Flush ends with a byte-aligned sync block, and the stream's Dispose writes the
 * final block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValviRex.Core.Utilities;

internal sealed class Deflate
{
    /// <summary>
    /// Write-only stream wrapper. It owns one BlockEncoder bound to the base stream, and every byte
    /// reaching the base stream goes through that encoder.
    /// </summary>
    public sealed class CompressingStream : Stream
    {
        private Stream baseStream;
        private bool leaveOpen;
        private bool isOpen;
        private BlockEncoder encoder;
        /// <summary>
        /// writeBuffer holds pending input, and writeBufferLength counts its used bytes; that count
        /// stays between 0 and 8192 after each Write.
        /// </summary>
        private byte[] writeBuffer;
        private int writeBufferLength;
        public Stream BaseStream {
            get {
                return baseStream;
            }
        }
        /// <summary>
        /// Defaults to disposing the base stream when this stream is disposed.
        /// </summary>
        public CompressingStream(Stream stream) : this(stream, false) {
        }
        public CompressingStream(Stream stream, bool leaveOpen) {
            baseStream = stream;
            this.leaveOpen = leaveOpen;
            isOpen = true;
            writeBuffer = new byte[8192];
            encoder = new BlockEncoder(stream);
        }
        public override bool CanSeek {
            get {
                return false;
            }
        }
        public override bool CanRead {
            get {
                return false;
            }
        }
        public override bool CanWrite {
            get {
                return true;
            }
        }
        /// <summary>
        /// Length, Position, Seek, SetLength and Read return zero or do nothing rather than
        /// throwing, so callers that ignore CanSeek and CanRead get no error.
        /// </summary>
        public override long Length {
            get {
                return 0L;
            }
        }
        public override long Position {
            get {
                return 0L;
            }
            set {
            }
        }
        public override long Seek(long offset, SeekOrigin origin) {
            return 0L;
        }
        public override void SetLength(long value) {
        }
        /// <summary>
        /// Guards Write and Flush once Dispose has cleared isOpen.
        /// </summary>
        private void EnsureOpen() {
            if (!isOpen) {
                throw new InvalidOperationException("Stream is closed.");
            }
        }
        public override int Read(byte[] buffer, int offset, int count) {
            return 0;
        }
        public override void Write(byte[] buffer, int offset, int count) {
            EnsureOpen();
            // If the new bytes would not fit, the pending bytes go out as their own block first,
            // which keeps block order the same as write order. Example: 8000 bytes are pending and
            // a 300-byte write arrives; 8300 exceeds 8192, so the 8000 bytes are encoded and the
            // 300 start a fresh buffer.
            if (writeBufferLength + count > 8192) {
                FlushWriteBuffer();
            }
            // Writes of 8192 bytes or more bypass the buffer. They are cut into 32768-byte blocks
            // while more than 32768 bytes remain, and the remainder, up to 32768, is the last
            // block: 70000 bytes become blocks of 32768, 32768 and 4464.
            if (count >= 8192) {
                int position = 0;
                while (count - position > BlockEncoder.MaxBlockSize) {
                    encoder.WriteBlock(buffer, offset + position, BlockEncoder.MaxBlockSize, false);
                    position += BlockEncoder.MaxBlockSize;
                }
                encoder.WriteBlock(buffer, offset + position, count - position, false);
                return;
            }
            // At this point count is below 8192 and the buffer was emptied if needed, so the copy
            // cannot overrun it.
            Array.Copy(buffer, offset, writeBuffer, writeBufferLength, count);
            writeBufferLength += count;
            // A buffer filled to exactly 8192 is encoded at once rather than waiting for the next
            // Write.
            if (writeBufferLength == 8192) {
                FlushWriteBuffer();
            }
        }
        /// <summary>
        /// Encodes pending bytes as a non-final block. With nothing pending it writes nothing.
        /// </summary>
        private void FlushWriteBuffer() {
            if (writeBufferLength > 0) {
                encoder.WriteBlock(writeBuffer, 0, writeBufferLength, false);
                writeBufferLength = 0;
            }
        }
        /// <summary>
        /// Pushes pending bytes out, then adds an empty block that ends byte-aligned, so everything
        /// written so far can be read from the base stream before the stream ends.
        /// </summary>
        public override void Flush() {
            EnsureOpen();
            if (writeBufferLength > 0) {
                FlushWriteBuffer();
            }
            // Sync true and isFinal false select the stored form of the empty block.
            encoder.WriteEmptyBlock(true, false);
            BaseStream.Flush();
        }
        /// <summary>
        /// Writes the last block with the final flag set. Pending bytes become the final data
        /// block; otherwise an empty fixed-code block ends the stream. Either way the bit writer is
        /// padded to a byte.
        /// </summary>
        private void Finish() {
            if (writeBufferLength > 0) {
                encoder.WriteBlock(writeBuffer, 0, writeBufferLength, true);
                return;
            }
            encoder.WriteEmptyBlock(false, true);
        }
        /// <summary>
        /// Close and Dispose both end here. The final block must be written before the base
        /// stream is disposed. The isOpen check means a second Dispose writes nothing.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (isOpen) {
                Finish();
                // Clearing the encoder and buffer drops the compressor's window and hash tables.
                // The base stream is disposed and cleared only when leaveOpen is false.
                writeBuffer = null;
                encoder = null;
                if (!leaveOpen) {
                    baseStream.Dispose();
                    baseStream = null;
                }
                isOpen = false;
            }
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Turns byte chunks into blocks on one output stream. It keeps one BitWriter and one Matcher
    /// for its whole life, so blocks must be written in stream order, and the Matcher's history
    /// links consecutive calls.
    /// </summary>
    public sealed class BlockEncoder
    {
        /// <summary>
        /// Largest chunk that CompressingStream hands to WriteBlock in one call.
        /// </summary>
        public const int MaxBlockSize = 32768;
        private Stream output;
        private BitWriter bitWriter;
        private Matcher matcher;
        /// <summary>
        /// Backing fields for the static header settings below. A value of -1 means unset, and then
        /// each getter returns its built-in default. Because they are static, a change applies to
        /// every encoder in the process.
        /// </summary>
        private static int blockTypeBits;
        private static int storedLengthMask;
        private static int storedBlockType;
        private static int fixedBlockType;
        private static int dynamicBlockType;
        public Stream Output {
            get {
                return output;
            }
        }
        /// <summary>
        /// Number of bits used for the block type after the final-flag bit. Assigning -1 restores
        /// the default.
        /// </summary>
        public static int BlockTypeBits {
            get {
                if (blockTypeBits == -1) {
                    return 4;
                }
                return blockTypeBits;
            }
            set {
                blockTypeBits = value;
            }
        }
        /// <summary>
        /// XORed with the byte count to form the 16-bit length field of stored blocks. An empty
        /// sync block writes it unchanged, since 0 XOR mask equals the mask.
        /// </summary>
        public static int StoredLengthMask {
            get {
                if (storedLengthMask == -1) {
                    return 31364;
                }
                return storedLengthMask;
            }
            set {
                storedLengthMask = value;
            }
        }
        public static int StoredBlockType {
            get {
                if (storedBlockType == -1) {
                    return 10;
                }
                return storedBlockType;
            }
            set {
                storedBlockType = value;
            }
        }
        public static int FixedBlockType {
            get {
                if (fixedBlockType == -1) {
                    return 6;
                }
                return fixedBlockType;
            }
            set {
                fixedBlockType = value;
            }
        }
        public static int DynamicBlockType {
            get {
                if (dynamicBlockType == -1) {
                    return 14;
                }
                return dynamicBlockType;
            }
            set {
                dynamicBlockType = value;
            }
        }
        /// <summary>
        /// The BitWriter and the stored-block path both write to this same stream, which is why
        /// stored data is written only after the bit writer is byte-aligned.
        /// </summary>
        public BlockEncoder(Stream stream) {
            output = stream;
            bitWriter = new BitWriter(stream);
            matcher = new Matcher();
        }
        /// <summary>
        /// Walks the TokenList layout. A symbol up to 256 is one entry; a larger symbol starts a
        /// four-entry match (length code, length extra value, distance code, distance extra value)
        /// that also has two ExtraBits entries. extraBits sums those bit counts, which stay the
        /// same whichever code tables are chosen.
        /// </summary>
        internal void CountFrequencies(TokenList tokens, out int[] literalFrequencies, out int[] distanceFrequencies, out int extraBits) {
            literalFrequencies = new int[286];
            distanceFrequencies = new int[30];
            extraBits = 0;
            int index = 0;
            int extraIndex = 0;
            while (index < tokens.Symbols.Count) {
                ushort symbol = tokens.Symbols[index];
                // Literals 0–255 and end-of-block 256 occupy one entry each.
                if (symbol <= 256) {
                    literalFrequencies[symbol]++;
                    index++;
                    continue;
                }
                literalFrequencies[symbol]++;
                // index + 2 is the distance code. index + 1 and index + 3 hold extra-bit values
                // rather than symbols, so they are skipped.
                distanceFrequencies[tokens.Symbols[index + 2]]++;
                index += 4;
                extraBits += tokens.ExtraBits[extraIndex] + tokens.ExtraBits[extraIndex + 1];
                extraIndex += 2;
            }
        }
        public void WriteEmptyBlock(bool sync, bool isFinal) {
            bitWriter.WriteBit(isFinal);
            if (sync) {
                // Sync form: a stored block header, alignment, and the length field for zero
                // bytes. This ends on a byte boundary, so whatever precedes it reaches the stream.
                bitWriter.WriteBits(StoredBlockType, BlockTypeBits);
                bitWriter.AlignToByte();
                bitWriter.WriteBits(StoredLengthMask, 16);
            } else {
                // Non-sync form: a fixed-code block holding only the end-of-block code 256.
                bitWriter.WriteBits(FixedBlockType, BlockTypeBits);
                HuffmanCode endCode = HuffmanTables.FixedLiteralCodes[256];
                bitWriter.WriteCode(endCode.Code, endCode.Length);
            }
            // After the final block the partial byte is written, so no bits are left behind in the
            // writer.
            if (isFinal) {
                bitWriter.AlignToByte();
            }
        }
        /// <summary>
        /// Stores count bytes uncompressed. Aligning before the 16-bit length keeps the writer
        /// byte-aligned, so WriteRaw can bypass the bit writer without reordering bits.
        /// </summary>
        public void WriteStoredBlock(byte[] buffer, int offset, int count, bool isFinal) {
            bitWriter.WriteBit(isFinal);
            bitWriter.WriteBits(StoredBlockType, BlockTypeBits);
            bitWriter.AlignToByte();
            int length = count ^ StoredLengthMask;
            bitWriter.WriteBits((ushort)length, 16);
            WriteRaw(buffer, offset, count);
        }
        /// <summary>
        /// Tokenizes the chunk, which also adds it to the Matcher's history, then prices three
        /// encodings and writes one of them.
        /// </summary>
        public void WriteBlock(byte[] buffer, int offset, int count, bool isFinal) {
            int[] literalFrequencies, distanceFrequencies;
            int extraBits;
            HuffmanCode[] literalCodes, distanceCodes;
            TokenList tokens = matcher.Tokenize(buffer, offset, count);
            // End-of-block is counted like any other symbol, so it gets a code in the dynamic
            // table.
            tokens.AddEndOfBlock();
            CountFrequencies(tokens, out literalFrequencies, out distanceFrequencies, out extraBits);
            int[] literalLengths = HuffmanTables.GetCodeLengths(literalFrequencies);
            int[] distanceLengths = HuffmanTables.GetCodeLengths(distanceFrequencies);
            // Stored cost is four header bytes plus the data, in bits, adjusted by the distance to
            // a byte boundary. With count 100 that is 832 bits. If 5 bits remain to the boundary,
            // 5 - 3 = 2 is added, giving 834; if 1 remains, 5 + 1 = 6 is added, giving 838.
            int storedBits = (4 + count) * 8;
            if (bitWriter.BitsToByteBoundary >= 3) {
                storedBits += bitWriter.BitsToByteBoundary - 3;
            } else {
                storedBits += 5 + bitWriter.BitsToByteBoundary;
            }
            // Dynamic cost without its header: code bits from the lengths and frequencies, plus
            // the extra bits.
            int dynamicBits = HuffmanTables.CountBits(literalLengths, literalFrequencies) + HuffmanTables.CountBits(distanceLengths, distanceFrequencies) + extraBits;
            int fixedBits = HuffmanTables.CountFixedBits(literalFrequencies, distanceFrequencies) + extraBits;
            // The header cost is computed only when dynamic already beats both other forms without
            // it. If dynamic loses once its header is added, notDynamic becomes true as well.
            bool notDynamic = fixedBits <= dynamicBits || storedBits <= dynamicBits;
            if (!notDynamic) {
                int dynamicWithHeader = dynamicBits + DynamicHeaderBits(literalLengths, distanceLengths);
                notDynamic = fixedBits <= dynamicWithHeader || storedBits <= dynamicWithHeader;
            }
            // Stored is used only when it is strictly cheaper than fixed and dynamic is ruled out;
            // ties go to fixed codes.
            bool useStored = storedBits < fixedBits;
            bitWriter.WriteBit(isFinal);
            if (useStored && notDynamic) {
                bitWriter.WriteBits(StoredBlockType, BlockTypeBits);
                bitWriter.AlignToByte();
                int length = count ^ StoredLengthMask;
                // The length field is written right after alignment, so the second AlignToByte
                // finds no pending bits and the raw bytes follow in order.
                bitWriter.WriteBits(length, 16);
                bitWriter.AlignToByte();
                WriteRaw(buffer, offset, count);
            } else {
                if (notDynamic) {
                    bitWriter.WriteBits(FixedBlockType, BlockTypeBits);
                    literalCodes = HuffmanTables.FixedLiteralCodes;
                    distanceCodes = HuffmanTables.FixedDistanceCodes;
                } else {
                    bitWriter.WriteBits(DynamicBlockType, BlockTypeBits);
                    WriteDynamicHeader(literalLengths, distanceLengths);
                    literalCodes = HuffmanTables.CreateCodes(literalLengths);
                    distanceCodes = HuffmanTables.CreateCodes(distanceLengths);
                }
                // Both coded forms emit the same token sequence, end-of-block included, and differ
                // only in their code tables.
                WriteTokens(tokens, literalCodes, distanceCodes);
            }
            if (isFinal) {
                bitWriter.AlignToByte();
            }
        }
        /// <summary>
        /// Replacing the Matcher drops all match history, so later blocks cannot refer back to data
        /// written before the reset.
        /// </summary>
        public void Reset() {
            matcher = new Matcher();
        }
        /// <summary>
        /// Writes tokens in the order CountFrequencies reads them. Each match emits the length
        /// code, its extra bits, the distance code, then the distance extra bits. extraIndex
        /// advances once per part, so it stays at twice the number of matches seen.
        /// </summary>
        private void WriteTokens(TokenList tokens, HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes) {
            int index = 0;
            int extraIndex = 0;
            while (index < tokens.Symbols.Count) {
                int symbol = tokens.Symbols[index];
                HuffmanCode code;
                if (symbol <= 256) {
                    code = literalCodes[symbol];
                    bitWriter.WriteCode(code.Code, code.Length);
                    index++;
                    continue;
                }
                code = literalCodes[symbol];
                bitWriter.WriteCode(code.Code, code.Length);
                // Extra values are written only when their bit count is positive; a zero-bit field
                // contributes nothing.
                if (tokens.ExtraBits[extraIndex] > 0) {
                    bitWriter.WriteBits(tokens.Symbols[index + 1], tokens.ExtraBits[extraIndex]);
                }
                index += 2;
                extraIndex++;
                code = distanceCodes[tokens.Symbols[index]];
                bitWriter.WriteCode(code.Code, code.Length);
                if (tokens.ExtraBits[extraIndex] > 0) {
                    bitWriter.WriteBits(tokens.Symbols[index + 1], tokens.ExtraBits[extraIndex]);
                }
                index += 2;
                extraIndex++;
            }
        }
        /// <summary>
        /// Bypasses the BitWriter, so callers must align it first.
        /// </summary>
        private void WriteRaw(byte[] buffer, int offset, int count) {
            Output.Write(buffer, offset, count);
        }
        /// <summary>
        /// Writes the dynamic-block header. The trimmed literal and distance code lengths are
        /// joined into one sequence and run-length encoded. That sequence is then Huffman-coded
        /// with lengths capped at 7, so each length fits a 3-bit field.
        /// </summary>
        private void WriteDynamicHeader(int[] literalLengths, int[] distanceLengths) {
            int[] codeLengthFrequencies = new int[19];
            int literalCount = 286;
            // Trailing zero lengths are trimmed, but at least 257 literal lengths and 1 distance
            // length are kept. The header stores these counts as offsets from those minimums, in 5
            // bits each.
            while (literalCount > 257 && literalLengths[literalCount - 1] == 0) {
                literalCount--;
            }
            int distanceCount = 30;
            while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0) {
                distanceCount--;
            }
            int[] allLengths = new int[literalCount + distanceCount];
            Array.Copy(literalLengths, 0, allLengths, 0, literalCount);
            Array.Copy(distanceLengths, 0, allLengths, literalCount, distanceCount);
            int[] encoded = HuffmanTables.EncodeCodeLengths(allLengths, 0, allLengths.Length);
            // Each value of 16 or more is followed by its repeat count, which is not a symbol; i
            // steps past it so it is not counted.
            for (int i = 0; i < encoded.Length; i++) {
                codeLengthFrequencies[encoded[i]]++;
                if (encoded[i] >= 16) {
                    i++;
                }
            }
            int[] codeLengthLengths = HuffmanTables.GetCodeLengths(codeLengthFrequencies, 7);
            int[] order = HuffmanTables.CodeLengthOrder;
            int codeLengthCount = 19;
            // Code-length lengths are sent in CodeLengthOrder, and trailing zeros in that order
            // are dropped, keeping at least 4.
            while (codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0) {
                codeLengthCount--;
            }
            int literalHeader = literalCount - 257;
            int distanceHeader = distanceCount - 1;
            int codeLengthHeader = codeLengthCount - 4;
            HuffmanCode[] codeLengthCodes = HuffmanTables.CreateCodes(codeLengthLengths);
            // Header counts: 5 bits for literal count minus 257, 5 bits for distance count minus
            // 1, and 4 bits for code-length count minus 4.
            bitWriter.WriteBits(literalHeader, 5);
            bitWriter.WriteBits(distanceHeader, 5);
            bitWriter.WriteBits(codeLengthHeader, 4);
            for (int i = 0; i < codeLengthCount; i++) {
                bitWriter.WriteBits(codeLengthLengths[order[i]], 3);
            }
            for (int i = 0; i < encoded.Length; i++) {
                int value = encoded[i];
                HuffmanCode code = codeLengthCodes[value];
                bitWriter.WriteCode(code.Code, code.Length);
                if (value >= 16) {
                    i++;
                    // The repeat count follows its code, using the bit width GetRepeatExtraBits
                    // gives for that code.
                    bitWriter.WriteBits(encoded[i], HuffmanTables.GetRepeatExtraBits(value));
                }
            }
        }
        /// <summary>
        /// Estimates the header WriteDynamicHeader writes, so WriteBlock can compare full costs
        /// before committing. Literal and distance lengths are trimmed and run-length encoded the
        /// same way, though as two separate sequences. The result is 14 bits of counts, plus 3 bits
        /// per sent code-length length, plus the coded run symbols and their repeat-count bits.
        /// </summary>
        private int DynamicHeaderBits(int[] literalLengths, int[] distanceLengths) {
            int[] frequencies = new int[19];
            int extraBits = 0;
            int literalCount = 286;
            while (literalCount > 257 && literalLengths[literalCount - 1] == 0) {
                literalCount--;
            }
            int[] encodedLiterals = HuffmanTables.EncodeCodeLengths(literalLengths, 0, literalCount);
            for (int i = 0; i < encodedLiterals.Length; i++) {
                frequencies[encodedLiterals[i]]++;
                if (encodedLiterals[i] >= 16) {
                    extraBits += HuffmanTables.GetRepeatExtraBits(encodedLiterals[i]);
                    i++;
                }
            }
            int distanceCount = 30;
            while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0) {
                distanceCount--;
            }
            int[] encodedDistances = HuffmanTables.EncodeCodeLengths(distanceLengths, 0, distanceCount);
            for (int i = 0; i < encodedDistances.Length; i++) {
                frequencies[encodedDistances[i]]++;
                if (encodedDistances[i] >= 16) {
                    extraBits += HuffmanTables.GetRepeatExtraBits(encodedDistances[i]);
                    i++;
                }
            }
            int[] codeLengthLengths = HuffmanTables.GetCodeLengths(frequencies);
            int codeBits = HuffmanTables.CountBits(frequencies, codeLengthLengths);
            int[] order = HuffmanTables.CodeLengthOrder;
            int codeLengthCount = 19;
            while (codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0) {
                codeLengthCount--;
            }
            int codeLengthHeader = codeLengthCount - 4;
            // Example: with 15 code-length lengths sent (header value 11), 150 coded bits and 20
            // extra bits, the estimate is 14 + 45 + 150 + 20 = 229 bits.
            return 14 + (codeLengthHeader + 4) * 3 + codeBits + extraBits;
        }
        /// <summary>
        /// Marks every header setting unset, so the getters return their defaults until something
        /// assigns them.
        /// </summary>
        static BlockEncoder() {
            blockTypeBits = -1;
            storedLengthMask = -1;
            storedBlockType = -1;
            fixedBlockType = -1;
            dynamicBlockType = -1;
        }
    }
    /// <summary>
    /// Tuning for the match search. MaxChain caps the candidates examined. GoodLength shrinks that
    /// cap once a match this long exists. MaxLazy skips the lazy look-ahead for matches this long.
    /// NiceLength ends the search, and a value of zero or less turns matching off.
    /// </summary>
    private sealed class MatchSettings
    {
        public static readonly MatchSettings Default;
        public int GoodLength;
        public int MaxLazy;
        public int NiceLength;
        public int MaxChain;
        static MatchSettings() {
            Default = new MatchSettings() {GoodLength = 8, MaxLazy = 32, NiceLength = 128, MaxChain = 256};
        }
    }
    /// <summary>
    /// Holds up to 65536 bytes of history and the hash chain over them. hashedPosition is the
    /// window index up to which bytes have been inserted into the chain. Bytes past it, such as the
    /// last two of each chunk, are inserted at the start of the next Tokenize.
    /// </summary>
    private sealed class Matcher
    {
        private SlidingWindow window;
        private HashChain hashChain;
        private MatchSettings settings;
        private int hashedPosition;
        internal MatchSettings Settings {
            get {
                return settings;
            }
        }
        internal Matcher() : this(MatchSettings.Default) {
        }
        internal Matcher(MatchSettings settings) {
            this.settings = settings;
            window = new SlidingWindow(65536);
            hashChain = new HashChain(32768);
            hashedPosition = 0;
        }
        /// <summary>
        /// Adds bytes to the history without tokenizing or hashing them; the next Tokenize's
        /// InsertRange hashes them.
        /// </summary>
        public void Append(byte[] buffer, int offset, int count) {
            if (window.Length + count > window.Capacity) {
                int shift = window.Length - 32768;
                window.Discard(shift);
                if (hashedPosition < shift) {
                    hashChain.Advance(shift - hashedPosition);
                    hashedPosition = 0;
                } else {
                    hashedPosition -= shift;
                }
            }
            window.Append(buffer, offset, count);
        }
        public TokenList Tokenize(byte[] buffer, int offset, int count) {
            // When the new chunk would overflow the window, all but the last 32768 bytes are
            // dropped. For example, 40000 held plus 30000 incoming exceeds 65536, so 7232 bytes
            // are discarded and hashedPosition moves back by 7232. Discarded bytes that were never
            // hashed are counted off with Advance, so chain positions stay in step with the
            // window.
            if (window.Length + count > window.Capacity) {
                int shift = window.Length - 32768;
                window.Discard(shift);
                if (hashedPosition < shift) {
                    hashChain.Advance(shift - hashedPosition);
                    hashedPosition = 0;
                } else {
                    hashedPosition -= shift;
                }
            }
            int start = window.Length;
            window.Append(buffer, offset, count);
            // Hashes any history not yet in the chain, so matches can reach into the previous
            // chunk.
            if (hashedPosition < start) {
                hashChain.InsertRange(window.Buffer, hashedPosition, start - hashedPosition);
            }
            if (Settings.NiceLength > 0) {
                // FindMatches reports where it stopped hashing, and that becomes hashedPosition.
                return FindMatches(hashChain, window.Buffer, start, count, out hashedPosition);
            }
            return LiteralsOnly(window.Buffer, start, count);
        }
        private TokenList LiteralsOnly(byte[] data, int start, int count) {
            TokenList tokens = new TokenList();
            for (int i = 0; i < count; i++) {
                tokens.AddLiteral(data[start + i]);
            }
            return tokens;
        }
        /// <summary>
        /// Greedy search with one step of lazy look-ahead. Every position visited is hashed with
        /// Insert. Positions covered by a match are skipped with Advance, so the chain counter
        /// keeps pace with data positions.
        /// </summary>
        private TokenList FindMatches(HashChain chain, byte[] data, int start, int count, out int hashedUpTo) {
            TokenList tokens = new TokenList();
            Match? pending = null;
            int index = 0;
            // A hash needs three bytes, so the last two positions are left to the literal loop
            // below.
            while (index < count - 2) {
                HashChain.Candidates candidates = chain.Find(data, start + index);
                if (candidates != null) {
                    Match match;
                    if (pending.HasValue) {
                        match = pending.Value;
                        pending = null;
                    } else {
                        // A minLength of 3 is the shortest usable match.
                        match = FindLongestMatch(data, start, count, index, candidates, 3);
                    }
                    bool useMatch = match.Length >= 3;
                    // Lazy step: if a strictly longer match starts at the next byte, this byte is
                    // sent as a literal. The longer match is then kept in pending for the next
                    // iteration instead of being searched again. Matches of MaxLazy or longer are
                    // taken directly.
                    if (useMatch && index < count - 3 && match.Length < settings.MaxLazy) {
                        HashChain.Candidates nextCandidates = chain.Find(data, start + index + 1);
                        if (nextCandidates != null) {
                            Match nextMatch = FindLongestMatch(data, start, count, index + 1, nextCandidates, match.Length + 1);
                            if (nextMatch.Length > match.Length) {
                                pending = nextMatch;
                                useMatch = false;
                            }
                        }
                    }
                    if (useMatch) {
                        // Position is relative to the chunk start, so index minus Position is the
                        // backward distance.
                        tokens.AddMatch(index - match.Position, match.Length);
                        chain.Insert(data, start + index);
                        index += match.Length;
                        // Only the first byte of a match is hashed; Advance moves the chain
                        // counter over the other Length - 1 bytes.
                        chain.Advance(match.Length - 1);
                        continue;
                    }
                    tokens.AddLiteral(data[start + index]);
                    chain.Insert(data, start + index);
                    index++;
                    continue;
                }
                tokens.AddLiteral(data[start + index]);
                chain.Insert(data, start + index);
                index++;
            }
            // hashedUpTo is a window index, because start is the chunk's offset in the window.
            hashedUpTo = start + index;
            for (; index < count; index++) {
                tokens.AddLiteral(data[start + index]);
            }
            return tokens;
        }
        /// <summary>
        /// Follows candidates from nearest to farthest for the longest match at position, up to 258
        /// bytes and never past the chunk end. It first compares the byte at checkLength, the
        /// length a candidate must reach to match the best so far, which rejects short candidates
        /// cheaply. Equal lengths replace the best, so ties go to the farther candidate. Returns
        /// Length 0 and Position -1 when nothing matched.
        /// </summary>
        private Match FindLongestMatch(byte[] data, int start, int count, int position, HashChain.Candidates candidates, int minLength) {
            int chainLimit = settings.MaxChain;
            int bestLength = 0;
            int bestPosition = -1;
            int steps = 0;
            int checkLength = minLength - 1;
            int current = start + position;
            while (candidates.MoveNext()) {
                int length = 0;
                int candidatePosition = position - candidates.Distance;
                // Once the probe byte at checkLength would lie past the chunk end, no candidate
                // can reach the best, so the search stops. Example: checkLength 5 at position
                // count - 5.
                if (position + checkLength >= count) {
                    break;
                }
                int candidate = start + candidatePosition;
                if (data[candidate + checkLength] == data[current + checkLength]) {
                    while (length < 258 && position + length < count && data[candidate + length] == data[current + length]) {
                        length++;
                    }
                    if (length >= bestLength) {
                        bestLength = length;
                        checkLength = length;
                        bestPosition = candidatePosition;
                        if (bestLength >= settings.NiceLength) {
                            break;
                        }
                    }
                    // Each time a candidate passes the probe while the best is at least
                    // GoodLength, the remaining budget is quartered: 256, then 64, 16, 4.
                    if (bestLength >= settings.GoodLength) {
                        chainLimit >>= 2;
                    }
                }
                if (++steps >= chainLimit) {
                    break;
                }
            }
            return new Match() {Length = bestLength, Position = bestPosition};
        }
        private struct Match
        {
            public int Position;
            public int Length;
        }
    }
    /// <summary>
    /// Links positions by a one-byte hash of their next three bytes. heads holds, per hash, the
    /// counter of the latest insert, with 65535 meaning empty. previous, indexed by counter modulo
    /// windowSize, holds the distance back to the earlier insert with the same hash; 0 ends the
    /// chain. position is a running counter, not an array index.
    /// </summary>
    private sealed class HashChain
    {
        private int windowSize;
        private ushort[] previous;
        private int[] heads;
        private int position;
        internal HashChain(int windowSize) {
            this.windowSize = windowSize;
            previous = new ushort[this.windowSize];
            heads = new int[256];
            for (int i = 0; i < 256; i++) {
                heads[i] = 65535;
            }
        }
        internal void Reset() {
            position = 0;
            for (int i = 0; i < 256; i++) {
                heads[i] = 65535;
            }
        }
        /// <summary>
        /// Distances are measured from the current counter, which equals the position about to be
        /// inserted, so the first candidate is at least 1 back. Entries more than windowSize back
        /// are ignored.
        /// </summary>
        internal HashChain.Candidates Find(byte[] data, int index) {
            int hash = Hash(data, index);
            if (heads[hash] == 65535) {
                return null;
            }
            if (position - heads[hash] <= windowSize) {
                return new Candidates(this, position - heads[hash]);
            }
            return null;
        }
        /// <summary>
        /// Links the new entry to the previous head when that head is less than windowSize back,
        /// then makes the new entry the head.
        /// </summary>
        internal void Insert(byte[] data, int index) {
            int hash = Hash(data, index);
            int slot = position % windowSize;
            if (heads[hash] == 65535 || position - heads[hash] >= windowSize) {
                previous[slot] = 0;
            } else {
                previous[slot] = (ushort)(position - heads[hash]);
            }
            heads[hash] = position;
            position++;
            // To keep counters bounded, they are rebased at 2^24 by a multiple of windowSize,
            // which leaves every counter's slot in previous unchanged. With windowSize 32768,
            // shift is 16777216 - 32768 = 16744448, or 511 windows, and position drops to 32768.
            // Heads older than the shift become 0.
            if (position < 16777216) {
                return;
            }
            int shift = position - windowSize;
            shift -= shift % windowSize;
            for (int i = 0; i < heads.Length; i++) {
                if (heads[i] >= shift) {
                    heads[i] -= shift;
                } else {
                    heads[i] = 0;
                }
            }
            position -= shift;
        }
        internal void InsertRange(byte[] data, int index, int count) {
            for (int i = 0; i < count; i++) {
                Insert(data, index + i);
            }
        }
        /// <summary>
        /// Counts positions as inserted without hashing them, keeping the counter aligned with data
        /// that was skipped or discarded.
        /// </summary>
        internal void Advance(int count) {
            position += count;
        }
        /// <summary>
        /// Sum of three bytes truncated to a byte: 200, 100 and 10 sum to 310, giving bucket 54. It
        /// reads index + 2, so callers stay two bytes before the end of the data.
        /// </summary>
        private static int Hash(byte[] data, int index) {
            return (byte)(data[index] + data[index + 1] + data[index + 2]);
        }
        /// <summary>
        /// Enumerates one hash chain from nearest to farthest. It reads the owner's live position
        /// and arrays, so it is consumed before further Insert calls change them.
        /// </summary>
        internal sealed class Candidates
        {
            private HashChain owner;
            private int distance;
            private int state;
            internal int Distance {
                get {
                    return distance;
                }
            }
            internal Candidates(HashChain owner, int distance) {
                this.owner = owner;
                this.distance = distance;
            }
            /// <summary>
            /// The first call yields the head distance unchanged. Later calls add the stored step
            /// for the current entry, ending on a zero step or a distance beyond windowSize. In
            /// state 2 every later call returns false.
            /// </summary>
            internal bool MoveNext() {
                if (state == 0) {
                    state = 1;
                    return true;
                }
                if (state == 1) {
                    // position - distance is the counter of the current entry, and taking it
                    // modulo windowSize gives the slot Insert filled for that entry.
                    ushort step = owner.previous[(owner.position - distance) % owner.windowSize];
                    if (step != 0) {
                        distance += step;
                        if (distance <= owner.windowSize) {
                            return true;
                        }
                    }
                    state = 2;
                }
                return false;
            }
        }
    }
    /// <summary>
    /// Fixed-size byte buffer used as match history. Discard shifts the kept tail to the front, so
    /// the window index of each kept byte drops by count.
    /// </summary>
    private sealed class SlidingWindow
    {
        private int capacity;
        private byte[] buffer;
        private int length;
        public byte[] Buffer {
            get {
                return buffer;
            }
        }
        public int Capacity {
            get {
                return capacity;
            }
        }
        public int Length {
            get {
                return length;
            }
        }
        public SlidingWindow(int capacity) {
            this.capacity = capacity;
            buffer = new byte[capacity];
            length = 0;
        }
        /// <summary>
        /// No capacity check here; Matcher discards old bytes before appending.
        /// </summary>
        public void Append(byte[] data, int offset, int count) {
            Array.Copy(data, offset, buffer, length, count);
            length += count;
        }
        public void Discard(int count) {
            Array.Copy(buffer, count, buffer, 0, Length - count);
            length -= count;
        }
        public void Clear() {
            length = 0;
        }
    }
    /// <summary>
    /// Flat token stream read by CountFrequencies and WriteTokens. A literal or end-of-block takes
    /// one Symbols entry; a match takes four Symbols entries and two ExtraBits entries. ByteCount
    /// counts the input bytes covered, so end-of-block adds none.
    /// </summary>
    public sealed class TokenList
    {
        internal int ByteCount;
        internal List<ushort> Symbols = new List<ushort>();
        internal List<ushort> ExtraBits = new List<ushort>();
        public void AddLiteral(byte value) {
            Symbols.Add(value);
            ByteCount++;
        }
        /// <summary>
        /// Example: a match of length 10 at distance 5 adds four Symbols entries derived from
        /// GetLengthCode and GetDistanceCode, and raises ByteCount by 10.
        /// </summary>
        public void AddMatch(int distance, int length) {
            int lengthCode, lengthExtra, lengthExtraBits;
            int distanceCode, distanceExtra, distanceExtraBits;
            HuffmanTables.GetLengthCode(length, out lengthCode, out lengthExtra, out lengthExtraBits);
            HuffmanTables.GetDistanceCode(distance, out distanceCode, out distanceExtra, out distanceExtraBits);
            Symbols.Add((ushort)lengthCode);
            Symbols.Add((ushort)lengthExtra);
            // Bit counts are cast to byte before being stored.
            ExtraBits.Add((byte)lengthExtraBits);
            Symbols.Add((ushort)distanceCode);
            Symbols.Add((ushort)distanceExtra);
            ExtraBits.Add((byte)distanceExtraBits);
            ByteCount += length;
        }
        internal void AddEndOfBlock() {
            Symbols.Add(256);
        }
    }
    /// <summary>
    /// Packs bits least-significant first into bitBuffer and writes each byte as soon as 8 bits are
    /// complete, so bitCount stays below 8 between calls.
    /// </summary>
    private sealed class BitWriter
    {
        private uint bitBuffer;
        private int bitCount;
        private Stream stream;
        internal Stream Stream {
            get {
                return stream;
            }
        }
        /// <summary>
        /// Bits left to fill the current byte: with 3 bits pending, (32 - 3) % 8 = 5; with none
        /// pending, 0.
        /// </summary>
        internal int BitsToByteBoundary {
            get {
                return (32 - bitCount) % 8;
            }
        }
        internal BitWriter(Stream stream) {
            this.stream = stream;
        }
        internal void WriteBit(bool value) {
            WriteBits(value ? 1 : 0, 1);
        }
        internal void WriteBits(int value, int count) {
            // The checked cast throws OverflowException for a negative value.
            uint buffer = bitBuffer | checked((uint)value) << bitCount;
            int total = bitCount + count;
            for (; total >= 8; total -= 8) {
                Stream.WriteByte((byte)buffer);
                buffer >>= 8;
            }
            bitBuffer = buffer;
            bitCount = total;
        }
        /// <summary>
        /// Reverses the low length bits so a Huffman code, which the packing would otherwise send
        /// low bit first, goes out high bit first: code 0b110 of length 3 is written as 0b011.
        /// </summary>
        internal void WriteCode(int code, int length) {
            int reversed = 0;
            for (int i = length - 1; i >= 0; i--) {
                reversed <<= 1;
                reversed |= code & 1;
                code >>= 1;
            }
            WriteBits(reversed, length);
        }
        /// <summary>
        /// Writes the pending partial byte and clears the writer. With nothing pending it writes
        /// nothing, so repeated calls are harmless.
        /// </summary>
        internal void AlignToByte() {
            if (bitCount > 0) {
                Stream.WriteByte((byte)bitBuffer);
                bitBuffer = 0u;
                bitCount = 0;
            }
        }
    }
}
