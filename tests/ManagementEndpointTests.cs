using System;
using System.Collections.Generic;
using System.Linq;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Helper;
using DraroTec.ManagementEndpoint.Module.Processes;
using RoyalDocument;
using Xunit;

namespace Tests
{
	public class ListProcessesTests
	{
		private static (List<string> Columns, List<RUDataRow> Rows, string Status, List<string> Visible) List(params (string Name, string Value)[] arguments)
		{
			DraroTecRequest request = new DraroTecRequest { Server = "localhost" };
			foreach ((string name, string value) in arguments)
			{
				request.Arguments[name] = value;
			}

			ResponseBuilder builder = new ResponseBuilder();
			new ModuleCommand_ListProcesses().HandleRequest(request, builder);
			RUDataTable result = SharedUtils.GetResultTable(builder.RUDataSet);
			return (result.Columns.Select(c => c.Name).ToList(), result.Rows, SharedUtils.GetMetaDataTableValue(builder.RUDataSet, SharedUtils.METADATA_RETURNCODE),
				SharedUtils.GetVisibleColumns(builder.RUDataSet));
		}

		[Fact]
		public void ListsThisMachinesProcessesIncludingOwnProcess()
		{
			var (columns, rows, status, visible) = List();

			Assert.Equal(47, columns.Count);
			Assert.All(rows, row => Assert.Equal(columns.Count, row.ItemArray.Count));
			Assert.Equal(rows.Count.ToString(), status);
			RUDataRow own = Assert.Single(rows, row => Equals(row[columns.IndexOf("ProcessId")], (uint)Environment.ProcessId));
			Assert.Contains(Environment.GetCommandLineArgs()[0], (string)own[columns.IndexOf("CommandLine")]);
			Assert.Equal("", own[columns.IndexOf("Path")]);
			Assert.Equal("localhost", own[columns.IndexOf("ServerName")]);
			Assert.Equal(43, visible.Count);
			Assert.DoesNotContain("CommandLine", visible);
		}

		[Fact]
		public void PagesWithOffsetAndLimit()
		{
			var (columns, all, _, _) = List();
			int id = columns.IndexOf("ProcessId");

			var (_, limited, limitedStatus, _) = List(("limit", "2"));
			Assert.Equal(all.Take(2).Select(r => r[id]), limited.Select(r => r[id]));
			Assert.Equal("2", limitedStatus);

			var (_, paged, pagedStatus, _) = List(("offset", "1"), ("limit", "2"));
			Assert.Equal(all.Skip(1).Take(2).Select(r => r[id]), paged.Select(r => r[id]));
			Assert.Equal("3", pagedStatus);
		}

		[Fact]
		public void LooksUpOwnerBesideANumericLimit()
		{
			var (columns, rows, _, _) = List(("limit", "100000"), ("owner", "true"));
			RUDataRow own = Assert.Single(rows, row => Equals(row[columns.IndexOf("ProcessId")], (uint)Environment.ProcessId));
			Assert.Equal($"{Environment.MachineName}\\{Environment.UserName}", own[columns.IndexOf("Path")]);
		}
	}

	public class ModuleHelperTests
	{
		[Fact]
		public void SplitsCamelCaseAndReadsUsers()
		{
			Assert.Equal("HTML Parser", "HTMLParser".SplitCamelCase());
			Assert.Equal("Get User From String", "GetUserFromString".SplitCamelCase());
			Assert.Equal("jane", @"CORP\jane".GetUserFromString());
			Assert.Equal("jane", "jane@corp.example".GetUserFromString());
		}

		[Fact]
		public void ParsesUserNameForms()
		{
			Assert.Equal(("jane@corp", (string)null, true), UserAccessControlHelper.ParseUserName("jane@corp"));
			Assert.Equal(("jane", "CORP", false), UserAccessControlHelper.ParseUserName(@"CORP\jane"));
			Assert.Equal(("jane", (string)null, false), UserAccessControlHelper.ParseUserName("jane"));
			Assert.Throws<ArgumentNullException>(() => UserAccessControlHelper.ParseUserName(null));
		}

		[Fact]
		public void ParsesCimDatetimes()
		{
			Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, 123, DateTimeKind.Utc).AddTicks(4560), WmiHelper.ParseCIM_DATETIME("20240102030405.123456+000"));
			Assert.Throws<ArgumentException>(() => WmiHelper.ParseCIM_DATETIME("20240102030405"));
			Assert.Equal(new DateTime(2024, 1, 2, 2, 4, 5, DateTimeKind.Utc).AddTicks(1234560), WmiHelper.ParseCIM_DateTime2("20240102030405.123456+060").ToUniversalTime());
		}
	}
}
