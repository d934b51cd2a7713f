/*
 * Edits the current event's session settings: its name, its link to a center event and the
 * auto-upload switch. Each change is saved to EventDatabase as soon as it is made. Touching the
 * event spinner checks the network and sign-in, fetches events and opens a dropdown whose first
 * row is a not-connected hint. Picking a row either starts ACreateEvent, whose result comes back
 * through OnActivityResult, or links the session directly. LinkSessionWithEvent stores the link,
 * resets the upload status and refreshes the link text. The connection test runs its requests off
 * the UI thread and reports back on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Text;
using Android.Widget;

using MiniReader.Activities.MobileReader;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using MiniReader.Entities.Center;
using MiniReader.Entities.Event;
using MiniReader.Services;

namespace MiniReader.Activities.MobileReader
{
    public class FragmentSessionSetup : FragmentBaseClassAMobileReader
    {
        /// <summary>
        /// One selectable center event. EventId 0 with DateTime.MinValue is used for the create-new
        /// entry.
        /// </summary>
        private class DisplayEventListItem
        {
            public DateTime StartDate { get; set; }
            public string EventName { get; set; }
            public int EventId { get; set; }

            /// <summary>
            /// The date is formatted as yyyy-MM-dd in the invariant culture, so the label does not
            /// depend on the device locale. A MinValue date means no prefix, so the create-new
            /// entry shows only its text.
            /// </summary>
            public string Label
            {
                get
                {
                    if(StartDate != DateTime.MinValue)
                    {
                        return StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ": " + EventName;
                    }
                    return EventName;
                }
            }

            public DisplayEventListItem(DateTime startDate, string name, int id)
            {
                StartDate = startDate;
                EventName = name;
                EventId = id;
            }
        }

        #region Layout elements
        private EditText _et_sessionName;
        private Button _btn_checkSoapConnection;
        /// <summary>
        /// _displayEventList holds the events behind the dropdown rows. _eventList holds the row
        /// labels, with an extra hint row at index 0, so label i belongs to event i - 1.
        /// </summary>
        private List<DisplayEventListItem> _displayEventList;
        private List<string> _eventList;
        private ArrayAdapter _displayEventAdapter;
        private Spinner _sp_eventName;
        private Switch _sw_autoUploadPunchData;
        private TextView _tv_centerLink;
        #endregion /Layout elements

        #region Fields
        /// <summary>
        /// Request code passed to StartActivityForResult and checked again in OnActivityResult.
        /// </summary>
        private const int CREATE_EVENT_REQUEST_CODE = 0x51;
        #endregion /Fields

        #region AFragmentBaseClass implementations
        protected override int LayoutId { get { return Resource.Layout.Content_SessionSetup; } }

        protected override void InitialiseFragment(View fragment)
        {
            #region Input elements
            _et_sessionName = fragment.FindViewById<EditText>(Resource.Id.ET_SessionSetup_SessionName);
            // The text is filled in before the TextChanged handler is attached, so loading the
            // stored name does not write it back.
            _et_sessionName.Text = EventManager.EventRecord.Name;
            _et_sessionName.TextChanged -= _et_sessionName_TextChanged;
            _et_sessionName.TextChanged += _et_sessionName_TextChanged;

            _btn_checkSoapConnection = fragment.FindViewById<Button>(Resource.Id.buttonCheckSoapConnection);
            _btn_checkSoapConnection.Click -= _btn_checkSoapConnection_Click;
            _btn_checkSoapConnection.Click += _btn_checkSoapConnection_Click;

            SubscribeToDatabaseEventChanged();

            _sw_autoUploadPunchData = fragment.FindViewById<Switch>(Resource.Id.switchAutoUploadPunchData);
            // Same order as the name field: the stored value is applied before CheckedChange is
            // attached, so it is not saved again.
            _sw_autoUploadPunchData.Checked = EventManager.EventRecord.EventSettings.AutoUploadPunchData;
            _sw_autoUploadPunchData.CheckedChange -= _sw_autoUploadPunchData_CheckedChange;
            _sw_autoUploadPunchData.CheckedChange += _sw_autoUploadPunchData_CheckedChange;

            _sp_eventName = fragment.FindViewById<Spinner>(Resource.Id.spinnerDisplayEvent);
            _displayEventList = new List<DisplayEventListItem>();
            _eventList = new List<string>();
            // An empty stored label means no center event. The spinner then shows only the
            // not-connected hint, and the check button and auto-upload switch stay disabled until
            // LinkSessionWithEvent enables them.
            if(EventManager.EventRecord.EventSettings.CenterEventLabel == "")
            {
                _eventList.Add(Resources.GetString(Resource.String.FragmentSessionSetup_NotConnectedToEvent));
                _btn_checkSoapConnection.Enabled = false;
                _sw_autoUploadPunchData.Enabled = false;
            }
            else
            {
                _eventList.Add(EventManager.EventRecord.EventSettings.CenterEventLabel);
            }
            _displayEventAdapter = new MiniReader.Adapters.ArrayAdapterWithHintItem(Parent, Resource.Layout.DisplayEvent_SelectedItem, _eventList);
            _displayEventAdapter.SetDropDownViewResource(Resource.Layout.DisplayEvent_Option);
            _sp_eventName.Adapter = _displayEventAdapter;
            _sp_eventName.SetSelection(0);
            _sp_eventName.Touch -= _sp_displayEvent_Touch;
            _sp_eventName.Touch += _sp_displayEvent_Touch;
            // The handler ignores a selection of row 0, so the SetSelection(0) above links
            // nothing.
            _sp_eventName.ItemSelected -= _sp_displayEvent_ItemSelected;
            _sp_eventName.ItemSelected += _sp_displayEvent_ItemSelected;

            _tv_centerLink = fragment.FindViewById<TextView>(Resource.Id.tvLinkUrl);
            _tv_centerLink.Paint.UnderlineText = true;
            _tv_centerLink.Clickable = true;
            // Opens the monitor punches page for the linked center event, or the manage events
            // page when no link is set.
            _tv_centerLink.Click += (sender, e) => {
                if(EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
                {
                    // Open monitor punches page
                    var centerEventId = EventManager.EventRecord.EventSettings.CenterEventId;
                    ASportidentCenter.ShowMonitorPunches(Parent, centerEventId);
                }
                else
                {
                    // Open manage events page
                    ASportidentCenter.ShowManageEvents(Parent);
                }
            };
            #endregion /Input elements

            UpdateUiState();
        }

        /// <summary>
        /// Opens ACreateEvent. Its result comes back to OnActivityResult under
        /// CREATE_EVENT_REQUEST_CODE.
        /// </summary>
        private void StartCreateEventActivity()
        {
            Intent intent = new Intent();
            intent.SetClass(Parent.BaseContext, typeof(ACreateEvent));
            StartActivityForResult(intent, CREATE_EVENT_REQUEST_CODE);
        }

        /// <summary>
        /// Drops the event record subscription added by SubscribeToDatabaseEventChanged.
        /// </summary>
        protected override void DestroyFragment()
        {
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
        }

        #region Overriden methods
        /// <summary>
        /// Only an Ok result for the create-event request is used. The spinner is rebuilt with the
        /// new event's name as its only row, and the session is linked to the returned id, which is
        /// -1 when the extra is absent. Because the name sits at row 0, the ItemSelected handler
        /// ignores it and does not link a second time.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent resultIntent)
        {
            if (resultCode != (int)Result.Ok)
            {
                return;
            }

            if(requestCode == CREATE_EVENT_REQUEST_CODE)
            {
                var eventId = resultIntent.GetIntExtra("EventId", -1);
                var eventName = resultIntent.GetStringExtra("EventName");
                _eventList = new List<string>();
                _eventList.Add(eventName);
                _displayEventAdapter = new MiniReader.Adapters.ArrayAdapterWithHintItem(Parent, Resource.Layout.DisplayEvent_SelectedItem, _eventList);
                _displayEventAdapter.SetDropDownViewResource(Resource.Layout.DisplayEvent_Option);
                _sp_eventName.Adapter = _displayEventAdapter;
                _sp_eventName.SetSelection(0);

                // Setup link
                LinkSessionWithEvent(eventId, eventName);
            }
        }
        #endregion /Overriden methods
        #endregion /AFragmentBaseClass implementations

        #region Event handlers
        /// <summary>
        /// Saves on every text change, so each keystroke writes the event record.
        /// </summary>
        private void _et_sessionName_TextChanged(object sender, TextChangedEventArgs e)
        {
            SaveSessionName();
        }

        /// <summary>
        /// Reacts only when the finger lifts. Without a network it shows an info dialog, and
        /// without sign-in it shows the login dialog. If the session is already linked and holds
        /// card data, the user must confirm first, because linking resets the upload marks of all
        /// records.
        /// </summary>
        private void _sp_displayEvent_Touch(object sender, View.TouchEventArgs touchEventArgs)
        {
            switch (touchEventArgs.Event.Action)
            {
                case MotionEventActions.Up:
                    if (IsNetworkAvailable())
                    {
                        if(!SportidentCenter.CurrentUser.SignedIn)
                        {
                            // Login first
                            Parent?.ShowLoginDialog();
                            break;
                        }

                        // Check if session has card data already and needs confirmation to proceed
                        if(EventManager.EventRecord.EventSettings.IsLinkedWithCenter && EventDatabase.GetCardDataRecordsCount(EventManager.EventId) > 0)
                        {
                            Parent?.ShowYesNoDialog(Resources.GetString(Resource.String.FragmentSessionSetup_WarningSessionDataExists), Resources.GetString(Resource.String.FragmentSessionSetup_WarningSessionDataExists_Info),
                                () => {
                                    UpdateAndDisplayEventList();
                                }
                            );
                        }
                        else
                        {
                            UpdateAndDisplayEventList();
                        }
                    }
                    else
                    {
                        Parent?.ShowInfoDialog(Resources.GetString(Resource.String.FragmentSessionSetup_DataRecivingError_NonetError));
                    }
                    break;
            }
        }

        /// <summary>
        /// Row 0 is the not-connected hint, row 1 is the create-new entry, then there is one row
        /// for each event returned by GetEvents. Any exception, such as a failed request, ends with
        /// a toast.
        /// </summary>
        private void UpdateAndDisplayEventList()
        {
            try
            {
                var soapEvents = SportidentCenter.Event.GetEvents(0, 20);

                _displayEventList.Clear();
                _displayEventList.Add(new DisplayEventListItem(DateTime.MinValue, Resources.GetString(Resource.String.FragmentSessionSetup_CreatNewEvent), 0));
                foreach (var soapEvent in soapEvents)
                {
                    _displayEventList.Add(new DisplayEventListItem(soapEvent.startDate, soapEvent.name, soapEvent.id));
                }

                _eventList.Clear();
                _eventList.Add(Resources.GetString(Resource.String.FragmentSessionSetup_NotConnectedToEvent));
                var currentLinkEvent = _displayEventList.Find(x => x.EventId == EventManager.EventRecord.EventSettings.CenterEventId);
                // The extra GetEvent request is made only when the session is linked and none of
                // the returned events has the stored id. The current link can then still be
                // preselected.
                if(EventManager.EventRecord.EventSettings.IsLinkedWithCenter && currentLinkEvent == null)
                {
                    // Not in top events so lets add the current event at the end of the list
                    var centerEvent = SportidentCenter.Event.GetEvent(EventManager.EventRecord.EventSettings.CenterEventId);
                    _displayEventList.Add(new DisplayEventListItem(centerEvent.startDate, centerEvent.name, centerEvent.id));
                }

                // For example, server events start at row 2. If the linked id belongs to the third
                // returned event, that event becomes row 4 and selectionIndex becomes 4. Id 0 is
                // skipped, so the create-new entry is never preselected.
                int selectionIndex = -1;
                foreach (var displayEvent in _displayEventList)
                {
                    _eventList.Add(displayEvent.Label);
                    if (displayEvent.EventId != 0 && displayEvent.EventId == EventManager.EventRecord.EventSettings.CenterEventId)
                    {
                        selectionIndex = _eventList.Count - 1;
                    }
                }

                _displayEventAdapter = new MiniReader.Adapters.ArrayAdapterWithHintItem(Parent, Resource.Layout.DisplayEvent_SelectedItem, _eventList);
                _displayEventAdapter.SetDropDownViewResource(Resource.Layout.DisplayEvent_Option);
                _sp_eventName.Adapter = _displayEventAdapter;
                if (selectionIndex >= 0)
                {
                    _sp_eventName.SetSelection(selectionIndex);
                }

                // Open dropdown
                _sp_eventName.PerformClick();
            }
            catch (Exception)
            {
                Parent?.ShowToast(Resources.GetString(Resource.String.FragmentSessionSetup_DataRecivingError_Normal));
            }
        }

        /// <summary>
        /// The code uses SelectedItemId as the row position. Row 0, the hint, is ignored, and row n
        /// maps to _displayEventList[n - 1]. Row 1 with id 0 is the create-new entry. Any other row
        /// links only when its id differs from the stored one, so preselecting the current event
        /// does not relink and reset uploads.
        /// </summary>
        private void _sp_displayEvent_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (_sp_eventName.SelectedItemId < 1)
            {
                return;
            }

            var displayEvent = _displayEventList[(int)(_sp_eventName.SelectedItemId - 1)];
            if (_sp_eventName.SelectedItemId == 1 && displayEvent.EventId == 0)
            {
                // Create new event was selected
                StartCreateEventActivity();
            }
            else if (displayEvent.EventId != EventManager.EventRecord.EventSettings.CenterEventId)
            {
                LinkSessionWithEvent(displayEvent.EventId, displayEvent.Label);
            }
        }

        /// <summary>
        /// Saves the switch state with the EventSettings update type. This also runs when
        /// LinkSessionWithEvent checks the switch.
        /// </summary>
        private void _sw_autoUploadPunchData_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            SaveAutoUploadPunchData();
        }

        private void _btn_checkSoapConnection_Click(object sender, EventArgs e)
        {
            TestSoapConnection();
        }
        #endregion /Event handlers

        #region EventDatabase event handlers
        /// <summary>
        /// Removing before adding keeps a single subscription if the fragment is initialised again.
        /// </summary>
        private void SubscribeToDatabaseEventChanged()
        {
            EventDatabase.DatabaseEventRecordChanged -= EventDatabase_DatabaseEventRecordChanged;
            EventDatabase.DatabaseEventRecordChanged += EventDatabase_DatabaseEventRecordChanged;
        }

        /// <summary>
        /// Only these update types refresh the title. EventSettings updates, as sent by the switch
        /// and by linking, leave it unchanged. The title is set on the UI thread and only while a
        /// parent exists.
        /// </summary>
        private void EventDatabase_DatabaseEventRecordChanged(object sender, EventDatabase.EventRecordChangedEventArgs e)
        {
            if(e.UpdateType == EventDatabase.EventRecordUpdateType.FullRecord
                || e.UpdateType == EventDatabase.EventRecordUpdateType.BaseData
                || e.UpdateType == EventDatabase.EventRecordUpdateType.Statistics
                || e.UpdateType == EventDatabase.EventRecordUpdateType.ClassCourseData
                || e.UpdateType == EventDatabase.EventRecordUpdateType.RaceData
            )
            {
                TryToRunOnUiThread(() =>
                {
                    if (Parent != null) Parent.Title = EventManager.EventRecord.Name;
                });
            }
        }

        private void SaveSessionName()
        {
            EventManager.EventRecord.Name = _et_sessionName.Text;
            // Uses BaseData, one of the types the handler above reacts to, so a rename can reach
            // the parent title through the database event.
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.BaseData);
        }
        #endregion /EventDatabase event handlers

        #region Save / Update layout
        /// <summary>
        /// Returns false when there is no parent, no connectivity manager or no active connected
        /// network.
        /// </summary>
        private bool IsNetworkAvailable()
        {
            var connectivityManager = (ConnectivityManager)Parent?.GetSystemService(Context.ConnectivityService);
            var activeConnection = connectivityManager?.ActiveNetworkInfo;
            return (activeConnection != null) && activeConnection.IsConnected;
        }

        private void SaveAutoUploadPunchData()
        {
            EventManager.EventRecord.EventSettings.AutoUploadPunchData = _sw_autoUploadPunchData.Checked;
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);
        }
        #endregion /Save / Update layout

        #region SoapInteractor
        private void TestSoapConnection()
        {
            // The connection test sends two requests, each with a 5000 ms timeout, so the worker
            // thread can wait up to about ten seconds.
            SoapInteractor.SoapProperties soapProperties = new SoapInteractor.SoapProperties()
            {
                ApiKey = AppManager.Settings.SportidentCenterSoapApiKey,
                EventId = EventManager.EventRecord.EventSettings.CenterEventId.ToString(),
            };
            // The settings are read on the UI thread before Task.Run. The worker only runs the two
            // requests.
            var soapInteractor = new SoapInteractor();
            Task.Run(() =>
            {
                var getEventResponse = soapInteractor.GetEventName(soapProperties, SoapInteractor.DEFAULT_TIMEOUT_MS);
                var getStampsResponse = soapInteractor.GetStampsCountInEvent(soapProperties, SoapInteractor.DEFAULT_TIMEOUT_MS);

                TryToRunOnUiThread(() =>
                {
                    // Checked because the fragment may have been removed during the wait, when its
                    // resources and parent can no longer be used.
                    if (!IsAdded) return;

                    // Each response becomes either its formatted success text or its error
                    // message.
                    string eventResponseMsg = getEventResponse.HasSoapResult ? string.Format(Resources.GetString(Resource.String.FragmentSessionSetup_EventNameTestOK), getEventResponse.SoapResult) : getEventResponse.SoapOrNormalErrorMessage;
                    string stampResponseMsg = getStampsResponse.HasSoapResult ? string.Format(Resources.GetString(Resource.String.FragmentSessionSetup_StampsCountTestOK), getStampsResponse.SoapResult) : getStampsResponse.SoapOrNormalErrorMessage;

                    // Identical texts, such as the same error twice, are shown only once.
                    // Otherwise the two are separated by a blank line.
                    Parent?.ShowInfoDialog(eventResponseMsg == stampResponseMsg ? eventResponseMsg : eventResponseMsg + "\n\n" + stampResponseMsg);
                });
            });
        }

        /// <summary>
        /// Enables the controls that are disabled for an unlinked session. On the first link with
        /// auto-upload off, the user is asked to turn it on. A yes checks the switch on the UI
        /// thread, and its CheckedChange handler saves the setting. The dialog does not block, so
        /// the link settings below are saved straight away.
        /// </summary>
        private void LinkSessionWithEvent(int eventId, string eventLabel)
        {
            _btn_checkSoapConnection.Enabled = true;
            _sw_autoUploadPunchData.Enabled = true;

            if (!EventManager.EventRecord.EventSettings.IsLinkedWithCenter && !EventManager.EventRecord.EventSettings.AutoUploadPunchData)
            {
                // This was the first linked event for this session
                // Set autoUpload / monitor stamps and present info to user on ui thread
                Parent?.ShowYesNoDialog(Resources.GetString(Resource.String.FragmentSessionSetup_AutoPublishSetting_NotSetInfoTitle), Resources.GetString(Resource.String.FragmentSessionSetup_AutoPublishSetting_NotSetInfoContent),
                    () =>
                    {
                        TryToRunOnUiThread(() =>
                        {
                            _sw_autoUploadPunchData.Checked = true;
                        });
                    }
                );
            }
            // The label, the id and the staging flag are stored together and saved with the
            // EventSettings update type.
            EventManager.EventRecord.EventSettings.CenterEventLabel = eventLabel;
            EventManager.EventRecord.EventSettings.CenterEventId = eventId;
            EventManager.EventRecord.EventSettings.UseStagingEnvironment = AppManager.Settings.UseStagingEnvironment;
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.EventSettings);

            // Setting a different status raises UploadStatusChanged. Every record of this event
            // then loses its upload-successful mark, so earlier uploads are not counted for the
            // new link.
            CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.NotAllUploaded;
            EventDatabase.ResetUploadSuccessfulStatusForAllCardDataRecords(EventManager.EventId);

            UpdateUiState();
        }

        /// <summary>
        /// The link text shows the monitor punches URL when linked, or the front-end base URL
        /// otherwise. An exception while getting the URL is logged, and the text is left unchanged.
        /// </summary>
        private void UpdateUiState()
        {
            try
            {
                if(EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
                {
                    _tv_centerLink.Text = SportidentCenter.GetMonitorPunchesUrl();
                }
                else
                {
                    _tv_centerLink.Text = SportidentCenter.GetFrontendBaseUrl();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, "UpdateUiState", ex);
            }
        }
        #endregion /SoapInteractor
    }
}
