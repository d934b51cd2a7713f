/*
 * Shows each result list as a group in an expandable list and keeps it current from the event
 * manager's result-list and printing events. A floating menu offers printing, online results,
 * sharing, a QR code and an admin page. OnCreateViewParent wires the views and the adapter and
 * subscribes to the static events, and OnDestroyParent unsubscribes them. A full rebuild happens
 * when the page is selected, through DisplayAllResults. Single changes arrive through
 * Results_ResultListChanged. _lastDrawnResultTimestamp keeps a rebuild from repeating a snapshot
 * that was already drawn. An unassigned-class list is shown only while it has entries, and it is
 * never printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using Clans.Fab;
using MiniReader.Activities.Event;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using static MiniReader.Application.Event.EventManager;
using static MiniReader.Application.Event.EventManager.Results;
using MiniReader.Entities.Event;

namespace MiniReader.Activities
{
    public class FragmentResults : FragmentBaseClass<AEventDisplay>
    {
        private readonly String TAG = "FragmentResults";

        protected override int Layout { get; } = Resource.Layout.FragmentResults;

        private FloatingActionMenu _fab_menu;
        private FloatingActionButton _fab_printAll;
        private FloatingActionButton _fab_onlineResults;
        private FloatingActionButton _fab_share;
        private FloatingActionButton _fab_qrCode;
        private FloatingActionButton _fab_export;
        private TextView _tvTitle;
        private TextView _tvSubTitle;
        private LinearLayout _llInfoBox;
        private Button _bt_listMissingCompetitors;
        private ExpandableListView _list;
        private ExpandableResultsAdapter _listAdapter;
        /// <summary>
        /// Timestamp of the Results snapshot or change event last applied to the list.
        /// DisplayAllResults rebuilds only when Results.Timestamp is greater than this.
        /// OnPauseParent resets it to zero to force a redraw on the next selection.
        /// </summary>
        private long _lastDrawnResultTimestamp = 0;
        /// <summary>
        /// Last printing state received. It is stored even while the fragment is detached, so
        /// EnableFabMenu can apply it when the page is shown again.
        /// </summary>
        private PrintingChangedEventArgs.ChangeType _printingType = PrintingChangedEventArgs.ChangeType.NotPrinting;

        protected override void OnCreateViewParent(View fragment)
        {
            Logger.Debug(TAG, "OnCreateViewParent", "Begin");
            _tvTitle = fragment.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvTitle.Text = GetString(Resource.String.ResultsTitle);
            _tvSubTitle = fragment.FindViewById<TextView>(Resource.Id.tvSubtitle);

            _fab_menu = fragment.FindViewById<FloatingActionMenu>(Resource.Id.fab_menu);
            _fab_menu.IconAnimated = false;
            _fab_printAll = fragment.FindViewById<FloatingActionButton>(Resource.Id.fab_printAll);
            _fab_onlineResults = fragment.FindViewById<FloatingActionButton>(Resource.Id.fab_showOnlineResults);
            _fab_share = fragment.FindViewById<FloatingActionButton>(Resource.Id.fab_share);
            _fab_qrCode = fragment.FindViewById<FloatingActionButton>(Resource.Id.fab_qr_code);
            _fab_export = fragment.FindViewById<FloatingActionButton>(Resource.Id.fab_export);
            _fab_printAll.Click += _fab_printAll_Click;
            _fab_onlineResults.Click += _fab_onlineResults_Click;
            _fab_share.Click += _fab_share_Click;
            _fab_qrCode.Click += _fab_qrCode_Click;
            _fab_export.Click += _fab_export_Click;

            _llInfoBox = fragment.FindViewById<LinearLayout>(Resource.Id.llInfoBox);
            // The cast assumes the info box sits directly in a RelativeLayout. The margin value is
            // in pixels, as LayoutParams margins are.
            var layoutParams = (RelativeLayout.LayoutParams)_llInfoBox.LayoutParameters;
            layoutParams.RightMargin = 30;

            _list = fragment.FindViewById<ExpandableListView>(Resource.Id.lv_results);

            // The adapter starts empty. Groups are filled in by DisplayAllResults once the page is
            // selected and visible.
            var headerList = new List<ResultsListItem>();

            _listAdapter = new ExpandableResultsAdapter(Activity.LayoutInflater, headerList);
            _list.SetAdapter(_listAdapter);
            // Removing each handler before adding it means a repeated view creation leaves one
            // subscription per handler on this instance.
            _listAdapter.PrintButtonClick -= _listAdapter_PrintButtonClick;
            _listAdapter.PrintButtonClick += _listAdapter_PrintButtonClick;
            _listAdapter.EditCourseDataButtonClick -= _listAdapter_EditCourseDataButtonClick;
            _listAdapter.EditCourseDataButtonClick += _listAdapter_EditCourseDataButtonClick;

            LoadSubtitleText();

            // These are static events on the event manager, so they hold a reference to this
            // fragment until OnDestroyParent removes the handlers.
            EventManager.Results.ResultListChanged -= Results_ResultListChanged;
            EventManager.Results.ResultListChanged += Results_ResultListChanged;
            EventManager.PrintingStateChanged -= Printer_PrintingStateChanged;
            EventManager.PrintingStateChanged += Printer_PrintingStateChanged;

            //footer
            View footerView = Parent.LayoutInflater.Inflate(Resource.Layout.PartialExpListFooter, null);
            // The footer is added after the adapter is set. Its button opens the dialog that lists
            // competitors without results.
            _list.AddFooterView(footerView);
            _bt_listMissingCompetitors = footerView.FindViewById<Button>(Resource.Id.bt_listMissingCompetitors);
            _bt_listMissingCompetitors.Click += _bt_listMissingCompetitors_Click;
        }

        /// <summary>
        /// The state is cached before the IsAdded check, so a change made while detached is not
        /// lost. Printing disables both the FAB print-all button and every per-group print button,
        /// and NotPrinting re-enables them. Any other change type is ignored.
        /// </summary>
        private void Printer_PrintingStateChanged(object sender, PrintingChangedEventArgs e)
        {
            _printingType = e.Type;
            if (!IsAdded)
            {
                return;
            }

            switch (e.Type)
            {
                case PrintingChangedEventArgs.ChangeType.Printing:
                    SetPrintButtonFabEnabled(false);
                    SetPrintButtonsListEnabled(false);
                    break;
                case PrintingChangedEventArgs.ChangeType.NotPrinting:
                    SetPrintButtonFabEnabled(true);
                    SetPrintButtonsListEnabled(true);
                    break;
            }
        }

        /// <summary>
        /// Leaves when detached, then marshals the work to the UI thread, because the adapter and
        /// views may only be touched there. An Updated event re-adds or replaces the group. An
        /// unassigned list that has become empty is removed instead.
        /// </summary>
        private void Results_ResultListChanged(object sender, ResultListChangedEventArgs e)
        {
            if (!IsAdded)
            {
                return;
            }

            TryToRunOnUiThread(() =>
            {
                switch (e.Type)
                {
                    case ResultListChangedEventArgs.ChangeType.Inserted:
                        AddResultList(e.ResultList);
                        break;
                    case ResultListChangedEventArgs.ChangeType.Updated:
                        var item = CreateResultsHeader(e.ResultList, e.ResultList.ClassId);
                        if (e.ResultList.ClassId == Class.UNASSIGNED_CLASS_ID)
                        {
                            if (!item.IsEmpty)
                            {
                                _listAdapter.AddOrUpdate(e.ResultList.ClassId, item, false);
                            }
                            else
                            {
                                // Any exception from Remove is ignored. This covers removing a
                                // group the adapter may not hold, such as an unassigned list that
                                // was skipped while it was empty.
                                try
                                {
                                    _listAdapter.Remove(e.ResultList.ClassId);
                                }
                                catch
                                {
                                    //ignored
                                }
                            }
                        }
                        else
                        {
                            _listAdapter.AddOrUpdate(e.ResultList.ClassId, item, false);
                        }
                        break;
                    case ResultListChangedEventArgs.ChangeType.Removed:
                        try
                        {
                            _listAdapter.Remove(e.ResultList.ClassId);
                        }
                        catch
                        {
                            //ignored
                        }
                        break;
                }

                // Records the event's timestamp so DisplayAllResults will not rebuild from a
                // snapshot that is not newer than this change; a page off screen has not had its
                // full draw yet, so it leaves the increments to the one it gets when shown.
                if (UserVisibleHint)
                {
                    _lastDrawnResultTimestamp = e.Timestamp;
                }
                // The subtitle shows the overall finisher and competitor totals, so it is
                // refreshed after every change, visible or not.
                LoadSubtitleText();
            });
        }

        /// <summary>
        /// Adds one group at the end of the adapter. The unassigned list is added only when its
        /// header has items. A real class is always added, even with no entries, because it still
        /// carries its extra trailing row.
        /// </summary>
        private void AddResultList(ResultList resultList)
        {
            var item = CreateResultsHeader(resultList, resultList.ClassId);
            if (resultList.ClassId == Class.UNASSIGNED_CLASS_ID)
            {
                if (!item.IsEmpty)
                {
                    _listAdapter.Add(item, false);
                }
            }
            else
            {
                _listAdapter.Add(item, false);
            }
        }

        private void LoadSubtitleText()
        {
            // Change events can call this before OnCreateViewParent has found the subtitle view,
            // hence the null check.
            if(_tvSubTitle != null)
                _tvSubTitle.Text = EventManager.Activities.GetFinishersAndCompetitorsString(Results.FinishersCount, Results.CompetitorsCount);
        }

        /// <summary>
        /// Rebuilds every group from Results.ResultLists. For example, with 120 last drawn, a
        /// snapshot at 120 returns early and one at 125 redraws.
        /// </summary>
        private void DisplayAllResults()
        {
            if (!IsAdded)
            {
                Logger.Warn(TAG, nameof(DisplayAllResults),
                    "Fragment not added.");
                return;
            }

            // Equal timestamps count as already drawn.
            if (_lastDrawnResultTimestamp >= Results.Timestamp)
            {
                return;
            }

            TryToRunOnUiThread(() =>
            {
                DateTime measureStart = DateTime.Now;

                // The adapter is cleared and refilled in the enumeration order of the ResultLists
                // values.
                _listAdapter.RemoveAll();
                foreach (var resultList in Results.ResultLists.Values)
                {
                    AddResultList(resultList);
                }

                TimeSpan result = DateTime.Now - measureStart;
                Logger.Info(TAG, "DisplayAllResults", "Performance measurement completed.", new Dictionary<string, string>()
                {
                    { "TotalMilliseconds", Math.Round(result.TotalMilliseconds).ToString() },
                });
            });
            // This is set as soon as the rebuild is queued, not after it runs. A second call made
            // before the queued work executes therefore returns early instead of queuing another
            // rebuild.
            _lastDrawnResultTimestamp = Results.Timestamp;
        }

        /// <summary>
        /// Builds one group. Its title is the class name, its sub-header the course length and
        /// climb, and its header "finishers / competitors", such as "12 / 15". The resultListId
        /// argument becomes the group id, and callers pass the ClassId.
        /// </summary>
        private ResultsListItem CreateResultsHeader(ResultList resultList, Guid resultListId)
        {
            List<ResultsListSubitem> subitems = new List<ResultsListSubitem>();
            String subHeader = EventManager.Activities.GetLengthAndClimbString(resultList.CourseLengthMeters, resultList.CourseClimbMeters);
            String header = resultList.FinishersCount + " / " + resultList.CompetitorsCount;
            String title = resultList.ClassName;

            foreach (ResultListItem resultListItem in resultList.ResultListItems)
            {
                if (resultListItem.EntryRecord.ResultStatus == ResultStatus.OK)
                {
                    // OK entries show their rank with a dot, such as "3.". A rank below 1, such as
                    // 0, is shown as blank.
                    String position =  resultListItem.Position + ".";
                    if (resultListItem.Position < 1)
                    {
                        position = string.Empty;
                    }
                    subitems.Add(new ResultsListSubitem(position, resultListItem.EntryRecord.FullName, Results.GetResultString(resultListItem.EntryRecord)));
                }
                else
                {
                    // Entries whose status is not OK get no position text, only the name and the
                    // result string.
                    subitems.Add(new ResultsListSubitem("", resultListItem.EntryRecord.FullName, Results.GetResultString(resultListItem.EntryRecord)));
                }
            }

            if (resultList.ClassId != Class.UNASSIGNED_CLASS_ID)
            {
                // Real classes get one extra subitem from the bool constructor, placed after all
                // the entries. The unassigned list gets none, and its title is replaced by the
                // localized long name.
                subitems.Add(new ResultsListSubitem(true));
            }
            else
            {
                title = Resources.GetString(Resource.String.UnassignedClassLongName);
            }

            var item = new ResultsListItem(title, subHeader, header, resultListId, subitems);

            return item;
        }

        protected override void OnCreateParent(Bundle savedInstanceStat)
        {
        }

        protected override void OnResumeParent()
        {
            // OnSelected checks visibility itself, so resuming an off-screen page does no drawing.
            OnSelected();
        }

        protected override void OnPauseParent()
        {
            // Zeroing the marker makes the next DisplayAllResults rebuild whenever
            // Results.Timestamp is above zero.
            _lastDrawnResultTimestamp = 0;
        }

        /// <summary>
        /// Called from outside the fragment. It only forwards to OnUnselected.
        /// </summary>
        public void ActivityOnPause()
        {
            OnUnselected();
        }

        protected override void OnStopParent()
        {
        }

        protected override void OnDestroyParent()
        {
            // Detaches from the static events so the event manager stops calling into this
            // fragment once it is destroyed.
            EventManager.Results.ResultListChanged -= Results_ResultListChanged;
            EventManager.PrintingStateChanged -= Printer_PrintingStateChanged;
        }

        /// <summary>
        /// Setting the hint also runs OnSelected when the page becomes visible, or OnUnselected
        /// when it is hidden. The getter just returns the base value.
        /// </summary>
        public override bool UserVisibleHint
        {
            get
            {
                return base.UserVisibleHint;
            }
            set
            {
                base.UserVisibleHint = value;
                if (UserVisibleHint == true)
                {
                    OnSelected();
                }
                else
                {
                    OnUnselected();
                }
            }
        }

        public void OnSelected()
        {
            // Both conditions are required: a page that is added but off screen is not drawn.
            if (!IsAdded || !UserVisibleHint)
            {
                return;
            }
 
            // The redraw comes first, then the FAB states are reapplied from the cached printing
            // state and the event settings.
            DisplayAllResults();
            EnableFabMenu();
        }

        internal void OnUnselected()
        {
        }

        private void _bt_listMissingCompetitors_Click(object sender, EventArgs e)
        {
            ShowMissingCompetitorsDialog();
        }

        /// <summary>
        /// Shows the missing-results text in a scrollable TextView inside a cancelable dialog. The
        /// Ok button has an empty handler, so it only closes the dialog. The builder is disposed
        /// when the using block ends, after Show.
        /// </summary>
        public void ShowMissingCompetitorsDialog()
        {
            using (var builder = new AlertDialog.Builder(Parent))
            {
                builder.SetPositiveButton(Resource.String.Ok, (s, e) => { });
                AlertDialog alertDialog = builder.Create();
                View view = LayoutInflater.Inflate(Resource.Layout.ListCompetitorsMissingResults, null);

                TextView tv = view.FindViewById<TextView>(Resource.Id.tv_missingResults);
                tv.MovementMethod = new ScrollingMovementMethod();
                tv.TextFormatted = GenerateMissingCompetitorsList();

                Button btSearchLocally = view.FindViewById<Button>(Resource.Id.bt_searchLocally);

                alertDialog.SetCancelable(true);
                alertDialog.SetView(view);
                alertDialog.Show();
            }
        }

        /// <summary>
        /// Lists, per result list, the entries that have no result data. Each such list gets a bold
        /// line "ClassName / plural count text", then its names separated by commas, then a blank
        /// line.
        /// </summary>
        private ISpanned GenerateMissingCompetitorsList()
        {
            int overallCount = 0;
            SpannableStringBuilder builder = new SpannableStringBuilder();
            foreach (ResultList resultList in Results.ResultLists.Values)
            {
                // filteredList is a deferred query, so each Count() call below enumerates the
                // entries again.
                var filteredList = resultList.ResultListItems.Where(item => !item.EntryRecord.ResultData.HasResultData);
                if (filteredList.Count() > 0)
                {
                    overallCount += filteredList.Count();
                    builder.Append(resultList.ClassName + " / " + string.Format(AppManager.BaseContext.Resources.GetQuantityString(Resource.Plurals.ClassWithMissingResults, filteredList.Count(), filteredList.Count()), Array.Empty<object>()), new StyleSpan(TypefaceStyle.Bold), SpanTypes.ExclusiveExclusive);
                    builder.Append("\n");
                    int count = 0;
                    foreach (var item in filteredList)
                    {
                        // The last name is written without a trailing comma. Past ten names the
                        // list is cut with "...". With 11 missing, all 11 names appear. With 12
                        // missing, the first ten appear, each followed by ", ", and then "...".
                        if (count == filteredList.Count() - 1)
                        {
                            builder.Append(item.EntryRecord.FullName);
                            break;
                        }
                        if (count > 9)
                        {
                            builder.Append("...");
                            break;
                        }
                        builder.Append(item.EntryRecord.FullName + ", ");
                        count++;
                    }
                    builder.Append("\n");
                    builder.Append("\n");
                }
            }

            // When no list has missing entries, a single message in normal style is shown instead.
            if (overallCount == 0)
            {
                builder.Append(AppManager.BaseContext.GetString(Resource.String.NoCompetitorMissingResults), new StyleSpan(TypefaceStyle.Normal), SpanTypes.ExclusiveExclusive);
                builder.Append("\n");
                builder.Append("\n");
            }

            return builder;
        }

        /// <summary>
        /// Reapplies the cached printing state to the print-all FAB. The four online buttons are
        /// enabled only when the event is linked with the center and its results are published.
        /// Otherwise they are disabled.
        /// </summary>
        private void EnableFabMenu()
        {
            if (!IsAdded)
            {
                return;
            }

            switch (_printingType)
            {
                case PrintingChangedEventArgs.ChangeType.Printing:
                    SetPrintButtonFabEnabled(false);
                    break;
                case PrintingChangedEventArgs.ChangeType.NotPrinting:
                    SetPrintButtonFabEnabled(true);
                    break;
            }

            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter && EventManager.EventRecord.EventSettings.HasPublishedResults)
            {
                SetResultButtonsEnabled(true);
            }
            else
            {
                SetResultButtonsEnabled(false);
            }
        }

        /// <summary>
        /// Returns true only when it actually closed an open menu. Otherwise it does nothing and
        /// returns false.
        /// </summary>
        public bool CloseFabMenu()
        {
            if (_fab_menu != null && _fab_menu.IsOpened)
            {
                _fab_menu.Close(true);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Takes a touch point in the window coordinates that GetGlobalVisibleRect also uses. If
        /// the point falls on any disabled button, the open menu stays open and false is returned.
        /// Any other touch while the menu is open closes it and returns true.
        /// </summary>
        public bool CloseFabMenu(int x, int y)
        {
            if (_fab_menu != null && _fab_menu.IsOpened)
            {
                if (!_fab_share.Enabled)
                {
                    Rect rect = new Rect();
                    _fab_share.GetGlobalVisibleRect(rect);
                    if (rect.Contains(x, y))
                    {
                        return false;
                    }
                }

                if (!_fab_onlineResults.Enabled)
                {
                    Rect rect = new Rect();
                    _fab_onlineResults.GetGlobalVisibleRect(rect);
                    if (rect.Contains(x, y))
                    {
                        return false;
                    }
                }

                if (!_fab_export.Enabled)
                {
                    Rect rect = new Rect();
                    _fab_export.GetGlobalVisibleRect(rect);
                    if (rect.Contains(x, y))
                    {
                        return false;
                    }
                }

                if (!_fab_qrCode.Enabled)
                {
                    Rect rect = new Rect();
                    _fab_qrCode.GetGlobalVisibleRect(rect);
                    if (rect.Contains(x, y))
                    {
                        return false;
                    }
                }

                if (!_fab_printAll.Enabled)
                {
                    Rect rect = new Rect();
                    _fab_printAll.GetGlobalVisibleRect(rect);
                    if (rect.Contains(x, y))
                    {
                        return false;
                    }
                }

                _fab_menu.Close(true);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void _fab_printAll_Click(object sender, EventArgs e)
        {
            PrintAllResults();
        }

        private void _fab_onlineResults_Click(object sender, EventArgs e)
        {
            OpenWebResults();
        }

        private void _fab_share_Click(object sender, EventArgs e)
        {
            OpenShareChooser();
        }

        private void _fab_qrCode_Click(object sender, EventArgs e)
        {
            OpenActivityShare();
        }

        private void _fab_export_Click(object sender, EventArgs e)
        {
            OpenAdminFrontend();
        }

        /// <summary>
        /// The same flag applies to all four online actions, since they share one condition in
        /// EnableFabMenu.
        /// </summary>
        private void SetResultButtonsEnabled(bool enabled)
        {
            _fab_onlineResults.Enabled = enabled;
            _fab_share.Enabled = enabled;
            _fab_qrCode.Enabled = enabled;
            _fab_export.Enabled = enabled;
        }

        /// <summary>
        /// Forwards to the adapter on the UI thread, because the printing event may arrive on
        /// another thread.
        /// </summary>
        private void SetPrintButtonsListEnabled(bool enabled)
        {
            TryToRunOnUiThread(() =>
            {
                _listAdapter.EnablePrintButtons(enabled);
            });
        }

        /// <summary>
        /// Enabling only takes effect if at least one real class exists. When the only list is the
        /// unassigned one, the button stays disabled.
        /// </summary>
        private void SetPrintButtonFabEnabled(bool enabled)
        {
            TryToRunOnUiThread(() =>
            {
                if (enabled)
                {
                    bool realClassExists = false;

                    foreach (ResultList resultList in Results.ResultLists.Values)
                    {
                        if (resultList.ClassId != Class.UNASSIGNED_CLASS_ID)
                        {
                            realClassExists = true;
                        }
                    }

                    _fab_printAll.Enabled = realClassExists;
                }
                else
                {
                    _fab_printAll.Enabled = false;
                }
            });
        }

        /// <summary>
        /// The id comes from the adapter group. If that list has since left Results, the click does
        /// nothing.
        /// </summary>
        private void _listAdapter_PrintButtonClick(object sender, Guid id)
        {
            if (!Results.ResultLists.TryGetValue(id, out ResultList resultList))
            {
                return;
            }

            EventManager.Activities.StartPrintResultListThread(Parent, resultList);
        }

        /// <summary>
        /// Starts one print thread per real class and skips the unassigned list. It does not check
        /// _printingType: the FAB's enabled state is what controls access to it.
        /// </summary>
        private void PrintAllResults()
        {
            foreach (ResultList resultList in Results.ResultLists.Values)
            {
                if (resultList.ClassId != Class.UNASSIGNED_CLASS_ID)
                {
                   EventManager.Activities.StartPrintResultListThread(Parent, resultList);
                }
            }
        }

        /// <summary>
        /// Opens the course editor for the group's class. The Guid is passed as its byte array
        /// under the "ClassId" extra. SingleTop is set as the intent flag.
        /// </summary>
        private void _listAdapter_EditCourseDataButtonClick(object sender, Guid id)
        {
            if (!Results.ResultLists.TryGetValue(id, out ResultList resultList))
            {
                return;
            }

            TryToRunOnUiThread(() => 
            {
                Intent intent = new Intent();
                intent.SetClass(Context, typeof(AEditCourse));
                intent.PutExtra("ClassId", id.ToByteArray());
                intent.SetFlags(ActivityFlags.SingleTop);
                StartActivity(intent);
            });
        }

        /// <summary>
        /// Opens the public results address with a kioskMode=true query parameter appended, only
        /// when the event is linked with the center and its results are published.
        /// </summary>
        private void OpenWebResults()
        {
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter && EventManager.EventRecord.EventSettings.HasPublishedResults)
            {
                var url = EventManager.EventRecord.EventSettings.ResultsPublicUrl + "?kioskMode=true";
                ASportidentCenter.ShowEventResults(Parent, url);
            }
        }

        private void OpenAdminFrontend()
        {
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter && EventManager.EventRecord.EventSettings.HasPublishedResults)
            {
                ASportidentCenter.ShowManageResults(Parent, EventManager.EventRecord.EventSettings.CenterEventId);
            }
        }

        /// <summary>
        /// Sends a plain-text message through the system chooser. The message holds the formatted
        /// title, the public link, a blank line and the app credit line.
        /// </summary>
        private void OpenShareChooser()
        {
            if (EventManager.EventRecord.EventSettings.IsLinkedWithCenter && EventManager.EventRecord.EventSettings.HasPublishedResults)
            {
                String link = EventManager.EventRecord.EventSettings.ResultsPublicUrl;
                String title = string.Format(GetString(Resource.String.ShareResults), EventManager.EventRecord.Name);
                String appText = string.Format(GetString(Resource.String.DigitalTimingByApp), AppManager.AppTitleWithAppAppended);
                String messageBody = $"{title}\n{link}\n\n{appText}";

                Intent messageIntent = new Intent();
                messageIntent.SetAction(Intent.ActionSend);
                messageIntent.PutExtra(Intent.ExtraText, messageBody);
                messageIntent.SetType("text/plain");
                StartActivity(Intent.CreateChooser(messageIntent, GetString(Resource.String.ShareResultsWith)));
            }
        }

        /// <summary>
        /// Unlike the other online actions, this one does not check itself whether the event is
        /// linked and published. It relies on the FAB being disabled when they are not.
        /// </summary>
        private void OpenActivityShare()
        {
            string link = EventManager.EventRecord.EventSettings.ResultsPublicUrl;
            AQrCode.OpenActivity(Parent, link);
        }
    }


}
