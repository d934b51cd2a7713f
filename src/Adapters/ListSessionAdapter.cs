/*
 * Shows event sessions as rows with a title, a subtitle and an icon picked by event type. The list
 * starts empty and is swapped in whole by SetDataList, which also refreshes the view. Callers map
 * a row position back to its entry with GetSessionEventEntryByIndex, since GetItem gives null.
 */
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
    public class ListSessionAdapter : BaseAdapter
    {
        private readonly LayoutInflater _inflater;
        private List<SessionEventEntries> _dataList { get; set; } = new List<SessionEventEntries>();
        public ListSessionAdapter(LayoutInflater inflater)
        {
            this._inflater = inflater;
            _dataList = new List<SessionEventEntries>();
        }

        /// <summary>
        /// The given list is kept as it is, so later changes to it reach the adapter only after
        /// another call to this or a refresh.
        /// </summary>
        public void SetDataList(List<SessionEventEntries> dataList2)
        {
            _dataList = dataList2;
            this.NotifyDataSetChanged();
        }

        public override View GetView(int groupPosition, View convertView, ViewGroup parent)
        {
            var view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.list_item_session, null);
            }
            try
            {
                view.FindViewById<TextView>(Resource.Id.textViewEventName).Text = _dataList[groupPosition].Title;
                view.FindViewById<TextView>(Resource.Id.textViewDistance).Text = _dataList[groupPosition].SubTitle;
                // Orienteering events get one logo and every other type gets the second one, so a
                // new event type shows the second logo.
                if (_dataList[groupPosition].Type == Entities.Event.EventRecord.EventRecordType.Orienteering)
                {
                    view.FindViewById<ImageView>(Resource.Id.imageViewEvent).SetImageResource(Resource.Drawable.Orienteering_logo_no_name_80x90);
                }
                else
                {
                    view.FindViewById<ImageView>(Resource.Id.imageViewEvent).SetImageResource(Resource.Drawable.rendarex_logo_80x90);
                }

            }
            catch { }
            return view;
        }

        public override int Count
        {
            get { return _dataList.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Throws for an index outside the current list, as list indexing does.
        /// </summary>
        public SessionEventEntries GetSessionEventEntryByIndex(int index)
        {
            return _dataList[index];
        }

        /// <summary>
        /// Plain data for one row: the texts to show, the event type that picks the icon, the event
        /// Id and two long time values.
        /// </summary>
        public class SessionEventEntries
        {
            public string Title;
            public string SubTitle;
            public Entities.Event.EventRecord.EventRecordType Type;
            public Guid EventId;
            public long Time;
            public long LastModifiedDate;
        }
    }
}
