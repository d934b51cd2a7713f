/*
 * Shows the current event's card data records as a paged expandable list, with print and upload
 * actions for each record. The adapter holds the page offset and size. The first, last, next and
 * previous buttons move that page, collapse all groups and redraw the range label. Database change
 * events and upload queue changes are posted to the UI thread to refresh the current page. An
 * upload needs a signed-in user, a center link and the parent's background upload extension. If
 * any check or the upload call fails, the shared CenterIconExchange status is set to UploadFailed.
 */
using Android.App;
using Android.Widget;
using Android.Views;

using MiniReader.Activities.MobileReader;
using MiniReader.Adapters;
using MiniReader.Application;
using MiniReader.Application.Event;
using System;
using MiniReader.Entities.Event;
using Android.Util;

namespace MiniReader.Activities.MobileReader
{
    public class FragmentSessionCardList : FragmentBaseClassAMobileReader
    {
        #region Fields
        private readonly string TAG = "FragmentSessionCardList";
        #endregion

        #region Layout elements
        private ExpandableListView _mainList;
        private ExpandableSessionCardListAdapter _mainListAdapter;

        private ImageView _iv_next;
        private ImageView _iv_prev;
        private ImageView _iv_first;
        private ImageView _iv_last;
        private TextView _tv_pageInfo;
        private View _view_bottomPageLayout;
        #endregion
        #region AFragmentBaseClass implementations
        protected override int LayoutId { get; } = Resource.Layout.Content_SessionCardList;

        /// <summary>
        /// The order matters here. defineViews creates the adapter and sets the cache size before
        /// the first refresh and the page label use them.
        /// </summary>
        protected override void InitialiseFragment(View fragment)
        {
            Application.Logger.Debug(TAG, "InitialiseFragment", "Begin");

            defineViews(fragment);

            //Load finished, refresh the list
            _mainListAdapter.RefreshCurrentPage(true);
            DisplayPageRange();

            //Add event handler to get CardDataRecord changes while this fragment alive
            EventDatabase.DatabaseCardDataRecordChanged -= EventDatabase_DatabaseCardDataRecordChanged;
            EventDatabase.DatabaseCardDataRecordChanged += EventDatabase_DatabaseCardDataRecordChanged;

            EventDatabase.ManyCardDataRecordsChanged -= EventDatabase_ManyCardDataRecordsChanged;
            EventDatabase.ManyCardDataRecordsChanged += EventDatabase_ManyCardDataRecordsChanged;
        }

        private void defineViews(View fragment)
        {
            _mainList = fragment.FindViewById<ExpandableListView>(Resource.Id.expandableListViewSessionCardList);
            _mainListAdapter = new ExpandableSessionCardListAdapter(Parent.LayoutInflater);
            _mainList.SetAdapter(_mainListAdapter);
            _mainListAdapter.PrintButtonClick -= _mainListAdapter_PrintButtonClick;
            _mainListAdapter.PrintButtonClick += _mainListAdapter_PrintButtonClick;
            _mainListAdapter.UploadButtonClick -= _mainListAdapter_UploadButtonClick;
            _mainListAdapter.UploadButtonClick += _mainListAdapter_UploadButtonClick;

            // The cache size follows the page size. For example, a page size of 20 gives a cache
            // of 40 records.
            EventDatabase.SetCachedCardDataRecordsListMaxCount(CalculateCachedCardDataRecordsListMaxCount(ExpandableSessionCardListAdapter.PAGESIZE));

            _iv_first = fragment.FindViewById<ImageView>(Resource.Id.imageViewSessionCardListFirstPage);
            _iv_first.Click += _iv_first_Click;
            _iv_last = fragment.FindViewById<ImageView>(Resource.Id.imageViewSessionCardListLastPage);
            _iv_last.Click += _iv_last_Click;
            _iv_prev = fragment.FindViewById<ImageView>(Resource.Id.imageViewSessionCardListPrevPage);
            _iv_prev.Click += _iv_prev_Click;
            _iv_next = fragment.FindViewById<ImageView>(Resource.Id.imageViewSessionCardListNextPage);
            _iv_next.Click += _iv_next_Click;
            _tv_pageInfo = fragment.FindViewById<TextView>(Resource.Id.textViewSessionCardListPageInfo);
            _tv_pageInfo.Click += _tv_pageInfo_Click;

            _view_bottomPageLayout = fragment.FindViewById<View>(Resource.Id.layoutSessionCardListBottomPage);
            // The page controls start hidden. DisplayPageRange shows them once the record count is
            // larger than one page.
            _view_bottomPageLayout.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Removes the two database subscriptions added in InitialiseFragment, so record changes
        /// stop refreshing this list.
        /// </summary>
        protected override void DestroyFragment()
        {
            EventDatabase.DatabaseCardDataRecordChanged -= EventDatabase_DatabaseCardDataRecordChanged;
            EventDatabase.ManyCardDataRecordsChanged -= EventDatabase_ManyCardDataRecordsChanged;
        }

        #region Overriden methods
        /// <summary>
        /// Runs when the parent's background upload extension becomes available. The adapter is
        /// given the extension, and queue count changes start refreshing the current page.
        /// </summary>
        public override void OnUploadExtensionAvailable()
        {
            base.OnUploadExtensionAvailable();

            _mainListAdapter.UploadInBackgroundExtension = Parent.UploadInBackgroundExtension;
            Parent.UploadInBackgroundExtension.QueueCountChanged -= UploadInBackgroundExtension_QueueCountChanged;
            Parent.UploadInBackgroundExtension.QueueCountChanged += UploadInBackgroundExtension_QueueCountChanged;
        }

        /// <summary>
        /// Drops the queue subscription while the fragment is paused. An exception while detaching
        /// is logged and not rethrown.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();

            if(Parent != null && Parent.UploadInBackgroundExtension != null)
            {
                try
                {
                    Parent.UploadInBackgroundExtension.QueueCountChanged -= UploadInBackgroundExtension_QueueCountChanged;
                }
                catch (Exception ex)
                {
                    Logger.Warn(TAG, "OnPause", ex);
                }
            }
        }
        #endregion /Overriden methods
        #endregion /AFragmentBaseClass implementations

        #region Upload
        /// <summary>
        /// The adapter passes the record id. If the user is not signed in, the login dialog is
        /// shown and the publish step is handed to it as its second argument. Otherwise publishing
        /// starts at once.
        /// </summary>
        private void _mainListAdapter_UploadButtonClick(object sender, Guid id)
        {
            if(!SportidentCenter.CurrentUser.SignedIn)
            {
                // Login first
                Parent?.ShowLoginDialog(
                    null,
                    () => { TryToPublishCardData(id); }
                );
            }
            else
            {
                TryToPublishCardData(id);
            }
        }

        /// <summary>
        /// There are three outcomes. With no center link, only a toast is shown. With no upload
        /// extension, a toast is shown and the status becomes UploadFailed. Otherwise the id goes
        /// to AddAndUpload, and an exception there is handled the same way as a missing extension.
        /// </summary>
        private void TryToPublishCardData(Guid id)
        {
            // Check if connection to center is setup
            if (!EventManager.EventRecord.EventSettings.IsLinkedWithCenter)
            {
                Parent?.ShowToast(Resources.GetString(Resource.String.FragmentSessionSetup_UploadConfirmationDialog_NotLinkedWithEvent));
            }
            else if(!CheckUploadInBackgroundExtensionIsAvailable())
            {
                Logger.Warn(TAG, "TryToPublishCardData", "UploadInBackgroundExtension is not Available");
                Parent?.ShowToast(Resources.GetString(Resource.String.FragmentSessionSetup_UploadFailed));
                CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.UploadFailed;
            }
            else 
            {
                try
                {
                    Parent?.UploadInBackgroundExtension.AddAndUpload(id);
                }
                catch (Exception ex)
                {
                    Logger.Warn(TAG, "TryToPublishCardData", ex, "Add Range and Upload Failed");
                    Parent?.ShowToast(Resources.GetString(Resource.String.FragmentSessionSetup_UploadFailed));
                    CenterIconExchange.UploadStatus = CenterIconExchange.UploadStatusType.UploadFailed;
                }
            }
        }

        /// <summary>
        /// Returns false when there is no parent or the parent has no upload extension. Only the
        /// second case is logged.
        /// </summary>
        private bool CheckUploadInBackgroundExtensionIsAvailable()
        {
            if(Parent == null)
            {
                return false;
            }
            else if(Parent.UploadInBackgroundExtension == null)
            {
                Logger.Warn(TAG, "CheckUploadInBackgroundExtensionIsBound", "Service extension is null");
                return false;
            }
            return true;
        }
        #endregion /Upload
        #region Print
        //Event when any of the Print buttons clicked
        //Prints the card data in a new thread
        private void _mainListAdapter_PrintButtonClick(object sender, Guid id)
        {
            // An empty id has no record to load, so the click is logged and ignored.
            if (id == Guid.Empty)
            {
                Logger.Warn(TAG, "Fnormal_PrintClick", "Illegal index. Clicked on shadow item.");
                return;
            }

            // Loads the record by id and passes the print job built from it, along with the
            // parent, to StartNewPrintCardDataThread.
            EventManager.Activities.StartNewPrintCardDataThread(Parent, EventManager.Activities.PrintCardData(EventDatabase.GetCardDataRecord(id)));
        }
        #endregion

        #region Page handling
        private void _tv_pageInfo_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Pages of 2 or fewer get a cache of 4. Pages up to 50 are doubled, and larger pages get
        /// 50 added. For example, 1 gives 4, 20 gives 40 and 100 gives 150, so the cache is always
        /// larger than one page.
        /// </summary>
        private int CalculateCachedCardDataRecordsListMaxCount(int pagesize)
        {
            if (pagesize <= 2)
            {
                return 2 * 2;
            }
            else if (pagesize <= 50)
            {
                return pagesize * 2;
            }
            else
            {
                return pagesize + 50;
            }
        }

        /// <summary>
        /// The label shows a 1-based range built from the adapter's offset and current page size.
        /// For example, offset 20 with 20 rows out of 57 gives "21 ... 40 of 57". The total is
        /// counted in the database for the current event, not taken from the adapter.
        /// </summary>
        private void DisplayPageRange()
        {
            var totalCardDataRecordCount = EventDatabase.GetCardDataRecordsCount(EventManager.EventId);
            _tv_pageInfo.Text = $"{_mainListAdapter.CardDataRecordOffset + 1} ... {_mainListAdapter.CardDataRecordOffset + _mainListAdapter.CurrentPageSize} of {totalCardDataRecordCount}";
            // The bottom controls are only made visible here, once the total is larger than one
            // page.
            if(totalCardDataRecordCount > ExpandableSessionCardListAdapter.PAGESIZE)
            {
                _view_bottomPageLayout.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Collapses every group the adapter currently reports, so the new page starts with all
        /// rows closed.
        /// </summary>
        private void CollapseAllItems()
        {
            for(int i=0; i < _mainListAdapter.GroupCount; ++i)
            {
                _mainList.CollapseGroup(i);
            }
        }
        /// <summary>
        /// Every page button runs the same steps: move the adapter's page, collapse the groups,
        /// then redraw the range label from the new offset.
        /// </summary>
        private void _iv_first_Click(object sender, EventArgs e)
        {
            _mainListAdapter.GoToFirstPage();
            CollapseAllItems();
            DisplayPageRange();
        }

        private void _iv_last_Click(object sender, EventArgs e)
        {
            _mainListAdapter.GoToLastPage();
            CollapseAllItems();
            DisplayPageRange();
        }

        private void _iv_next_Click(object sender, EventArgs e)
        {
            _mainListAdapter.GoToNextPage();
            CollapseAllItems();
            DisplayPageRange();
        }

        private void _iv_prev_Click(object sender, EventArgs e)
        {
            _mainListAdapter.GoToPrevPage();
            CollapseAllItems();
            DisplayPageRange();
        }
        #endregion /Page handling

        #region Event handlers
        /// <summary>
        /// Single-record changes and bulk changes both go through RefreshCardList with their change
        /// type.
        /// </summary>
        private void EventDatabase_DatabaseCardDataRecordChanged(object sender, EventDatabase.RecordChangedEventArgs<CardDataRecord> e)
        {
            RefreshCardList(e.ChangeType);
        }

        private void EventDatabase_ManyCardDataRecordsChanged(object sender, EventDatabase.RecordsChangedEventArgs e)
        {
            RefreshCardList(e.ChangeType);
        }

        /// <summary>
        /// View changes must run on the UI thread, so the refresh is posted through the parent
        /// activity. If the parent is not an Activity, nothing happens. Only inserts refresh with
        /// true; every other change type uses false.
        /// </summary>
        private void RefreshCardList(EventDatabase.ChangeType changeType)
        {
            Activity activity = Parent as Activity;
            activity?.RunOnUiThread(
                () =>
                {
                    if (changeType == EventDatabase.ChangeType.Inserted)
                    {
                        _mainListAdapter.RefreshCurrentPage(true);
                    }
                    else
                    {
                        _mainListAdapter.RefreshCurrentPage(false);
                    }
                    DisplayPageRange();
                }
            );
        }

        /// <summary>
        /// A queue count change refreshes the current page with false, also on the UI thread. The
        /// new count in e is not used.
        /// </summary>
        private void UploadInBackgroundExtension_QueueCountChanged(object sender, int e)
        {
            Activity activity = Parent as Activity;
            activity?.RunOnUiThread(
            () =>
            {
                _mainListAdapter.RefreshCurrentPage(false);
                DisplayPageRange();
            }
            );
        }
        #endregion /Event handlers
    }
}
