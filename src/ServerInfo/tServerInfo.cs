using System.Xml.Serialization;

namespace Brironix.ERPAnalyser.Detection.ServerInfo
{
    /// <summary>
    /// XML shape for the t-ServerInfo root, which holds a single t-ServerInfoRow element
    /// deserialized into BrironixServerInfo.
    /// </summary>
    [XmlRoot(Namespace = "", IsNullable = false, ElementName = "t-ServerInfo")]
    [XmlType(AnonymousType = true)]
    public class tServerInfo
    {

        private BrironixServerInfo tServerInfoRowField;

        [XmlElement("t-ServerInfoRow")]
        public BrironixServerInfo tServerInfoRow
        {
            get
            {
                return this.tServerInfoRowField;
            }
            set
            {
                this.tServerInfoRowField = value;
            }
        }
    }
}
