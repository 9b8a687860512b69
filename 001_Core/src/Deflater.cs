/*
 * Compresses the bytes written to a stream into blocks with a Deflate-style layout.
 * DeflateOutputStream collects small writes in an 8192-byte buffer and passes chunks to
 * BlockEncoder. BlockEncoder runs each chunk through Lz77Encoder to get a TokenBuffer of literals
 * and length/distance pairs, then estimates the bit cost of stored, fixed-Huffman and
 * dynamic-Huffman output and writes the cheapest through a BitWriter. Lz77Encoder keeps up to
 * 32768 bytes of earlier input in an InputWindow and finds repeats through a HashChain, whose
 * position counter must advance exactly once per window byte. Output is only complete after
 * Dispose, because Dispose writes the final block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValviRex.Core.Utilities;

internal sealed class Deflater
{
	/// <summary>
	/// A write-only stream. Its Seek, Length and Read members do no work, so only Write, Flush and
	/// Dispose matter.
	/// </summary>
	public sealed class DeflateOutputStream : Stream
	{
		private Stream baseStream;

		private bool leaveOpen;

		private bool isOpen;

		private BlockEncoder encoder;

		/// <summary>
		/// Collects small writes until 8192 bytes are ready, so that each block covers a useful
		/// amount of input. bufferedCount tells how many of these bytes are still pending.
		/// </summary>
		private byte[] blockBuffer;

		private int bufferedCount;

		public Stream BaseStream
		{
			get
			{
				return baseStream;
			}
		}

		public DeflateOutputStream(Stream stream)
			: this(stream, false)
		{
		}

		public DeflateOutputStream(Stream stream, bool leaveOpen)
		{
			baseStream = stream;
			this.leaveOpen = leaveOpen;
			isOpen = true;
			blockBuffer = new byte[8192];
			// The encoder writes to the same stream on its own, so leaveOpen only decides whether
			// Dispose closes that stream.
			encoder = new BlockEncoder(stream);
		}

		public override bool CanSeek => false;

		public override bool CanRead => false;

		public override bool CanWrite => true;

		public override long Length => 0L;

		public override long Position
		{
			get
			{
				return 0L;
			}
			set
			{
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0L;
		}

		public override void SetLength(long value)
		{
		}

		private void EnsureOpen()
		{
			if (!isOpen)
			{
				throw new InvalidOperationException("Stream is closed.");
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			EnsureOpen();
			// Pending bytes are encoded before the new ones, so blocks keep the order of the
			// writes and the copy below cannot overrun the buffer.
			if (bufferedCount + count > 8192)
			{
				FlushBuffer();
			}
			// Large writes skip the buffer and are cut into blocks of at most MaxBlockSize. For
			// example, count 70000 gives blocks of 32768, 32768 and 4464 bytes. An 8192-byte write
			// into an empty buffer skips the flush above and becomes one block.
			if (count >= 8192)
			{
				int written = 0;
				while (count - written > BlockEncoder.MaxBlockSize)
				{
					encoder.WriteBlock(buffer, offset + written, BlockEncoder.MaxBlockSize, false);
					written += BlockEncoder.MaxBlockSize;
				}
				encoder.WriteBlock(buffer, offset + written, count - written, false);
				return;
			}
			Array.Copy(buffer, offset, blockBuffer, bufferedCount, count);
			bufferedCount += count;
			// A buffer that is exactly full is encoded at once, so the next write starts with an
			// empty buffer.
			if (bufferedCount == 8192)
			{
				FlushBuffer();
			}
		}

		private void FlushBuffer()
		{
			if (bufferedCount > 0)
			{
				encoder.WriteBlock(blockBuffer, 0, bufferedCount, false);
				bufferedCount = 0;
			}
		}

		public override void Flush()
		{
			EnsureOpen();
			if (bufferedCount > 0)
			{
				FlushBuffer();
			}
			// An empty stored block byte-aligns the BitWriter and then adds 16 bits, which leaves
			// no partial byte behind. Everything encoded so far therefore reaches the base stream
			// before it is flushed. Each Flush adds such a block, even when nothing was written.
			encoder.WriteEmptyBlock(true, false);
			BaseStream.Flush();
		}

		/// <summary>
		/// Only the last block carries the final flag. With nothing buffered, an empty
		/// fixed-Huffman block holding just the end-of-block code is marked final instead. Both
		/// paths end with AlignToByte, which writes the last partial byte.
		/// </summary>
		private void Finish()
		{
			if (bufferedCount > 0)
			{
				encoder.WriteBlock(blockBuffer, 0, bufferedCount, true);
			}
			else
			{
				encoder.WriteEmptyBlock(false, true);
			}
		}

		/// <summary>
		/// Close and Dispose both end here. Finish must run while the encoder and buffer still
		/// exist, so it comes before they are dropped. The isOpen guard means a second Dispose
		/// writes no second final block.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (isOpen)
			{
				Finish();
				blockBuffer = null;
				encoder = null;
				if (!leaveOpen)
				{
					baseStream.Dispose();
					baseStream = null;
				}
				isOpen = false;
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Turns one chunk of input into one block. Callers must keep each chunk at or below
	/// MaxBlockSize, because the LZ77 window discard relies on that limit.
	/// </summary>
	public sealed class BlockEncoder
	{
		public const int MaxBlockSize = 32768;

		private Stream baseStream;

		private BitWriter writer;

		private Lz77Encoder lz77;

		/// <summary>
		/// These fields are static, so one setter changes the output of every BlockEncoder. The
		/// static constructor sets them to -1, which makes each getter return its built-in default.
		/// </summary>
		private static int headerBits;

		private static int storedLengthMask;

		private static int storedBlockType;

		private static int fixedBlockType;

		private static int dynamicBlockType;

		public Stream BaseStream
		{
			get
			{
				return baseStream;
			}
		}

		public static int HeaderBits
		{
			get
			{
				if (headerBits == -1)
				{
					return 3;
				}
				return headerBits;
			}
			set
			{
				headerBits = value;
			}
		}

		/// <summary>
		/// The stored length field holds count XOR this value, so a reader gets count back by XOR
		/// with the same value.
		/// </summary>
		public static int StoredLengthMask
		{
			get
			{
				if (storedLengthMask == -1)
				{
					return 15730;
				}
				return storedLengthMask;
			}
			set
			{
				storedLengthMask = value;
			}
		}

		public static int StoredBlockType
		{
			get
			{
				if (storedBlockType == -1)
				{
					return 1;
				}
				return storedBlockType;
			}
			set
			{
				storedBlockType = value;
			}
		}

		public static int FixedBlockType
		{
			get
			{
				if (fixedBlockType == -1)
				{
					return 4;
				}
				return fixedBlockType;
			}
			set
			{
				fixedBlockType = value;
			}
		}

		public static int DynamicBlockType
		{
			get
			{
				if (dynamicBlockType == -1)
				{
					return 5;
				}
				return dynamicBlockType;
			}
			set
			{
				dynamicBlockType = value;
			}
		}

		public BlockEncoder(Stream stream)
		{
			baseStream = stream;
			writer = new BitWriter(stream);
			lz77 = new Lz77Encoder();
		}

		/// <summary>
		/// Symbols above 256 open a four-entry match, laid out as length code, length extra,
		/// distance code, distance extra. Each match also owns two ExtraBitCounts entries. For
		/// example, symbols 65, 257, 0, 3, 0 with extra counts 0 and 1 give one literal, one match
		/// on distance code 3 and extraBits 1.
		/// </summary>
		internal void CountFrequencies(TokenBuffer tokens, out int[] literalCounts, out int[] distanceCounts, out int extraBits)
		{
			literalCounts = new int[286];
			distanceCounts = new int[30];
			extraBits = 0;
			int index = 0;
			int extraIndex = 0;
			while (index < tokens.Symbols.Count)
			{
				ushort symbol = tokens.Symbols[index];
				if (symbol > 256)
				{
					literalCounts[symbol]++;
					distanceCounts[tokens.Symbols[index + 2]]++;
					index += 4;
					extraBits += tokens.ExtraBitCounts[extraIndex] + tokens.ExtraBitCounts[extraIndex + 1];
					extraIndex += 2;
				}
				else
				{
					literalCounts[symbol]++;
					index++;
				}
			}
		}

		/// <summary>
		/// Fixed-Huffman empty blocks hold only the end-of-block code. Stored empty blocks hold
		/// only the length field.
		/// </summary>
		public void WriteEmptyBlock(bool stored, bool isFinal)
		{
			writer.WriteBit(isFinal);
			if (stored)
			{
				writer.WriteBits(StoredBlockType, HeaderBits);
				writer.AlignToByte();
				// Zero XOR the mask is the mask itself, so this matches what WriteStoredBlock
				// writes for a count of 0.
				writer.WriteBits(StoredLengthMask, 16);
			}
			else
			{
				writer.WriteBits(FixedBlockType, HeaderBits);
				HuffmanCode endOfBlock = HuffmanTables.FixedLiteralCodes[256];
				writer.WriteReversedBits(endOfBlock.Code, endOfBlock.Length);
			}
			if (isFinal)
			{
				writer.AlignToByte();
			}
		}

		public void WriteStoredBlock(byte[] data, int offset, int count, bool isFinal)
		{
			writer.WriteBit(isFinal);
			writer.WriteBits(StoredBlockType, HeaderBits);
			// WriteRaw bypasses the BitWriter, so alignment is needed before the length field.
			// Sixteen bits written from a byte boundary leave bitCount at 0, so the raw bytes
			// follow directly.
			writer.AlignToByte();
			int length = count ^ StoredLengthMask;
			// The cast keeps only the low 16 bits, so count must stay at or below 65535.
			writer.WriteBits((ushort)length, 16);
			WriteRaw(data, offset, count);
		}

		public void WriteBlock(byte[] data, int offset, int count, bool isFinal)
		{
			int[] literalCounts;
			int[] distanceCounts;
			int extraBits;
			// Encode also adds the data to the LZ77 history. Every WriteBlock therefore changes
			// the matches open to the next block, even when this block ends up stored.
			TokenBuffer tokens = lz77.Encode(data, offset, count);
			tokens.AddEndOfBlock();
			CountFrequencies(tokens, out literalCounts, out distanceCounts, out extraBits);
			int[] literalLengths = HuffmanTables.GetCodeLengths(literalCounts);
			int[] distanceLengths = HuffmanTables.GetCodeLengths(distanceCounts);
			// Stored cost is four header bytes plus the data, plus the padding left after a
			// three-bit header. BitsToBoundary 0 adds 5 bits and 1 adds 6. For count 100 on an
			// aligned writer this gives 104*8+5 = 837.
			int storedSize = (4 + count) * 8;
			if (writer.BitsToBoundary >= 3)
			{
				storedSize += writer.BitsToBoundary - 3;
			}
			else
			{
				storedSize += 5 + writer.BitsToBoundary;
			}
			int dynamicSize = HuffmanTables.CountBits(literalLengths, literalCounts) + HuffmanTables.CountBits(distanceLengths, distanceCounts) + extraBits;
			int fixedSize = HuffmanTables.CountFixedBits(literalCounts, distanceCounts) + extraBits;
			// A cheap check first: if dynamic output loses even without its tree, the tree size is
			// never computed.
			bool skipDynamic = fixedSize <= dynamicSize || storedSize <= dynamicSize;
			if (!skipDynamic)
			{
				int dynamicTotal = dynamicSize + GetDynamicTreeSize(literalLengths, distanceLengths);
				skipDynamic = fixedSize <= dynamicTotal || storedSize <= dynamicTotal;
			}
			// Stored output is used only when it beats fixed and dynamic was ruled out. A tie
			// between stored and fixed goes to fixed. For example, stored 837 and fixed 900 give a
			// stored block.
			bool storedIsSmaller = storedSize < fixedSize;
			writer.WriteBit(isFinal);
			if (storedIsSmaller && skipDynamic)
			{
				writer.WriteBits(StoredBlockType, HeaderBits);
				writer.AlignToByte();
				int length = count ^ StoredLengthMask;
				writer.WriteBits(length, 16);
				// The writer is already aligned here, so this call writes nothing.
				writer.AlignToByte();
				WriteRaw(data, offset, count);
			}
			else
			{
				HuffmanCode[] literalCodes;
				HuffmanCode[] distanceCodes;
				if (skipDynamic)
				{
					writer.WriteBits(FixedBlockType, HeaderBits);
					literalCodes = HuffmanTables.FixedLiteralCodes;
					distanceCodes = HuffmanTables.FixedDistanceCodes;
				}
				else
				{
					writer.WriteBits(DynamicBlockType, HeaderBits);
					// The tree goes out before any token coded with it.
					WriteDynamicTree(literalLengths, distanceLengths);
					literalCodes = HuffmanTables.CreateCodes(literalLengths);
					distanceCodes = HuffmanTables.CreateCodes(distanceLengths);
				}
				WriteTokens(tokens, literalCodes, distanceCodes);
			}
			if (isFinal)
			{
				writer.AlignToByte();
			}
		}

		/// <summary>
		/// Only the match history is dropped. Bit position and pending bits in the writer stay as
		/// they are.
		/// </summary>
		public void Reset()
		{
			lz77 = new Lz77Encoder();
		}

		/// <summary>
		/// Walks the same token layout as CountFrequencies. Codes go through WriteReversedBits,
		/// while extra-bit values go through WriteBits least significant bit first without
		/// reversal.
		/// </summary>
		private void WriteTokens(TokenBuffer tokens, HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
		{
			int index = 0;
			int extraIndex = 0;
			while (index < tokens.Symbols.Count)
			{
				int symbol = tokens.Symbols[index];
				if (symbol <= 256)
				{
					HuffmanCode literalCode = literalCodes[symbol];
					writer.WriteReversedBits(literalCode.Code, literalCode.Length);
					index++;
					continue;
				}
				HuffmanCode lengthCode = literalCodes[symbol];
				writer.WriteReversedBits(lengthCode.Code, lengthCode.Length);
				if (tokens.ExtraBitCounts[extraIndex] > 0)
				{
					writer.WriteBits(tokens.Symbols[index + 1], tokens.ExtraBitCounts[extraIndex]);
				}
				index += 2;
				// extraIndex moves once per part, so each match uses two ExtraBitCounts entries.
				extraIndex++;
				HuffmanCode distanceCode = distanceCodes[tokens.Symbols[index]];
				writer.WriteReversedBits(distanceCode.Code, distanceCode.Length);
				if (tokens.ExtraBitCounts[extraIndex] > 0)
				{
					writer.WriteBits(tokens.Symbols[index + 1], tokens.ExtraBitCounts[extraIndex]);
				}
				index += 2;
				extraIndex++;
			}
		}

		/// <summary>
		/// This write bypasses the BitWriter, so it is only correct right after alignment.
		/// </summary>
		private void WriteRaw(byte[] data, int offset, int count)
		{
			BaseStream.Write(data, offset, count);
		}

		private void WriteDynamicTree(int[] literalLengths, int[] distanceLengths)
		{
			int[] codeLengthCounts = new int[19];
			int literalCount = 286;
			// Trailing zero lengths are trimmed, but at least 257 literal/length codes and 1
			// distance code remain. This matches the headers, which store count-257 and count-1.
			while (literalCount > 257 && literalLengths[literalCount - 1] == 0)
			{
				literalCount--;
			}
			int distanceCount = 30;
			while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0)
			{
				distanceCount--;
			}
			// Both length lists are run-length encoded as one sequence, so a run may cross from
			// literal lengths into distance lengths.
			int[] lengths = new int[literalCount + distanceCount];
			Array.Copy(literalLengths, 0, lengths, 0, literalCount);
			Array.Copy(distanceLengths, 0, lengths, literalCount, distanceCount);
			int[] encoded = HuffmanTables.EncodeCodeLengths(lengths, 0, lengths.Length);
			for (int i = 0; i < encoded.Length; i++)
			{
				codeLengthCounts[encoded[i]]++;
				if (encoded[i] >= 16)
				{
					i++;
				}
			}
			// Each code length is sent in three bits, so lengths are capped at 7.
			int[] codeLengthLengths = HuffmanTables.GetCodeLengths(codeLengthCounts, 7);
			int[] order = HuffmanTables.CodeLengthOrder;
			int codeLengthCount = 19;
			// Code-length lengths are sent in the order of HuffmanTables.CodeLengthOrder and trimmed from the end,
			// but never below 4, matching the 4-bit header that stores the count minus 4.
			while (codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0)
			{
				codeLengthCount--;
			}
			// Example: 270 literal codes, 12 distance codes and 15 code lengths give header values
			// 13, 11 and 11.
			int literalHeader = literalCount - 257;
			int distanceHeader = distanceCount - 1;
			int codeLengthHeader = codeLengthCount - 4;
			HuffmanCode[] codeLengthCodes = HuffmanTables.CreateCodes(codeLengthLengths);
			writer.WriteBits(literalHeader, 5);
			writer.WriteBits(distanceHeader, 5);
			writer.WriteBits(codeLengthHeader, 4);
			for (int i = 0; i < codeLengthCount; i++)
			{
				writer.WriteBits(codeLengthLengths[order[i]], 3);
			}
			for (int i = 0; i < encoded.Length; i++)
			{
				int symbol = encoded[i];
				HuffmanCode code = codeLengthCodes[symbol];
				writer.WriteReversedBits(code.Code, code.Length);
				if (symbol >= 16)
				{
					i++;
					writer.WriteBits(encoded[i], HuffmanTables.GetRepeatExtraBits(symbol));
				}
			}
		}

		/// <summary>
		/// Estimates the tree cost in bits. It uses 14 header bits (5+5+4), 3 bits per code length
		/// that is sent, the Huffman bits of the run-length symbols and their repeat extra bits.
		/// For example, 15 code lengths give 14+45 = 59 bits before the symbols.
		/// </summary>
		private int GetDynamicTreeSize(int[] literalLengths, int[] distanceLengths)
		{
			int[] codeLengthCounts = new int[19];
			int extraBits = 0;
			int literalCount = 286;
			while (literalCount > 257 && literalLengths[literalCount - 1] == 0)
			{
				literalCount--;
			}
			int[] literalEncoded = HuffmanTables.EncodeCodeLengths(literalLengths, 0, literalCount);
			for (int i = 0; i < literalEncoded.Length; i++)
			{
				codeLengthCounts[literalEncoded[i]]++;
				if (literalEncoded[i] >= 16)
				{
					extraBits += HuffmanTables.GetRepeatExtraBits(literalEncoded[i]);
					i++;
				}
			}
			int distanceCount = 30;
			while (distanceCount > 1 && distanceLengths[distanceCount - 1] == 0)
			{
				distanceCount--;
			}
			int[] distanceEncoded = HuffmanTables.EncodeCodeLengths(distanceLengths, 0, distanceCount);
			for (int i = 0; i < distanceEncoded.Length; i++)
			{
				codeLengthCounts[distanceEncoded[i]]++;
				if (distanceEncoded[i] >= 16)
				{
					extraBits += HuffmanTables.GetRepeatExtraBits(distanceEncoded[i]);
					i++;
				}
			}
			int[] codeLengthLengths = HuffmanTables.GetCodeLengths(codeLengthCounts);
			int codesSize = HuffmanTables.CountBits(codeLengthCounts, codeLengthLengths);
			int[] order = HuffmanTables.CodeLengthOrder;
			int codeLengthCount = 19;
			while (codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0)
			{
				codeLengthCount--;
			}
			int codeLengthHeader = codeLengthCount - 4;
			return 14 + (codeLengthHeader + 4) * 3 + codesSize + extraBits;
		}

		static BlockEncoder()
		{
			headerBits = -1;
			storedLengthMask = -1;
			storedBlockType = -1;
			fixedBlockType = -1;
			dynamicBlockType = -1;
		}
	}

	/// <summary>
	/// GoodLength quarters the search limit once the best match reaches it. MaxLazyLength is the
	/// match length below which the next position is also tried. NiceLength ends the search early,
	/// and a value of 0 turns matching off. MaxChainLength caps how many candidates are examined.
	/// </summary>
	private sealed class MatchSettings
	{
		public static readonly MatchSettings Default;

		public int GoodLength;

		public int MaxLazyLength;

		public int NiceLength;

		public int MaxChainLength;

		static MatchSettings()
		{
			Default = new MatchSettings
			{
				GoodLength = 8,
				MaxLazyLength = 32,
				NiceLength = 128,
				MaxChainLength = 256
			};
		}
	}

	private sealed class Lz77Encoder
	{
		private InputWindow window;

		private HashChain hashChain;

		private MatchSettings settings;

		/// <summary>
		/// Window index of the next byte not yet inserted into or skipped in the hash chain.
		/// Keeping it exact keeps chain distances equal to window distances.
		/// </summary>
		private int hashedPosition;

		internal MatchSettings Settings
		{
			get
			{
				return settings;
			}
		}

		internal Lz77Encoder()
			: this(MatchSettings.Default)
		{
		}

		internal Lz77Encoder(MatchSettings settings)
		{
			this.settings = settings;
			window = new InputWindow(65536);
			hashChain = new HashChain(32768);
			hashedPosition = 0;
		}

		/// <summary>
		/// Adds history without producing tokens or hashing. Because hashedPosition stays behind,
		/// the next Encode hashes these bytes through InsertRange.
		/// </summary>
		public void Append(byte[] data, int offset, int count)
		{
			if (window.Length + count > window.Capacity)
			{
				// Keeps the last 32768 bytes. For example, Length 40000 plus count 30000 exceeds
				// 65536, so 7232 bytes are dropped. With count at most 32768, Length is above
				// 32768 whenever this branch runs, so discard stays positive.
				int discard = window.Length - 32768;
				window.Discard(discard);
				// Unhashed bytes that were dropped are skipped in the chain, so its position still
				// moves once per byte.
				if (hashedPosition < discard)
				{
					hashChain.Skip(discard - hashedPosition);
					hashedPosition = 0;
				}
				else
				{
					hashedPosition -= discard;
				}
			}
			window.Append(data, offset, count);
		}

		public TokenBuffer Encode(byte[] data, int offset, int count)
		{
			if (window.Length + count > window.Capacity)
			{
				int discard = window.Length - 32768;
				window.Discard(discard);
				if (hashedPosition < discard)
				{
					hashChain.Skip(discard - hashedPosition);
					hashedPosition = 0;
				}
				else
				{
					hashedPosition -= discard;
				}
			}
			int start = window.Length;
			// The data is appended before InsertRange. Hashing the last unhashed bytes of the
			// previous chunk reads up to two bytes past them, and those bytes now exist.
			window.Append(data, offset, count);
			if (hashedPosition < start)
			{
				hashChain.InsertRange(window.Buffer, hashedPosition, start - hashedPosition);
			}
			if (Settings.NiceLength > 0)
			{
				return EncodeWithMatches(hashChain, window.Buffer, start, count, out hashedPosition);
			}
			return EncodeLiterals(window.Buffer, start, count);
		}

		private TokenBuffer EncodeLiterals(byte[] data, int offset, int count)
		{
			TokenBuffer tokens = new TokenBuffer();
			for (int i = 0; i < count; i++)
			{
				tokens.AddLiteral(data[offset + i]);
			}
			return tokens;
		}

		private TokenBuffer EncodeWithMatches(HashChain chain, byte[] data, int offset, int count, out int hashedUpTo)
		{
			TokenBuffer tokens = new TokenBuffer();
			Match? pending = null;
			int index = 0;
			// Hash reads three bytes, so the loop stops two bytes short. The tail is emitted as
			// literals and left unhashed, and hashedUpTo records where hashing stopped.
			while (index < count - 2)
			{
				HashChain.Candidates candidates = chain.Find(data, offset + index);
				if (candidates != null)
				{
					Match match;
					if (pending != null)
					{
						match = pending.Value;
						pending = null;
					}
					else
					{
						match = FindLongestMatch(data, offset, count, index, candidates, 3);
					}
					bool useMatch = match.Length >= 3;
					// Lazy matching. For example, a 4-byte match at index and a 6-byte match at
					// index+1 give a literal now, and the 6-byte match is used on the next pass.
					if (useMatch && index < count - 3 && match.Length < settings.MaxLazyLength)
					{
						HashChain.Candidates nextCandidates = chain.Find(data, offset + index + 1);
						if (nextCandidates != null)
						{
							Match nextMatch = FindLongestMatch(data, offset, count, index + 1, nextCandidates, match.Length + 1);
							if (nextMatch.Length > match.Length)
							{
								pending = nextMatch;
								useMatch = false;
							}
						}
					}
					if (useMatch)
					{
						// match.Position equals index minus distance, so subtracting it gives the
						// distance back. Position is negative when the match reaches into earlier
						// data.
						tokens.AddMatch(index - match.Position, match.Length);
						chain.Insert(data, offset + index);
						index += match.Length;
						// Only the first matched position is hashed. Skip moves the counter past
						// the rest, so those positions never become candidates.
						chain.Skip(match.Length - 1);
						continue;
					}
				}
				tokens.AddLiteral(data[offset + index]);
				chain.Insert(data, offset + index);
				index++;
			}
			hashedUpTo = offset + index;
			for (; index < count; index++)
			{
				tokens.AddLiteral(data[offset + index]);
			}
			return tokens;
		}

		private Match FindLongestMatch(byte[] data, int offset, int count, int position, HashChain.Candidates candidates, int minLength)
		{
			int chainLimit = settings.MaxChainLength;
			int bestLength = 0;
			int bestPosition = -1;
			int chainLength = 0;
			// A candidate can only beat the best match if it agrees at this offset, so that one
			// byte is tested before a full comparison.
			int checkIndex = minLength - 1;
			int currentIndex = offset + position;
			while (candidates.MoveNext())
			{
				int candidatePosition = position - candidates.Distance;
				if (position + checkIndex >= count)
				{
					break;
				}
				int candidateIndex = offset + candidatePosition;
				if (data[candidateIndex + checkIndex] == data[currentIndex + checkIndex])
				{
					int length = 0;
					while (length < 258 && position + length < count && data[candidateIndex + length] == data[currentIndex + length])
					{
						length++;
					}
					// With >=, a later, farther candidate replaces an earlier one of the same
					// length.
					if (length >= bestLength)
					{
						bestLength = length;
						checkIndex = length;
						bestPosition = candidatePosition;
						if (bestLength >= settings.NiceLength)
						{
							break;
						}
					}
					if (bestLength >= settings.GoodLength)
					{
						// For example, a limit of 256 drops to 64 and then to 16 as good matches
						// keep turning up.
						chainLimit >>= 2;
					}
				}
				if (++chainLength >= chainLimit)
				{
					break;
				}
			}
			return new Match
			{
				Length = bestLength,
				Position = bestPosition
			};
		}

		private struct Match
		{
			public int Position;

			public int Length;
		}
	}

	/// <summary>
	/// heads holds, per 8-bit hash, the latest position with that hash, where 65535 means empty.
	/// previous, indexed by position mod size, holds the step back to the previous position with
	/// the same hash, where 0 ends the chain.
	/// </summary>
	private sealed class HashChain
	{
		internal sealed class Candidates
		{
			private HashChain chain;

			private int distance;

			private int state;

			internal int Distance
			{
				get
				{
					return distance;
				}
			}

			internal Candidates(HashChain chain, int distance)
			{
				this.chain = chain;
				this.distance = distance;
			}

			/// <summary>
			/// The first call yields the head's distance, and later calls add chained steps. For
			/// example, position 100 and head 90 give distance 10. If previous[90] is 15, the next
			/// distance is 25, meaning position 75. The walk stops once the distance passes size.
			/// </summary>
			internal bool MoveNext()
			{
				if (state == 0)
				{
					state = 1;
					return true;
				}
				if (state == 1)
				{
					ushort step = chain.previous[(chain.position - distance) % chain.size];
					if (step != 0)
					{
						distance += step;
						if (distance <= chain.size)
						{
							return true;
						}
					}
					state = 2;
				}
				return false;
			}
		}

		private int size;

		private ushort[] previous;

		private int[] heads;

		private int position;

		internal HashChain(int size)
		{
			this.size = size;
			previous = new ushort[this.size];
			heads = new int[256];
			for (int i = 0; i < 256; i++)
			{
				heads[i] = 65535;
			}
		}

		internal void Reset()
		{
			position = 0;
			for (int i = 0; i < 256; i++)
			{
				heads[i] = 65535;
			}
		}

		internal Candidates Find(byte[] data, int index)
		{
			int hash = Hash(data, index);
			if (heads[hash] == 65535)
			{
				return null;
			}
			if (position - heads[hash] <= size)
			{
				return new Candidates(this, position - heads[hash]);
			}
			return null;
		}

		internal void Insert(byte[] data, int index)
		{
			int hash = Hash(data, index);
			int slot = position % size;
			// Steps of size or more cannot be reached and would not fit the ushort entry, so they
			// are stored as 0.
			if (heads[hash] == 65535 || position - heads[hash] >= size)
			{
				previous[slot] = 0;
			}
			else
			{
				previous[slot] = (ushort)(position - heads[hash]);
			}
			heads[hash] = position;
			position++;
			// Rebasing keeps positions from overflowing. Rounding down to a multiple of size keeps
			// position mod size pointing at the same previous slots, and the relative steps stay
			// valid. For example, size 32768 gives rebase 16744448 and a new position of 32768.
			if (position >= 16777216)
			{
				int rebase = position - size;
				rebase -= rebase % size;
				for (int i = 0; i < heads.Length; i++)
				{
					if (heads[i] >= rebase)
					{
						heads[i] -= rebase;
					}
					else
					{
						heads[i] = 0;
					}
				}
				position -= rebase;
			}
		}

		internal void InsertRange(byte[] data, int offset, int count)
		{
			for (int i = 0; i < count; i++)
			{
				Insert(data, offset + i);
			}
		}

		internal void Skip(int count)
		{
			position += count;
		}

		/// <summary>
		/// Sums three bytes and wraps the result to 0..255, so index+2 must lie inside data.
		/// </summary>
		private static int Hash(byte[] data, int index)
		{
			return (byte)(data[index] + data[index + 1] + data[index + 2]);
		}
	}

	private sealed class InputWindow
	{
		private int capacity;

		private byte[] buffer;

		private int length;

		public byte[] Buffer
		{
			get
			{
				return buffer;
			}
		}

		public int Capacity
		{
			get
			{
				return capacity;
			}
		}

		public int Length
		{
			get
			{
				return length;
			}
		}

		public InputWindow(int capacity)
		{
			this.capacity = capacity;
			buffer = new byte[capacity];
			length = 0;
		}

		public void Append(byte[] data, int offset, int count)
		{
			Array.Copy(data, offset, buffer, length, count);
			length += count;
		}

		public void Discard(int count)
		{
			// Shifts the kept bytes to the front, so every index into Buffer drops by count.
			Array.Copy(buffer, count, buffer, 0, Length - count);
			length -= count;
		}

		public void Clear()
		{
			length = 0;
		}
	}

	/// <summary>
	/// A literal takes one entry. A match takes four entries in Symbols and two in ExtraBitCounts.
	/// ByteCount counts the input bytes covered, and the end-of-block symbol adds no bytes.
	/// </summary>
	public sealed class TokenBuffer
	{
		internal int ByteCount;

		internal List<ushort> Symbols = new List<ushort>();

		internal List<ushort> ExtraBitCounts = new List<ushort>();

		public void AddLiteral(byte value)
		{
			Symbols.Add(value);
			ByteCount++;
		}

		public void AddMatch(int distance, int length)
		{
			HuffmanTables.GetLengthCode(length, out int lengthCode, out int lengthExtra, out int lengthBits);
			HuffmanTables.GetDistanceCode(distance, out int distanceCode, out int distanceExtra, out int distanceBits);
			Symbols.Add((ushort)lengthCode);
			Symbols.Add((ushort)lengthExtra);
			ExtraBitCounts.Add((byte)lengthBits);
			Symbols.Add((ushort)distanceCode);
			Symbols.Add((ushort)distanceExtra);
			ExtraBitCounts.Add((byte)distanceBits);
			ByteCount += length;
		}

		internal void AddEndOfBlock()
		{
			Symbols.Add(256);
		}
	}

	/// <summary>
	/// Packs bits least significant first and writes each full byte straight to the output stream.
	/// </summary>
	private sealed class BitWriter
	{
		private uint bitBuffer;

		private int bitCount;

		private Stream output;

		internal Stream Output
		{
			get
			{
				return output;
			}
		}

		internal int BitsToBoundary
		{
			get
			{
				// Bits left until the next byte boundary. For example, bitCount 3 gives 5, and
				// bitCount 0 gives 0.
				return (32 - bitCount) % 8;
			}
		}

		internal BitWriter(Stream output)
		{
			this.output = output;
		}

		internal void WriteBit(bool value)
		{
			WriteBits(value ? 1 : 0, 1);
		}

		internal void WriteBits(int value, int count)
		{
			// value is not masked, so it must fit in count bits, or its extra bits would mix with
			// later writes. A negative value throws because of the checked cast.
			uint bits = bitBuffer | checked((uint)value) << bitCount;
			int total = bitCount + count;
			for (; total >= 8; total -= 8)
			{
				Output.WriteByte((byte)bits);
				bits >>= 8;
			}
			bitBuffer = bits;
			bitCount = total;
		}

		internal void WriteReversedBits(int value, int count)
		{
			// Huffman codes are sent most significant bit first. For example, 0b110 with count 3
			// becomes 0b011.
			int reversed = 0;
			for (int i = count - 1; i >= 0; i--)
			{
				reversed <<= 1;
				reversed |= (value & 1);
				value >>= 1;
			}
			WriteBits(reversed, count);
		}

		internal void AlignToByte()
		{
			// The unused high bits of the byte are zero, so the partial byte is written padded
			// with zeros.
			if (bitCount > 0)
			{
				Output.WriteByte((byte)bitBuffer);
				bitBuffer = 0u;
				bitCount = 0;
			}
		}
	}
}
