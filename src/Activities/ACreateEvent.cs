/*
 * Lets the user create a new event from a name and start and end dates, then returns the created
 * event to whoever started this screen. OnCreate builds the toolbar, the first OnResume fills the
 * fields with defaults, and the toolbar's save item triggers CreateEvent. CreateEvent validates
 * both dates, runs SportidentCenter.Event.CreateEvent off the UI thread, and on success sets the
 * result and closes the activity. On failure it shows a toast and leaves the form open for another
 * try.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Entities.Center;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace MiniReader.Activities
{
    /// <summary>
    /// In SingleTask mode Android keeps at most one instance of this activity in its task, and a
    /// new launch reuses the existing instance.
    /// </summary>
    [Activity(LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Locked, Label = "@string/ace_title")]
    public class ACreateEvent : ActivityBaseClass
    {
        public const string TAG = nameof(ACreateEvent);

    
        EditText _et_eventName;
        EditText _et_eventStartDate;
        EditText _et_eventEndDate;
        Android.Support.Design.Widget.TextInputLayout _til_eventStartDate;
        Android.Support.Design.Widget.TextInputLayout _til_eventEndDate;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");
            // The theme is set before base.OnCreate and SetContentView so that the inflated layout
            // and toolbar pick it up.
            this.SetTheme(Resource.Style.AppTheme_NoActionBarRootUi);
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.a_create_event);
            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);

            SetSupportActionBar(toolbar);
            // Shows a back arrow in the toolbar. Its press arrives in OnOptionsItemSelected and is
            // handled by the default branch there.
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.baseline_arrow_back_24);

            // Keeps the soft keyboard hidden when the screen opens, so the form is visible before
            // the user taps a field.
            Window.SetSoftInputMode(SoftInput.StateAlwaysHidden);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Runs only on the first resume, so returning to this screen keeps the user's edits.
            if (_et_eventName == null)
                InitializeUi();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        #region Toolbar Menus

        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_toolbar_save, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Only the save item creates the event. Any other item, including the up arrow,
                // falls through to OnBackPressed and leaves without saving.
                case Resource.Id.action_save:
                    {
                        CreateEvent();
                    }
                    break;
                default:
                    {
                        OnBackPressed();
                    }
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        #endregion

        void InitializeUi()
        {
            _et_eventName = FindViewById<EditText>(Resource.Id.et_eventName);
            // The default name puts today's date, written as yyyy-MM-dd in invariant culture, into
            // the localized naec_default_event_name pattern.
            _et_eventName.Text = string.Format(Resources.GetString(Resource.String.naec_default_event_name), string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now));
            _til_eventStartDate = FindViewById<Android.Support.Design.Widget.TextInputLayout>(Resource.Id.til_eventStartDate);
            _et_eventStartDate = FindViewById<EditText>(Resource.Id.et_eventStartDate);
            // Both date fields start at today, so an unchanged form creates a one-day event.
            _et_eventStartDate.Text = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now);
            _til_eventEndDate = FindViewById<Android.Support.Design.Widget.TextInputLayout>(Resource.Id.til_eventEndDate);
            _et_eventEndDate = FindViewById<EditText>(Resource.Id.et_eventEndDate);
            _et_eventEndDate.Text = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", DateTime.Now);
        }

        async void CreateEvent()
        {
            // A date that fails to parse puts the error text on its TextInputLayout, focuses the
            // field and stops, so the end date is checked only after the start date is valid.
            if (!DateTime.TryParse(_et_eventStartDate.Text, out DateTime startDate))
            {
                _til_eventStartDate.Error = Resources.GetString(Resource.String.gnrl_date_error);
                _et_eventStartDate.RequestFocus();
                return;
            }
            if (!DateTime.TryParse(_et_eventEndDate.Text, out DateTime endDate))
            {
                _til_eventEndDate.Error = Resources.GetString(Resource.String.gnrl_date_error);
                _et_eventEndDate.RequestFocus();
                return;
            }
            // The call runs on a background thread; the result is handled back on the UI thread.
            string eventName = _et_eventName.Text;
            // The name is read into a local before Task.Run because Android views may only be
            // touched on the UI thread. The time zone is sent as the local TimeZoneInfo's string
            // form.
            EventGetResponseInfo info = await Task.Run(() => SportidentCenter.Event.CreateEvent(eventName,
                                                                                        startDate, 
                                                                                        endDate,
                                                                                        TimeZoneInfo.Local.ToString()));
            // A null response counts as failure: only the error toast is shown and the activity
            // stays open.
            if (info != null)
            {
                ShowToast(string.Format(Resources.GetString(Resource.String.naec_toast_createEvent_success), info.name));
                Intent intent = new Intent();
                // The id and name come back to the starting activity as the "EventId" and
                // "EventName" extras of a Result.Ok intent. Finish closes this screen.
                intent.PutExtra("EventId", info.id);
                intent.PutExtra("EventName", info.name);
                intent.SetFlags(ActivityFlags.SingleTop);
                SetResult(Result.Ok, intent);
                Finish();
            }
            else
            {
                ShowToast(Resources.GetString(Resource.String.naec_toast_createEvent_error));
            }
            
          
        }
    }
}
