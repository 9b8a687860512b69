// Stand-in for the Microsoft.Management.Infrastructure package's CimSession, whose native libmi is
// not to be had off Windows. It answers for this machine alone: "SELECT * FROM Win32_Process" lists
// its processes from System.Diagnostics.Process and /proc, and GetOwner names a process's owner.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimSession : IDisposable
    {
        private CimSession()
        {
        }

        /// <summary>
        /// A session to this machine; any other computer cannot be reached from here.
        /// </summary>
        public static CimSession Create(string computerName)
        {
            if (!string.IsNullOrEmpty(computerName) && computerName != "." && computerName != "localhost"
                && !string.Equals(computerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The WMI stand-in reaches only this machine, not {computerName}.");
            }

            return new CimSession();
        }

        public bool TestConnection() => true;

        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression)
        {
            if (!Regex.IsMatch(queryExpression, @"^\s*SELECT\s+\*\s+FROM\s+Win32_Process\s*$", RegexOptions.IgnoreCase))
            {
                throw new NotSupportedException($"The WMI stand-in answers only SELECT * FROM Win32_Process, not {queryExpression}.");
            }

            foreach (Process process in Process.GetProcesses().OrderBy(p => p.Id))
            {
                CimInstance instance;
                try
                {
                    instance = ReadProcess(process);
                }
                catch (Exception exception) when (exception is InvalidOperationException || exception is IOException || exception is System.ComponentModel.Win32Exception)
                {
                    // The process ended while it was read.
                    continue;
                }

                yield return instance;
            }
        }

        /// <summary>
        /// Only Win32_Process.GetOwner: the owner's user name, and this machine's name as its domain.
        /// </summary>
        public CimMethodResult InvokeMethod(CimInstance instance, string methodName, CimMethodParametersCollection methodParameters)
        {
            if (methodName != "GetOwner")
            {
                throw new NotSupportedException($"The WMI stand-in has no method {methodName}.");
            }

            uint processId = (uint)instance.CimInstanceProperties["ProcessId"].Value;
            string uid = ReadStatus((int)processId)["Uid"].Split('\t')[0];
            string user = File.ReadLines("/etc/passwd").Select(line => line.Split(':')).FirstOrDefault(fields => fields[2] == uid)?[0] ?? uid;
            CimMethodParametersCollection outParameters = new CimMethodParametersCollection();
            outParameters.Add(CimMethodParameter.Create("User", user, CimType.String, CimFlags.Out));
            outParameters.Add(CimMethodParameter.Create("Domain", Environment.MachineName, CimType.String, CimFlags.Out));
            return new CimMethodResult(0, outParameters);
        }

        public void Dispose()
        {
        }

        private static Dictionary<string, string> ReadStatus(int processId)
        {
            return File.ReadLines($"/proc/{processId}/status")
                .Select(line => line.Split(':', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1].Trim());
        }

        private static string ReadLink(string path)
        {
            try
            {
                return new FileInfo(path).LinkTarget;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The Win32_Process properties, in Windows' units (kilobytes, 100-nanosecond ticks); null
        /// where Linux has nothing for them.
        /// </summary>
        private static CimInstance ReadProcess(Process process)
        {
            int id = process.Id;
            Dictionary<string, string> status = ReadStatus(id);
            string name = process.ProcessName;
            string commandLine = File.ReadAllText($"/proc/{id}/cmdline").Replace('\0', ' ').TrimEnd();
            Dictionary<string, object> properties = new Dictionary<string, object>
            {
                ["Name"] = name,
                ["Caption"] = name,
                ["Description"] = name,
                ["CommandLine"] = commandLine,
                ["ExecutablePath"] = ReadLink($"/proc/{id}/exe"),
                ["CreationDate"] = process.StartTime,
                ["CSCreationClassName"] = "Win32_ComputerSystem",
                ["CSName"] = Environment.MachineName,
                ["OSCreationClassName"] = "Win32_OperatingSystem",
                ["OSName"] = RuntimeInformation.OSDescription,
                ["Handle"] = id.ToString(),
                ["ProcessId"] = (uint)id,
                ["ParentProcessId"] = uint.Parse(status["PPid"]),
                ["SessionId"] = (uint)process.SessionId,
                ["Priority"] = (uint)process.BasePriority,
                ["ThreadCount"] = uint.Parse(status["Threads"]),
                ["HandleCount"] = (uint)process.HandleCount,
                ["KernelModeTime"] = (ulong)process.PrivilegedProcessorTime.Ticks,
                ["UserModeTime"] = (ulong)process.UserProcessorTime.Ticks,
                ["WorkingSetSize"] = (ulong)process.WorkingSet64,
                ["PeakWorkingSetSize"] = (uint)(process.PeakWorkingSet64 / 1024),
                ["VirtualSize"] = (ulong)process.VirtualMemorySize64,
                ["PeakVirtualSize"] = (ulong)process.PeakVirtualMemorySize64,
                ["PrivatePageCount"] = (ulong)process.PrivateMemorySize64,
                ["PageFileUsage"] = (uint)(process.PagedMemorySize64 / 1024),
                ["PeakPageFileUsage"] = (uint)(process.PeakPagedMemorySize64 / 1024)
            };
            string[] absent =
            {
                "ExecutionState", "InstallDate", "MaximumWorkingSetSize", "MinimumWorkingSetSize", "OtherOperationCount",
                "OtherTransferCount", "PageFaults", "QuotaNonPagedPoolUsage", "QuotaPagedPoolUsage", "QuotaPeakNonPagedPoolUsage",
                "QuotaPeakPagedPoolUsage", "ReadOperationCount", "ReadTransferCount", "Status", "TerminationDate", "WindowsVersion",
                "WriteOperationCount", "WriteTransferCount"
            };

            CimInstance instance = new CimInstance();
            foreach (KeyValuePair<string, object> property in properties)
            {
                instance.CimInstanceProperties.Set(property.Key, new CimProperty(property.Value));
            }

            foreach (string property in absent)
            {
                instance.CimInstanceProperties.Set(property, new CimProperty(null));
            }

            return instance;
        }
    }
}
