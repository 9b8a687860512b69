using System;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    internal static class UserAccessControlHelper
    {
        public static (string user, string domain, bool isLocal) ParseUserName(
    string userName)
        {
            if (userName == null)
                throw new ArgumentNullException(nameof(userName));

            // An '@' name is checked before the backslash form. It is returned whole, with no
            // domain, and flagged local.
            if (userName.Contains("@"))
                return (userName, null, true);
            if (userName.Contains("\\"))
            {
                var split = userName.Split('\\');
                string domain = split[0];
                return (split[1], domain, false);
            }

            // A bare name gets no domain and is not flagged local.
            return (userName, null, false);
        }
    }
}
