/*
 * Reads a user name and password from the UserName and Password child elements of an XML root; the
 * path and document constructors load and pass it down.
 */
using System.Xml.Linq;

namespace IxroRix.DataModel
{
    class RIVSettingModel
    {
        public string UserName { get; set; }
        private string Password { get; set; }
        public RIVSettingModel(XElement xRoot)
        {
            UserName = xRoot.Element("UserName").Value;
            Password = xRoot.Element("Password").Value;
        }
        public RIVSettingModel(XDocument xDoc)
            :this(xDoc.Root)
        {

        }
        public RIVSettingModel(string path)
            :this(XDocument.Load(path))
        {

        }
    }
}
