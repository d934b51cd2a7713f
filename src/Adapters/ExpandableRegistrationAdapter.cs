/*
 * Expandable list adapter for registrations. Each group is one RegistrationListItem showing its
 * name and class; its children are info rows plus a row with edit and delete buttons. DataList
 * holds all items and SearchList the ones shown. They may be the same list instance or separate
 * ones; mutators update both, and some re-sort by the remembered sort option. The nested filter
 * matches name or card number against DataList and replaces SearchList with the sorted matches.
 * Button clicks raise EditButtonClick or DeleteButtonClick with the item's Id, found through the
 * group position stored in the button's Tag.
 */
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using MiniReader.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MiniReader.Adapters
{
    public class ExpandableRegistrationAdapter : BaseExpandableListAdapter, IFilterable
    {
	    private readonly LayoutInflater _inflater;
        public event EventHandler<Guid> EditButtonClick;
        public event EventHandler<Guid> DeleteButtonClick;
        /// <summary>
        /// Full set of items, the source for filtering and ResetSearch.
        /// </summary>
        protected List<RegistrationListItem> DataList { get; set; }
        /// <summary>
        /// What the view displays: GroupCount, group views, child views and click lookups all index
        /// into this list.
        /// </summary>
        protected List<RegistrationListItem> SearchList { get; set; }
        /// <summary>
        /// Remembered so that ResetSearch, filtering and later inserts reapply the last chosen
        /// order.
        /// </summary>
        private SortOption _sortOption { get; set; }
        public Filter Filter { get; }
        
        /// <summary>
        /// The caller's list is used directly, not copied, as both DataList and SearchList, and is
        /// not sorted here. Later inserts through Add therefore change the caller's list.
        /// </summary>
        public ExpandableRegistrationAdapter(LayoutInflater inflater, List<RegistrationListItem> dataList)
        {
			_inflater = inflater;
			DataList = dataList;
			SearchList = dataList;
            Filter = new SearchRegistrationFilter(this);
            _sortOption = SortOption.RegistrationTime;
        }

        /// <summary>
        /// Sorts only the current SearchList, newest entry time first, into a new list; DataList
        /// keeps its order until something re-sorts it.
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

        /// <summary>
        /// Name sorts are ascending under the default string comparer, unlike the time sorts, which
        /// put the newest first.
        /// </summary>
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
        /// Drops any filter by rebuilding SearchList from all of DataList in the remembered order.
        /// </summary>
        public void ResetSearch()
        {
            SearchList = SortByOption(DataList, _sortOption);
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Returns a new list and leaves the input untouched. OrderBy is stable, so items with
        /// equal keys keep their input order.
        /// </summary>
        private static List<RegistrationListItem> SortByOption(List<RegistrationListItem> datalist, SortOption sortOption)
        {
            List<RegistrationListItem> dataList = new List<RegistrationListItem>();
            switch (sortOption)
            {
                case SortOption.RegistrationTime:
                    dataList = datalist.OrderByDescending(x => x.EntryTime).ToList();
                    break;
                case SortOption.ReadoutTime:
                    dataList = datalist.OrderByDescending(x => x.ReadoutTime).ToList();
                    break;
                case SortOption.FirstName:
                    dataList = datalist.OrderBy(x => x.FirstName).ToList();
                    break;
                case SortOption.FamilyName:
                    dataList = datalist.OrderBy(x => x.FamilyName).ToList();
                    break;
                default:
                    break;
            }
            return dataList;
        }

        public override View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent)
        {
			var view = convertView;
			// Reuses convertView when the list recycles a row and inflates the group layout only
			// for a new one.
			if (view == null)
			{
				view = _inflater.Inflate(Resource.Layout.layout_category_registrationlist, null);
			}

			var textView = view.FindViewById<TextView>(Resource.Id.lblReadoutListParent);
            var classTextView = view.FindViewById<TextView>(Resource.Id.registrationListCourse);
            var arrowImageView = view.FindViewById<ImageView>(Resource.Id.registrationListExpand);

			try
			{
                if (String.IsNullOrEmpty(SearchList[groupPosition].Name))
                {
                    textView.Visibility = ViewStates.Gone;
                }
                else
                {
                    textView.Visibility = ViewStates.Visible;
                }
				textView.Text = SearchList[groupPosition].Name;
                classTextView.Text = SearchList[groupPosition].Class;
				// The arrow points up for an expanded group and down for a collapsed one.
				if (isExpanded)
				{
					arrowImageView.SetImageResource(Resource.Drawable.ic_arrow_drop_up_black_24dp);
				}
				else
				{
					arrowImageView.SetImageResource(Resource.Drawable.ic_arrow_drop_down_black_24dp);
				}
			}
			catch
			{

			}
			return view;
        }
        
        public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent)
        {
			var view = convertView;
			if (view == null)
			{
				view = _inflater.Inflate(Resource.Layout.layout_registrationlist_item, null);
			}

            // Children are read straight from SearchList, since GetChild returns null.
            var subItem = SearchList[groupPosition].Children[childPosition];
            
            // A button row hides the info block and an info row hides both buttons. A recycled
            // view may come from the other kind, so each branch sets both parts.
            if (subItem.isButtonItem())
            {
                var infoLinearLayout = view.FindViewById<RelativeLayout>(Resource.Id.registrationInfoLayout);
                infoLinearLayout.Visibility = ViewStates.Gone;

                var editButton = SetButtonVisibility(view, Resource.Id.buttonRegistrationitemEdit, subItem.ShowEditButton);
                // The group position stored here is turned back into an item Id through SearchList
                // when the button is clicked.
                editButton.Tag = groupPosition;
                // Recycled views keep their handlers. Without removing first, each reuse would add
                // another subscription, and one click would raise the event several times.
                editButton.Click -= Edit_Click;
                editButton.Click += Edit_Click;

                var deleteButton = SetButtonVisibility(view, Resource.Id.buttonRegistrationitemDelete, subItem.ShowPrintButton);
                deleteButton.Tag = groupPosition;
                deleteButton.Click -= Delete_Click;
                deleteButton.Click += Delete_Click;
            }
            else
            {
                var infoLinearLayout = view.FindViewById<RelativeLayout>(Resource.Id.registrationInfoLayout);
                infoLinearLayout.Visibility = ViewStates.Visible;
                var infoTextView = view.FindViewById<TextView>(Resource.Id.registrationinfoText);
                infoTextView.Text = subItem.Info;

                SetButtonVisibility(view, Resource.Id.buttonRegistrationitemEdit, false);
                SetButtonVisibility(view, Resource.Id.buttonRegistrationitemDelete, false);
            }
			return view;
        }

        /// <summary>
        /// The position comes from this view's last binding and is resolved against SearchList as
        /// it is at click time.
        /// </summary>
        private void Edit_Click(object sender, EventArgs e)
        {
            var senderButton = (Button)sender;
            var listItemPosition = (int)senderButton.Tag;
            EditButtonClick?.Invoke(this, SearchList[listItemPosition].Id);
        }

        private void Delete_Click(object sender, EventArgs e)
        {
            var senderButton = (Button)sender;
            var listItemPosition = (int)senderButton.Tag;
            DeleteButtonClick?.Invoke(this, SearchList[listItemPosition].Id);
        }

        /// <summary>
        /// Returns the button so callers can also set its Tag and click handlers.
        /// </summary>
        private Button SetButtonVisibility(View viewitem, int resourceId, bool visible)
        {
            var button = viewitem.FindViewById<Button>(resourceId);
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
        /// Returns 0 for an empty SearchList instead of indexing into it.
        /// </summary>
        public override int GetChildrenCount(int groupPosition)
        {
            if (SearchList.Count == 0)
            {
                return 0;
            }
            return SearchList[groupPosition].Children.Count;
        }

        public override int GroupCount => SearchList.Count;

        /// <summary>
        /// GetChild and GetGroup expose no data; the views read SearchList directly.
        /// </summary>
        public override Java.Lang.Object GetChild(int groupPosition, int childPosition)
        {
            return null;
        }

        public override long GetChildId(int groupPosition, int childPosition)
        {
            return childPosition;
        }

        public override Java.Lang.Object GetGroup(int groupPosition)
        {
            return null;
        }

        /// <summary>
        /// Ids are plain positions and HasStableIds is false, so ids shift whenever sorting or
        /// filtering reorders SearchList.
        /// </summary>
        public override long GetGroupId(int groupPosition)
        {
            return groupPosition;
        }

        public override bool IsChildSelectable(int groupPosition, int childPosition)
        {
            return false;
        }

        public override bool HasStableIds => false;

        /// <summary>
        /// Null input leaves the adapter unchanged. Otherwise the sorted copy becomes a single
        /// instance shared by both lists, which also discards any active filter.
        /// </summary>
        public void AddAll(List<RegistrationListItem> dataList)
        {
            if (dataList == null)
            {
                return;
            }
            dataList = SortByOption(dataList, _sortOption);
            DataList = dataList;
            SearchList = dataList;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The item is placed in DataList and, when SearchList is a separate list, in SearchList
        /// too; it is not re-sorted.
        /// </summary>
        public void Add(RegistrationListItem item, bool addAtTop = true)
        {
            if (item == null)
            {
                return;
            }
            if (addAtTop)
            {
                DataList.Insert(0, item);
                // When both properties hold the same instance, a second insert would add the item
                // twice.
                if (!ReferenceEquals(SearchList, DataList))
                {
                    SearchList.Insert(0, item);
                }
            }
            else
            {
                DataList.Add(item);
                if (!ReferenceEquals(SearchList, DataList))
                {
                    SearchList.Add(item);
                }
            }
            NotifyDataSetChanged();
        }

        /// <summary>
        /// If no item has the Id, Find returns null and Remove removes nothing. When both lists
        /// share one instance, the second Remove finds nothing because the item is already gone.
        /// Re-sorting leaves SearchList as a new instance separate from DataList.
        /// </summary>
        public void Remove(Guid id)
        {
            DataList.Remove(DataList.Find(x => x.Id == id));
            SearchList.Remove(SearchList.Find(x => x.Id == id));
            SearchList = SortByOption(SearchList, _sortOption);
            NotifyDataSetChanged();
        }

        /// <summary>
        /// DataList is replaced with an empty list and SearchList is set to the same instance.
        /// </summary>
        public void RemoveAll()
        {
            DataList = new List<RegistrationListItem>();
            SearchList = DataList;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Does nothing unless the Id is in DataList. DataList keeps its order, while SearchList is
        /// re-sorted into a new instance.
        /// </summary>
        public void Update(Guid id, RegistrationListItem newItem)
        {
            if (newItem == null)
            {
                return;
            }
            var datalistIndex = DataList.FindIndex(x => x.Id == id);
            var searchlistIndex = SearchList.FindIndex(x => x.Id == id);
            if (datalistIndex >= 0)
            {
                DataList[datalistIndex] = newItem;
                if (searchlistIndex >= 0)
                {
                    SearchList[searchlistIndex] = newItem;
                }
                SearchList = SortByOption(SearchList, _sortOption);
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// An existing Id is replaced in place, with no re-sort and the filter kept. A new Id is
        /// inserted, DataList is re-sorted, and SearchList is set to DataList, which drops any
        /// active filter. With FamilyName order and an equal family name already present, addAtTop
        /// true puts the new item before the existing one, because the stable sort keeps insertion
        /// order for ties.
        /// </summary>
        public void AddOrUpdate(Guid id, RegistrationListItem newItem, bool addAtTop = true)
        {
            if (newItem == null)
            {
                return;
            }
            var datalistIndex = DataList.FindIndex(x => x.Id == id);
            var searchlistIndex = SearchList.FindIndex(x => x.Id == id);
            if (datalistIndex >= 0)
            {
                DataList[datalistIndex] = newItem;
                if (searchlistIndex >= 0)
                {
                    SearchList[searchlistIndex] = newItem;
                }
                NotifyDataSetChanged();
            }
            else
            {
                if (addAtTop)
                {
                    DataList.Insert(0, newItem);
                }
                else
                {
                    DataList.Add(newItem);
                }
                DataList = SortByOption(DataList, _sortOption);
                SearchList = DataList;
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Children in display order: a card-number row, a club row, then a row with both button
        /// flags true, which GetChildView renders as the edit and delete buttons.
        /// </summary>
        public static RegistrationListItem CreateRegistration(Guid id, string firstName, string familyName, string course, long entryTime, long readoutTime, string cardNumber, string club)
        {
            List<RegistrationListSubitem> childList = new List<RegistrationListSubitem>();
            childList.Add(new RegistrationListSubitem(cardNumber));
            childList.Add(new RegistrationListSubitem(club));
            childList.Add(new RegistrationListSubitem(true));
            RegistrationListItem registrationListItem = new RegistrationListItem(firstName, familyName, course, cardNumber, entryTime, readoutTime, id, childList);
            return registrationListItem;
        }

        private enum SortOption
        {
            RegistrationTime,
            ReadoutTime,
            FirstName,
            FamilyName
        }

        /// <summary>
        /// Android runs PerformFiltering on a worker thread and PublishResults on the UI thread;
        /// only PublishResults writes SearchList.
        /// </summary>
        private class SearchRegistrationFilter : Filter
        {
            private readonly ExpandableRegistrationAdapter _adapter;

            public SearchRegistrationFilter(ExpandableRegistrationAdapter adapter)
            {
                _adapter = adapter;
            }

            protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
            {
                var results = new FilterResults();
                string searchFor = constraint.ToString();
                List<RegistrationListItem> SearchResult = new List<RegistrationListItem>();
                // Case-insensitive substring match, under the current culture, on the full name or
                // the card number; for example "12" matches card number "81234". An empty search
                // string matches every item because IndexOf returns 0.
                var filtereItems = _adapter.DataList.FindAll(i => CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.Name, searchFor, CompareOptions.IgnoreCase) >= 0 || CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.CardNumber, searchFor, CompareOptions.IgnoreCase) >= 0);
                List<RegistrationListItem> sortedList = SortByOption(filtereItems, _adapter._sortOption);
                foreach (var element in sortedList)
                {
                    SearchResult.Add(element);
                }
                // The list is wrapped in JavaObject so it can be stored in FilterResults.Values,
                // which holds a Java object.
                results.Values = new JavaObject<List<RegistrationListItem>>(SearchResult);
                results.Count = SearchResult.Count;
                return results;
            }

            /// <summary>
            /// Only SearchList is replaced, so DataList stays complete for ResetSearch or a later
            /// filter.
            /// </summary>
            protected override void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results)
            {
                var javaObject = (JavaObject<List<RegistrationListItem>>)results.Values;
                var items = javaObject.Value;
                _adapter.SearchList = items;
                _adapter.NotifyDataSetChanged();
            }
        }
    }
}
