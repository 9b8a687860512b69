using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CytaTro.Server.DraroTec;
using CytaTro.Server.DraroTec.Helper;
using CytaTro.Server.DraroTec.Helpers;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Helper;
using DraroTec.ManagementEndpoint.Module.Processes;
using Microsoft.Extensions.Logging;
using RoyalDocument;
using ValviRex.Core.Collections;
using ValviRex.Extensions.Logging;

namespace Example
{
	internal static class Program
	{
		private static void Main()
		{
			Core();
			Logging();
			DraroTec();
			ManagementEndpoint();
		}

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

		private static void Core()
		{
			Console.WriteLine("== 001_Core");
			foreach (RollingOrder order in new[] { RollingOrder.NewestFirst, RollingOrder.NewestLast })
			{
				RollingList<int> list = new RollingList<int>(3, order);
				for (int i = 1; i <= 5; i++)
				{
					list.Add(i);
				}

				Console.WriteLine($"RollingList(3, {order}) after 1..5: {string.Join(", ", list)}");
			}

			Node tree = new Node("root", new Node("a", new Node("a1")), new Node("b", new Node("b1")));
			foreach (TraversalAlgorithm algorithm in new[] { TraversalAlgorithm.BFS, TraversalAlgorithm.DFS })
			{
				List<string> names = new List<string>();
				tree.Traverse(node => names.Add(node.Name), algorithm);
				Console.WriteLine($"Traverse {algorithm}: {string.Join(" ", names)}");
			}
		}

		/// <summary>
		///     A logger provider that reads the label and details of the scopes each entry is written in.
		/// </summary>
		private sealed class ScopeReader : ILoggerProvider, ISupportExternalScope, ILogger
		{
			private IExternalScopeProvider _scopes;

			public string Read { get; private set; }

			public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

			public ILogger CreateLogger(string categoryName) => this;

			public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

			public bool IsEnabled(LogLevel logLevel) => true;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
			{
				_scopes.GetScopeProperties<object>(null, out string details, out string label);
				Read = $"GetScopeProperties: label '{label}', details '{details}'";
			}

			public void Dispose()
			{
			}
		}

		private static void Logging()
		{
			Console.WriteLine("== 002_Logging");
			ScopeReader reader = new ScopeReader();
			using (ILoggerFactory factory = LoggerFactory.Create(builder => builder
				.AddJsonConsole(options => options.IncludeScopes = true)
				.AddProvider(reader)))
			{
				ILogger logger = factory.CreateLogger("Example");
				logger.Scope("import")
					.WithDetails("file a.txt")
					.WithProperty(("Rows", 3))
					.WithTimeInformation(milliseconds => milliseconds >= 0)
					.LogInformation("Imported {Rows} rows", 3);
			}

			Console.WriteLine(reader.Read);
		}

		/// <summary>
		///     The server's configuration; loading, saving and applying it are the server's.
		/// </summary>
		private sealed class ServerConfig : BradeVanConfigBase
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

		private static RUDataSet ResultSet(string server, params string[] names)
		{
			RUDataTable table = new RUDataTable(SharedUtils.DATATABLE_RESULT);
			table.Columns.Add(new RUDataColumn { Name = "Server", DataType = "System.String" });
			table.Columns.Add(new RUDataColumn { Name = "Name", DataType = "System.String" });
			foreach (string name in names)
			{
				RUDataRow row = new RUDataRow();
				row.ItemArray.AddRange(new object[] { server, name });
				table.Rows.Add(row);
			}

			RUDataSet dataSet = new RUDataSet();
			dataSet.Tables.Add(table);
			return dataSet;
		}

		private static void DraroTec()
		{
			Console.WriteLine("== 003_DraroTec");
			ServerConfig config = new ServerConfig();
			Console.WriteLine("ToString:");
			Console.Write(config.ToString("\n", "  "));
			Dictionary<string, string> data = config.ToData();
			Console.WriteLine($"ToData: {data.Count} entries, Port={data["Port"]}, WorkerAccountSettings.Domain='{data["WorkerAccountSettings.Domain"]}'");

			DraroTecResponse response = new DraroTecResponse();
			response.Responses.Add(new DraroTecSingleResponse { RUDataSet = ResultSet("server1", "alpha", "beta") });
			response.Responses.Add(new DraroTecSingleResponse { RUDataSet = ResultSet("server2", "gamma") });
			DataTable merged = SharedUtils.GetMergedResultTables(response);
			Console.WriteLine($"GetMergedResultTables: {merged.Rows.Count} rows");
			foreach (DataRow row in merged.Rows)
			{
				Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
			}

			Console.WriteLine($"Map: linux -> {SecureGatewayClientSoftwareMapper.Map("linux")}, darwin -> {SecureGatewayClientSoftwareMapper.Map("darwin")}");
			Console.WriteLine($"DestinationIsLocalhost(localhost): {NetworkHelper.DestinationIsLocalhost(new List<string>(), "localhost")}");
		}

		private static void ManagementEndpoint()
		{
			Console.WriteLine("== 005 and 008: the management endpoint module");
			DraroTecRequest request = new DraroTecRequest { Server = Environment.MachineName };
			request.Arguments["limit"] = "5";
			request.Arguments["offset"] = "2";
			request.Arguments["owner"] = "true";
			ResponseBuilder builder = new ResponseBuilder();
			new ModuleCommand_ListProcesses().HandleRequest(request, builder);

			RUDataTable result = SharedUtils.GetResultTable(builder.RUDataSet);
			List<string> columns = result.Columns.Select(column => column.Name).ToList();
			Console.WriteLine($"Columns ({columns.Count}): {string.Join(", ", columns)}");
			foreach (RUDataRow row in result.Rows)
			{
				Console.WriteLine($"  ProcessId={row[columns.IndexOf("ProcessId")]} Name={row[0]} ParentProcessId={row[columns.IndexOf("ParentProcessId")]} "
					+ $"ThreadCount={row[columns.IndexOf("ThreadCount")]} CreationDate={row[columns.IndexOf("CreationDate")]} Owner={row[columns.IndexOf("Path")]}");
			}

			Console.WriteLine($"Status: {SharedUtils.GetMetaDataTableValue(builder.RUDataSet, SharedUtils.METADATA_RETURNCODE)}");
			Console.WriteLine($"SplitCamelCase(HTMLParser, ListProcessesCommand): {"HTMLParser".SplitCamelCase()}, {"ListProcessesCommand".SplitCamelCase()}");
			Console.WriteLine($"GetUserFromString: {@"CORP\jane".GetUserFromString()}, {"jane@corp.example".GetUserFromString()}");
			Console.WriteLine($"ParseCIM_DATETIME(20240102030405.123456+000): {WmiHelper.ParseCIM_DATETIME("20240102030405.123456+000"):O}");
			Console.WriteLine($"ParseCIM_DateTime2(20240102030405.123456+060): {WmiHelper.ParseCIM_DateTime2("20240102030405.123456+060"):O}");
		}
	}
}
