/*
 * Shows a list of pairs of two strings, each row with two texts and edit and delete icons, and
 * turns a tap on either icon into a public event that carries the pair for that row. GetView
 * writes the row position into each icon's Tag, and the click handlers read the Tag back to find
 * the pair in DataList before raising the event.
 */
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
    public class ListClassAdapter : BaseAdapter
    {
        /// <summary>
        /// Holds the edit icon of whichever row was bound last, so it is only a scratch variable
        /// inside GetView.
        /// </summary>
        private ImageView _iv_editCourse;
        private ImageView _iv_deleteCourse;
        private readonly LayoutInflater _inflater;

        public ListClassAdapter(LayoutInflater inflater, List<Tuple<string, string>> dataList)
        {
            this._inflater = inflater;
            DataList = dataList;
        }

        /// <summary>
        /// Row count and row contents both come from this list, so callers that change it must
        /// refresh the list view themselves.
        /// </summary>
        protected List<Tuple<string, string>> DataList { get; set; }

        /// <summary>
        /// Recycled rows come in as convertView with stale Tags and handlers, so every call
        /// rewrites both for the current position.
        /// </summary>
        public override View GetView(int groupPosition, View convertView, ViewGroup parent)
        {
            var view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.list_item_class, null);
            }
            try
            {
                var competitionclass = DataList[groupPosition].Item1;
                var cardnumber = DataList[groupPosition].Item2;

                view.FindViewById<TextView>(Resource.Id.textViewClassName).Text = competitionclass;
                view.FindViewById<TextView>(Resource.Id.textViewCardNumber).Text = cardnumber;

                _iv_editCourse = view.FindViewById<ImageView>(Resource.Id.imageViewEditCourse);
                _iv_editCourse.Tag = groupPosition;
                _iv_deleteCourse = view.FindViewById<ImageView>(Resource.Id.imageViewDeleteCourse);
                _iv_deleteCourse.Tag = groupPosition;

                // The handler is removed before it is added so that a recycled row keeps one
                // subscription; without this, one tap on a row that was bound n times would raise
                // the event n times.
                _iv_editCourse.Click -= _iv_editCourse_Click;
                _iv_editCourse.Click += _iv_editCourse_Click;
                _iv_deleteCourse.Click -= _iv_deleteCourse_Click;
                _iv_deleteCourse.Click += _iv_deleteCourse_Click;
            }
            catch { }
            return view;
        }

        private void _iv_deleteCourse_Click(object sender, EventArgs e)
        {
            ImageView imageView = (ImageView)sender;
            // The Tag was boxed from an int in GetView, so unboxing with (int) matches it.
            int position = (int)imageView.Tag;
            var t = DataList[position];

            // Subscribers get the adapter as sender and the pair at that row.
            _imViewDeleteClass_Click(this, t);
        }

        private void _iv_editCourse_Click(object sender, System.EventArgs e)
        {
            ImageView imageView = (ImageView)sender;
            int position = (int)imageView.Tag;

            var t = DataList[position];

            _imViewEditClass_Click(this, t);
        }

        public event System.EventHandler<Tuple<string, string>> ImageViewClickedEditClass;
        public event System.EventHandler<Tuple<string, string>> ImageViewClickedDeleteClass;

        private void _imViewEditClass_Click(object sender, Tuple<string, string> e)
        {
            ImageViewClickedEditClass?.Invoke(sender, e);
        }

        private void _imViewDeleteClass_Click(object sender, Tuple<string, string> e)
        {
            ImageViewClickedDeleteClass?.Invoke(sender, e);
        }

        public override int Count
        {
            get { return DataList.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }
    }
}
