/*
 * Backs a flat Android list for editing one card's split times. Each row shows a control number
 * and code, or a start or finish label, along with the weekday and clock time. Delete and edit
 * icons are shown or hidden according to the split's Status and Source. Clicking an icon raises
 * DeleteButtonClicked or EditButtonClicked with the row position, and the caller can then use
 * Remove or Update. Those methods change SplitTimes in place, which is the caller's own list, and
 * refresh the view.
 */
using Android.App;
using Android.Widget;
using System;
using System.Collections.Generic;
using MiniReader.Entities.Event;
using static MiniReader.Entities.Event.SplitTime;
using Android.Views;
using MiniReader.Helpers;
using Android.Graphics;
using MiniReader.Application.Event;
using MiniReader.Application;

namespace MiniReader.Adapters
{
    public class ListAdapterEditSplitTimes : BaseAdapter
    {
        public const string TAG = "ListAdapterEditSplitTimes";

        // Underlying data
        public List<SplitTime> SplitTimes { get; private set; }
        /// <summary>
        /// The activity supplies both the layout inflater and the localized label strings.
        /// </summary>
        Activity _context;

        public event EventHandler<int>? DeleteButtonClicked;
        public event EventHandler<int>? EditButtonClicked;

        public ListAdapterEditSplitTimes(Activity context, List<SplitTime> splitTimes)
        {
            SplitTimes = splitTimes;
            _context = context;
        }

        /// <summary>
        /// Returns null because GetView reads SplitTimes by position directly.
        /// </summary>
        public override Java.Lang.Object? GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View? convertView, ViewGroup? parent)
        {
            View view = convertView;
            if (view == null)
            {
                // Passing the parent with attach set to false applies the parent's layout
                // parameters without adding the row, which the list does itself.
                view = _context.LayoutInflater.Inflate(Resource.Layout.splits_list_row_edit, parent, false);
            }

            var controlNumberTextView = view.FindViewById<TextView>(Resource.Id.controlNumberTextView);
            var controlCodeTextView = view.FindViewById<TextView>(Resource.Id.controlCodeTextView);
            var weekDayTextView = view.FindViewById<TextView>(Resource.Id.timeWeekDayTextView);
            var timeTextView = view.FindViewById<TextView>(Resource.Id.timeTextView);
            var deleteControlImageView = view.FindViewById<ImageView>(Resource.Id.deleteControlImageView);
            var editControlImageView = view.FindViewById<ImageView>(Resource.Id.editControlImageView);

            // Any resolution finer than whole seconds shows tenths.
            bool showDeciseconds =  EventManager.EventRecord.RaceData.TimeResolution != TimeResolution.Seconds;

            // Set the default color
            controlNumberTextView.SetTextColor(Color.Black);
            // All four colors are reset on every call because a recycled row may still be gray
            // from an Additional start or finish punch.
            controlCodeTextView.SetTextColor(Color.Black);
            weekDayTextView.SetTextColor(Color.Black);
            timeTextView.SetTextColor(Color.Black);

            // Only start and finish rows turn gray for Additional status; ordinary control rows
            // stay black whatever their status.
            if (SplitTimes[position].IsStartPunch)
            {
                controlNumberTextView.Text = this._context.GetString(Resource.String.start_time_label);
                controlCodeTextView.Text = "";

                if (SplitTimes[position].Status == SplitTimeStatus.Additional)
                {
                    controlNumberTextView.SetTextColor(Color.Gray);
                    controlCodeTextView.SetTextColor(Color.Gray);
                    weekDayTextView.SetTextColor(Color.Gray);
                    timeTextView.SetTextColor(Color.Gray);
                }
            }
            else if (SplitTimes[position].IsFinishPunch)
            {
                controlNumberTextView.Text = this._context.GetString(Resource.String.finish_time_label);
                controlCodeTextView.Text = "";

                if (SplitTimes[position].Status == SplitTimeStatus.Additional)
                {
                    controlNumberTextView.SetTextColor(Color.Gray);
                    controlCodeTextView.SetTextColor(Color.Gray);
                    weekDayTextView.SetTextColor(Color.Gray);
                    timeTextView.SetTextColor(Color.Gray);
                }
            }
            else
            {
                controlNumberTextView.Text = SplitTimes[position].ControlNumber;
                controlCodeTextView.Text = SplitTimes[position].ControlCode;
            }

            // A Missing split shows the missing label instead of a time and has no weekday.
            if (SplitTimes[position].Status == SplitTimeStatus.Missing)
            {
                deleteControlImageView.Visibility = ViewStates.Invisible; // Once a punch has been deleted, we can't delete it again, otherwise we can have unwanted results

                timeTextView.Text = this._context.GetString(Resource.String.missing_label);
                weekDayTextView.Text = "";
            }
            else
            {
                deleteControlImageView.Visibility = ViewStates.Visible;

                // The time gets tenths when the event's resolution is finer than seconds, and the
                // weekday name uses the app's language code.
                timeTextView.Text = TimeHelper.GetTimeString(SplitTimes[position].ClockTime, showDeciseconds);
                weekDayTextView.Text = TimeHelper.GetAbbreviatedDayName(SplitTimes[position].ClockTime, AppManager.LanguageCode);
            }

            // Punches and split times not synchronized with the input from the card. Will not be overwritten
            if (SplitTimes[position].Source != SplitTimeSource.Card && SplitTimes[position].Source != SplitTimeSource.CardOverride)
            {
                // This check runs after the Missing check, so any source other than Card or
                // CardOverride hides delete even for a split that is not Missing.
                deleteControlImageView.Visibility = ViewStates.Invisible;
            }

            // These are imported from IOF XML, and shouldn't be changed
            if (SplitTimes[position].Source == SplitTimeSource.StartList || SplitTimes[position].Source == SplitTimeSource.ClassMassStartTime)
            {
                // Start list and class mass start times hide edit, while every other source shows
                // it, whatever the status.
                editControlImageView.Visibility = ViewStates.Invisible;
            }
            else
            { 
                editControlImageView.Visibility = ViewStates.Visible;
            }

            // Item-specific events must be reset every time, because the view is recycled
            deleteControlImageView.Tag = position;
            deleteControlImageView.Click -= DeleteControl_Click;
            deleteControlImageView.Click += DeleteControl_Click;

            editControlImageView.Tag = position;
            editControlImageView.Click -= EditControl_Click;
            editControlImageView.Click += EditControl_Click;

            return view;
        }

        /// <summary>
        /// The position comes from the Tag set when the row was last drawn and is passed on
        /// unchanged.
        /// </summary>
        void DeleteControl_Click(object? sender, EventArgs e)
        {
            ImageView senderView = (sender as ImageView)!;
            int position = (int)senderView.Tag;

            DeleteButtonClicked?.Invoke(this, position);
        }

        void EditControl_Click(object? sender, EventArgs e)
        {
            ImageView senderView = (sender as ImageView)!;
            int position = (int)senderView.Tag;

            EditButtonClicked?.Invoke(this, position);
        }

        #region Overrides

        /// <summary>
        /// The row count follows SplitTimes directly, so it changes as soon as Remove runs.
        /// </summary>
        public override int Count
        {
            get { return SplitTimes.Count; }
        }

        #endregion

        #region Editing list data

        /// <summary>
        /// RemoveAt throws for a position out of range. Later rows shift up by one, and their Tags
        /// are renewed when the redraw calls GetView.
        /// </summary>
        public void Remove(int position)
        {
            SplitTimes.RemoveAt(position);

            NotifyDataSetChanged();
        }

        /// <summary>
        /// A null item or negative position is ignored, but a position past the end throws.
        /// </summary>
        public void Update(int position, SplitTime newItem)
        {
            if (newItem == null || position < 0)
                return;

            SplitTimes[position] = newItem;

            NotifyDataSetChanged();
        }

        #endregion

    }
}
