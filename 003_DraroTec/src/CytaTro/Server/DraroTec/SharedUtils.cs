/*
 * Static helpers for service responses that arrive as RUDataSet objects holding a "Result" table
 * and a key/value "Metadata" table, whose first column is the key and second the value. Result or
 * metadata tables from several single responses are merged and then converted into
 * System.Data.DataTable, where XML node arrays left by deserialization become TimeSpan values or
 * string arrays. Metadata lookups scan the key column and read the value column. The class also
 * offers XmlSerializer round trips, byte order mark stripping, column reordering and reflective
 * replacement of properties marked with OverwriteValueAttribute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using CytaTro.Utils;
using RoyalDocument;
namespace CytaTro.Server.DraroTec
{
	public static class SharedUtils
	{
		public const string DATATABLE_RESULT = "Result";
		public const string DATATABLE_METADATA = "Metadata";
		public const string METADATA_VISIBLECOLUMNS = "VisibleColumns";
		public const string METADATA_TOTALRECORDS = "TotalRecords";
		public const string METADATA_RETURNCODE = "ReturnCode";
		public const string METADATA_SERVER_VERSION = "ServerVersion";
		public const string METADATA_MFA_CONFIGURED_PROVIDER = "MfaConfiguredProvider";
		public const string METADATA_MFA_RETURN_CODE = "MfaReturnCode";
		public const string METADATA_MFA_ADDITIONAL_INFORMATION = "MfaAdditionalInformation";
		public const long METADATA_TOTALRECORDS_UNINITIALIZED = -2L;
		public const long METADATA_TOTALRECORDS_UNKNOWN = -1L;

		public static RUDataTable GetResultTable(RUDataSet dataSet)
		{
			return dataSet.Tables[DATATABLE_RESULT];
		}

		public static RUDataTable GetMetadataTable(RUDataSet dataSet)
		{
			return dataSet.Tables[DATATABLE_METADATA];
		}

		public static MfaResult GetMfaResult(RUDataSet dataSet, string metadataKey)
		{
			return ServiceInvocation.GetMfaResult(dataSet, metadataKey);
		}

		/// <summary>
		/// Scans rows in order with a culture-sensitive comparison, so the first matching key wins;
		/// returns null when no row matches.
		/// </summary>
		public static string GetMetaDataTableValue(RUDataSet dataSet, string key)
		{
			foreach (RUDataRow row in dataSet.Tables[DATATABLE_METADATA].Rows)
			{
				if (string.Equals(row[0].ToString(), key, StringComparison.CurrentCulture))
				{
					return row[1].ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// A null table gives null. Each column's type comes from Type.GetType on the stored type
		/// name.
		/// </summary>
		public static DataTable ToSystemDataTable(this RUDataTable table)
		{
			if (table == null)
			{
				return null;
			}
			var result = new DataTable(table.TableName);
			foreach (var col in table.Columns)
			{
				var resultCol = new DataColumn(col.Name)
				{
					AllowDBNull = col.AllowDBNull,
					ReadOnly = col.ReadOnly,
					DataType = Type.GetType(col.DataType)
				};

				result.Columns.Add(resultCol);
			}
			foreach (var row in table.Rows)
			{
				var values = new object[result.Columns.Count];

				var valueIndex = 0;
				// Every row must carry exactly one value per column, otherwise an
				// InvalidDataException is thrown.
				if (row.ItemArray.Count != result.Columns.Count)
				{
					throw new InvalidDataException($"Row.Count != Result.Columns.Count | {row.ItemArray.Count} != {result.Columns.Count}");
				}
				foreach (var value in row.ItemArray)
				{
					if (value is XmlNode[] xmlNodes)
					{
						// Three nodes whose second is a "ct" attribute naming TimeSpan are read as
						// an XML duration, so "PT1H30M" becomes 01:30:00. Any other node array
						// drops its first node and keeps the inner text of the rest, so four nodes
						// give a three-string array.
						if (xmlNodes.Length == 3 && xmlNodes[1] is XmlAttribute attribute
							&& xmlNodes[2] != null && attribute.Name == "ct" && attribute.Value.Contains("TimeSpan"))
						{
							var metadataObject = XmlConvert.ToTimeSpan(xmlNodes[2].Value);
							values[valueIndex] = metadataObject;
						}
						else
						{
							var res = new string[xmlNodes.Length - 1];
							for (var i = 0; i < res.Length; i++)
							{
								res[i] = xmlNodes[i + 1].InnerText ?? "";
							}

							values[valueIndex] = res;
						}
					}
					else
					{
						values[valueIndex] = value;
					}

					// Set null for empty text.
					if (values[valueIndex] is string valueAsString
						&& string.IsNullOrEmpty(valueAsString)
						&& table.Columns[valueIndex].AllowDBNull)
					{
						values[valueIndex] = null;
					}
					valueIndex++;
				}

				result.Rows.Add(values);
			}

			return result;
		}

		public static List<string> GetVisibleColumns(RUDataSet dataSet)
		{
			return GetVisibleColumns(GetMetadataTable(dataSet));
		}

		/// <summary>
		/// Uses only the first VisibleColumns row. "A;;B;" gives [A, B]. A missing row or an empty
		/// value gives an empty list, never null.
		/// </summary>
		public static List<string> GetVisibleColumns(RUDataTable dataTable)
		{
			List<string> result = null;
			foreach (RUDataRow row in dataTable.Rows)
			{
				if (Equals(row[0] as string, METADATA_VISIBLECOLUMNS))
				{
					var entryValue = row[1] as string;
					if (string.IsNullOrEmpty(entryValue))
					{
						break;
					}

					result = entryValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).ToList();
					break;
				}
			}

			if (result == null)
			{
				result = new List<string>();
			}
			return result;
		}

		/// <summary>
		/// The first response's table object becomes the accumulator and later tables are merged
		/// into it, so that object is the one returned. No responses gives null.
		/// </summary>
		public static RUDataTable GetMergedResultRUDataTables(DraroTecResponse dsm)
		{
			RUDataTable resultTable = null;

			foreach (DraroTecSingleResponse res in dsm.Responses)
			{
				RUDataTable resTable = GetResultTable(res.RUDataSet);
				if (resultTable == null)
				{
					resultTable = resTable;
				}
				else
				{
					resultTable.Merge(resTable);
				}
			}

			return resultTable;
		}

		/// <summary>
		/// Same accumulation as for result tables, applied to each response's Metadata table.
		/// </summary>
		public static RUDataTable GetMergedMetadataRUDataTables(DraroTecResponse dsm)
		{
			RUDataTable resultTable = null;

			foreach (DraroTecSingleResponse res in dsm.Responses)
			{
				RUDataTable resTable = GetMetadataTable(res.RUDataSet);
				if (resultTable == null)
				{
					resultTable = resTable;
				}
				else
				{
					resultTable.Merge(resTable);
				}
			}

			return resultTable;
		}

		public static T Deserialize<T>(string input)
		{
			// With character checking off, characters that are invalid in XML do not stop reading.
			var ws = new XmlReaderSettings();
			ws.CheckCharacters = false;

			using (var sr = new StringReader(input))
			using (var reader = XmlReader.Create(sr, ws))
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
		}

		public static string Serialize<T>(T input)
		{
			byte[] bytes = SerializeXmlAsBytes(input);
			return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Output has no indentation and keeps the XML declaration. Encoding.UTF8 makes the
		/// StreamWriter write a byte order mark first, so the string from Serialize can start with
		/// it, which RemovePreamble strips.
		/// </summary>
		public static byte[] SerializeXmlAsBytes<T>(T input)
		{
			var settings = new XmlWriterSettings();
			settings.Indent = false;
			settings.OmitXmlDeclaration = false;
			settings.NewLineHandling = NewLineHandling.None;
			using (var stream = new StreamWriter(new MemoryStream(), Encoding.UTF8))
			using (var writer = XmlWriter.Create(stream, settings))
			{
				new XmlSerializer(typeof(T)).Serialize(writer, input);
				return ((MemoryStream)stream.BaseStream).ToArray();
			}
		}

		/// <summary>
		/// Walks the object's properties with reflection and changes the object in place. A marked
		/// property is set to the attribute's LogValue. Other properties whose type lies outside
		/// System namespaces are visited recursively, and a null value ends that branch through the
		/// null check.
		/// </summary>
		public static T OverwriteSensitiveProperties<T>(T input)
		{
			if (input == null)
			{
				return input;
			}

			foreach (PropertyInfo info in input.GetType().GetProperties())
			{
				// Overwrite passwords with asterisks
				OverwriteValueAttribute oval = info.GetCustomAttribute<OverwriteValueAttribute>();
				if (oval != null)
				{
					info.SetValue(input, oval.LogValue);
				}
				else
				{
					Type subType = info.PropertyType;
					if (subType.Namespace == null ||
						!subType.Namespace.StartsWith("System"))
					{
						OverwriteSensitiveProperties(info.GetValue(input));
					}
				}
			}

			return input;
		}

		public static string RemovePreamble(string input)
		{
			// The UTF-8 preamble is decoded to a string so it can be compared to the start of the
			// text. Only one leading mark is removed, using ordinal comparison.
			byte[] preamble = Encoding.UTF8.GetPreamble();
			string BOM = Encoding.UTF8.GetString(preamble, 0, preamble.Length);
			if (!string.IsNullOrEmpty(input) && input.StartsWith(BOM, StringComparison.Ordinal))
			{
				return input.Substring(BOM.Length);
			}
			return input;
		}

		public static DataTable GetMergedResultTables(DraroTecResponse dsm)
		{
			return GetMergedResultRUDataTables(dsm).ToSystemDataTable();
		}

		public static DataTable GetMergedMetadataTables(DraroTecResponse dsm)
		{
			return GetMergedMetadataRUDataTables(dsm).ToSystemDataTable();
		}

		/// <summary>
		/// Names absent from the table are dropped first so positions stay compact. Each remaining
		/// column then moves to its index in the filtered list. Table [A,B,C] with order [C,X,A]
		/// gives requested [C,A]: C moves to 0, then A to 1, giving C,A,B. A null order moves
		/// nothing.
		/// </summary>
		public static void ReorderTable(ref DataTable table, string[] headerOrder)
		{
            if (headerOrder == null)
            {
                headerOrder = new string[]{};
            }

            var requestedHeaders = headerOrder.ToList();

			foreach (var columnName in headerOrder)
			{
				if (!table.Columns.Contains(columnName))
				{
					requestedHeaders.Remove(columnName);
				}
			}

			foreach (var headerName in requestedHeaders)
			{
				table.Columns[headerName].SetOrdinal(requestedHeaders.IndexOf(headerName));
			}
		}

		/// <summary>
		/// A missing row or a value bool.Parse rejects, such as "yes", leaves the result false.
		/// </summary>
		public static bool FindIfCredentialsUsed(DataTable metadataTable)
		{
			bool result = false;
			var row = FindMetadataRowByName(metadataTable, "CredentialsUsed");
			if (row != null)
			{
				try
				{
					result = bool.Parse(row[1]?.ToString() ?? "");
				}
				catch (Exception)
				{
					// The value can be assumed false when it cannot be read
				}
			}

			return result;
		}

		/// <summary>
		/// A missing row or a non-integer value leaves the result 0.
		/// </summary>
		public static int FindHyperVNamespaceVersion(DataTable metadataTable)
		{
			int result = 0;
			var row = FindMetadataRowByName(metadataTable, "HyperVNamespace");
			if (row != null)
			{
				try
				{
					result = int.Parse(row[1]?.ToString() ?? "");
				}
				catch (Exception)
				{
					// Something's wrong, we fail back to 0. Upstream this will make us use the request template to fill in the properties
				}
			}
			return result;
		}

		/// <summary>
		/// Converts the whole metadata table before searching. A missing key gives an empty string.
		/// </summary>
		public static string FindMetaDataValue(RUDataTable metadataTable, string key)
		{
			string result = "";
			var row = FindMetadataRowByName(metadataTable.ToSystemDataTable(), key);
			if (row != null)
			{
				try
				{
					result = row[1]?.ToString() ?? "";
				}
				catch (Exception)
				{
					// Something's wrong, we fail back to "". Upstream this will make us use the request template to fill in the properties
				}
			}
			return result;
		}

		/// <summary>
		/// Exact, case-sensitive ordinal match on the first column. A null key cell counts as
		/// empty, and the first matching row is returned, or null if none matches.
		/// </summary>
		public static DataRow FindMetadataRowByName(DataTable metadataTable, string rowName)
		{
			
			foreach (DataRow item in metadataTable.Rows)
			{
				if ((item[0]?.ToString() ?? "").Equals(rowName))
				{
					return item;
				}
			}

			return null;
		}
	}
}
