/*
 * Holds one child row of the results list. The three-string constructor makes a competitor row
 * with both button flags false. The bool constructor makes a button row with empty strings and
 * both flags set to its argument. The adapter branches on isButtonItem to pick which layout part
 * to show.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Widget;

namespace MiniReader.Adapters
{
    public class ResultsListSubitem
    {
        // Defines the child
        public string Position { get; private set; }
        public string Name { get; private set; }
        public string FinishTime { get; private set; }

        /// <summary>
        /// Set by the adapter when the button row is drawn, and stays null until then.
        /// </summary>
        public Button? PrintButton { get; set; }

        public bool ShowPrintButton { get; private set; }

        public bool ShowEditButton { get; private set; }

        public ResultsListSubitem(string position, string name, string finishTime)
        {
            Position = position;
            Name = name;
            FinishTime = finishTime;
        }

        /// <summary>
        /// Both branches set each flag to displayButtons. Passing false therefore gives a row with
        /// empty strings that isButtonItem treats as a data row.
        /// </summary>
        public ResultsListSubitem(bool displayButtons)
        {
            if (displayButtons)
            {
                ShowPrintButton = displayButtons;
                ShowEditButton = displayButtons;
            }
            else
            {
                ShowPrintButton = displayButtons;
                ShowEditButton = displayButtons;
            }

            Position = "";
            Name = "";
            FinishTime = "";
        }

        /// <summary>
        /// True when either flag is set; the two constructors always set both flags to the same
        /// value.
        /// </summary>
        public bool isButtonItem()
        {
            return ShowPrintButton || ShowEditButton;
        }


    }
}
