using System.Security;

namespace CytaTro.Server.DraroTec
{
    public static class LogHandler
    {
        /// <summary>
        /// Escapes text for an XML element.
        /// </summary>
        public static string EscapeXML(string text)
        {
            return SecurityElement.Escape(text);
        }
    }
}
