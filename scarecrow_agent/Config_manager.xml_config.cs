using System.Xml;

namespace scarecrow_agent
{
    public partial class Config_manager
    {
        // the loaded scarecrow_conf.xml
        private XmlDocument xml_config;
    }
}
