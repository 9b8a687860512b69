using System.Collections.Generic;
using RoyalDocument;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// The answer to a request: one result set for each server the request reached.
    /// </summary>
    public class DraroTecResponse
    {
        public List<DraroTecSingleResponse> Responses { get; } = new List<DraroTecSingleResponse>();
    }

    public class DraroTecSingleResponse
    {
        public RUDataSet RUDataSet { get; set; }
    }

    /// <summary>
    /// A request to a management endpoint.
    /// </summary>
    public class DraroTecRequest
    {
        /// <summary>
        /// The server the request targets.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// The request's argument values by name.
        /// </summary>
        public Dictionary<string, string> Arguments { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// How the client reaches the hosting service.
    /// </summary>
    public class DraroTecHostingConfig
    {
    }
}
