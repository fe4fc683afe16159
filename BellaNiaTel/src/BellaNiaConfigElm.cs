// The template configuration file (TemplateConfigFile.xml) as an XmlSerializer class, in place of the generated
// Liquid XML class. The app only reads it:
// <bellaniaconfig version="1"><description>...</description></bellaniaconfig>
using System.Xml.Serialization;

namespace LiquidXmlObjects.SnapConfigFile.Tns
{
    [XmlRoot("bellaniaconfig")]
    public class BellaNiaConfigElm
    {
        [XmlAttribute("version")] public string Version { get; set; }
        [XmlElement("description")] public string Description { get; set; }
    }
}
