/*
 * Holds XML-serializable settings for running work under a separate account and how that logon is
 * made.
 */
using System.Xml.Serialization;

namespace CytaTro.Server.DraroTec
{
    [XmlType("WorkerAccountSettings")]
    public class WorkerAccountSettings
    {
        /// <summary>
        /// The XML element is "UserName", not the property name.
        /// </summary>
        [XmlElement("UserName")]
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseWorkerAccount { get; set; }
        public bool ExecuteAsUser { get; set; }
        public string Domain { get; set; }
        public int LogonType { get; set; }
        public int LogonProvider { get; set; }
        public bool LogonWithProfile { get; set; }

        /// <summary>
        /// A new instance on each call, so two configs share no settings object.
        /// </summary>
        internal static WorkerAccountSettings Default => new WorkerAccountSettings();

        /// <summary>
        /// Strings start empty rather than null, while the flags start false and the logon numbers
        /// start at zero.
        /// </summary>
        public WorkerAccountSettings()
        {
            Username = "";
            Password = "";
            Domain = "";
        }
    }
}
