using System;
using System.IO;
using System.Linq;
using ZipInflater = ICSharpCode.SharpZipLib.Zip.Compression.Inflater;
using Xunit;

namespace Tests
{
	[Collection("Block constants")]
	public class ZipInflaterTests
	{
		private static byte[] Inflate(byte[] data)
		{
			MemoryStream output = new MemoryStream();
			ZipInflater.Inflate(new MemoryStream(data), output);
			return output.ToArray();
		}

		private static byte[] Compress(Action<Stream> write) => DeflaterTests.CompressWith(4, 6, 9, 10, 56307, write);

		[Fact]
		public void RoundTripsStoredFixedAndDynamicBlocks()
		{
			Assert.Equal(DeflaterTests.MixedParts.SelectMany(p => p).ToArray(), Inflate(Compress(DeflaterTests.WriteMixed)));
		}

		[Fact]
		public void RefusesUnknownBlockType()
		{
			Assert.Throws<InvalidDataException>(() => Inflate(new byte[] { 0, 0 }));
		}

		[Fact]
		public void FailsOnStreamCutShort()
		{
			byte[] text = DeflaterTests.Text(3000);
			byte[] compressed = Compress(s => s.Write(text, 0, text.Length));
			Assert.Throws<OverflowException>(() => Inflate(compressed.Take(compressed.Length / 2).ToArray()));
		}
	}
}
