/*
 * Pages through the current event's card-data records and shows them in an Android expandable
 * list, PAGESIZE records at a time. The Go*Page and refresh methods move _cardDataRecordOffset,
 * reload that page's record ids into _pageTable through CreatePageTable, and then ask the list to
 * redraw. Each group row looks its record up by id and shows either a SPORTident card summary or a
 * single punch, along with a cloud icon for the upload state. When Android asks for a group's
 * child count, GetChildrenCount builds that group's detail rows as SubItemData and caches them by
 * group position; GetChildView only reads this cache, so the count call must come first. The print
 * and upload buttons in the detail rows raise events that carry the record id of their group.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using System;
using System.Globalization;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using static MiniReader.Activities.MobileReader.CenterIconExchange;
using SPORTident;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using MiniReader.Application;

namespace MiniReader.Adapters
{
    /// <summary>
    /// Group positions map to indexes in _pageTable, so each lookup here first turns a position
    /// into a record id and then fetches the record from EventDatabase.
    /// </summary>
    public class ExpandableSessionCardListAdapter : Android.Widget.BaseExpandableListAdapter
    {
        /// <summary>
        /// Log tag passed to the Logger calls in this class.
        /// </summary>
        private const string TAG = "ExpandableSessionCardListAdapter";
        /// <summary>
        /// Number of records per page, which is also the step the page offset moves by; page 3
        /// therefore starts at offset 100.
        /// </summary>
        public const int PAGESIZE = 50;

        // Members
        public MiniReader.Services.Background.UploadInBackgroundExtension UploadInBackgroundExtension;
        /// <summary>
        /// Whether a missing clear, check, start or finish punch still gets a placeholder row with
        /// "--" as its time; initialised to true.
        /// </summary>
        private readonly bool _showMissingDefaultPunches = true;
        /// <summary>
        /// When set, adds the battery voltage row for SIAC cards.
        /// </summary>
        private readonly bool _showBatteryVoltage;
        /// <summary>
        /// When set, repeats the clear, check, start and finish times as two-column rows in the
        /// detail block.
        /// </summary>
        private readonly bool _showStandardPunchesInDetailsAgain;
        /// <summary>
        /// When set, keeps the clear punch row of an SI5 card that has more than one punch;
        /// otherwise that row is removed.
        /// </summary>
        private readonly bool _showCheckForSiCard5;
        /// <summary>
        /// When set, group position 0 is reserved for a prev/next row and record groups shift down
        /// by one.
        /// </summary>
        private readonly bool _showLoadPrevNextButtons;

        /// <summary>
        /// Zero-based index of the current page's first record among the event's records; it starts
        /// at 0 and the Go*Page methods only move it in steps of PAGESIZE or back to 0, so it stays
        /// a multiple of PAGESIZE.
        /// </summary>
        private int _cardDataRecordOffset;
        
        /// <summary>
        /// Record ids of the current page in display order. It is null until the first page table
        /// is built, and becomes an empty list if loading returns null.
        /// </summary>
        private List<System.Guid> _pageTable;
        /// <summary>
        /// Detail rows per expanded group position, filled by GetChildrenCount and read by
        /// GetChildView. An entry is replaced on every count call and dropped when its group
        /// collapses.
        /// </summary>
        private Dictionary<int, List<SubItemData>> _expandedChildItemData;

        /// <summary>
        /// Inflates the group and child row layouts whenever Android passes no view to recycle.
        /// </summary>
        private readonly LayoutInflater _inflater;
        /// <summary>
        /// Last status handed to UpdateAllCloudStatusIcons.
        /// </summary>
        private UploadStatusType _uploadStatus;

        /// <summary>
        /// Raised with the record id of the group whose upload button was tapped.
        /// </summary>
        public event EventHandler<System.Guid> UploadButtonClick;
        /// <summary>
        /// Raised with the record id of the group whose print button was tapped.
        /// </summary>
        public event EventHandler<System.Guid> PrintButtonClick;

        /// <param name="inflater"></param>
        public ExpandableSessionCardListAdapter(LayoutInflater inflater)
        {
            // Only the inflater is stored here. The page table is built on the first paging or
            // refresh call, or set to an empty list by GroupCount.
            _inflater = inflater;
        }

        /// <summary>
        /// Returns to offset 0, reloads that page's ids and redraws.
        /// </summary>
        public void GoToFirstPage()
        {
            _cardDataRecordOffset = 0;
            CreatePageTable();
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Moves to the page that holds the last record, reloads it and redraws.
        /// </summary>
        public void GoToLastPage()
        {
            var totalcount = EventDatabase.GetCardDataRecordsCount(EventManager.EventId);
            // Number of pages, rounded up: 120 records give ceil(120 / 50) = 3 pages and an offset
            // of 100. With no records the result is 0, so it is raised to 1 to keep the offset at
            // 0 rather than -50.
            var remain = (int)Math.Ceiling((double)totalcount / PAGESIZE);
            if (remain < 1)
            {
                remain = 1;
            }
            _cardDataRecordOffset = PAGESIZE * (remain - 1);
            CreatePageTable();
            NotifyDataSetChanged();
        }

        public void GoToNextPage()
        {
            // Reads the total fresh, so records added since the page was loaded count towards
            // whether a next page exists.
            var totalcount = EventDatabase.GetCardDataRecordsCount(EventManager.EventId);
            var tempOffset = _cardDataRecordOffset + PAGESIZE;
            // Stays on the current page without reloading or redrawing when the next page would
            // start past the end: offset 100 with 120 records gives 150, which is not below 120.
            if(tempOffset >= totalcount)
            {
                return;
            }
            _cardDataRecordOffset = tempOffset;
            CreatePageTable();
            NotifyDataSetChanged();
        }

        public void GoToPrevPage()
        {
            // Stops at the first page; even then the page table is reloaded and the list redrawn.
            var tempOffset = _cardDataRecordOffset - PAGESIZE;
            if(tempOffset < 0)
            {
                tempOffset = 0;
            }
            _cardDataRecordOffset = tempOffset;
            CreatePageTable();
            NotifyDataSetChanged();
        }

        /// <param name="ggfCreateNewPageTable"></param>
        public void RefreshCurrentPage(bool ggfCreateNewPageTable)
        {
            // On pages after the first, the held ids are kept and only the views are redrawn, so
            // new records appear there only after a paging call.
            if (_pageTable == null || (_cardDataRecordOffset == 0 && ggfCreateNewPageTable))
            {
                // on first launch and if first paging site
                // if someone write new reads while 1. screen spawns
                // a new PageTable must be loaded
                CreatePageTable();
            }
            NotifyDataSetChanged();
        }

        private void CreatePageTable()
        {
            MiniReader.Application.Logger.Debug(TAG, "CreatePageTable", "CreatePageTable");

            // Fetches at most PAGESIZE ids for the current event, starting at the current offset.
            // These ids are what every later GetCardDataRecord call in this adapter looks up.
            _pageTable = EventDatabase.GetCardDataRecordIdsAndLoadCache(EventManager.EventId, _cardDataRecordOffset, PAGESIZE);
            // A null result becomes an empty list, so the list shows no groups instead of failing
            // on the indexers below.
            if (_pageTable == null)
            {
                _pageTable = new List<System.Guid>();
            }
        }

        /// <summary>
        /// Offset of the first record on the current page, as set by the paging methods.
        /// </summary>
        public int CardDataRecordOffset
        {
            get
            {
                return _cardDataRecordOffset;
            }
        }

        /// <summary>
        /// Number of record ids on the current page, or 0 before any page was loaded; unlike
        /// GroupCount, it leaves out any prev/next row.
        /// </summary>
        public int CurrentPageSize
        {
            get
            {
                if (_pageTable == null)
                {
                    return 0;
                }
                return _pageTable.Count;
            }
        }

        /// <param name="uploadStatus"></param>
        public void UpdateAllCloudStatusIcons(UploadStatusType uploadStatus)
        {
            // The redraw makes each visible group view run GetGroupViewItem again, which sets its
            // cloud icon from the record's own upload state.
            _uploadStatus = uploadStatus;
            NotifyDataSetChanged();
        }

        public override int GroupCount
        {
            get
            {
                // Creates an empty page table when none has been loaded yet, so Android sees zero
                // groups instead of a null reference.
                if (_pageTable == null)
                {
                    _pageTable = new List<System.Guid>();
                }
                var result = _pageTable.Count();
                // Adds one group for the prev/next row, so 50 ids give 51 groups.
                if (_showLoadPrevNextButtons)
                {
                    result++;
                }
                return result;
            }
        }

        /// <param name="groupPosition"></param>
        /// <param name="isExpanded"></param>
        /// <param name="convertView"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                // Inflated without a parent; every group position uses this same layout.
                convertView = _inflater.Inflate(Resource.Layout.session_card_list_item, null);
            }

            try
            {
                if (_showLoadPrevNextButtons)
                {
                    // Position 0 is the prev/next row and keeps the inflated layout as it is;
                    // record groups are read from _pageTable at position minus one.
                    if(groupPosition != 0)
                    {
                        convertView = GetGroupViewItem(groupPosition - 1, convertView, isExpanded);
                    }
                }
                else
                {
                    convertView = GetGroupViewItem(groupPosition, convertView, isExpanded);
                }
            }
            catch (System.Exception ex)
            {
                // A failed lookup or a missing view is only logged, and the view is returned as
                // far as it was filled so the list keeps drawing.
                MiniReader.Application.Logger.Warn(TAG, "GetGroupView", ex);
            }
            return convertView;
        }

        /// <summary>
        /// Fills one group row for the record at index in _pageTable. Card records show SI number,
        /// name and control count; single-punch records show SI number, punch kind and code, with a
        /// count of 1.
        /// </summary>
        private View GetGroupViewItem(int index, View convertView, bool isExpanded)
        {
            var dataRecord = EventDatabase.GetCardDataRecord(_pageTable[index]);
            var sportidentCard = dataRecord.RawCardData.SportidentCard;
            if (sportidentCard != null)
            {
                // SI number, first name and last name, separated by single spaces.
                string parentInfo = string.Format("{0} {1} {2}", sportidentCard.Siid,
                        sportidentCard.PersonalData.FirstName,
                        sportidentCard.PersonalData.LastName);
                // Counts every entry in ControlPunchList, including entries the detail rows skip
                // as missing or empty.
                var punchCount = sportidentCard.ControlPunchList.Count;

                var info = convertView.FindViewById<TextView>(Resource.Id.cid_info);
                info.Text = parentInfo;

                var cnt = convertView.FindViewById<TextView>(Resource.Id.cid_controlcount);
                cnt.Text = punchCount.ToString();
            }
            else
            {
                // A record without card data is shown through its single punch instead.
                var punchData = dataRecord.RawCardData.SinglePunch;
                // The control label is the default. Clear, check, start and finish are then tested
                // in that order, and the first match replaces it.
                var cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.control);
                if (SportidentHelper.IsClearPunch(punchData))
                {
                    cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.clear);
                }
                else if (SportidentHelper.IsCheckPunch(punchData))
                {
                    cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.check);
                }
                else if (SportidentHelper.IsStartPunch(punchData))
                {
                    cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.start);
                }
                else if (SportidentHelper.IsFinishPunch(punchData))
                {
                    cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.finish);
                }

                // The result has the form "<SI number> / <label> <code>"; SI number 12345 with
                // code 31 and the control label gives "12345 / <control> 31".
                string associatedString = punchData.Siid + " / " + cardSeriesLabel + " " + punchData.CodeNumber.ToString();

                var info = convertView.FindViewById<TextView>(Resource.Id.cid_info);
                info.Text = associatedString;

                var cnt = convertView.FindViewById<TextView>(Resource.Id.cid_controlcount);
                cnt.Text = "1";
            }

            var cloud = convertView.FindViewById<ImageView>(Resource.Id.cid_cloud);
            // The queue icon is the default. The checks below run in order of precedence, so an
            // upload error outranks success, and success outranks being queued for background
            // upload.
            cloud.SetImageResource(Resource.Drawable.baseline_cloud_queue_black_18);
            // A SOAP response whose error code is not null marks a failed upload.
            if (dataRecord.LogData.SoapUploadResponse != null && !dataRecord.LogData.SoapUploadResponse.HasSoapErrorCodeNull)
            {
                cloud.SetImageResource(Resource.Drawable.cloud_alert);
            }
            else if (dataRecord.UploadSuccessful)
            {
                cloud.SetImageResource(Resource.Drawable.cloud);
            }
            else if (UploadInBackgroundExtension != null && UploadInBackgroundExtension.QueueContains(dataRecord.Id))
            {
                cloud.SetImageResource(Resource.Drawable.baseline_queue_black_18);
            }

            // The arrow follows the expand state Android passes in, since a recycled view may
            // still show the other image.
            if (isExpanded)
            {
                var ex = convertView.FindViewById<ImageView>(Resource.Id.cid_expand);
                ex.SetImageResource(Resource.Drawable.arrow_down_drop_circle);
            }
            else
            {
                var ex = convertView.FindViewById<ImageView>(Resource.Id.cid_expand);
                ex.SetImageResource(Resource.Drawable.arrow_right_drop_circle);
            }
            return convertView;
        }

        /// <param name="groupPosition"></param>
        /// <returns></returns>
        public override int GetChildrenCount(int groupPosition)
        {
            // Resolves the group position to a record through _pageTable.
            var item = EventDatabase.GetCardDataRecord(_pageTable[groupPosition]);

            if (_expandedChildItemData == null)
            {
                _expandedChildItemData = new Dictionary<int, List<SubItemData>>();
            }

            // Rows are rebuilt from the database on every call, so an expanded group shows the
            // record's latest state.
            var childItems = GenerateChildItemsDataFromRecord(item);
            // Removing before adding replaces any existing entry; Dictionary.Add alone would throw
            // on a second count call for the same position.
            _expandedChildItemData.Remove(groupPosition);
            _expandedChildItemData.Add(groupPosition, childItems);

            // The count must match the cached list, because GetChildView indexes that list with
            // childPosition.
            return childItems.Count;
        }

        /// <summary>
        /// Builds the detail rows in a fixed order: one info/upload-log row, one button row, the
        /// punch table, then the two-column details. A record with neither card data nor a single
        /// punch yields only the first two rows.
        /// </summary>
        private List<SubItemData> GenerateChildItemsDataFromRecord(CardDataRecord record)
        {
            var returnValue = new List<SubItemData>();

            returnValue.AddRange(GetSubItemInfoData(record));
            returnValue.AddRange(GetSubItemButtonData(record));
            returnValue.AddRange(GetSubItemPunchData(record));
            returnValue.AddRange(GetSubItemDetailData(record));

            return returnValue;
        }

        /// <param name="groupPosition"></param>
        public override void OnGroupCollapsed(int groupPosition)
        {
            // remove the held database data
            _expandedChildItemData.Remove(groupPosition);
            // With the cached rows gone, the next expand rebuilds them in GetChildrenCount; the
            // base call keeps the default collapse handling.
            base.OnGroupCollapsed(groupPosition);
        }

        /// <param name="groupPosition"></param>
        /// <param name="childPosition"></param>
        /// <param name="isLastChild"></param>
        /// <param name="convertView"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public override View GetChildView(
            int groupPosition,
            int childPosition,
            bool isLastChild,
            View convertView,
            ViewGroup parent)
        {
            // All child rows share one layout, and HideNotNeededElements later picks which section
            // of it is visible.
            if (convertView == null)
            {
                convertView = _inflater.Inflate(Resource.Layout.session_card_list_child_item, null);
            }

            List<SubItemData> items;
            // Needs the entry that GetChildrenCount made for this group. Without it, a warning is
            // logged and the view is returned as received or as freshly inflated.
            if (_expandedChildItemData.TryGetValue(groupPosition, out items))
            {
                AdjustSubItemViewItem(items[childPosition], groupPosition, ref convertView);
            }
            else
            {
                MiniReader.Application.Logger.Warn(TAG, "GetGroupView", "No data existing!");
            }

            return convertView;
        }

        /// <summary>
        /// Fills a child row from one SubItemData: section visibility first, then the upload log,
        /// buttons or table cells, depending on the row type.
        /// </summary>
        private void AdjustSubItemViewItem(SubItemData subItemData, int groupPosition, ref View convertView)
        {
            // Visibility is set before filling, so a recycled view that held another row type
            // shows only the current section.
            convertView = HideNotNeededElements(subItemData, convertView);

            // UploadLogInformation has the same value as InfoGeneral, so this branch covers the
            // info row and the button row; only these two need the record itself.
            if (subItemData.type == SubItemData.UploadLogInformation ||
                subItemData.type == SubItemData.Button)
            {
                var record = EventDatabase.GetCardDataRecord(_pageTable[groupPosition]);

                if (subItemData.type == SubItemData.UploadLogInformation)
                {
                    var uploadLog = convertView.FindViewById<TextView>(Resource.Id.cidc_upload_log_text);
                    // The log section is hidden by default and shown only when the upload returned
                    // a SOAP error, together with that error's message.
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_upload_log).Visibility = ViewStates.Gone;
                    if (record.LogData.SoapUploadResponse != null && !record.LogData.SoapUploadResponse.HasSoapErrorCodeNull)
                    {
                        uploadLog.Text = record.LogData.SoapUploadResponse.ErrorMessage;
                        convertView.FindViewById<LinearLayout>(Resource.Id.cidc_upload_log).Visibility = ViewStates.Visible;
                    }
                }

                if (subItemData.type == SubItemData.Button)
                {
                    var buttonPrint = convertView.FindViewById<Button>(Resource.Id.cidc_button_print);
                    // The group position travels in the tag, so the click handler can find the
                    // record id in _pageTable.
                    buttonPrint.Tag = groupPosition;
                    // Unsubscribing before subscribing keeps a recycled button at one handler, so
                    // a tap raises the event only once.
                    buttonPrint.Click -= ButtonPrint_Click;
                    buttonPrint.Click += ButtonPrint_Click;

                    var buttonUpload = convertView.FindViewById<Button>(Resource.Id.cidc_button_upload);
                    buttonUpload.Enabled = true;
                    // Upload is enabled first, because a recycled button may still be disabled
                    // from another record, and is then disabled once this record was uploaded
                    // successfully.
                    if (record.UploadSuccessful)
                    {
                        buttonUpload.Enabled = false;
                    }
                    buttonUpload.Tag = groupPosition;
                    buttonUpload.Click -= ButtonUpload_Click;
                    buttonUpload.Click += ButtonUpload_Click;
                }

            }

            // 5 column control table
            if (subItemData.type == SubItemData.Table5ColumnControl)
            {
                // The cells come straight from the SubItemData built in GetSubItemPunchData.
                convertView.FindViewById<TextView>(Resource.Id.cidc_5c_controlcode).Text = subItemData.tv_controlCode;
                convertView.FindViewById<TextView>(Resource.Id.cidc_5c_controlnumber).Text = subItemData.tv_controlNumber;
                convertView.FindViewById<TextView>(Resource.Id.cidc_5c_finishtime).Text = subItemData.tv_finishTime;
                convertView.FindViewById<TextView>(Resource.Id.cidc_5c_splittime).Text = subItemData.tv_splitTime;
            }

            // 2 column tables
            if (subItemData.type == SubItemData.Table2Column)
            {
                // Label and value of one detail row.
                convertView.FindViewById<TextView>(Resource.Id.cidc_2c_left).Text = subItemData.table2_left;
                convertView.FindViewById<TextView>(Resource.Id.cidc_2c_right).Text = subItemData.table2_right;
            }
        }

        /// <summary>
        /// Turns a tap into UploadButtonClick, carrying the record id at the tagged group position
        /// of the current page.
        /// </summary>
        private void ButtonUpload_Click(object sender, System.EventArgs e)
        {
            var button = (Button)sender;
            var groupPosition = (int)button.Tag;

            UploadButtonClick?.Invoke(this, _pageTable[groupPosition]);
        }

        /// <summary>
        /// Turns a tap into PrintButtonClick, carrying the record id at the tagged group position
        /// of the current page.
        /// </summary>
        private void ButtonPrint_Click(object sender, System.EventArgs e)
        {
            var button = (Button)sender;
            var groupPosition = (int)button.Tag;

            PrintButtonClick?.Invoke(this, _pageTable[groupPosition]);
        }

        /// <summary>
        /// Shows exactly one of the four sections of the child layout per row type; an unknown type
        /// leaves visibility as it was.
        /// </summary>
        private View HideNotNeededElements(SubItemData subItemData, View convertView)
        {
            switch (subItemData.type)
            {
                case SubItemData.InfoGeneral:
                    // The info row starts with the upload log visible, and AdjustSubItemViewItem
                    // hides it again when there is no upload error.
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_upload_log).Visibility = ViewStates.Visible;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_buttons).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_5c_table).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).Visibility = ViewStates.Gone;
                    break;
                case SubItemData.Button:
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_upload_log).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_buttons).Visibility = ViewStates.Visible;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_5c_table).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).Visibility = ViewStates.Gone;
                    break;
                case SubItemData.Table5ColumnControl:
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_upload_log).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_buttons).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_5c_table).Visibility = ViewStates.Visible;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).Visibility = ViewStates.Gone;
                    break;
                case SubItemData.Table2Column:
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_upload_log).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_buttons).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_5c_table).Visibility = ViewStates.Gone;
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).Visibility = ViewStates.Visible;
                    // Padding is reset first, because recycled views keep any padding an earlier
                    // row set; 48 pixels above or below then spaces the first and last detail rows
                    // from the rows around them.
                    convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).SetPadding(0, 0, 0, 0);
                    if (subItemData.paddingTop)
                    {
                        convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).SetPadding(0, 48, 0, 0);
                    }
                    if (subItemData.paddingBottom)
                    {
                        convertView.FindViewById<LinearLayout>(Resource.Id.cidc_2c_table).SetPadding(0, 0, 0, 48);
                    }
                    break;
                // Other type codes change nothing.
                default:
                    break;
            }
            return convertView;
        }

        /// <summary>
        /// Tells the list that the ids from GetGroupId and GetChildId are stable.
        /// </summary>
        public override bool HasStableIds
        {
            get
            {
                return true;
            }
        }

        /// <param name="groupPosition"></param>
        /// <param name="childPosition"></param>
        /// <returns></returns>
        public override bool IsChildSelectable(int groupPosition, int childPosition)
        {
            // Child rows can't be selected as a whole; their buttons handle taps on their own.
            return false;
        }

        /// <param name="groupPosition"></param>
        /// <returns></returns>
        public override long GetGroupId(int groupPosition)
        {
            // A group's id is its position on the current page.
            return groupPosition;
        }

        /// <param name="groupPosition"></param>
        /// <param name="childPosition"></param>
        /// <returns></returns>
        public override long GetChildId(int groupPosition, int childPosition)
        {
            // A child's id is its position within its group.
            return childPosition;
        }

        /// <param name="groupPosition"></param>
        /// <returns></returns>
        public override Java.Lang.Object GetGroup(int groupPosition)
        {
            // No Java object backs a group; its data is reached through _pageTable and
            // EventDatabase.
            return null;
        }

        /// <param name="groupPosition"></param>
        /// <param name="childPosition"></param>
        /// <returns></returns>
        public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
        {
            // Child data lives in _expandedChildItemData rather than in Java objects.
            return null;
        }

        /// <summary>
        /// One InfoGeneral row. The record isn't read here; the upload log is filled from the
        /// record when the row is drawn.
        /// </summary>
        private List<SubItemData> GetSubItemInfoData(CardDataRecord record)
        {
            var returnValue = new List<SubItemData>();
            var item1 = new SubItemData(SubItemData.InfoGeneral);
            returnValue.Add(item1);
            return returnValue;
        }
        /// <summary>
        /// One row that holds the print and upload buttons.
        /// </summary>
        private List<SubItemData> GetSubItemButtonData(CardDataRecord record)
        {
            var returnValue = new List<SubItemData>();
            var item1 = new SubItemData(SubItemData.Button);
            returnValue.Add(item1);
            return returnValue;
        }
        /// <summary>
        /// Builds the 5-column punch table. For a card the order is clear, check, start, each
        /// present numbered control, then finish; split times run from the start punch or from the
        /// previous present control.
        /// </summary>
        private List<SubItemData> GetSubItemPunchData(CardDataRecord record)
        {
            var returnValue = new List<SubItemData>();
            SportidentCard sportidentCard = record.RawCardData.SportidentCard;
            // A single-punch record gives one row with its kind as label, its code and time, and
            // no split time.
            if (sportidentCard == null)
            {        
                CardPunchData singlePunch = record.RawCardData.SinglePunch;
                if (singlePunch != null)
                {  
                    var punchTime = TimeHelper.GetDateTimeFromPunch(singlePunch);

                    var cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.control);
                    if (SportidentHelper.IsClearPunch(singlePunch))
                    {
                        cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.clear);
                    }
                    else if (SportidentHelper.IsCheckPunch(singlePunch))
                    {
                        cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.check);
                    }
                    else if (SportidentHelper.IsStartPunch(singlePunch))
                    {
                        cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.start);
                    }
                    else if (SportidentHelper.IsFinishPunch(singlePunch))
                    {
                        cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.finish);
                    }

                    var controlCode = singlePunch.CodeNumber.ToString();
                    var punchTimeString = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    var splitTimeString = "";

                    returnValue.Add(GetDefaultPunchSubItemData(cardSeriesLabel, controlCode, punchTimeString, splitTimeString));
                }        
                
                return returnValue;
            }

            // calculating split times
            DateTime lastTime = DateTime.MaxValue;

            // Counts every present punch, clear, check, start and finish included, not only
            // numbered controls; the SI5 rule at the end uses this count. Until a start punch or a
            // control is read, lastTime stays DateTime.MaxValue.
            int onNumberedControls = 0;

            // start holds the label of each default punch's placeholder row and is reassigned
            // before each one.
            var start = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.clear);
            // Kept so the SI5 rule at the end can remove exactly this row.
            SubItemData clearPunchitem = null;
            if (!sportidentCard.ClearPunch.IsMissingOrEmpty)
            {
                onNumberedControls++;

                DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.ClearPunch);

                var cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.clear);
                // Default punches show nothing in the code column.
                var controlCode = "";

                var punchTimeString = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                // Clear and check punches get no split time and leave lastTime unchanged.
                var splitTimeString = "";

                clearPunchitem = GetDefaultPunchSubItemData(cardSeriesLabel, controlCode, punchTimeString, splitTimeString);
                returnValue.Add(clearPunchitem);
            }
            else if(_showMissingDefaultPunches)
            {
                returnValue.Add(GetMissingDefaultPunchSubItemData(start));
            }

            start = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.check);
            if (!sportidentCard.CheckPunch.IsMissingOrEmpty)
            {
                onNumberedControls++;

                var checkPunchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.CheckPunch);

                var cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.check);
                var controlCode = "";

                var punchTimeString = TimeHelper.GetTimeString(checkPunchTime, MiniReader.Application.AppManager.UseDeciseconds);
                var splitTimeString = "";                

                returnValue.Add(GetDefaultPunchSubItemData(cardSeriesLabel, controlCode, punchTimeString, splitTimeString));
            }
            else if (_showMissingDefaultPunches)
            {
                returnValue.Add(GetMissingDefaultPunchSubItemData(start));
            }

            start = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.start);
            if (!sportidentCard.StartPunch.IsMissingOrEmpty)
            {
                onNumberedControls++;

                DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.StartPunch);

                var cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.start);
                var controlCode = "";

                var punchTimeString = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                var splitTimeString = "";

                returnValue.Add(GetDefaultPunchSubItemData(cardSeriesLabel, controlCode, punchTimeString, splitTimeString));

                // The start time becomes the base for the first control's split.
                lastTime = punchTime;
            }
            else if (_showMissingDefaultPunches)
            {
                returnValue.Add(GetMissingDefaultPunchSubItemData(start));
            }

            // Counts only present controls, so labels stay consecutive: entries 31, empty, 33 are
            // numbered 1 and 2.
            int numbersicControlPos = 0;
            foreach (CardPunchData punch in sportidentCard.ControlPunchList)
            {
                if (!punch.IsMissingOrEmpty)
                {
                    onNumberedControls++;

                    numbersicControlPos++;
                    DateTime punchTime = TimeHelper.GetDateTimeFromPunch(punch);
                    var cardSeriesLabel = numbersicControlPos.ToString();
                    var controlCode = string.Format("{0} {1}", MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.control), punch.CodeNumber);

                    var punchTimeString = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    // Split from the previous present control or from the start punch. With no
                    // start punch, the first control is measured against DateTime.MaxValue.
                    var splitTimeString = TimeHelper.GetTimeSpanString(lastTime, punchTime, MiniReader.Application.AppManager.UseDeciseconds);

                    returnValue.Add(GetDefaultPunchSubItemData(cardSeriesLabel, controlCode, punchTimeString, splitTimeString));

                    lastTime = punchTime;
                }
            }

            start = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.finish);
            if (!sportidentCard.FinishPunch.IsMissingOrEmpty)
            {
                onNumberedControls++;

                DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.FinishPunch);

                var cardSeriesLabel = MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.finish);
                var controlCode = "";

                var punchTimeString = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                // The finish split runs from the last present control, or from the start if no
                // control was present.
                var splitTimeString = TimeHelper.GetTimeSpanString(lastTime, punchTime, MiniReader.Application.AppManager.UseDeciseconds);

                returnValue.Add(GetDefaultPunchSubItemData(cardSeriesLabel, controlCode, punchTimeString, splitTimeString));
            }
            else if (_showMissingDefaultPunches)
            {
                returnValue.Add(GetMissingDefaultPunchSubItemData(start));
            }

            // An SI5 card with a clear punch and one control counts 2, so its clear row is removed
            // unless _showCheckForSiCard5 is set. With only the clear punch the count is 1 and the
            // row stays.
            if (onNumberedControls > 1)
            {
                if (sportidentCard.CardType == CardType.SI5 && clearPunchitem != null)
                {
                    if (!_showCheckForSiCard5)
                    {
                        returnValue.Remove(clearPunchitem);
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Placeholder row for a missing default punch: label only, "--" as its time, and an empty
        /// code and split.
        /// </summary>
        private SubItemData GetMissingDefaultPunchSubItemData(string controlNumber)
        {
            return new SubItemData
            {
                type = SubItemData.Table5ColumnControl,
                tv_controlNumber = controlNumber,
                tv_finishTime = "--",
                tv_splitTime = "",
                tv_controlCode = "",
                table2_left = "",
                table2_right = "",
            };
        }

        /// <summary>
        /// controlNumber fills the label column and punchTime the time column; the two-column
        /// fields stay empty.
        /// </summary>
        private SubItemData GetDefaultPunchSubItemData(string controlNumber, string controlCode, string punchTime, string splitTime)
        {
            return new SubItemData
            {
                type = SubItemData.Table5ColumnControl,
                tv_controlNumber = controlNumber,
                tv_finishTime = punchTime,
                tv_splitTime = splitTime,
                tv_controlCode = controlCode,
                table2_left = "",
                table2_right = "",
            };
        }

        /// <summary>
        /// Builds the two-column detail rows. Single-punch records give the SI number and a record
        /// count of 1. Cards give SI number, series, SIAC battery rows, production date and
        /// versions, plus, unless the data was autosent, clear counter, default and reserve punch
        /// times and the control count.
        /// </summary>
        private List<SubItemData> GetSubItemDetailData(CardDataRecord record)
        {
            var returnValue = new List<SubItemData>();
            SportidentCard sportidentCard = record.RawCardData.SportidentCard;
            if (sportidentCard == null)
            {
                CardPunchData singlePunch = record.RawCardData.SinglePunch;
                if (singlePunch != null)
                {                  
                    // Top padding on the first row and bottom padding on the last set the block
                    // apart from the rows around it.
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.si_number), singlePunch.Siid, true, false));
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.control_records), "1", false, true));
                }

                return returnValue;
            }

            returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.si_number), sportidentCard.Siid, true, false));

            string label = SportidentHelper.GetCardSeriesLabel(sportidentCard.CardType);
            returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.card_series), label, false, false));

            // Battery rows apply to SIAC cards only, and DateTime.MinValue means no date was read.
            if (sportidentCard.CardType.Equals(CardType.SIAC))
            {
                if (sportidentCard.BatteryDate != DateTime.MinValue)
                {
                    string batteryDate = sportidentCard.BatteryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.battery_date), batteryDate, false, false));
                }
                var voltage = sportidentCard.BatteryVoltage;
                if (_showBatteryVoltage)
                {
                    // Voltage is shown when it is non-zero or a battery date exists. It is
                    // formatted to two places and any dot becomes a comma, so 3.05 shows as "3,05
                    // V".
                    if (voltage != 0 || sportidentCard.BatteryDate != DateTime.MinValue)
                    {
                        string batteryvoltage = sportidentCard.BatteryVoltage.ToString("0.00").Replace('.', ',') + " V";
                        returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.battery_capacity), batteryvoltage, false, false));
                    }
                }
            }

            // DateTime.MinValue means no production date, so the row is left out.
            if (sportidentCard.ProductionDate != DateTime.MinValue)
            {
                string productiondate = sportidentCard.ProductionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.manufacturing_date), productiondate, false, false));
            }
            // A major version of 0 is treated as no version having been read.
            if (sportidentCard.SoftwareVersion.Major != 0)
            {
                returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.software_version), sportidentCard.SoftwareVersion.ToString(), false, false));
            }
            if (sportidentCard.SoftwareVersion.Major != 0)
            {
                returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.hardware_version), sportidentCard.HardwareVersion.ToString(), false, false));
            }

            // Autosent data skips the clear counter, the repeated punch times, the reserve times
            // and the control count.
            if (!record.RawCardData.IsAutosendData)
            {
                // The clear counter row is added for these card series only.
                if (sportidentCard.CardType == CardType.SI5X
                    || sportidentCard.CardType == CardType.SI6X
                    || sportidentCard.CardType.Equals(CardType.SIAC))
                {
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.clear_counter), sportidentCard.ClearCounter.ToString(), false, false));
                }

                // Missing punches show "-" here, not the "--" used in the punch table.
                if (_showStandardPunchesInDetailsAgain)
                {
                    string clearTime = "-";
                    if (!sportidentCard.ClearPunch.IsMissingOrEmpty)
                    {
                        DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.ClearPunch);
                        clearTime = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    }
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.clear_time), clearTime, false, false));
                    string checkTime = "-";
                    if (!sportidentCard.CheckPunch.IsMissingOrEmpty)
                    {
                        DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.CheckPunch);
                        checkTime = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    }
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.check_time), checkTime, false, false));
                    string startTime = "-";
                    if (!sportidentCard.StartPunch.IsMissingOrEmpty)
                    {
                        DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.StartPunch);
                        startTime = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    }
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.start_time), startTime, false, false));
                    string finishTime = "-";
                    if (!sportidentCard.FinishPunch.IsMissingOrEmpty)
                    {
                        DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.FinishPunch);
                        finishTime = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    }
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.finish_time), finishTime, false, false));
                }
                // Reserve start and finish rows for SIAC, SI5X and SI6X cards, each showing "-"
                // when absent.
                if (sportidentCard.CardType == CardType.SIAC
                || sportidentCard.CardType == CardType.SI5X
                || sportidentCard.CardType == CardType.SI6X)
                {
                    string startTime = "-";
                    string finishTime = "-";
                    if (!sportidentCard.StartPunchReserve.IsMissingOrEmpty)
                    {
                        DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.StartPunchReserve);
                        startTime = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    }
                    if (!sportidentCard.FinishPunchReserve.IsMissingOrEmpty)
                    {
                        DateTime punchTime = TimeHelper.GetDateTimeFromPunch(sportidentCard.FinishPunchReserve);
                        finishTime = TimeHelper.GetTimeString(punchTime, MiniReader.Application.AppManager.UseDeciseconds);
                    }
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.start_time_reserve), startTime, false, false));
                    returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.finish_time_reserve), finishTime, false, false));
                }
                // Counts all ControlPunchList entries, empty ones included, and closes the block
                // with bottom padding.
                returnValue.Add(new SubItemData(SubItemData.Table2Column, MiniReader.Application.AppManager.BaseContext.Resources.GetString(Resource.String.control_records), sportidentCard.ControlPunchList.Count.ToString(), false, true));
            }

            return returnValue;
        }
    }

    /// <summary>
    /// Row model for the child list: type picks the layout section, and only the fields that
    /// section uses are read.
    /// </summary>
    public class SubItemData
    {
        /// <summary>
        /// Type codes: 0 is the info/upload-log row, 1 the buttons, 2 the punch table and 3 a
        /// two-column row.
        /// </summary>
        public const int Table2Column = 3;
        public const int InfoGeneral = 0;
        public const int Button = 1;
        public const int Table5ColumnControl = 2;
        /// <summary>
        /// Has the same value as InfoGeneral, so both names match the same rows.
        /// </summary>
        public const int UploadLogInformation = 0;

        /// <summary>
        /// One of the type codes above; it decides which section HideNotNeededElements shows.
        /// </summary>
        public int type;
        public string info1_tv_info = string.Empty;
        public string tv_controlNumber = string.Empty;
        public string tv_finishTime = string.Empty;
        public string tv_splitTime = string.Empty;
        public string tv_controlCode = string.Empty;
        public string table2_left = string.Empty;
        public string table2_right = string.Empty;
        /// <summary>
        /// Asks HideNotNeededElements for 48 pixels above or below a two-column row.
        /// </summary>
        public bool paddingTop;
        public bool paddingBottom;

        /// <summary>
        /// Used with object initializers; fields left unset keep string.Empty or false, and type
        /// stays 0.
        /// </summary>
        public SubItemData()
        { }

        /// <summary>
        /// Builds a two-column detail row from a label and a value.
        /// </summary>
        public SubItemData(int type, string left, string right, bool paddingTop = false, bool paddingBottom = false)
        {
            this.type = type;
            this.table2_left = left;
            this.table2_right = right;
            this.paddingTop = paddingTop;
            this.paddingBottom = paddingBottom;
        }

        /// <summary>
        /// A row that carries only its type, used for the info and button rows.
        /// </summary>
        public SubItemData(int type)
        {
            this.type = type;
        }
    }
}
