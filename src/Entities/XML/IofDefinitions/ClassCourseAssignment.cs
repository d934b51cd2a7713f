using System.Xml.Serialization;

namespace MiniReader.Entities.XML.IofDefinitions
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class ClassCourseAssignment
    {

        private string classNameField;

        private string courseNameField;

        private string courseFamilyField;

        public string ClassName
        {
            get
            {
                return this.classNameField;
            }
            set
            {
                this.classNameField = value;
            }
        }

        public string CourseName
        {
            get
            {
                return this.courseNameField;
            }
            set
            {
                this.courseNameField = value;
            }
        }

        public string CourseFamily
        {
            get
            {
                return this.courseFamilyField;
            }
            set
            {
                this.courseFamilyField = value;
            }
        }
    }
}
