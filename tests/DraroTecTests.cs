using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using CytaTro.Server.DraroTec;
using CytaTro.Server.DraroTec.Helper;
using CytaTro.Server.DraroTec.Helpers;
using CytaTro.Utils;
using RoyalDocument;
using Xunit;

namespace Tests
{
	public class ConfigTests
	{
		internal sealed class Config : BradeVanConfigBase
		{
			public override void Load()
			{
			}

			public override void Save()
			{
			}

			public override void Apply()
			{
			}
		}

		[Fact]
		public void WritesDefaultsWithMaskedSecrets()
		{
			Config config = new Config { IPAddress = "a<b", MFADuo_SecretKey = "duo-secret" };
			config.WorkerAccountSettings.Username = "worker";
			config.WorkerAccountSettings.Password = "worker-secret";
			config.ProxySettings.Password = "proxy-secret";

			string text = config.ToString();
			Assert.Contains("\r\nPort=54899\r\n", text);
			Assert.Contains("\r\nWorkerAccountSettings.LogOnUser=worker\r\n", text);
			Assert.Contains("\r\nWorkerAccountSettings.LogOnPassword=********\r\n", text);
			Assert.Contains("\r\nProxySettings.Password=********\r\n", text);
			Assert.DoesNotContain("secret", text);

			Dictionary<string, string> data = config.ToData();
			Assert.Equal("(uninitialized)", data["DraroTecInstallationGUID"]);
			Assert.Equal("********", data["WorkerAccountSettings.LogOnPassword"]);
			Assert.DoesNotContain(data.Values, value => value.Contains("secret"));
			Assert.Equal("********", data["MFADuo_SecretKey"]);
			Assert.Equal("0", data["ProxySettings.Port"]);

			Assert.DoesNotContain("secret", config.ToXml());
			XElement xml = XElement.Parse("<Config>" + config.ToXml() + "</Config>");
			Assert.Equal("a<b", xml.Element("IPAddress").Value);
			Assert.Equal("worker", xml.Element("WorkerAccountSettings.LogOnUser").Value);
			Assert.Equal("********", xml.Element("MFADuo_SecretKey").Value);
			Assert.Equal("", xml.Element("ProxySettings.Address").Value);

			Assert.NotSame(config.WorkerAccountSettings, new Config().WorkerAccountSettings);
			Assert.NotSame(config.ProxySettings, new Config().ProxySettings);
		}

		[Fact]
		public void KeepsInstallationIdAgainstSentinel()
		{
			Config config = new Config { DraroTecInstallationGUID = "id-1" };
			config.DraroTecInstallationGUID = BradeVanConfigBase.uninitializedInstallationID;
			Assert.Equal("id-1", config.DraroTecInstallationGUID);
			Assert.Equal("<a/>", config.RemovePreamble("\uFEFF<a/>"));
		}
	}

	public class SharedUtilsTests
	{
		internal static RUDataTable Table(string name, string[] columns, params object[][] rows)
		{
			RUDataTable table = new RUDataTable(name);
			table.Columns.AddRange(columns.Select(c => new RUDataColumn { Name = c, AllowDBNull = true, DataType = "System.String" }));
			foreach (object[] values in rows)
			{
				RUDataRow row = new RUDataRow();
				row.ItemArray.AddRange(values);
				table.Rows.Add(row);
			}

			return table;
		}

		private static RUDataSet DataSet(params RUDataTable[] tables)
		{
			RUDataSet dataSet = new RUDataSet();
			dataSet.Tables.AddRange(tables);
			return dataSet;
		}

		private static RUDataTable Metadata(params object[][] rows) => Table(SharedUtils.DATATABLE_METADATA, new[] { "Name", "Value" }, rows);

		[Fact]
		public void SerializesWorkerAccountWithUserNameElement()
		{
			string xml = SharedUtils.Serialize(new WorkerAccountSettings { Username = "worker", Domain = "corp" });
			Assert.StartsWith("\uFEFF", xml);
			string plain = SharedUtils.RemovePreamble(xml);
			Assert.Equal("worker", XElement.Parse(plain.Substring(plain.IndexOf("<W", StringComparison.Ordinal))).Element("UserName").Value);

			WorkerAccountSettings back = SharedUtils.Deserialize<WorkerAccountSettings>(plain);
			Assert.Equal(("worker", "corp"), (back.Username, back.Domain));
		}

		[Fact]
		public void ConvertsSerializedNodesToSystemTable()
		{
			const string xml = "<RUDataSet xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><Tables><RUDataTable><TableName>Result</TableName><Columns>"
				+ "<RUDataColumn><Name>Elapsed</Name><DataType>System.TimeSpan</DataType></RUDataColumn>"
				+ "<RUDataColumn><Name>Names</Name><DataType>System.String[]</DataType></RUDataColumn>"
				+ "<RUDataColumn><Name>Note</Name><AllowDBNull>true</AllowDBNull><DataType>System.String</DataType></RUDataColumn>"
				+ "</Columns><Rows><RUDataRow><ItemArray>"
				+ "<anyType xsi:type=\"Duration\" ct=\"System.TimeSpan\">PT1H30M</anyType>"
				+ "<anyType xsi:type=\"ArrayOfString\"><string>a</string><string>b</string></anyType>"
				+ "<anyType xsi:type=\"xsd:string\"></anyType>"
				+ "</ItemArray></RUDataRow></Rows></RUDataTable></Tables></RUDataSet>";

			DataTable table = SharedUtils.GetResultTable(SharedUtils.Deserialize<RUDataSet>(xml)).ToSystemDataTable();

			Assert.Equal("Result", table.TableName);
			Assert.Equal(new TimeSpan(1, 30, 0), table.Rows[0]["Elapsed"]);
			Assert.Equal(new[] { "a", "b" }, table.Rows[0]["Names"]);
			Assert.Equal(DBNull.Value, table.Rows[0]["Note"]);
		}

		[Fact]
		public void RefusesRowOfWrongWidth()
		{
			RUDataTable table = Table("Result", new[] { "A", "B" }, new object[] { "x" });
			Assert.Throws<InvalidDataException>(() => table.ToSystemDataTable());
		}

		[Fact]
		public void MergesTablesOfAllResponses()
		{
			DraroTecResponse response = new DraroTecResponse();
			foreach (string server in new[] { "one", "two" })
			{
				response.Responses.Add(new DraroTecSingleResponse
				{
					RUDataSet = DataSet(Table("Result", new[] { "Server" }, new object[] { server }), Metadata(new object[] { "Server", server }))
				});
			}

			Assert.Equal(new[] { "one", "two" }, SharedUtils.GetMergedResultTables(response).Rows.Cast<DataRow>().Select(r => r[0]));
			Assert.Equal(2, SharedUtils.GetMergedMetadataTables(response).Rows.Count);
		}

		[Fact]
		public void ReadsMetadataValues()
		{
			RUDataSet dataSet = DataSet(Metadata(
				new object[] { SharedUtils.METADATA_VISIBLECOLUMNS, "A;;B;" },
				new object[] { SharedUtils.METADATA_RETURNCODE, "7" }));

			Assert.Equal(new[] { "A", "B" }, SharedUtils.GetVisibleColumns(dataSet));
			Assert.Empty(SharedUtils.GetVisibleColumns(Metadata()));
			Assert.Equal("7", SharedUtils.GetMetaDataTableValue(dataSet, SharedUtils.METADATA_RETURNCODE));
			Assert.Null(SharedUtils.GetMetaDataTableValue(dataSet, "Missing"));
		}

		[Fact]
		public void ReordersKnownColumnsAndSkipsUnknown()
		{
			DataTable table = Table("Result", new[] { "A", "B", "C" }).ToSystemDataTable();
			SharedUtils.ReorderTable(ref table, new[] { "C", "X", "A" });
			Assert.Equal(new[] { "C", "A", "B" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
		}

		[Theory]
		[InlineData("TRUE", "2", "value", true, 2, "value")]
		[InlineData("yes", "two", null, false, 0, "")]
		public void FindsMetadataOrFallsBack(string credentials, string hyperV, string other, bool expectedCredentials, int expectedVersion, string expectedOther)
		{
			RUDataTable metadata = Metadata(new object[] { "CredentialsUsed", credentials }, new object[] { "HyperVNamespace", hyperV }, new object[] { "Other", other });
			DataTable table = metadata.ToSystemDataTable();

			Assert.Equal(expectedCredentials, SharedUtils.FindIfCredentialsUsed(table));
			Assert.Equal(expectedVersion, SharedUtils.FindHyperVNamespaceVersion(table));
			Assert.Equal(expectedOther, SharedUtils.FindMetaDataValue(metadata, "Other"));
			Assert.Equal("", SharedUtils.FindMetaDataValue(metadata, "Missing"));
		}

		[Fact]
		public void ReadsMfaResult()
		{
			RUDataSet dataSet = DataSet(Metadata(
				new object[] { SharedUtils.METADATA_MFA_CONFIGURED_PROVIDER, "Duo" },
				new object[] { SharedUtils.METADATA_MFA_RETURN_CODE, "-3" },
				new object[] { SharedUtils.METADATA_MFA_ADDITIONAL_INFORMATION, "code expired" }));

			MfaResult result = SharedUtils.GetMfaResult(dataSet, SharedUtils.METADATA_MFA_RETURN_CODE);
			Assert.Equal((MfaProvider.Duo, MfaReturnCode.NoOrWrongMfaCodeProvided, "code expired"), (result.Provider, result.ReturnCode, result.AdditionalInformation));

			MfaResult missing = SharedUtils.GetMfaResult(DataSet(Metadata()), SharedUtils.METADATA_MFA_RETURN_CODE);
			Assert.Equal((MfaProvider.NotAvailable, MfaReturnCode.NotAvailable, ""), (missing.Provider, missing.ReturnCode, missing.AdditionalInformation));
		}

		public class Credentials
		{
			public string User { get; set; }

			[OverwriteValue("***")]
			public string Secret { get; set; }
		}

		public class Connection
		{
			public Credentials Credentials { get; set; }

			public Connection Fallback { get; set; }
		}

		[Fact]
		public void OverwritesSensitivePropertiesInNestedObjects()
		{
			Connection connection = new Connection { Credentials = new Credentials { User = "u", Secret = "s" } };
			SharedUtils.OverwriteSensitiveProperties(connection);
			Assert.Equal(("u", "***"), (connection.Credentials.User, connection.Credentials.Secret));

			ConfigTests.Config config = new ConfigTests.Config();
			config.WorkerAccountSettings.Username = "worker";
			config.ProxySettings.Address = "proxy";
			SharedUtils.OverwriteSensitiveProperties(config);
			Assert.Equal(("worker", "proxy"), (config.WorkerAccountSettings.Username, config.ProxySettings.Address));
		}
	}

	public class DraroTecHelperTests
	{
		[Fact]
		public void MapsClientSoftwareNames()
		{
			Assert.Equal(new[] { "Linux", "macOS", "Linux", "beos", "" }, new[] { "linux", "darwin", "Linux", "beos", null }.Select(SecureGatewayClientSoftwareMapper.Map));
		}

		[Fact]
		public void FindsLocalDestinations()
		{
			List<string> loopback = NetworkHelper.GetLocalIPv4(NetworkInterfaceType.Loopback);
			Assert.Contains("127.0.0.1", loopback);
			Assert.True(NetworkHelper.DestinationIsLocalhost(new List<string>(), "localhost"));
			Assert.False(NetworkHelper.DestinationIsLocalhost(loopback, "192.0.2.1"));
		}
	}

	[Collection("Block constants")]
	public class DraroTecInflaterTests
	{
		[Fact]
		public void ReadsEncoderOutputSetToItsConstants()
		{
			byte[] compressed = DeflaterTests.CompressWith(4, 3, 6, 8, 10242, DeflaterTests.WriteMixed);
			foreach (Stream input in new Stream[] { new MemoryStream(compressed), new DeflaterTests.TrickleStream(compressed) })
			{
				MemoryStream output = new MemoryStream();
				global::Inflater.Decompress(input, output);
				Assert.Equal(DeflaterTests.MixedParts.SelectMany(p => p).ToArray(), output.ToArray());
			}
		}

		[Fact]
		public void RepeatsNewestByteOfAStoredBlockLongerThanTheWindow()
		{
			// A stored block of 40000 bytes (type 3, its length XOR 10242), then a final fixed block
			// (type 6) of length code 257 and distance code 0, which repeats the last byte 3 times.
			byte[] data = Enumerable.Range(0, 40000).Select(i => (byte)(i % 251)).ToArray();
			int length = 40000 ^ 10242;
			byte[] compressed = new byte[] { 6, (byte)length, (byte)(length >> 8) }.Concat(data).Concat(new byte[] { 13, 8, 0 }).ToArray();
			byte[] buffer = new byte[65536];
			int read = new global::Inflater.Decoder(new MemoryStream(compressed)).Read(buffer, 0, buffer.Length);
			Assert.Equal(data.Concat(new byte[] { 90, 90, 90 }), buffer.Take(read));
		}
	}
}
