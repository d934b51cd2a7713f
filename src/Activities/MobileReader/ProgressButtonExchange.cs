/*
 * Shares a progress value, an IsGreen flag and a text through static fields. Writers must call
 * NotifyInformationChanged themselves, since assigning a field raises no event.
 */
using System;

namespace MiniReader.Activities.MobileReader
{
    public static class ProgressButtonExchange
    {
        public static int Progress = 0;

        public static bool IsGreen = false;

        public static string Text = "";

        public static event EventHandler<EventArgs> InformationChanged;

        public static void NotifyInformationChanged()
        {
            InformationChanged?.Invoke(null, new EventArgs());
        }
    }
}
