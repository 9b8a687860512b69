using System;
using System.Text.RegularExpressions;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public static class StringExtensionMethods
    {
        public static string SplitCamelCase(this string str)
        {
            return Regex.Replace(
                Regex.Replace(
                    str,
                    @"(\P{Ll})(\P{Ll}\p{Ll})",
                    "$1 $2", RegexOptions.Compiled),
                @"(\p{Ll})(\P{Ll})",
                "$1 $2", RegexOptions.Compiled).Trim();
        }

        public static string GetUserFromString(this string userName)
        {
            if (userName.Contains("\\"))
                return userName.Split('\\')[1];
            else if (userName.Contains("@"))
                return userName.Split('@')[0];

            return userName;
        }
    }
}
