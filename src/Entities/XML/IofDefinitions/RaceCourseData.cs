using System.Xml.Serialization;

namespace MiniReader.Entities.XML.IofDefinitions
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class RaceCourseData
    {

        private Map[] mapField;

        private Control[] controlField;

        private Course[] courseField;

        private ClassCourseAssignment[] classCourseAssignmentField;

        [System.Xml.Serialization.XmlElementAttribute("Map")]
        public Map[] Map
        {
            get
            {
                return this.mapField;
            }
            set
            {
                this.mapField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Control")]
        public Control[] Control
        {
            get
            {
                return this.controlField;
            }
            set
            {
                this.controlField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Course")]
        public Course[] Course
        {
            get
            {
                return this.courseField;
            }
            set
            {
                this.courseField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("ClassCourseAssignment")]
        public ClassCourseAssignment[] ClassCourseAssignment
        {
            get
            {
                return this.classCourseAssignmentField;
            }
            set
            {
                this.classCourseAssignmentField = value;
            }
        }
    }
}
