/*
 * Three request states stored in a byte, with InProgress as the default.
 */
using Microsoft.Management.Infrastructure;
using System.Management.Automation;

namespace DraroTec.Modules.Helper.CIM
{
    public enum RequestStateEnum : byte
    {
        InProgress = 0, // default
        /// <summary>
        /// Implicitly numbered: Completed is 1, Failed is 2.
        /// </summary>
        Completed,
        Failed
    }
}
