using System.Xml.Linq;

namespace IxroRix.DataModel
{
    /// <summary>
    /// One status, read from its status element.
    /// </summary>
    class StatusModel
    {
        /// <summary>
        /// created_at as the server sends it.
        /// </summary>
        public string CreateTime { get; private set; }
        public UserModel User { get; private set; }
        public StatusModel(XElement xStatus)
        {
            CreateTime = xStatus.Element("created_at").Value;
            User = new UserModel(xStatus.Element("user"));
        }
    }
}
