using System.CodeDom.Compiler;
using System.Xml.Schema;
using System.Xml.Serialization;
namespace MiniReader.Entities.XML.IofDefinitions {
    [GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [XmlTypeAttribute(AnonymousType=true, Namespace="http://www.orienteering.org/datastandard/3.0")]
    public enum SplitTimeStatus {
        OK,
        Missing,
        Additional,
    }
}
