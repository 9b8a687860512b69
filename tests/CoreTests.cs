using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ValviRex.Core.Collections;
using ValviRex.Core.Utilities;
using Xunit;

namespace Tests
{
	public class RollingListTests
	{
		[Theory]
		[InlineData(RollingOrder.NewestFirst, new[] { 5, 4, 3 })]
		[InlineData(RollingOrder.NewestLast, new[] { 3, 4, 5 })]
		public void KeepsNewestValuesInItsOrder(RollingOrder order, int[] expected)
		{
			RollingList<int> list = new RollingList<int>(3, order);
			for (int i = 1; i <= 5; i++)
			{
				list.Add(i);
			}

			Assert.Equal(expected, list.ToArray());
			Assert.Equal(3, list.Count);
			list.Clear();
			Assert.Empty(list);
		}

		[Fact]
		public void EnumeratesValuesAsTheyWereWhileAddedTo()
		{
			RollingList<int> list = new RollingList<int>(3, RollingOrder.NewestLast) { 1, 2 };
			List<int> seen = new List<int>();
			foreach (int value in list)
			{
				seen.Add(value);
				list.Add(value + 10);
			}

			Assert.Equal(new[] { 1, 2 }, seen);
		}

		[Fact]
		public void RefusesCapacityZero()
		{
			Assert.Throws<ArgumentException>(() => new RollingList<int>(0, RollingOrder.NewestFirst));
		}
	}

	public class TreeNodeTests
	{
		private sealed class Node : TreeNode
		{
			private readonly Node[] _children;

			public Node(string name, params Node[] children)
			{
				Name = name;
				_children = children;
			}

			public override IEnumerable<TreeNode> GetChildren() => _children;
		}

		private static readonly Node Tree = new Node("root", new Node("a", new Node("a1")), new Node("b", new Node("b1")));

		[Theory]
		[InlineData(TraversalAlgorithm.BFS, "root a b a1 b1")]
		[InlineData(TraversalAlgorithm.DFS, "root b b1 a a1")]
		public void VisitsInAlgorithmOrder(TraversalAlgorithm algorithm, string expected)
		{
			List<string> visited = new List<string>();
			Tree.Traverse(node => visited.Add(node.Name), algorithm);
			Assert.Equal(expected, string.Join(" ", visited));
		}

		[Fact]
		public void RefusesNullNode()
		{
			Assert.Throws<ArgumentNullException>(() => ((TreeNode)null).Traverse(_ => { }));
		}
	}

	[CollectionDefinition("Block constants", DisableParallelization = true)]
	public class BlockConstantsCollection
	{
	}

	[Collection("Block constants")]
	public class DeflaterTests
	{
		/// <summary>
		///     A few bytes, random bytes and text, each flushed: a fixed, a stored and a dynamic block.
		/// </summary>
		internal static readonly byte[][] MixedParts = { Encoding.ASCII.GetBytes("hello"), RandomBytes(3000), Text(3000) };

		internal static void WriteMixed(Stream stream)
		{
			foreach (byte[] part in MixedParts)
			{
				stream.Write(part, 0, part.Length);
				stream.Flush();
			}
		}

		/// <summary>
		///     Compresses with Deflater set to another coder's block constants, then sets them back.
		/// </summary>
		internal static byte[] CompressWith(int headerBits, int stored, int fixedType, int dynamic, int mask, Action<Stream> write)
		{
			Deflater.BlockEncoder.HeaderBits = headerBits;
			Deflater.BlockEncoder.StoredBlockType = stored;
			Deflater.BlockEncoder.FixedBlockType = fixedType;
			Deflater.BlockEncoder.DynamicBlockType = dynamic;
			Deflater.BlockEncoder.StoredLengthMask = mask;
			try
			{
				return Compress(write);
			}
			finally
			{
				Deflater.BlockEncoder.HeaderBits = Deflater.BlockEncoder.StoredBlockType = Deflater.BlockEncoder.FixedBlockType =
					Deflater.BlockEncoder.DynamicBlockType = Deflater.BlockEncoder.StoredLengthMask = -1;
			}
		}

		internal static byte[] Compress(Action<Stream> write)
		{
			MemoryStream output = new MemoryStream();
			using (Deflater.DeflateOutputStream deflate = new Deflater.DeflateOutputStream(output, true))
			{
				write(deflate);
			}

			return output.ToArray();
		}

		internal static byte[] Decompress(byte[] data)
		{
			MemoryStream output = new MemoryStream();
			DeflateDecoder.Decompress(new MemoryStream(data), output);
			return output.ToArray();
		}

		/// <summary>
		///     Hands out at most 100 bytes a read, as a network stream may.
		/// </summary>
		internal sealed class TrickleStream : MemoryStream
		{
			public TrickleStream(byte[] data)
				: base(data)
			{
			}

			public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 100));

			public override int Read(Span<byte> buffer) => base.Read(buffer.Slice(0, Math.Min(buffer.Length, 100)));
		}

		internal static byte[] RandomBytes(int count)
		{
			byte[] data = new byte[count];
			new Random(7).NextBytes(data);
			return data;
		}

		internal static byte[] Text(int count)
		{
			string text = string.Concat(Enumerable.Range(0, count / 10 + 1).Select(i => $"line {i % 97} of the text; "));
			return Encoding.ASCII.GetBytes(text.Substring(0, count));
		}

		[Theory]
		[InlineData(1, 5)]
		[InlineData(2, 3000)]
		[InlineData(3, 3000)]
		public void RoundTripsEachBlockType(int kind, int count)
		{
			byte[] input = kind == 2 ? RandomBytes(count) : kind == 3 ? Text(count) : Encoding.ASCII.GetBytes("hello");
			byte[] compressed = Compress(s => s.Write(input, 0, input.Length));
			int expectedType = kind == 1 ? 4 : kind == 2 ? 1 : 5;

			Assert.Equal(expectedType, (compressed[0] >> 1) & 7);
			Assert.Equal(input, Decompress(compressed));
		}

		[Fact]
		public void RoundTripsLargeWriteAndFlush()
		{
			byte[] text = Text(70000);
			byte[] random = RandomBytes(20000);
			byte[] compressed = Compress(s =>
			{
				s.Write(text, 0, text.Length);
				s.Write(random, 0, 100);
				s.Flush();
				s.Write(random, 100, random.Length - 100);
			});

			Assert.Equal(text.Concat(random).ToArray(), Decompress(compressed));
		}

		[Fact]
		public void CloseByAWriterEndsTheStream()
		{
			MemoryStream output = new MemoryStream();
			using (StreamWriter writer = new StreamWriter(new Deflater.DeflateOutputStream(output)))
			{
				writer.Write("hello");
			}

			Assert.False(output.CanWrite);
			Assert.Equal("hello", Encoding.ASCII.GetString(Decompress(output.ToArray())));
		}

		[Fact]
		public void ReadsStoredBlockGivenInPieces()
		{
			byte[] random = RandomBytes(3000);
			MemoryStream output = new MemoryStream();
			DeflateDecoder.Decompress(new TrickleStream(Compress(s => s.Write(random, 0, random.Length))), output);
			Assert.Equal(random, output.ToArray());
		}
	}
}
