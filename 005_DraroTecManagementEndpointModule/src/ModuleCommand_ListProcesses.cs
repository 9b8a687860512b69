/*
 * Lists the running processes of the server named by the request as a table. HandleRequest
 * declares 47 typed columns on the ResponseBuilder, then fills one row per Win32_Process instance
 * through one of two paths. The CIM path queries through a CimSession, and the legacy path uses
 * System.Management searchers and runs only on Windows. Both paths skip records up to the
 * request's offset, stop after the limit, can call GetOwner for each emitted process, and must
 * pass row values in the order the columns were declared. The count each path returns, skipped
 * records included, becomes the response status.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using DraroTec.ManagementEndpoint.Module.Helper;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;

namespace DraroTec.ManagementEndpoint.Module.Processes
{
    public class ModuleCommand_ListProcesses : RoyalManagementEndpointModuleCIMCommandBase
    {
        /// <summary>
        /// Argument name that HandleRequest compares against each registered argument's Name to
        /// find the limit setting.
        /// </summary>
        private static readonly string LIMIT = "limit";
        /// <summary>
        /// Argument name that HandleRequest matches by Name to find the owner-lookup switch.
        /// </summary>
        private static readonly string OWNER = "owner";

        public override string Name => "listprocesses";

        private List<string> m_fields;

        /// <summary>
        /// Fills m_fields with ten Win32_Process property names and appends the two optional
        /// arguments to the list returned by GetCommandArguments.
        /// </summary>
        public ModuleCommand_ListProcesses()
        {
            this.m_fields = new List<string>()
            {
                "Caption",
                "CommandLine",
                "CreationClassName",
                "CreationDate",
                "CSCreationClassName",
                "CSName",
                "Description",
                "ExecutablePath",
                "ExecutionState",
                "Handle"
            };
            // Registers the optional "limit" argument that the base class reads, with 0 meaning
            // unlimited, and the optional "owner" argument that HandleRequest reads as the
            // owner-lookup switch.
            this.GetCommandArguments().Add(
                new RoyalManagementEndpointModuleCommandArgument(LIMIT, "num", false, "Limit the number of processes in the result. When 0: no limit.", true));
            this.GetCommandArguments().Add(
                new RoyalManagementEndpointModuleCommandArgument(OWNER, "bool", false, "Look up the owner of each process.", true));
        }

        /// <summary>
        /// Builds the whole response: it reads the owner switch and limit, declares every column,
        /// picks the CIM or legacy listing path, and sets the status from the count that path
        /// returns.
        /// </summary>
        public override void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
        {
            // The base handler runs first, so GetLimit, GetOffset and CommandProvider are all read
            // after it.
            base.HandleRequest(request, builder);
            var lookUpOwner = false;

            // The value given for the owner argument is what decides whether each process owner is
            // looked up. Anything that Convert.ToBoolean cannot turn into a bool, a missing value
            // included, leaves it false.
            foreach (var arg in this.GetCommandArguments())
            {
                if (arg.Name == OWNER)
                {
                    try
                    {
                        // For example, "True" or "false" convert directly, while "yes" or "1" as
                        // text throw FormatException and fall to the catch below.
                        lookUpOwner = Convert.ToBoolean(arg.GetValue(request));
                    }
                    catch
                    {
                        lookUpOwner = false;
                    }
                }
            }

            // A limit of 0 means no limit in both listing paths, because each checks limit != 0
            // before comparing.
            long limit = this.GetLimit(request);
            // Both paths run this same query, which fetches every property of every process;
            // offset and limit are applied in code while enumerating, not in the query.
            var wmiQuery = "SELECT * FROM Win32_Process";

            // Column order here is the order in which both listing methods pass values to
            // AddListEntry, so any added, removed or moved column must be mirrored in both
            // AddListEntry calls.
            builder.AddPropertyInformationEntry("Name", "Name", typeof(string), false, false);
            builder.AddPropertyInformationEntry("CommandLine", "CommandLine", typeof(string), false, false);
            builder.AddPropertyInformationEntry("Caption", "Caption", typeof(string), true, false);
            // The three date columns are filled with DateTime? values, null when the source
            // property is empty.
            builder.AddPropertyInformationEntry("CreationDate", "CreationDate", typeof(DateTime), true, true);
            builder.AddPropertyInformationEntry("CSCreationClassName", "CSCreationClassName", typeof(string), false, false);
            builder.AddPropertyInformationEntry("CSName", "CSName", typeof(string), true, false);
            builder.AddPropertyInformationEntry("Description", "Description", typeof(string), true, false);
            builder.AddPropertyInformationEntry("ExecutablePath", "ExecutablePath", typeof(string), true, false);
            builder.AddPropertyInformationEntry("ExecutionState", "ExecutionState", typeof(UInt16), true, true);
            builder.AddPropertyInformationEntry("Handle", "Handle", typeof(string), true, false);
            // The declared types match the nullable casts in the listing methods, for example
            // HandleCount as UInt32? and WorkingSetSize as UInt64?.
            builder.AddPropertyInformationEntry("HandleCount", "HandleCount", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("InstallDate", "InstallDate", typeof(DateTime), true, true);
            builder.AddPropertyInformationEntry("KernelModeTime", "KernelModeTime", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("MaximumWorkingSetSize", "MaximumWorkingSetSize", typeof(UInt32), false, false);
            builder.AddPropertyInformationEntry("MinimumWorkingSetSize", "MinimumWorkingSetSize", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("Name", "Name", typeof(string), true, false);
            builder.AddPropertyInformationEntry("OSCreationClassName", "OSCreationClassName", typeof(string), true, false);
            builder.AddPropertyInformationEntry("OSName", "OSName", typeof(string), true, false);
            builder.AddPropertyInformationEntry("OtherOperationCount", "OtherOperationCount", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("OtherTransferCount", "OtherTransferCount", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("Path", "Path", typeof(string), true, false);
            builder.AddPropertyInformationEntry("PageFaults", "PageFaults", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("PageFileUsage", "PageFileUsage", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("ParentProcessId", "ParentProcessId", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("PeakPageFileUsage", "PeakPageFileUsage", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("PeakVirtualSize", "PeakVirtualSize", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("PeakWorkingSetSize", "PeakWorkingSetSize", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("Priority", "Priority", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("PrivatePageCount", "PrivatePageCount", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("ProcessId", "ProcessId", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("QuotaNonPagedPoolUsage", "QuotaNonPagedPoolUsage", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("QuotaPagedPoolUsage", "QuotaPagedPoolUsage", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("QuotaPeakNonPagedPoolUsage", "QuotaPeakNonPagedPoolUsage", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("QuotaPeakPagedPoolUsage", "QuotaPeakPagedPoolUsage", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("ReadOperationCount", "ReadOperationCount", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("ReadTransferCount", "ReadTransferCount", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("SessionId", "SessionId", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("Status", "Status", typeof(string), true, false);
            builder.AddPropertyInformationEntry("TerminationDate", "TerminationDate", typeof(DateTime), true, true);
            builder.AddPropertyInformationEntry("ThreadCount", "ThreadCount", typeof(UInt32), true, false);
            builder.AddPropertyInformationEntry("UserModeTime", "UserModeTime", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("VirtualSize", "VirtualSize", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("WindowsVersion", "WindowsVersion", typeof(string), true, false);
            builder.AddPropertyInformationEntry("WorkingSetSize", "WorkingSetSize", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("WriteOperationCount", "WriteOperationCount", typeof(UInt64), true, false);
            builder.AddPropertyInformationEntry("WriteTransferCount", "WriteTransferCount", typeof(UInt64), true, false);
            // ServerName is filled from CimManager.GetCimServerNameFromRequest, not from a process
            // property.
            builder.AddPropertyInformationEntry("ServerName", "ServerName", typeof(string), true, false);

            int cnt;

            // When CommandProvider is "auto" the CIM path is taken without calling
            // CheckCIMWin32Provider; otherwise that check decides, and the legacy path runs only
            // when it returns false.
            if (this.CommandProvider == "auto" || RoyalManagementEndpointModuleCIMAdapter.CheckCIMWin32Provider())
            {
                cnt = this.ListProcessesCIMWin32(wmiQuery, request, builder, limit, lookUpOwner);
            }
            else
            {
                cnt = this.ListProcessesCIMLegacy(wmiQuery, request, builder, limit, lookUpOwner);
            }
            
            // The status is the number of records the listing method walked through, skipped ones
            // included. With offset 10, limit 5 and 100 processes, 10 are skipped, 5 are emitted
            // and the status is 15.
            builder.SetStatus(cnt);
        }

        /// <summary>
        /// Lists processes through a CimSession taken from the request. Each query result is either
        /// skipped for the offset or turned into one row, and the method returns the number of
        /// results walked through.
        /// </summary>
        private int ListProcessesCIMWin32(string wmiQuery, DraroTecRequest request, ResponseBuilder builder, long limit, bool lookUpOwner)
        {
            CimSession session = RoyalManagementEndpointModuleCIMAdapter.GetCimSessionFromRequest(request);

            // The management namespace constant is used as a format string with the request's
            // server name put in it.
            var procs = CimManager.WMIQueryCimSession(session, string.Format(CimManager.MANAGEMENT_NAMESPACE, CimManager.GetCimServerNameFromRequest(request)), wmiQuery);
            // currentCount counts emitted rows only and is compared with the limit; offset counts
            // skipped and emitted records and is the return value.
            int currentCount = 0, offset = 0;

            foreach (var proc in procs)
            {
                // With offset 2, limit 3 and 10 processes, the first two results only raise offset
                // to 2, the next three are emitted so currentCount is 3 and offset is 5, and the
                // sixth result breaks the loop, returning 5.
                if (this.GetOffset(request) != 0 && offset < this.GetOffset(request))
                {
                    offset++;
                }
                else
                {
                    // The limit is checked before any property is read, so at most limit rows are
                    // built and the break stops enumerating the rest of the results.
                    if (limit != 0 && currentCount >= limit) { break; }

                    // Null values are turned into empty text before ToString, so every string
                    // column receives "" rather than null.
                    var name = (proc.CimInstanceProperties["Name"].Value ?? "").ToString();
                    var commandLine = this.CleanupString((proc.CimInstanceProperties["CommandLine"].Value ?? "").ToString());
                    var caption = (proc.CimInstanceProperties["Caption"].Value ?? "").ToString();
                    DateTime? creationDate = null;
                    // An empty or missing creation date leaves the column null. Otherwise the
                    // value's text form goes through DateTime.Parse, and a FormatException from it
                    // is not caught here, so it leaves the method.
                    if ((proc.CimInstanceProperties["CreationDate"].Value ?? "").ToString() != "")
                    {
                        creationDate = DateTime.Parse((proc.CimInstanceProperties["CreationDate"].Value ?? "").ToString());
                    }
                    var csCreationClassName = (proc.CimInstanceProperties["CSCreationClassName"].Value ?? "").ToString();
                    var csName = (proc.CimInstanceProperties["CSName"].Value ?? "").ToString();
                    var description = (proc.CimInstanceProperties["Description"].Value ?? "").ToString();
                    var executablePath = this.CleanupString((proc.CimInstanceProperties["ExecutablePath"].Value ?? "").ToString());
                    // The as cast to a nullable type yields null both when the property is null
                    // and when the boxed value is of another type, so numeric columns never throw
                    // here.
                    var executionState = proc.CimInstanceProperties["ExecutionState"].Value as UInt16?;
                    var handle = (proc.CimInstanceProperties["Handle"].Value ?? "").ToString();
                    var handleCount = proc.CimInstanceProperties["HandleCount"].Value as UInt32?;
                    DateTime? installDate = null;

                    if ((proc.CimInstanceProperties["InstallDate"].Value ?? "").ToString() != "")
                    {
                        installDate = DateTime.Parse((proc.CimInstanceProperties["InstallDate"].Value ?? "").ToString());
                    }
                    var kernelModeTime = proc.CimInstanceProperties["KernelModeTime"].Value as UInt64?;
                    var maximumWorkingSetSize = proc.CimInstanceProperties["MaximumWorkingSetSize"].Value as UInt32?;
                    var minimumWorkingSetSize = proc.CimInstanceProperties["MinimumWorkingSetSize"].Value as UInt32?;
                    var osCreationClassName = (proc.CimInstanceProperties["OSCreationClassName"].Value ?? "").ToString();
                    var osName = (proc.CimInstanceProperties["OSName"].Value ?? "").ToString();
                    var otherOperationCount = proc.CimInstanceProperties["OtherOperationCount"].Value as UInt64?;
                    var otherTransferCount = proc.CimInstanceProperties["OtherTransferCount"].Value as UInt64?;
                    var pageFaults = proc.CimInstanceProperties["PageFaults"].Value as UInt32?;
                    var pageFileUsage = proc.CimInstanceProperties["PageFileUsage"].Value as UInt32?;
                    var parentProcessId = proc.CimInstanceProperties["ParentProcessId"].Value as UInt32?;
                    var peakPageFileUsage = proc.CimInstanceProperties["PeakPageFileUsage"].Value as UInt32?;
                    var peakVirtualSize = proc.CimInstanceProperties["PeakVirtualSize"].Value as UInt64?;
                    var peakWorkingSetSize = proc.CimInstanceProperties["PeakWorkingSetSize"].Value as UInt32?;
                    var priority = proc.CimInstanceProperties["Priority"].Value as UInt32?;
                    var privatePageCount = proc.CimInstanceProperties["PrivatePageCount"].Value as UInt64?;
                    var processId = proc.CimInstanceProperties["ProcessId"].Value as UInt32?;
                    var quotaNonPagedPoolUsage = proc.CimInstanceProperties["QuotaNonPagedPoolUsage"].Value as UInt32?;
                    var quotaPagedPoolUsage = proc.CimInstanceProperties["QuotaPagedPoolUsage"].Value as UInt32?;
                    var quotaPeakNonPagedPoolUsage = proc.CimInstanceProperties["QuotaPeakNonPagedPoolUsage"].Value as UInt32?;
                    var quotaPeakPagedPoolUsage = proc.CimInstanceProperties["QuotaPeakPagedPoolUsage"].Value as UInt32?;
                    var readOperationCount = proc.CimInstanceProperties["ReadOperationCount"].Value as UInt64?;
                    var readTransferCount = proc.CimInstanceProperties["ReadTransferCount"].Value as UInt64?;
                    var sessionId = proc.CimInstanceProperties["SessionId"].Value as UInt32?;
                    var status = (proc.CimInstanceProperties["Status"].Value ?? "").ToString();
                    DateTime? terminationDate = null;
                    if ((proc.CimInstanceProperties["TerminationDate"].Value ?? "").ToString() != "")
                    {
                        terminationDate = DateTime.Parse((proc.CimInstanceProperties["TerminationDate"].Value ?? "").ToString());
                    }
                    var threadCount = proc.CimInstanceProperties["ThreadCount"].Value as UInt32?;
                    var userModeTime = proc.CimInstanceProperties["UserModeTime"].Value as UInt64?;
                    var virtualSize = proc.CimInstanceProperties["VirtualSize"].Value as UInt64?;
                    var windowsVersion = (proc.CimInstanceProperties["WindowsVersion"].Value ?? "").ToString();
                    var workingSetSize = proc.CimInstanceProperties["WorkingSetSize"].Value as UInt64?;
                    var writeOperationCount = proc.CimInstanceProperties["WriteOperationCount"].Value as UInt64?;
                    var writeTransferCount = proc.CimInstanceProperties["WriteTransferCount"].Value as UInt64?;

                    // With owner lookup off, the column declared as "Path" gets empty text for
                    // every row.
                    string owner = "";

                    if (lookUpOwner)
                    {
                        // GetOwner is invoked only for rows that pass the offset and limit checks,
                        // one extra method call per emitted process.
                        owner = this.GetProcessOwner(session, proc);
                    }

                    // The argument order must match the AddPropertyInformationEntry calls in
                    // HandleRequest exactly, 47 values for 47 columns. name is passed twice
                    // because "Name" is declared twice, first and sixteenth. owner fills the "Path"
                    // column and serverName fills "ServerName".
                    builder.AddListEntry(
                        name,
                        commandLine,
                        caption,
                        creationDate,
                        csCreationClassName,
                        csName,
                        description,
                        executablePath,
                        executionState,
                        handle,
                        handleCount,
                        installDate,
                        kernelModeTime,
                        maximumWorkingSetSize,
                        minimumWorkingSetSize,
                        name,
                        osCreationClassName,
                        osName,
                        otherOperationCount,
                        otherTransferCount,
                        owner,
                        pageFaults,
                        pageFileUsage,
                        parentProcessId,
                        peakPageFileUsage,
                        peakVirtualSize,
                        peakWorkingSetSize,
                        priority,
                        privatePageCount,
                        processId,
                        quotaNonPagedPoolUsage,
                        quotaPagedPoolUsage,
                        quotaPeakNonPagedPoolUsage,
                        quotaPeakPagedPoolUsage,
                        readOperationCount,
                        readTransferCount,
                        sessionId,
                        status,
                        terminationDate,
                        threadCount,
                        userModeTime,
                        virtualSize,
                        windowsVersion,
                        workingSetSize,
                        writeOperationCount,
                        writeTransferCount,
                        CimManager.GetCimServerNameFromRequest(request));

                    currentCount++;
                    // offset is raised for emitted rows as well, which is why the returned count
                    // includes both skipped and emitted records.
                    offset++;
                }
            }

            return offset;
        }

        /// <summary>
        /// Calls the GetOwner method on one process instance through the given session and formats
        /// its outputs, returning an error or "unknown" text instead of throwing.
        /// </summary>
        private string GetProcessOwner(CimSession session, CimInstance proc)
        {
            // Declared outside the try so the catch can tell a failed invocation from a failure
            // while reading its results.
            CimMethodResult outParams = null;
            try
            {
                var inputArgs = new CimMethodParametersCollection();
                // Domain and User are added as string parameters flagged Out with empty initial
                // values; after the call the results are read from OutParameters under the same
                // names.
                inputArgs.Add(CimMethodParameter.Create("Domain", "", Microsoft.Management.Infrastructure.CimType.String, Microsoft.Management.Infrastructure.CimFlags.Out));
                inputArgs.Add(CimMethodParameter.Create("User", "", Microsoft.Management.Infrastructure.CimType.String, Microsoft.Management.Infrastructure.CimFlags.Out));

                outParams = session.InvokeMethod(proc, "GetOwner", inputArgs);

                string domain = (outParams.OutParameters["Domain"].Value ?? "").ToString();
                string user = (outParams.OutParameters["User"].Value ?? "").ToString();

                // The text is formatted as domain, a backslash, then user, as in the legacy path
                // and as UserAccessControlHelper.ParseUserName reads it.
                return $"{domain}\\{user}";
            }
            catch (Exception)
            {
                // Here InvokeMethod has returned, so the failure came from reading its outputs and
                // the method's return value is reported instead. ReturnValue is only consulted on
                // this path.
                if (outParams != null)
                {
                    return $"error: {outParams.ReturnValue.Value}";
                }
                else
                {
                    // The invocation itself threw, so there is no result to report.
                    return "unknown";
                }
            }

        }

        /// <summary>
        /// Lists processes through System.Management for the request's server, applying offset and
        /// limit the same way as the CIM path, and returns the number of records walked through.
        /// </summary>
        private int ListProcessesCIMLegacy(string wmiQuery, DraroTecRequest request, ResponseBuilder builder, long limit, bool lookUpOwner)
        {
            // System.Management works only on Windows, so on other platforms this throws
            // PlatformNotSupportedException before any query is built.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }
            // cnt plays the role that offset plays in the CIM path: it counts skipped and emitted
            // records and is returned.
            int cnt = 0;

            ManagementScope scope = CimManager.GetManagementScopeFromRequest(request, CimManager.MANAGEMENT_NAMESPACE);
            ObjectQuery query = new ObjectQuery(wmiQuery);
            using (ManagementObjectSearcher searcher = CimManager.GetManagementObjectSearcherFromRequest(request, CimManager.MANAGEMENT_NAMESPACE, scope, query))
            {
                int currentCount = 0;

                // The query runs when Get is called, and the returned collection is enumerated
                // below.
                using (var collection = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in collection)
                    {
                        // Skipped records only raise cnt and continue, so none of their properties
                        // are read.
                        if (this.GetOffset(request) != 0 && cnt < this.GetOffset(request))
                        {
                            cnt++;
                            continue;
                        }

                        if (limit != 0 && currentCount >= limit) { break; }

                        // Unlike the CIM path, the name is passed on as the raw property value,
                        // without being turned into a string, so it can be null.
                        var name = obj["Name"];
                        var commandLine = this.CleanupString((obj["CommandLine"] ?? "").ToString());
                        var caption = (obj["Caption"] ?? "").ToString();

                        DateTime? creationDate = null;
                        if ((obj["CreationDate"] ?? "").ToString() != "")
                        {
                            // ManagementDateTimeConverter.ToDateTime parses the DMTF datetime text
                            // that System.Management returns for datetime properties; a parse
                            // failure is not caught here.
                            creationDate = ManagementDateTimeConverter.ToDateTime((obj["CreationDate"] ?? "").ToString());
                        }
                        var csCreationClassName = (obj["CSCreationClassName"] ?? "").ToString();
                        var csName = (obj["CSName"] ?? "").ToString();
                        var description = (obj["Description"] ?? "").ToString();
                        var executablePath = this.CleanupString((obj["ExecutablePath"] ?? "").ToString());
                        var executionState = obj["ExecutionState"] as UInt16?;
                        var handle = (obj["Handle"] ?? "").ToString();
                        var handleCount = obj["HandleCount"] as UInt32?;

                        DateTime? installDate = null;
                        if ((obj["InstallDate"] ?? "").ToString() != "")
                        {
                            installDate = ManagementDateTimeConverter.ToDateTime((obj["InstallDate"] ?? "").ToString());
                        }
                        var kernelModeTime = obj["KernelModeTime"] as UInt64?;
                        var maximumWorkingSetSize = obj["MaximumWorkingSetSize"] as UInt32?;
                        var minimumWorkingSetSize = obj["MinimumWorkingSetSize"] as UInt32?;
                        var osCreationClassName = (obj["OSCreationClassName"] ?? "").ToString();
                        var osName = (obj["OSName"] ?? "").ToString();
                        var otherOperationCount = obj["OtherOperationCount"] as UInt64?;
                        var otherTransferCount = obj["OtherTransferCount"] as UInt64?;

                        var pageFaults = obj["PageFaults"] as UInt32?;
                        var pageFileUsage = obj["PageFileUsage"] as UInt32?;
                        var parentProcessId = obj["ParentProcessId"] as UInt32?;
                        var peakPageFileUsage = obj["PeakPageFileUsage"] as UInt32?;
                        var peakVirtualSize = obj["PeakVirtualSize"] as UInt64?;
                        var peakWorkingSetSize = obj["PeakWorkingSetSize"] as UInt32?;
                        var priority = obj["Priority"] as UInt32?;
                        var privatePageCount = obj["PrivatePageCount"] as UInt64?;
                        var processId = obj["ProcessId"] as UInt32?;
                        var quotaNonPagedPoolUsage = obj["QuotaNonPagedPoolUsage"] as UInt32?;
                        var quotaPagedPoolUsage = obj["QuotaPagedPoolUsage"] as UInt32?;
                        var quotaPeakNonPagedPoolUsage = obj["QuotaPeakNonPagedPoolUsage"] as UInt32?;
                        var quotaPeakPagedPoolUsage = obj["QuotaPeakPagedPoolUsage"] as UInt32?;
                        var readOperationCount = obj["ReadOperationCount"] as UInt64?;
                        var readTransferCount = obj["ReadTransferCount"] as UInt64?;
                        var sessionId = obj["SessionId"] as UInt32?;
                        var status = (obj["Status"] ?? "").ToString();
                        DateTime? terminationDate = null;
                        if ((obj["TerminationDate"] ?? "").ToString() != "")
                        {
                            terminationDate = ManagementDateTimeConverter.ToDateTime((obj["TerminationDate"] ?? "").ToString());
                        }
                        var threadCount = obj["ThreadCount"] as UInt32?;
                        var userModeTime = obj["UserModeTime"] as UInt64?;
                        var virtualSize = obj["VirtualSize"] as UInt64?;
                        var windowsVersion = (obj["WindowsVersion"] ?? "").ToString();
                        var workingSetSize = obj["WorkingSetSize"] as UInt64?;
                        var writeOperationCount = obj["WriteOperationCount"] as UInt64?;
                        var writeTransferCount = obj["WriteTransferCount"] as UInt64?;

                        string owner = "";

                        if (lookUpOwner)
                        {
                            // The result is passed through an as cast, so an object that is not a
                            // ManagementObject arrives as null, and GetProcessOwnerLegacy then
                            // returns "unknown" from its catch.
                            owner = this.GetProcessOwnerLegacy(obj as ManagementObject);
                        }

                        // Values follow the same 47-column order as the CIM path, with owner in
                        // the "Path" column.
                        builder.AddListEntry(
                            name,
                            commandLine,
                            caption,
                            creationDate,
                            csCreationClassName,
                            csName,
                            description,
                            executablePath,
                            executionState,
                            handle,
                            handleCount,
                            installDate,
                            kernelModeTime,
                            maximumWorkingSetSize,
                            minimumWorkingSetSize,
                            name,
                            osCreationClassName,
                            osName,
                            otherOperationCount,
                            otherTransferCount,
                            owner,
                            pageFaults,
                            pageFileUsage,
                            parentProcessId,
                            peakPageFileUsage,
                            peakVirtualSize,
                            peakWorkingSetSize,
                            priority,
                            privatePageCount,
                            processId,
                            quotaNonPagedPoolUsage,
                            quotaPagedPoolUsage,
                            quotaPeakNonPagedPoolUsage,
                            quotaPeakPagedPoolUsage,
                            readOperationCount,
                            readTransferCount,
                            sessionId,
                            status,
                            terminationDate,
                            threadCount,
                            userModeTime,
                            virtualSize,
                            windowsVersion,
                            workingSetSize,
                            writeOperationCount,
                            writeTransferCount,
                            CimManager.GetCimServerNameFromRequest(request));

                        currentCount++;
                        cnt++;
                    }

                    // The using blocks also dispose the collection and searcher on exit, including
                    // when an exception leaves the loop; these explicit calls run only on normal
                    // completion and swallow any exception they raise.
                    try
                    {
                        collection.Dispose();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    searcher.Dispose();
                }
                catch
                {
                }
            }

            // Same meaning as the CIM path's return value: with offset 10 and limit 5 over 100
            // processes, this returns 15.
            return cnt;
        }

        private string GetProcessOwnerLegacy(ManagementObject obj)
        {
            // Checked again here because this method touches System.Management directly.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException();
            }
            try
            {
                // Two empty slots for GetOwner's two outputs; InvokeMethod writes the results back
                // into this array.
                var args = new string[] {string.Empty, string.Empty};

                // The return value comes back as an object and is converted to int; 0 is the only
                // value treated as success.
                int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", args));
                if (returnVal == 0)
                {
                    // GetOwner fills args in its parameter order, User then Domain, so the output
                    // is domain, a backslash, then user, the same shape as the CIM path.
                    return $"{args[1]}\\{args[0]}";
                }
                else
                {
                    // Any nonzero return code is reported as text, with the code after "error: ".
                    return $"error: {returnVal}";
                }
            }
            catch (Exception)
            {
                // Covers any failure from the call or the conversion, including a null obj.
                return "unknown";
            }
        }

        /// <summary>
        /// Doubles every backslash in the input; for example C:\Windows\app.exe becomes
        /// C:\\Windows\\app.exe. Both callers pass text that was coalesced to "" first, and it is
        /// applied only to CommandLine and ExecutablePath.
        /// </summary>
        private string CleanupString(string input)
        {
            return input.Replace("\\", @"\\");
        }
    }
}
