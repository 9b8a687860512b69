/*
 * Turns lowercase platform identifiers into display names.
 */
using System.Collections.Generic;

namespace CytaTro.Server.DraroTec.Helpers
{
    public class SecureGatewayClientSoftwareMapper
    {
        private readonly static Dictionary<string, string> _mapper = new Dictionary<string, string>()
        {
            {"linux", "Linux"},
            {"windows", "Windows"},
            {"darwin", "macOS"},
            {"android", "Android"},
            {"ios", "iOS"}
        };

        public static string Map(string oldName)
        {
            if (string.IsNullOrEmpty(oldName))
                return string.Empty;

            // Lookup is case-sensitive, so "darwin" gives "macOS" but "Darwin" comes back
            // unchanged.
            if (_mapper.ContainsKey(oldName))
                return _mapper[oldName];

            return oldName;
        }
    }
}
