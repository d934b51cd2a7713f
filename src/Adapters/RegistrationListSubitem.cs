/*
 * Child row of a registration: an info line from the string constructor, or a button row from the
 * bool constructor with true, which sets both button flags. The adapter checks isButtonItem to
 * choose between the two layouts.
 */
namespace MiniReader.Adapters
{
    public class RegistrationListSubitem
    {
        public string Info { get; private set; }
        public bool ShowEditButton { get; private set; }
        public bool ShowPrintButton { get; private set; }

        /// <summary>
        /// Both flags stay false here, so these rows always render as info lines.
        /// </summary>
        public RegistrationListSubitem(string info)
        {
            new RegistrationListSubitem(false);
            Info = info;
        }

        public RegistrationListSubitem(bool displayButtons)
        {
            if (displayButtons)
            {
                ShowEditButton = displayButtons;
                ShowPrintButton = displayButtons;
            }
            else
            {
                ShowEditButton = displayButtons;
                ShowPrintButton = displayButtons;
            }
            Info = "";
        }

        public bool isButtonItem()
        {
            return ShowEditButton || ShowPrintButton;
        }
    }
}
