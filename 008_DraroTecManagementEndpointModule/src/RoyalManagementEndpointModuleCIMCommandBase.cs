using System.Collections.Generic;
using CytaTro.Server.DraroTec;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// A module command answered through CIM: its name, its arguments, and the provider, offset
    /// and limit a request gives it.
    /// </summary>
    public abstract class RoyalManagementEndpointModuleCIMCommandBase
    {
        private const string PROVIDER = "provider";
        private const string OFFSET = "offset";
        private const string LIMIT = "limit";

        private readonly List<RoyalManagementEndpointModuleCommandArgument> arguments = new List<RoyalManagementEndpointModuleCommandArgument>();

        public abstract string Name { get; }

        /// <summary>
        /// The provider the request names, "auto" when it names none.
        /// </summary>
        public string CommandProvider { get; private set; } = "auto";

        public List<RoyalManagementEndpointModuleCommandArgument> GetCommandArguments()
        {
            return arguments;
        }

        public virtual void HandleRequest(DraroTecRequest request, ResponseBuilder builder)
        {
            CommandProvider = request.Arguments.TryGetValue(PROVIDER, out string provider) && !string.IsNullOrEmpty(provider) ? provider : "auto";
        }

        /// <summary>
        /// The request's "limit" argument; 0, when absent or not a number, means no limit.
        /// </summary>
        public long GetLimit(DraroTecRequest request)
        {
            return ReadNumber(request, LIMIT);
        }

        /// <summary>
        /// The request's "offset" argument; 0, when absent or not a number, means none.
        /// </summary>
        public long GetOffset(DraroTecRequest request)
        {
            return ReadNumber(request, OFFSET);
        }

        private static long ReadNumber(DraroTecRequest request, string argument)
        {
            return request.Arguments.TryGetValue(argument, out string text) && long.TryParse(text, out long value) ? value : 0;
        }
    }
}
