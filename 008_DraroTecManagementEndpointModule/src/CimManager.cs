using System.Collections.Generic;
using System.Management;
using CytaTro.Server.DraroTec;
using Microsoft.Management.Infrastructure;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public static class CimManager
    {
        /// <summary>
        /// The CIMv2 namespace of a server; {0} is the server name.
        /// </summary>
        public const string MANAGEMENT_NAMESPACE = @"\\{0}\root\cimv2";

        public static IEnumerable<CimInstance> WMIQueryCimSession(CimSession session, string namespaceName, string query)
        {
            return session.QueryInstances(namespaceName, "WQL", query);
        }

        public static string GetCimServerNameFromRequest(DraroTecRequest request)
        {
            return request.Server;
        }

        public static ManagementScope GetManagementScopeFromRequest(DraroTecRequest request, string namespaceName)
        {
            return new ManagementScope(string.Format(namespaceName, GetCimServerNameFromRequest(request)));
        }

        public static ManagementObjectSearcher GetManagementObjectSearcherFromRequest(DraroTecRequest request, string namespaceName, ManagementScope scope, ObjectQuery query)
        {
            return new ManagementObjectSearcher(scope, query);
        }
    }
}
