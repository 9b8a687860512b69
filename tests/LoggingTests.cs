using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using ValviRex.Extensions.Logging;
using Xunit;

namespace Tests
{
	/// <summary>
	///     A logger that records each entry with the scopes it was written in.
	/// </summary>
	internal sealed class RecordingLogger : ILogger
	{
		public readonly LoggerExternalScopeProvider Scopes = new LoggerExternalScopeProvider();
		public readonly List<(LogLevel Level, string Message, List<object> Scopes)> Entries = new List<(LogLevel, string, List<object>)>();
		public LogLevel MinimumLevel = LogLevel.Trace;

		public IDisposable BeginScope<TState>(TState state) where TState : notnull => Scopes.Push(state);

		public bool IsEnabled(LogLevel logLevel) => logLevel >= MinimumLevel;

		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
		{
			Entries.Add((logLevel, formatter(state, exception), OpenScopes()));
		}

		public List<object> OpenScopes()
		{
			List<object> scopes = new List<object>();
			Scopes.ForEachScope((scope, list) => list.Add(scope), scopes);
			return scopes;
		}
	}

	public class LogScopeTests
	{
		private static Dictionary<string, object> Properties(object scope) =>
			((IEnumerable<KeyValuePair<string, object>>)scope).ToDictionary(p => p.Key, p => p.Value);

		[Fact]
		public void WritesEntryInsideLabelStateMessageAndPropertyScopes()
		{
			RecordingLogger logger = new RecordingLogger();
			object state = new object();

			logger.Scope("import")
				.WithDetails("file a.txt")
				.WithIdentifier(out Guid id)
				.WithProperty(("Count", 3))
				.WithObject("Item", new { A = 1 })
				.WithState(state)
				.WithScopeMessage("Reading {Name}", "a.txt")
				.LogWarning("Read {Lines} lines", 12);

			var entry = Assert.Single(logger.Entries);
			Assert.Equal((LogLevel.Warning, "Read 12 lines"), (entry.Level, entry.Message));
			Assert.Equal(4, entry.Scopes.Count);
			Assert.Equal("import", entry.Scopes[0]);
			Assert.Same(state, entry.Scopes[1]);
			Assert.Equal("Reading a.txt", entry.Scopes[2].ToString());
			Dictionary<string, object> properties = Properties(entry.Scopes[3]);
			Assert.Equal("file a.txt", properties["__Details"]);
			Assert.Equal(id, properties["__" + ILogScopeBuilder.IdentificationKey]);
			Assert.Equal(3, properties["__Count"]);
			Assert.Equal("{\"A\":1}", properties["__Item"]);
			Assert.Empty(logger.OpenScopes());
		}

		[Fact]
		public void EmptyDetailsAddNoPropertyScope()
		{
			RecordingLogger logger = new RecordingLogger();
			logger.Scope().WithDetails(string.Empty).Log(LogLevel.Error, "failed");

			var entry = Assert.Single(logger.Entries);
			Assert.Equal(LogLevel.Error, entry.Level);
			Assert.Empty(entry.Scopes);
		}

		[Fact]
		public void WritesTimeOnlyWhenLevelIsOnAndConditionHolds()
		{
			RecordingLogger logger = new RecordingLogger { MinimumLevel = LogLevel.Debug };
			logger.Scope("load").WithTimeDebug().LogInformation("done");
			logger.Scope().WithTimeError(ms => ms >= 0).LogInformation("done");
			logger.Scope("skipped").WithTimeWarning(ms => ms < 0).LogInformation("done");
			logger.Scope("off").WithTimeTrace().LogInformation("done");

			string[] times = logger.Entries.Where(e => e.Message != "done").Select(e => $"{e.Level} {e.Message}").ToArray();
			Assert.Equal(2, times.Length);
			Assert.Matches(@"^Debug Operation load finished in \d+ milliseconds\.$", times[0]);
			Assert.Matches(@"^Error Operation finished in \d+ milliseconds\.$", times[1]);
			Assert.Equal("load", logger.Entries[1].Scopes[0]);
		}

		[Fact]
		public void GetScopePropertiesReadsLastLabelAndDetails()
		{
			RecordingLogger logger = new RecordingLogger();
			logger.Scopes.GetScopeProperties<object>(null, out string details, out string label);
			Assert.Equal((string.Empty, string.Empty), (details, label));

			using (logger.Scope("outer").WithDetails("outer details").Begin())
			using (logger.Scope("inner").WithProperty(("Other", 1)).Begin())
			{
				logger.Scopes.GetScopeProperties<object>(null, out details, out label);
			}

			Assert.Equal(("outer details", "inner"), (details, label));
		}
	}

	[Collection("Block constants")]
	public class LoggingDeflateTests
	{
		[Fact]
		public void OutputSetToDecoderConstantsReadsBack()
		{
			Deflate.BlockEncoder.BlockTypeBits = 3;
			Deflate.BlockEncoder.StoredBlockType = 1;
			Deflate.BlockEncoder.FixedBlockType = 4;
			Deflate.BlockEncoder.DynamicBlockType = 5;
			Deflate.BlockEncoder.StoredLengthMask = 15730;
			MemoryStream output = new MemoryStream();
			MemoryStream closed = new MemoryStream();
			try
			{
				using (Deflate.CompressingStream stream = new Deflate.CompressingStream(output, true))
				{
					DeflaterTests.WriteMixed(stream);
				}

				using (StreamWriter writer = new StreamWriter(new Deflate.CompressingStream(closed)))
				{
					writer.Write("hello");
				}
			}
			finally
			{
				Deflate.BlockEncoder.BlockTypeBits = Deflate.BlockEncoder.StoredBlockType = Deflate.BlockEncoder.FixedBlockType =
					Deflate.BlockEncoder.DynamicBlockType = Deflate.BlockEncoder.StoredLengthMask = -1;
			}

			Assert.Equal(DeflaterTests.MixedParts.SelectMany(p => p).ToArray(), DeflaterTests.Decompress(output.ToArray()));
			Assert.False(closed.CanWrite);
			Assert.Equal("hello", System.Text.Encoding.ASCII.GetString(DeflaterTests.Decompress(closed.ToArray())));
		}
	}
}
