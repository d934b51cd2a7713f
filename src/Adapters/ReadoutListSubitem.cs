/*
 * Child row of a readout item: either a control line with number, code, split time and finish
 * time, or a button row. A button row comes from the bool constructor with true, which sets both
 * the print and edit flags and blanks the text fields. isButtonItem tells the two kinds apart.
 */
using Android.Widget;

namespace MiniReader.Adapters
{
    public class ReadoutListSubitem
    {
        public string ControlNumber { get; private set; }
        public string ControlCode { get; private set; }
        public string SplitTime { get; private set; }
        public string FinishTime { get; private set; }
        public Button PrintButton { get; set; }
        public bool ShowPrintButton { get; private set; }
        public bool ShowEditButton { get; private set; }

        /// <summary>
        /// This constructor leaves both button flags at false, so isButtonItem returns false for
        /// these rows.
        /// </summary>
        public ReadoutListSubitem(string controlNumber, string controlCode, string splitTime, string finishTime)
        {
            new ReadoutListSubitem(false);
            ControlNumber = controlNumber;
            ControlCode = controlCode;
            SplitTime = splitTime;
            FinishTime = finishTime;
        }

        public ReadoutListSubitem(bool displayButtons)
        {
            ShowPrintButton = displayButtons;
            ShowEditButton = displayButtons;
            ControlNumber = "";
            ControlCode = "";
            SplitTime = "";
            FinishTime = "";
        }

        public bool isButtonItem()
        {
            return ShowPrintButton || ShowEditButton;
        }
    }
}
