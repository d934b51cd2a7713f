using System.Xml.Serialization;

namespace MiniReader.Entities.XML.IofDefinitions
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.orienteering.org/datastandard/3.0", IsNullable=false)]
    public class CourseData
    {

        private RaceCourseData[] raceCourseDataField;

        private System.DateTime createTimeField;
        private bool createTimeFieldSpecified;

        [System.Xml.Serialization.XmlElementAttribute("RaceCourseData")]
        public RaceCourseData[] RaceCourseData
        {
            get
            {
                return this.raceCourseDataField;
            }
            set
            {
                this.raceCourseDataField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime createTime
        {
            get
            {
                return this.createTimeField;
            }
            set
            {
                this.createTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool createTimeSpecified
        {
            get
            {
                return this.createTimeFieldSpecified;
            }
            set
            {
                this.createTimeFieldSpecified = value;
            }
        }
    }
}
