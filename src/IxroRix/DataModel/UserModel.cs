using System.Xml.Linq;

namespace IxroRix.DataModel
{
    /// <summary>
    /// The user of a status, read from its user element.
    /// </summary>
    class UserModel
    {
        public string UserName { get; private set; }
        public UserModel(XElement xUser)
        {
            UserName = xUser.Element("name").Value;
        }
    }
}
