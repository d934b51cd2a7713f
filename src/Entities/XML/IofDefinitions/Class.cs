using System.Xml.Serialization;

namespace MiniReader.Entities.XML.IofDefinitions
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class Class
    {

        private Id idField;

        private string nameField;

        private string shortNameField;

        private ClassType[] classTypeField;

        private Leg[] legField;

        private Fee[] teamFeeField;

        private Fee[] feeField;

        private EventClassStatus statusField;

        private RaceClass[] raceClassField;

        private Class tooFewEntriesSubstituteClassField;

        private Class tooManyEntriesSubstituteClassField;

        private Extensions extensionsField;

        private string minAgeField;

        private string maxAgeField;

        private ClassSex sexField;

        private string minNumberOfTeamMembersField;

        private string maxNumberOfTeamMembersField;

        private string minTeamAgeField;

        private string maxTeamAgeField;

        private string numberOfCompetitorsField;

        private string maxNumberOfCompetitorsField;

        private ClassResultListMode resultListModeField;

        private System.DateTime modifyTimeField;
        private bool modifyTimeFieldSpecified;

        public Class()
        {
            this.statusField = EventClassStatus.Normal;
            this.sexField = ClassSex.B;
            this.minNumberOfTeamMembersField = "1";
            this.maxNumberOfTeamMembersField = "1";
            this.resultListModeField = ClassResultListMode.Default;
        }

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

        public string ShortName
        {
            get
            {
                return this.shortNameField;
            }
            set
            {
                this.shortNameField = value;
            }
        }

        [XmlElement("ClassType")]
        public ClassType[] ClassType
        {
            get
            {
                return this.classTypeField;
            }
            set
            {
                this.classTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Leg")]
        public Leg[] Leg
        {
            get
            {
                return this.legField;
            }
            set
            {
                this.legField = value;
            }
        }

        [XmlElement("TeamFee")]
        public Fee[] TeamFee
        {
            get
            {
                return this.teamFeeField;
            }
            set
            {
                this.teamFeeField = value;
            }
        }

        [XmlElement("Fee")]
        public Fee[] Fee
        {
            get
            {
                return this.feeField;
            }
            set
            {
                this.feeField = value;
            }
        }

        [System.ComponentModel.DefaultValueAttribute(EventClassStatus.Normal)]
        public EventClassStatus Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        [XmlElement("RaceClass")]
        public RaceClass[] RaceClass
        {
            get
            {
                return this.raceClassField;
            }
            set
            {
                this.raceClassField = value;
            }
        }

        public Class TooFewEntriesSubstituteClass
        {
            get
            {
                return this.tooFewEntriesSubstituteClassField;
            }
            set
            {
                this.tooFewEntriesSubstituteClassField = value;
            }
        }

        public Class TooManyEntriesSubstituteClass
        {
            get
            {
                return this.tooManyEntriesSubstituteClassField;
            }
            set
            {
                this.tooManyEntriesSubstituteClassField = value;
            }
        }

        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string minAge
        {
            get
            {
                return this.minAgeField;
            }
            set
            {
                this.minAgeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string maxAge
        {
            get
            {
                return this.maxAgeField;
            }
            set
            {
                this.maxAgeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(ClassSex.B)]
        public ClassSex sex
        {
            get
            {
                return this.sexField;
            }
            set
            {
                this.sexField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        [System.ComponentModel.DefaultValueAttribute("1")]
        public string minNumberOfTeamMembers
        {
            get
            {
                return this.minNumberOfTeamMembersField;
            }
            set
            {
                this.minNumberOfTeamMembersField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        [System.ComponentModel.DefaultValueAttribute("1")]
        public string maxNumberOfTeamMembers
        {
            get
            {
                return this.maxNumberOfTeamMembersField;
            }
            set
            {
                this.maxNumberOfTeamMembersField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string minTeamAge
        {
            get
            {
                return this.minTeamAgeField;
            }
            set
            {
                this.minTeamAgeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string maxTeamAge
        {
            get
            {
                return this.maxTeamAgeField;
            }
            set
            {
                this.maxTeamAgeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string numberOfCompetitors
        {
            get
            {
                return this.numberOfCompetitorsField;
            }
            set
            {
                this.numberOfCompetitorsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string maxNumberOfCompetitors
        {
            get
            {
                return this.maxNumberOfCompetitorsField;
            }
            set
            {
                this.maxNumberOfCompetitorsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(ClassResultListMode.Default)]
        public ClassResultListMode resultListMode
        {
            get
            {
                return this.resultListModeField;
            }
            set
            {
                this.resultListModeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime modifyTime
        {
            get
            {
                return this.modifyTimeField;
            }
            set
            {
                this.modifyTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifyTimeSpecified
        {
            get
            {
                return this.modifyTimeFieldSpecified;
            }
            set
            {
                this.modifyTimeFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class RaceClass
    {

        private string[] punchingSystemField;

        private Fee[] teamFeeField;

        private Fee[] feeField;

        private System.DateTime firstStartField;

        private bool firstStartFieldSpecified;

        private RaceClassStatus statusField;

        private bool statusFieldSpecified;

        private SimpleCourse[] courseField;

        private Control[] onlineControlField;

        private Extensions extensionsField;

        private string raceNumberField;

        private string maxNumberOfCompetitorsField;

        private System.DateTime modifyTimeField;
        private bool modifyTimeFieldSpecified;

        [System.Xml.Serialization.XmlElementAttribute("PunchingSystem")]
        public string[] PunchingSystem
        {
            get
            {
                return this.punchingSystemField;
            }
            set
            {
                this.punchingSystemField = value;
            }
        }

        [XmlElement("TeamFee")]
        public Fee[] TeamFee
        {
            get
            {
                return this.teamFeeField;
            }
            set
            {
                this.teamFeeField = value;
            }
        }

        [XmlElement("Fee")]
        public Fee[] Fee
        {
            get
            {
                return this.feeField;
            }
            set
            {
                this.feeField = value;
            }
        }

        public System.DateTime FirstStart
        {
            get
            {
                return this.firstStartField;
            }
            set
            {
                this.firstStartField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool FirstStartSpecified
        {
            get
            {
                return this.firstStartFieldSpecified;
            }
            set
            {
                this.firstStartFieldSpecified = value;
            }
        }

        public RaceClassStatus Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool StatusSpecified
        {
            get
            {
                return this.statusFieldSpecified;
            }
            set
            {
                this.statusFieldSpecified = value;
            }
        }

        [XmlElement("Course")]
        public SimpleCourse[] Course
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

        [XmlElement("OnlineControl")]
        public Control[] OnlineControl
        {
            get
            {
                return this.onlineControlField;
            }
            set
            {
                this.onlineControlField = value;
            }
        }

        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string raceNumber
        {
            get
            {
                return this.raceNumberField;
            }
            set
            {
                this.raceNumberField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string maxNumberOfCompetitors
        {
            get
            {
                return this.maxNumberOfCompetitorsField;
            }
            set
            {
                this.maxNumberOfCompetitorsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime modifyTime
        {
            get
            {
                return this.modifyTimeField;
            }
            set
            {
                this.modifyTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifyTimeSpecified
        {
            get
            {
                return this.modifyTimeFieldSpecified;
            }
            set
            {
                this.modifyTimeFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class Control
    {

        private Id idField;

        private Id[] punchingUnitIdField;

        private LanguageString[] nameField;

        private GeoPosition positionField;

        private MapPosition mapPositionField;

        private Extensions extensionsField;

        private ControlType typeField;

        private System.DateTime modifyTimeField;
        private bool modifyTimeFieldSpecified;

        public Control()
        {
            this.typeField = ControlType.Control;
        }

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

        [System.Xml.Serialization.XmlElementAttribute("PunchingUnitId")]
        public Id[] PunchingUnitId
        {
            get
            {
                return this.punchingUnitIdField;
            }
            set
            {
                this.punchingUnitIdField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Name")]
        public LanguageString[] Name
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

        public GeoPosition Position
        {
            get
            {
                return this.positionField;
            }
            set
            {
                this.positionField = value;
            }
        }

        public MapPosition MapPosition
        {
            get
            {
                return this.mapPositionField;
            }
            set
            {
                this.mapPositionField = value;
            }
        }

        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(ControlType.Control)]
        public ControlType type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime modifyTime
        {
            get
            {
                return this.modifyTimeField;
            }
            set
            {
                this.modifyTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifyTimeSpecified
        {
            get
            {
                return this.modifyTimeFieldSpecified;
            }
            set
            {
                this.modifyTimeFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class MapPosition
    {

        private double xField;

        private double yField;

        private MapPositionUnit unitField;

        public MapPosition()
        {
            this.unitField = MapPositionUnit.mm;
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double x
        {
            get
            {
                return this.xField;
            }
            set
            {
                this.xField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double y
        {
            get
            {
                return this.yField;
            }
            set
            {
                this.yField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValueAttribute(MapPositionUnit.mm)]
        public MapPositionUnit unit
        {
            get
            {
                return this.unitField;
            }
            set
            {
                this.unitField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class TeamMemberRaceStart
    {

        private string legField;

        private string legOrderField;

        private string bibNumberField;

        private System.DateTime startTimeField;

        private bool startTimeFieldSpecified;

        private SimpleCourse courseField;

        private ControlCard[] controlCardField;

        private AssignedFee[] assignedFeeField;

        private ServiceRequest[] serviceRequestField;

        private Extensions extensionsField;

        private string raceNumberField;

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string Leg
        {
            get
            {
                return this.legField;
            }
            set
            {
                this.legField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(DataType="integer")]
        public string LegOrder
        {
            get
            {
                return this.legOrderField;
            }
            set
            {
                this.legOrderField = value;
            }
        }

        public string BibNumber
        {
            get
            {
                return this.bibNumberField;
            }
            set
            {
                this.bibNumberField = value;
            }
        }

        public System.DateTime StartTime
        {
            get
            {
                return this.startTimeField;
            }
            set
            {
                this.startTimeField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool StartTimeSpecified
        {
            get
            {
                return this.startTimeFieldSpecified;
            }
            set
            {
                this.startTimeFieldSpecified = value;
            }
        }

        public SimpleCourse Course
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

        [XmlElement("ControlCard")]
        public ControlCard[] ControlCard
        {
            get
            {
                return this.controlCardField;
            }
            set
            {
                this.controlCardField = value;
            }
        }

        [XmlElement("AssignedFee")]
        public AssignedFee[] AssignedFee
        {
            get
            {
                return this.assignedFeeField;
            }
            set
            {
                this.assignedFeeField = value;
            }
        }

        [XmlElement("ServiceRequest")]
        public ServiceRequest[] ServiceRequest
        {
            get
            {
                return this.serviceRequestField;
            }
            set
            {
                this.serviceRequestField = value;
            }
        }

        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string raceNumber
        {
            get
            {
                return this.raceNumberField;
            }
            set
            {
                this.raceNumberField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class TeamMemberStart
    {
        
        private Id entryIdField;
        
        private Person personField;
        
        private Organisation organisationField;
        
        private TeamMemberRaceStart[] startField;
        
        private Extensions extensionsField;
        
        private System.DateTime modifyTimeField;
        
        private bool modifyTimeFieldSpecified;
        
        public Id EntryId
        {
            get
            {
                return this.entryIdField;
            }
            set
            {
                this.entryIdField = value;
            }
        }
        
        public Person Person
        {
            get
            {
                return this.personField;
            }
            set
            {
                this.personField = value;
            }
        }
        
        public Organisation Organisation
        {
            get
            {
                return this.organisationField;
            }
            set
            {
                this.organisationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Start")]
        public TeamMemberRaceStart[] Start
        {
            get
            {
                return this.startField;
            }
            set
            {
                this.startField = value;
            }
        }
        
        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime modifyTime
        {
            get
            {
                return this.modifyTimeField;
            }
            set
            {
                this.modifyTimeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifyTimeSpecified
        {
            get
            {
                return this.modifyTimeFieldSpecified;
            }
            set
            {
                this.modifyTimeFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class TeamStart
    {
        
        private Id entryIdField;
        
        private string nameField;
        
        private Organisation[] organisationField;
        
        private string bibNumberField;
        
        private TeamMemberStart[] teamMemberStartField;
        
        private AssignedFee[] assignedFeeField;
        
        private ServiceRequest[] serviceRequestField;
        
        private Extensions extensionsField;
        
        private System.DateTime modifyTimeField;
        
        private bool modifyTimeFieldSpecified;
        
        public Id EntryId
        {
            get
            {
                return this.entryIdField;
            }
            set
            {
                this.entryIdField = value;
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
        
        [System.Xml.Serialization.XmlElementAttribute("Organisation")]
        public Organisation[] Organisation
        {
            get
            {
                return this.organisationField;
            }
            set
            {
                this.organisationField = value;
            }
        }
        
        public string BibNumber
        {
            get
            {
                return this.bibNumberField;
            }
            set
            {
                this.bibNumberField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("TeamMemberStart")]
        public TeamMemberStart[] TeamMemberStart
        {
            get
            {
                return this.teamMemberStartField;
            }
            set
            {
                this.teamMemberStartField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("AssignedFee")]
        public AssignedFee[] AssignedFee
        {
            get
            {
                return this.assignedFeeField;
            }
            set
            {
                this.assignedFeeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ServiceRequest")]
        public ServiceRequest[] ServiceRequest
        {
            get
            {
                return this.serviceRequestField;
            }
            set
            {
                this.serviceRequestField = value;
            }
        }
        
        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime modifyTime
        {
            get
            {
                return this.modifyTimeField;
            }
            set
            {
                this.modifyTimeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifyTimeSpecified
        {
            get
            {
                return this.modifyTimeFieldSpecified;
            }
            set
            {
                this.modifyTimeFieldSpecified = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class PersonRaceStart
    {
        
        private string bibNumberField;
        
        private System.DateTime startTimeField;
        
        private bool startTimeFieldSpecified;
        
        private SimpleCourse courseField;
        
        private ControlCard[] controlCardField;
        
        private AssignedFee[] assignedFeeField;
        
        private ServiceRequest[] serviceRequestField;
        
        private Extensions extensionsField;
        
        private string raceNumberField;
        
        public string BibNumber
        {
            get
            {
                return this.bibNumberField;
            }
            set
            {
                this.bibNumberField = value;
            }
        }
        
        public System.DateTime StartTime
        {
            get
            {
                return this.startTimeField;
            }
            set
            {
                this.startTimeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool StartTimeSpecified
        {
            get
            {
                return this.startTimeFieldSpecified;
            }
            set
            {
                this.startTimeFieldSpecified = value;
            }
        }
        
        public SimpleCourse Course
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
        
        [System.Xml.Serialization.XmlElementAttribute("ControlCard")]
        public ControlCard[] ControlCard
        {
            get
            {
                return this.controlCardField;
            }
            set
            {
                this.controlCardField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("AssignedFee")]
        public AssignedFee[] AssignedFee
        {
            get
            {
                return this.assignedFeeField;
            }
            set
            {
                this.assignedFeeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ServiceRequest")]
        public ServiceRequest[] ServiceRequest
        {
            get
            {
                return this.serviceRequestField;
            }
            set
            {
                this.serviceRequestField = value;
            }
        }
        
        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="integer")]
        public string raceNumber
        {
            get
            {
                return this.raceNumberField;
            }
            set
            {
                this.raceNumberField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.orienteering.org/datastandard/3.0")]
    public class PersonStart
    {
        
        private Id entryIdField;
        
        private Person personField;
        
        private Organisation organisationField;
        
        private PersonRaceStart[] startField;
        
        private Extensions extensionsField;
        
        private System.DateTime modifyTimeField;
        
        private bool modifyTimeFieldSpecified;
        
        public Id EntryId
        {
            get
            {
                return this.entryIdField;
            }
            set
            {
                this.entryIdField = value;
            }
        }
        
        public Person Person
        {
            get
            {
                return this.personField;
            }
            set
            {
                this.personField = value;
            }
        }
        
        public Organisation Organisation
        {
            get
            {
                return this.organisationField;
            }
            set
            {
                this.organisationField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Start")]
        public PersonRaceStart[] Start
        {
            get
            {
                return this.startField;
            }
            set
            {
                this.startField = value;
            }
        }
        
        public Extensions Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime modifyTime
        {
            get
            {
                return this.modifyTimeField;
            }
            set
            {
                this.modifyTimeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modifyTimeSpecified
        {
            get
            {
                return this.modifyTimeFieldSpecified;
            }
            set
            {
                this.modifyTimeFieldSpecified = value;
            }
        }
    }
}
