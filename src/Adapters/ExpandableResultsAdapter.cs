/*
 * Backs an Android expandable list of results with one group per class, showing the class label,
 * length and climb, and competitor counts. Children are ResultsListSubitem rows that hold either a
 * competitor's position, name and time or a print and edit button pair. A single DataList drives
 * every view and count, with no filtering or sorting. Button clicks read the group position from
 * the button's Tag and raise PrintButtonClick or EditCourseDataButtonClick with that group's Id.
 * The list modification methods change DataList and call NotifyDataSetChanged so the list redraws.
 */
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiniReader.Adapters
{
    public class ExpandableResultsAdapter : BaseExpandableListAdapter
    {
        #region Events

        /// <summary>
        /// Both events carry the Id of the DataList item at the position stored in the clicked
        /// button's Tag when the row was drawn.
        /// </summary>
        public event EventHandler<Guid>? EditCourseDataButtonClick;
        public event EventHandler<Guid>? PrintButtonClick;

        #endregion

        #region Properties

        private readonly LayoutInflater _inflater;
        // this the data
        protected List<ResultsListItem> DataList { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The adapter keeps the caller's list instance, so changes the caller makes to it show
        /// after the next NotifyDataSetChanged.
        /// </summary>
        public ExpandableResultsAdapter(LayoutInflater inflater, List<ResultsListItem> dataList)
        {
            _inflater = inflater;
            DataList = dataList;
        }

        #endregion

        #region Overrides

        // get the "group" view, basically the class view
        public override View GetGroupView(int groupPosition, bool isExpanded, View? convertView, ViewGroup? parent)
        {
            View view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.results_list_group_view, null);
            }

            // Any exception while filling the group row is swallowed, and the view is returned as
            // it stands.
            try
            {
                // The class label is hidden when empty, so the row shows only the length, climb
                // and counts.
                if (string.IsNullOrEmpty(DataList[groupPosition].Class))
                {
                    view.FindViewById<TextView>(Resource.Id.course_name).Visibility = ViewStates.Gone;
                }
                else
                {
                    view.FindViewById<TextView>(Resource.Id.course_name).Visibility = ViewStates.Visible;
                }

                view.FindViewById<TextView>(Resource.Id.course_name).Text = DataList[groupPosition].Class;                
                view.FindViewById<TextView>(Resource.Id.event_info).Text = DataList[groupPosition].LengthAndClimb;
                view.FindViewById<TextView>(Resource.Id.num_participants).Text = DataList[groupPosition].CompetitorsAndFinishers;

                // for the icon next to each class title 
                if (isExpanded)
                {
                    view.FindViewById<ImageView>(Resource.Id.expandedImage).SetImageResource(Resource.Drawable.cup_edit);
                }
                else
                {
                    view.FindViewById<ImageView>(Resource.Id.expandedImage).SetImageResource(Resource.Drawable.trophy_results_list);
                }

            }
            catch
            {
            }


            return view;
        }

        /// <summary>
        /// Unlike the group view, this method has no try/catch, so a bad position or child index
        /// throws to the caller.
        /// </summary>
        public override View GetChildView(int groupPosition, int childPosition, bool isLastChild, View? convertView, ViewGroup? parent)
        {
            View view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.results_list_item_view, null);
            }

            ResultsListSubitem subitem = DataList[groupPosition].Children[childPosition];
            if (subitem.isButtonItem())
            {
                view.FindViewById<RelativeLayout>(Resource.Id.data_item).Visibility = ViewStates.Gone;

                // Display print button
                Button printButton = SetButtonVisibility(view, Resource.Id.print_button, subitem.ShowPrintButton);
                // The Tag carries the group position to the handler. Removing the handler before
                // adding it stops a recycled button from collecting duplicate handlers that would
                // raise the event several times.
                printButton.Tag = groupPosition;
                printButton.Click -= Print_Click;
                printButton.Click += Print_Click;
                // The stored reference is what EnablePrintButtons later toggles.
                subitem.PrintButton = printButton;

                // Display edit button
                Button editButton = SetButtonVisibility(view, Resource.Id.edit_course_data_button, subitem.ShowEditButton);

                editButton.Tag = groupPosition;
                editButton.Click -= EditCourseData_Click;
                editButton.Click += EditCourseData_Click;

            }
            else
            {
                view.FindViewById<RelativeLayout>(Resource.Id.data_item).Visibility = ViewStates.Visible;

                // The three text views show the position, name and finish time strings as given,
                // with no formatting here.
                TextView charPos = view.FindViewById<TextView>(Resource.Id.runner_pos);
                TextView charTitle = view.FindViewById<TextView>(Resource.Id.runner_title);
                TextView charCat = view.FindViewById<TextView>(Resource.Id.runner_cat);

                charPos.Text = subitem.Position;
                charTitle.Text = subitem.Name;
                charCat.Text = subitem.FinishTime;

                // Hide all buttons to support view recycling despite containing buttons
                SetButtonVisibility(view, Resource.Id.edit_course_data_button, false);
                SetButtonVisibility(view, Resource.Id.print_button, false);
            }

            return view;
        }

        /// <summary>
        /// The Tag is unboxed to an int that indexes DataList as it is at click time.
        /// </summary>
        void Print_Click(object? sender, EventArgs e)
        {
            Button buttonSender = (sender as Button)!;
            int position = (int)buttonSender.Tag;

            PrintButtonClick?.Invoke(this, DataList[position].Id);

        }

        void EditCourseData_Click(object? sender, EventArgs e)
        {
            Button buttonSender = (sender as Button)!;
            int position = (int)buttonSender.Tag;

            EditCourseDataButtonClick?.Invoke(this, DataList[position].Id);

        }

        /// <summary>
        /// Only subitems whose button row has been drawn have a PrintButton; the others are
        /// skipped.
        /// </summary>
        public void EnablePrintButtons(bool enabled)
        {
            // Enables or disables print buttons to prevent printing when the printer is busy
            foreach (ResultsListItem item in DataList)
            {
                foreach (ResultsListSubitem subitem in item.Children)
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
        /// Gone removes a hidden button from the layout entirely, and the button is returned so the
        /// caller can set its Tag and handlers.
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
        /// The empty check returns 0 before DataList is indexed; otherwise the count is the group's
        /// child count.
        /// </summary>
        public override int GetChildrenCount(int groupPosition)
        {
            // To work around crash on recreate after rotation, which is probably overkill
            if (DataList.Count == 0)
            {
                return 0;
            }

            // Return the size of the child list
            return DataList[groupPosition].Children.Count;
        }

        public override int GroupCount
        {
            get
            {
                return DataList.Count;
            }
        }

        // get datachild for group and position
        public override Java.Lang.Object? GetChild(int groupPosition, int childPosition)
        {
            // Returns null because the views read DataList directly.
            return null;
        }


        // returns the child ID from the respective position
        public override long GetChildId(int groupPosition, int childPosition)
        {
            // Ids are positions, so inserting at the top shifts the id of every later group.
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
            // This was changed from return true; to disable expand on long press on the group
            return false;
        }

        public override bool HasStableIds
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region List modification

        /// <summary>
        /// A null list is ignored. Otherwise the given instance replaces DataList as is, with no
        /// copy and no sort.
        /// </summary>
        public void AddAll(List<ResultsListItem>? dataList)
        {
            if (dataList == null)
                return;

            DataList = dataList;

            NotifyDataSetChanged();
        }

        /// <summary>
        /// Inserts at the top by default, or appends when addAtTop is false; nothing is re-sorted.
        /// </summary>
        public void Add(ResultsListItem item, bool addAtTop = true)
        {
            if (item == null)
                return;

            if (addAtTop)
                DataList.Insert(0, item);
            else
                DataList.Add(item);

            NotifyDataSetChanged();
        }

        /// <summary>
        /// When no Id matches, Find returns null and removing null leaves the list unchanged.
        /// </summary>
        public void Remove(Guid id)
        {
            DataList.Remove(DataList.Find(x => x.Id == id));

            NotifyDataSetChanged();
        }

        public void RemoveAll()
        {
            DataList = new List<ResultsListItem>();

            NotifyDataSetChanged();
        }

        /// <summary>
        /// An unknown Id is ignored, and a known one keeps its position.
        /// </summary>
        public void Update(Guid id, ResultsListItem newItem)
        {
            if (newItem == null)
                return;

            int position = DataList.FindIndex(x => x.Id == id);
            if (position >= 0)
            {
                DataList[position] = newItem;

                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Replaces in place when the Id exists, or otherwise adds the item like Add.
        /// </summary>
        public void AddOrUpdate(Guid id, ResultsListItem newItem, bool addAtTop = true)
        {
            if (newItem == null)
                return;

            int position = DataList.FindIndex(x => x.Id == id);
            if (position >= 0)
            {
                DataList[position] = newItem;

                NotifyDataSetChanged();
            }
            else
            {
                if (addAtTop)
                    DataList.Insert(0, newItem);
                else
                    DataList.Add(newItem);

                NotifyDataSetChanged();
            }
        }
        #endregion
    }
}
