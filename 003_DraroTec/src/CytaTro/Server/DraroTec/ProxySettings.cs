using System.Collections.Generic;
using System.Text;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// The proxy the server connects through. Written in the config's three forms under
    /// "ProxySettings." keys, like the worker account.
    /// </summary>
    public class ProxySettings
    {
        public string Address { get; set; } = "";

        public int Port { get; set; }

        public string UserName { get; set; } = "";

        public string Password { get; set; } = "";

        /// <summary>
        /// A new instance on each call, so two configs share no settings object.
        /// </summary>
        internal static ProxySettings Default => new ProxySettings();

        public void FillToStringBuilder(string objectDelimiter, string lineDelimiter, StringBuilder sb)
        {
            sb.Append(objectDelimiter + "ProxySettings.Address=" + Address + lineDelimiter);
            sb.Append(objectDelimiter + "ProxySettings.Port=" + Port + lineDelimiter);
            sb.Append(objectDelimiter + "ProxySettings.UserName=" + UserName + lineDelimiter);
            sb.Append(objectDelimiter + "ProxySettings.Password=" + "********" + lineDelimiter);
        }

        public void FillToData(Dictionary<string, string> data)
        {
            data.Add("ProxySettings.Address", Address);
            data.Add("ProxySettings.Port", Port.ToString());
            data.Add("ProxySettings.UserName", UserName);
            data.Add("ProxySettings.Password", "********");
        }

        public void FillToXml(StringBuilder sb)
        {
            sb.Append("<ProxySettings.Address>" + LogHandler.EscapeXML(Address) + "</ProxySettings.Address>");
            sb.Append("<ProxySettings.Port>" + Port + "</ProxySettings.Port>");
            sb.Append("<ProxySettings.UserName>" + LogHandler.EscapeXML(UserName) + "</ProxySettings.UserName>");
            sb.Append("<ProxySettings.Password>********</ProxySettings.Password>");
        }
    }
}
