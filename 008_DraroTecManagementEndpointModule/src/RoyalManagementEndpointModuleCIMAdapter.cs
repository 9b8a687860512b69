using System;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module.Helper;
using Microsoft.Management.Infrastructure;

namespace DraroTec.ManagementEndpoint.Module
{
    public static class RoyalManagementEndpointModuleCIMAdapter
    {
        /// <summary>
        /// Whether the CIM Win32 provider answers on this machine.
        /// </summary>
        public static bool CheckCIMWin32Provider()
        {
            try
            {
                using (CimSession session = CimSession.Create(null))
                {
                    return session.TestConnection();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A CIM session to the request's server.
        /// </summary>
        public static CimSession GetCimSessionFromRequest(DraroTecRequest request)
        {
            return CimSession.Create(CimManager.GetCimServerNameFromRequest(request));
        }
    }
}
