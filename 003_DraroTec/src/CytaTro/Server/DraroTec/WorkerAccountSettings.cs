using System.Xml.Serialization;

namespace CytaTro.Server.DraroTec
{
    [XmlType("WorkerAccountSettings")]
    public class WorkerAccountSettings
    {
        /// <summary>
        /// The XML element is "UserName" while the property is Username, so stored files keep that
        /// spelling.
        /// </summary>
        [XmlElement("UserName")]
        public string Username { get; set; }
        public string Password { get; set; }
        public WorkerAccountSettings()
        {
            Username = "";
            Password = "";
        }
    }
}
