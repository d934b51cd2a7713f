/*
 * Backs an Android expandable list of readouts. Each group is a ReadoutListItem, and its children
 * are ReadoutListSubitem rows that hold either split data or a pair of edit and print buttons. Two
 * lists are kept: DataList holds every item, and SearchList holds what is shown. Every view, count
 * and click lookup reads SearchList. The nested filter builds a matching, sorted copy of DataList
 * and swaps it into SearchList. The sort and list modification methods reorder or replace
 * SearchList and then call NotifyDataSetChanged so the list redraws. Button clicks turn the group
 * position stored in the button's Tag back into the item's Id and raise one of the two events.
 */
using Android.Text;
using Android.Views;
using Android.Widget;
using MiniReader.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiniReader.Adapters
{
    public class ExpandableReadoutAdapter : BaseExpandableListAdapter, IFilterable
    {
        #region Events

        /// <summary>
        /// Raised with the Id of the SearchList item at the position stored in the clicked edit
        /// button's Tag, so the Id belongs to the row as it was when last drawn.
        /// </summary>
        public event EventHandler<Guid>? EditButtonClick;
        public event EventHandler<Guid>? PrintButtonClick;

        #endregion

        #region Properties

        private readonly LayoutInflater _inflater;

        /// <summary>
        /// DataList is the full set, and SearchList is the shown subset. They are often the same
        /// List instance (after the constructor, AddAll, RemoveAll, or AddOrUpdate adding an item),
        /// so an in-place change to one then shows in the other.
        /// </summary>
        protected List<ReadoutListItem> DataList { get; set; }
        protected List<ReadoutListItem> SearchList { get; set; }

        /// <summary>
        /// Remembers the last chosen order, so filtering, ResetSearch and the list modifications
        /// reapply it; the constructor starts it at ReadoutTime.
        /// </summary>
        private SortOption _sortOption { get; set; }
        #endregion

        #region Filters

        class SearchCompetitorFilter : Filter
        {
            private readonly ExpandableReadoutAdapter _adapter;
            public SearchCompetitorFilter(ExpandableReadoutAdapter adapter)
            {
                _adapter = adapter;
            }

            /// <summary>
            /// Android runs this off the UI thread. An item matches when the constraint occurs
            /// anywhere in its Name or its CardNumber, compared case-insensitively with the current
            /// culture; for example "ann" matches a Name of "Anna" or "Joanne". An empty constraint
            /// is found at index 0 of every string, so it matches all items.
            /// </summary>
            protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
            {
                var returnObj = new FilterResults();

                //want to search for . Case insensitive and all
                var searchFor = constraint.ToString();

                var results = new List<ReadoutListItem>();

                //for each item retrieve from the list, check if it matches the search

                var list = _adapter.DataList.FindAll(i =>
                (CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.Name, searchFor, CompareOptions.IgnoreCase) >= 0)
                || (CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.CardNumber, searchFor, CompareOptions.IgnoreCase) >= 0));

                // Sorting by the remembered option keeps filtered results in the same order the
                // unfiltered list would have.
                var sortedList = ExpandableReadoutAdapter.SortByOption(list, _adapter._sortOption);

                foreach (var item in sortedList)
                {
                    results.Add(item);
                }


                // FilterResults.Values needs a Java object, so the managed list is wrapped here
                // and unwrapped again in PublishResults.
                returnObj.Values = new MiniReader.Entities.JavaObject<List<ReadoutListItem>>(results);

                returnObj.Count = results.Count;

                //get all present and assigned to result
                return returnObj;
            }

            /// <summary>
            /// Runs on the UI thread. The new list replaces SearchList, so afterwards SearchList is
            /// a separate instance from DataList.
            /// </summary>
            protected override void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results)
            {
                var objectHolder = (JavaObject<List<ReadoutListItem>>)results.Values;

                _adapter.SearchList = objectHolder.Value;

                _adapter.NotifyDataSetChanged();
            }
        }


        #endregion

        private enum SortOption
        {
            RegistrationTime,
            ReadoutTime,
            FirstName,
            FamilyName
        }

        #region Constructor

        /// <summary>
        /// Both lists start as the caller's own instance, and no sort is applied here, so items
        /// show in the given order until a sort, filter or modification.
        /// </summary>
        public ExpandableReadoutAdapter(LayoutInflater inflater, List<ReadoutListItem> dataList)
        {
            _inflater = inflater;
            DataList = dataList;
            SearchList = dataList;
            Filter = new SearchCompetitorFilter(this);
            _sortOption = SortOption.ReadoutTime;

        }

        public Filter Filter { get; }

        /// <summary>
        /// Each SortBy method sorts only SearchList into a new list, leaving DataList's order
        /// untouched. Times sort newest first, and names sort ascending. OrderBy is stable, so
        /// items with equal keys keep their previous relative order.
        /// </summary>
        public void SortByRegistrationTime()
        {
            _sortOption = SortOption.RegistrationTime;

            SearchList = SearchList.OrderByDescending(x => x.EntryTime).ToList();

            NotifyDataSetChanged();
        }

        public void SortByReadoutTime()
        {
            _sortOption = SortOption.ReadoutTime;

            SearchList = SearchList.OrderByDescending(x => x.ReadoutTime).ToList();

            NotifyDataSetChanged();
        }


        public void SortByFirstName()
        {
            _sortOption = SortOption.FirstName;

            SearchList = SearchList.OrderBy(x => x.FirstName).ToList();

            NotifyDataSetChanged();
        }

        public void SortByFamilyName()
        {
            _sortOption = SortOption.FamilyName;

            SearchList = SearchList.OrderBy(x => x.FamilyName).ToList();

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Drops any active filter by rebuilding SearchList from all of DataList in the remembered
        /// order.
        /// </summary>
        public void ResetSearch()
        {
            SearchList = SortByOption(DataList, _sortOption);

            NotifyDataSetChanged();

        }

        /// <summary>
        /// Always returns a new list and never reorders the one passed in. Each of the four enum
        /// values has a case; the time options sort descending and the name options ascending.
        /// </summary>
        private static List<ReadoutListItem> SortByOption(List<ReadoutListItem> datalist, SortOption sortOption)
        {
            var sortedlist = new List<ReadoutListItem>();

            switch (sortOption)
            {
                    
                case SortOption.RegistrationTime:
                    sortedlist = datalist.OrderByDescending(x => x.EntryTime).ToList();
                    break;
                    
                case SortOption.ReadoutTime:
                    sortedlist = datalist.OrderByDescending(x => x.ReadoutTime).ToList();
                    break;

                case SortOption.FirstName:
                    sortedlist = datalist.OrderBy(x => x.FirstName).ToList();
                    break;

                case SortOption.FamilyName:
                    sortedlist = datalist.OrderBy(x => x.FamilyName).ToList();
                    break;

            }

            return sortedlist;

        }
        #endregion
        #region Overrides

        // get the "group" view, basically the competitor view, inside the expandable list
        public override View GetGroupView(int groupPosition, bool isExpanded, View? convertView, ViewGroup? parent)
        {
            View view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.readout_list_group_view, null);
            }


            // Any exception while filling the row is swallowed, and the view is still returned as
            // it stands.
            try
            {
                // Hiding the title when the name is empty keeps a blank line from taking space in
                // the group row.
                if (string.IsNullOrEmpty(SearchList[groupPosition].Name))
                {
                    view.FindViewById<TextView>(Resource.Id.title_with_dif_text).Visibility = ViewStates.Gone;
                }
                else
                {
                    view.FindViewById<TextView>(Resource.Id.title_with_dif_text).Visibility = ViewStates.Visible;
                }

                view.FindViewById<TextView>(Resource.Id.title_with_dif_text).Text = SearchList[groupPosition].Name;
                view.FindViewById<TextView>(Resource.Id.label_course).Text = SearchList[groupPosition].Class;
                view.FindViewById<TextView>(Resource.Id.info_sorted).Text = SearchList[groupPosition].Result;
                

                // The group icon switches between two drawables to show whether the group is open.
                if (isExpanded)
                {
                    view.FindViewById<ImageView>(Resource.Id.expandedImageView_id).SetImageResource(Resource.Drawable.cup_edit);
                }
                else
                {
                    view.FindViewById<ImageView>(Resource.Id.expandedImageView_id).SetImageResource(Resource.Drawable.trophy_readouts);
                }

            }
            catch
            {
            }

            return view;
        }

        public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View? convertView, ViewGroup? parent)
        {
            View view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.readout_list_item_view, null);
            }

            ReadoutListSubitem subitem = SearchList[groupPosition].Children[childPosition];
            // A button row hides the data area and shows only the buttons its subitem asks for.
            if (subitem.isButtonItem())
            {
                view.FindViewById<RelativeLayout>(Resource.Id.data_item).Visibility = ViewStates.Gone;

                // Display edit button
                Button editButton = SetButtonVisibility(view, Resource.Id.button_edit, subitem.ShowEditButton);

                // The Tag carries the group position to the click handler. Removing the handler
                // before adding it keeps exactly one handler on a recycled button.
                editButton.Tag = groupPosition;
                editButton.Click -= Edit_Click;
                editButton.Click += Edit_Click;

                // Display print button
                Button printButton = SetButtonVisibility(view, Resource.Id.button_print, subitem.ShowPrintButton);

                printButton.Tag = groupPosition;
                printButton.Click -= Print_Click;
                printButton.Click += Print_Click;
                // Keeping the button on the subitem lets EnablePrintButtons reach it later without
                // a view lookup.
                subitem.PrintButton = printButton;

            }
            else
            {
                view.FindViewById<RelativeLayout>(Resource.Id.data_item).Visibility = ViewStates.Visible;

                view.FindViewById<TextView>(Resource.Id.runner_control_number).Text = subitem.ControlNumber;
                view.FindViewById<TextView>(Resource.Id.runner_control_code).Text = subitem.ControlCode;
                view.FindViewById<TextView>(Resource.Id.runner_time).Text = subitem.SplitTime;
                view.FindViewById<TextView>(Resource.Id.runner_time_cumulative).Text = subitem.FinishTime;

                // Data rows hide both buttons, because a recycled view may come from a button row.
                SetButtonVisibility(view, Resource.Id.button_edit, false);
                SetButtonVisibility(view, Resource.Id.button_print, false);

            }

            return view;
        }

        /// <summary>
        /// The Tag holds a boxed int, which the cast unboxes into an index into SearchList as it is
        /// now.
        /// </summary>
        void Edit_Click(object? sender, EventArgs e)
        {
            Button buttonSender = (sender as Button)!;
            int position = (int)buttonSender.Tag;

            EditButtonClick?.Invoke(this, SearchList[position].Id);
        }

        void Print_Click(object? sender, EventArgs e)
        {
            Button buttonSender = (sender as Button)!;
            int position = (int)buttonSender.Tag;

            PrintButtonClick?.Invoke(this, SearchList[position].Id);
        }

        /// <summary>
        /// Walks only SearchList. A subitem whose button row has never been drawn has a null
        /// PrintButton and is skipped.
        /// </summary>
        public void EnablePrintButtons(bool enabled)
        {
            // Enables or disables print buttons to prevent printing when the printer is busy
            foreach (ReadoutListItem item in SearchList)
            {
                foreach (ReadoutListSubitem subitem in item.Children)
                {
                    if (subitem.isButtonItem())
                    {
                        if (subitem.PrintButton != null)
                        {
                            subitem.PrintButton.Enabled = enabled;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses Gone rather than Invisible, so a hidden button takes no space, and returns the
        /// button so the caller can wire it.
        /// </summary>
        Button SetButtonVisibility(View viewitem, int resourceId, bool visible)
        {
            Button button = viewitem.FindViewById<Button>(resourceId);

            if (visible)
            {
                button.Visibility = ViewStates.Visible;
            }
            else
            {
                button.Visibility = ViewStates.Gone;
            }

            return button;
        }

        /// <summary>
        /// The empty check returns 0 before any index is used; otherwise the count comes from the
        /// group's Children.
        /// </summary>
        public override int GetChildrenCount(int groupPosition)
        {
            // To work around crash on recreate after rotation, which is probably overkill
            if (SearchList.Count == 0)
            {
                return 0;
            }

            // Return the size of the child list
            return SearchList[groupPosition].Children.Count;
        }

        public override int GroupCount
        {
            get
            {
                return SearchList.Count;
            }
        }

        // get datachild for group and position
        public override Java.Lang.Object? GetChild(int groupPosition, int childPosition)
        {
            // Returns null because the views read SearchList directly instead of going through
            // GetChild or GetGroup.
            return null;
        }


        // returns the child ID from the respective position
        public override long GetChildId(int groupPosition, int childPosition)
        {
            // Child and group ids are just positions, so they change whenever the list is sorted,
            // filtered or modified.
            return childPosition;
        }

        // get datagroup for particular position
        public override Java.Lang.Object? GetGroup(int groupPosition)
        {
            return null;
        }


        // returns the group ID for the respectivive position
        public override long GetGroupId(int groupPosition)
        {
            return groupPosition;
        }

        public override bool IsChildSelectable(int groupPosition, int childPosition)
        {
            // Changed to return false to disable long press to expand the list
            return false;
        }

        /// <summary>
        /// False matches the position-based ids above, which do not follow an item when it moves.
        /// </summary>
        public override bool HasStableIds
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region List modification

        /// <summary>
        /// A null list is ignored. Otherwise a sorted copy replaces both lists as one shared
        /// instance, which also discards any active filter.
        /// </summary>
        public void AddAll(List<ReadoutListItem>? dataList)
        {
            if (dataList == null)
                return;

            dataList = SortByOption(dataList, _sortOption);

            DataList = dataList;
            SearchList = dataList;

            NotifyDataSetChanged();
        }

        /// <summary>
        /// The item goes to the top or bottom without re-sorting. If SearchList is a separate
        /// filtered list, the item is added there too even when it would not match the filter.
        /// </summary>
        public void Add(ReadoutListItem item, bool addAtTop = true)
        {
            if (item == null)
                return;

            // The item is added to DataList, and to SearchList too when it is a separate instance.
            if (addAtTop)
                DataList.Insert(0, item);
            else
                DataList.Add(item);

            // When both names point at one list, the insert above already covers SearchList, and a
            // second insert would show the item twice.
            if (!ReferenceEquals(SearchList, DataList))
            {
                if (addAtTop)
                    SearchList.Insert(0, item);
                else
                    SearchList.Add(item);
            }

            NotifyDataSetChanged();
            }

        /// <summary>
        /// List.Find returns null when no Id matches, and removing null then does nothing. The
        /// re-sort leaves SearchList as a new list separate from DataList.
        /// </summary>
        public void Remove(Guid id)
        {
            DataList.Remove(DataList.Find(x => x.Id == id));
            SearchList.Remove(SearchList.Find(x => x.Id == id));
            SearchList = SortByOption(SearchList, _sortOption);

            NotifyDataSetChanged();
        }

        public void RemoveAll()
        {
            DataList = new List<ReadoutListItem>();
            SearchList = DataList;

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Does nothing when the Id is not in DataList. The item keeps its slot in DataList, but
        /// SearchList is re-sorted so a changed sort key moves the row.
        /// </summary>
        public void Update(Guid id, ReadoutListItem newItem)
        {
            if (newItem == null)
                return;

            int datalistIndex = DataList.FindIndex(x => x.Id == id);
            int searchlistIndex = SearchList.FindIndex(x => x.Id == id);
            if (datalistIndex >= 0)
            {
                DataList[datalistIndex] = newItem;
                if (searchlistIndex >= 0)
                    SearchList[searchlistIndex] = newItem;
                SearchList = SortByOption(SearchList, _sortOption);

                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// An existing item is replaced in place without re-sorting. A new item is inserted and
        /// DataList is re-sorted into a new list that SearchList then shares, dropping any filter.
        /// Because the sort is stable, addAtTop only decides order among equal keys; for example, a
        /// new item with the same ReadoutTime as another lands before it when added at the top.
        /// </summary>
        public void AddOrUpdate(Guid id, ReadoutListItem newItem, bool addAtTop = true)
        {
            if (newItem == null)
                return;

            int datalistIndex = DataList.FindIndex(x => x.Id == id);
            int searchlistIndex = SearchList.FindIndex(x => x.Id == id);
            if (datalistIndex >= 0)
            {
                DataList[datalistIndex] = newItem;
                if (searchlistIndex >= 0)
                    SearchList[searchlistIndex] = newItem;

                NotifyDataSetChanged();
            }
            else
            {
                if (addAtTop)
                    DataList.Insert(0, newItem);
                else
                    DataList.Add(newItem);
                DataList = SortByOption(DataList, _sortOption);

                SearchList = DataList;

                NotifyDataSetChanged();
            }
        }
        #endregion
    }
}
