using System;
using System.Collections.Generic;

namespace ValviRex.Core.Utilities
    {
    /// <summary>
    /// A prefix code: its bits, most significant first, and its length in bits.
    /// </summary>
    internal struct HuffmanCode
        {
        public int Code;
        public int Length;
        }

    /// <summary>
    /// A node of a decoding tree: a leaf holds a symbol, an inner node its children on bit 0 and 1.
    /// </summary>
    internal sealed class HuffmanNode
        {
        public bool IsLeaf;
        public HuffmanNode Zero;
        public HuffmanNode One;
        public int Value;
        }

    /// <summary>
    /// The literal/length tree and the distance tree of one block.
    /// </summary>
    internal sealed class HuffmanTrees
        {
        public HuffmanNode LiteralTree;
        public HuffmanNode DistanceTree;
        }

    /// <summary>
    /// The codes, tables and orders of RFC 1951, shared by every coder of the project.
    /// </summary>
    internal static class HuffmanTables
        {
        private static readonly int[] LengthBase =
            { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };

        private static readonly int[] LengthExtraBits =
            { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };

        public static readonly int[] DistanceBase =
            { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };

        public static readonly int[] DistanceExtraBits =
            { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };

        public static readonly int[] CodeLengthOrder =
            { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        public static readonly HuffmanCode[] FixedLiteralCodes = CreateCodes(FixedLiteralLengths());

        public static readonly HuffmanCode[] FixedDistanceCodes = CreateCodes(FixedDistanceLengths());

        public static readonly HuffmanTrees FixedTrees = CreateTrees(FixedLiteralCodes, FixedDistanceCodes);

        private static int[] FixedLiteralLengths()
            {
            int[] lengths = new int[288];
            for (int i = 0; i < 288; i++)
                lengths[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
            return lengths;
            }

        private static int[] FixedDistanceLengths()
            {
            int[] lengths = new int[30];
            Array.Fill(lengths, 5);
            return lengths;
            }

        public static void GetLengthBase(int symbol, out int baseLength, out int extraBits)
            {
            baseLength = LengthBase[symbol - 257];
            extraBits = LengthExtraBits[symbol - 257];
            }

        public static HuffmanCode[] CreateCodes(int[] lengths)
            {
            HuffmanCode[] codes = new HuffmanCode[lengths.Length];
            for (int i = 0; i < lengths.Length; i++)
                codes[i].Length = lengths[i];
            AssignCodes(codes);
            return codes;
            }

        /// <summary>
        /// Gives each code with a length its canonical bits: shorter codes first, and within one
        /// length in the order of the symbols.
        /// </summary>
        public static void AssignCodes(HuffmanCode[] codes)
            {
            int maxLength = 0;
            foreach (HuffmanCode code in codes)
                maxLength = Math.Max(maxLength, code.Length);
            int[] lengthCounts = new int[maxLength + 1];
            foreach (HuffmanCode code in codes)
                lengthCounts[code.Length]++;
            lengthCounts[0] = 0;
            int[] nextCode = new int[maxLength + 1];
            int next = 0;
            for (int bits = 1; bits <= maxLength; bits++)
                {
                next = (next + lengthCounts[bits - 1]) << 1;
                nextCode[bits] = next;
                }
            for (int i = 0; i < codes.Length; i++)
                {
                if (codes[i].Length > 0)
                    codes[i].Code = nextCode[codes[i].Length]++;
                }
            }

        public static HuffmanNode BuildTree(HuffmanCode[] codes)
            {
            HuffmanNode root = new HuffmanNode();
            for (int symbol = 0; symbol < codes.Length; symbol++)
                {
                HuffmanNode node = root;
                for (int bit = codes[symbol].Length - 1; bit >= 0; bit--)
                    {
                    if (((codes[symbol].Code >> bit) & 1) > 0)
                        node = node.One ??= new HuffmanNode();
                    else
                        node = node.Zero ??= new HuffmanNode();
                    }
                if (node != root)
                    {
                    node.IsLeaf = true;
                    node.Value = symbol;
                    }
                }
            return root;
            }

        public static HuffmanTrees CreateTrees(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
            {
            return new HuffmanTrees { LiteralTree = BuildTree(literalCodes), DistanceTree = BuildTree(distanceCodes) };
            }

        public static int[] GetCodeLengths(int[] counts)
            {
            return GetCodeLengths(counts, 15);
            }

        /// <summary>
        /// Huffman code lengths for the symbol counts, none longer than maxBits. Codes that come
        /// out longer are cut to maxBits, then the longest codes below maxBits are lengthened
        /// until the lengths again form a prefix code.
        /// </summary>
        public static int[] GetCodeLengths(int[] counts, int maxBits)
            {
            int[] lengths = new int[counts.Length];
            List<int> symbols = new List<int>();
            for (int i = 0; i < counts.Length; i++)
                {
                if (counts[i] > 0)
                    symbols.Add(i);
                }
            if (symbols.Count == 1)
                lengths[symbols[0]] = 1;
            if (symbols.Count < 2)
                return lengths;

            int[] parent = new int[2 * symbols.Count - 1];
            PriorityQueue<int, long> queue = new PriorityQueue<int, long>();
            for (int i = 0; i < symbols.Count; i++)
                queue.Enqueue(i, counts[symbols[i]]);
            for (int node = symbols.Count; queue.Count > 1; node++)
                {
                queue.TryDequeue(out int first, out long firstWeight);
                queue.TryDequeue(out int second, out long secondWeight);
                parent[first] = node;
                parent[second] = node;
                queue.Enqueue(node, firstWeight + secondWeight);
                }
            int root = parent.Length - 1;
            long kraft = 0;
            for (int i = 0; i < symbols.Count; i++)
                {
                int depth = 0;
                for (int node = i; node != root; node = parent[node])
                    depth++;
                lengths[symbols[i]] = Math.Min(depth, maxBits);
                kraft += 1L << (maxBits - lengths[symbols[i]]);
                }
            while (kraft > 1L << maxBits)
                {
                int longest = -1;
                foreach (int symbol in symbols)
                    {
                    if (lengths[symbol] < maxBits && (longest < 0 || lengths[symbol] > lengths[longest]
                        || lengths[symbol] == lengths[longest] && counts[symbol] < counts[longest]))
                        longest = symbol;
                    }
                lengths[longest]++;
                kraft -= 1L << (maxBits - lengths[longest]);
                }
            return lengths;
            }

        /// <summary>
        /// The sum of length times count over the symbols.
        /// </summary>
        public static int CountBits(int[] lengths, int[] counts)
            {
            int bits = 0;
            for (int i = 0; i < Math.Min(lengths.Length, counts.Length); i++)
                bits += lengths[i] * counts[i];
            return bits;
            }

        /// <summary>
        /// The bits of a block body under the fixed codes, from its literal/length and distance counts.
        /// </summary>
        public static int CountFixedBits(int[] literalCounts, int[] distanceCounts)
            {
            int bits = 0;
            for (int i = 0; i < literalCounts.Length; i++)
                bits += literalCounts[i] * FixedLiteralCodes[i].Length;
            for (int i = 0; i < distanceCounts.Length; i++)
                bits += distanceCounts[i] * FixedDistanceCodes[i].Length;
            return bits;
            }

        /// <summary>
        /// Run-length codes code lengths with the symbols 0 to 18; each 16, 17 or 18 is followed
        /// by its repeat argument (the repeat count less 3, 3 and 11).
        /// </summary>
        public static int[] EncodeCodeLengths(int[] lengths, int offset, int count)
            {
            List<int> encoded = new List<int>();
            int end = offset + count;
            for (int i = offset; i < end;)
                {
                int value = lengths[i];
                int run = 1;
                while (i + run < end && lengths[i + run] == value)
                    run++;
                i += run;
                if (value == 0)
                    {
                    for (; run >= 11; run -= Math.Min(run, 138))
                        encoded.AddRange(new[] { 18, Math.Min(run, 138) - 11 });
                    if (run >= 3)
                        {
                        encoded.AddRange(new[] { 17, run - 3 });
                        run = 0;
                        }
                    }
                else
                    {
                    encoded.Add(value);
                    for (run--; run >= 3; run -= Math.Min(run, 6))
                        encoded.AddRange(new[] { 16, Math.Min(run, 6) - 3 });
                    }
                for (; run > 0; run--)
                    encoded.Add(value);
                }
            return encoded.ToArray();
            }

        /// <summary>
        /// The extra bits of the code-length symbols 16, 17 and 18.
        /// </summary>
        public static int GetRepeatExtraBits(int symbol)
            {
            return symbol == 16 ? 2 : symbol == 17 ? 3 : 7;
            }

        public static void GetLengthCode(int length, out int code, out int extra, out int extraBits)
            {
            int index = LengthBase.Length - 1;
            while (LengthBase[index] > length)
                index--;
            code = 257 + index;
            extra = length - LengthBase[index];
            extraBits = LengthExtraBits[index];
            }

        public static void GetDistanceCode(int distance, out int code, out int extra, out int extraBits)
            {
            code = DistanceBase.Length - 1;
            while (DistanceBase[code] > distance)
                code--;
            extra = distance - DistanceBase[code];
            extraBits = DistanceExtraBits[code];
            }
        }
    }
