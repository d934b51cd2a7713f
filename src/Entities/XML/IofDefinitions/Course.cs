using System.Xml.Serialization;

namespace MiniReader.Entities.XML.IofDefinitions
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class Course
    {

        private Id idField;

        private string nameField;

        private string courseFamilyField;

        private double lengthField;
        private bool lengthFieldSpecified;

        private double climbField;
        private bool climbFieldSpecified;

        private CourseControl[] courseControlField;

        public Id Id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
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

        public double Length
        {
            get
            {
                return this.lengthField;
            }
            set
            {
                this.lengthField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool LengthSpecified
        {
            get
            {
                return this.lengthFieldSpecified;
            }
            set
            {
                this.lengthFieldSpecified = value;
            }
        }

        public double Climb
        {
            get
            {
                return this.climbField;
            }
            set
            {
                this.climbField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ClimbSpecified
        {
            get
            {
                return this.climbFieldSpecified;
            }
            set
            {
                this.climbFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("CourseControl")]
        public CourseControl[] CourseControl
        {
            get
            {
                return this.courseControlField;
            }
            set
            {
                this.courseControlField = value;
            }
        }
    }
}
