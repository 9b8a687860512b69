// Stand-in for the Microsoft.Management.Infrastructure package: its Options namespace, which
// part 005 imports.
namespace Microsoft.Management.Infrastructure.Options
{
    /// <summary>
    /// Options of a CIM operation; the stand-in takes none.
    /// </summary>
    public class CimOperationOptions
    {
    }
}
