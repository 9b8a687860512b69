using CytaTro.Server.DraroTec;

namespace DraroTec.ManagementEndpoint.Module
{
    /// <summary>
    /// An argument a module command takes, read from the request by its name.
    /// </summary>
    public class RoyalManagementEndpointModuleCommandArgument
    {
        public RoyalManagementEndpointModuleCommandArgument(string name, string valueName, bool required, string description, bool hasValue)
        {
            Name = name;
            ValueName = valueName;
            Required = required;
            Description = description;
            HasValue = hasValue;
        }

        public string Name { get; }

        public string ValueName { get; }

        public bool Required { get; }

        public string Description { get; }

        public bool HasValue { get; }

        /// <summary>
        /// The request's value for this argument, or null when the request has none.
        /// </summary>
        public string GetValue(DraroTecRequest request)
        {
            return request.Arguments.TryGetValue(Name, out string value) ? value : null;
        }
    }
}
