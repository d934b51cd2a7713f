/*
 * Builds and shows an alert dialog for choosing a day and a time of day to the second. Show
 * inflates the layout, shows the selected day as text with previous and next arrows, and sets up
 * three number pickers for hour, minute and second. Every click and picker handler writes straight
 * back into SelectedDateTime, so the property always holds the current choice while the dialog is
 * open. Callers set SelectedDateTime and the optional bounds before calling Show, and read
 * SelectedDateTime afterwards.
 */
using Android.Views;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Helpers;
using System;

namespace MiniReader.Dialogs;

internal class DateTimePickerDialogBuilder : Android.App.AlertDialog.Builder
{
    /// <summary>
    /// Pads picker values to two digits, so 7 is shown as "07".
    /// </summary>
    private class TwoDigitFormatter : Java.Lang.Object, NumberPicker.IFormatter
    {
        public string Format(int value) =>
            string.Format("{0:D2}", value);
    }

    /// <summary>
    /// The builder gets the activity wrapped in the AppCompat dialog theme, while the bare activity
    /// is kept for inflating the layout in Show.
    /// </summary>
    public DateTimePickerDialogBuilder(Android.App.Activity activity) : base(
        new Android.Views.ContextThemeWrapper(activity, Resource.Style.Theme_AppCompat_Dialog))
    {
        _activity = activity;
    }

    Android.App.Activity _activity;

    public DateTime SelectedDateTime
    { get; set; }

    /// <summary>
    /// Left at these extreme defaults, the day-step handlers treat the bound as absent.
    /// </summary>
    public DateTime MinDateValue { get; set; } = DateTime.MinValue;
    public DateTime MaxDateValue { get; set; } = DateTime.MaxValue;

    public override Android.App.AlertDialog Show()
    {
        var view = _activity.LayoutInflater.Inflate(Resource.Layout.datetimepicker, null);

        var hourPick = view.FindViewById<NumberPicker>(Resource.Id.hourPick);
        var minPick = view.FindViewById<NumberPicker>(Resource.Id.minPick);
        var secPick = view.FindViewById<NumberPicker>(Resource.Id.secPick);
        var date = view.FindViewById<TextView>(Resource.Id.date);
        var prevDay = view.FindViewById<ImageView>(Resource.Id.prevDay);
        var nextDay = view.FindViewById<ImageView>(Resource.Id.nextDay);

        date.Text = GetDateString(SelectedDateTime);

        prevDay.Click += (a, b) =>
        {
            // A step back is allowed only if the day before is strictly later than MinDateValue,
            // so a selection exactly one day after the minimum cannot move back.
            if (MinDateValue == DateTime.MinValue || SelectedDateTime.AddDays(-1) > MinDateValue)
            {
                SelectedDateTime = SelectedDateTime.AddDays(-1);
                date.Text = GetDateString(SelectedDateTime);
            }
        };

        nextDay.Click += (a, b) =>
        {
            // This test uses the current selection, not the day after, against MaxDateValue.
            if (MaxDateValue == DateTime.MaxValue || SelectedDateTime < MaxDateValue)
            {
                SelectedDateTime = SelectedDateTime.AddDays(+1);
                date.Text = GetDateString(SelectedDateTime);
            }
        };

        hourPick.SetFormatter(new TwoDigitFormatter());
        hourPick.MaxValue = 23;
        hourPick.MinValue = 0;
        hourPick.Value = SelectedDateTime.Hour;
        hourPick.ValueChanged += (s, e) =>
        {
            // Replaces only the hour by subtracting the current hour and adding the new one; e.g.
            // 14:30 with NewVal 9 goes to 00:30 and then 09:30. The day cannot change because both
            // values stay within 0–23.
            var newDate = SelectedDateTime;
            newDate = newDate.AddHours(-SelectedDateTime.Hour);
            SelectedDateTime = newDate.AddHours(e.NewVal);
        };

        minPick.SetFormatter(new TwoDigitFormatter());
        minPick.MaxValue = 59;
        minPick.MinValue = 0;
        minPick.Value = SelectedDateTime.Minute;
        minPick.ValueChanged += (s, e) =>
        {
            var newDate = SelectedDateTime;
            newDate = newDate.AddMinutes(-SelectedDateTime.Minute);
            SelectedDateTime = newDate.AddMinutes(e.NewVal);
        };

        secPick.SetFormatter(new TwoDigitFormatter());
        secPick.MaxValue = 59;
        secPick.MinValue = 0;
        secPick.Value = SelectedDateTime.Second;
        secPick.ValueChanged += (s, e) =>
        {
            var newDate = SelectedDateTime;
            newDate = newDate.AddSeconds(-SelectedDateTime.Second);
            SelectedDateTime = newDate.AddSeconds(e.NewVal);
        };

        // The view must be set before base.Show creates the dialog.
        SetView(view);

        return base.Show();
    }

    /// <summary>
    /// Gives the abbreviated day name in the app language, then year-month-day with zero-padded
    /// month and day; e.g. month 3 and day 7 end in "-03-07".
    /// </summary>
    private string GetDateString(DateTime dateTime)
    {
        var dayname = TimeHelper.GetAbbreviatedDayName(dateTime, AppManager.LanguageCode);
        var date = string.Format(
            "{0}-{1}-{2}",
            dateTime.Year,
            string.Format("{0:D2}", dateTime.Month),
            string.Format("{0:D2}", dateTime.Day));

        return dayname + ", " + date;
    }
}
