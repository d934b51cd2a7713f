/*
 * Feeds a RecyclerView with one sync status card per entry in ViewGroupsStatus, in the
 * dictionary's key order. Reading ItemCount rebuilds Keys, which OnBindViewHolder then uses to
 * turn a position into a key. Binding gives the holder's views to that key's ViewGroupStatus,
 * takes the holder away from any other status that still had it, and raises
 * ViewGroupStatusInflated with the key so that a subscriber can fill in the views. ViewGroupStatus
 * forwards its view properties to whichever holder it owns at the moment.
 */
using System.Collections.Generic;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using MiniReader.Entities.Event;
using MiniReader.Entities;
using System;

namespace MiniReader.Adapters
{
    public class RecyclerViewAdapterSyncStatus : RecyclerView.Adapter
    {
        public Dictionary<string, ViewGroupStatus> ViewGroupsStatus { get; set; } = new();
        public List<string> Keys;

        public override int ItemCount
        {
            get
            {
                // Keys is refilled on every read, so it only matches the dictionary as it was at
                // the last ItemCount read; adding or removing entries needs a fresh read before
                // binding.
                Keys = new();
                foreach (var viewgroup in ViewGroupsStatus)
                {
                    Keys.Add(viewgroup.Key);
                }
                return ViewGroupsStatus.Count;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.event_sync_status_view, parent, false);

            ViewHolderSyncStatus viewHolder = new ViewHolderSyncStatus(itemView);
            viewHolder.Title = itemView.FindViewById<TextView>(Resource.Id.TextViewTitle);
            viewHolder.Button1 = itemView.FindViewById<Button>(Resource.Id.buttonSync);
            viewHolder.Button2 = itemView.FindViewById<Button>(Resource.Id.buttonResetSync);
            viewHolder.Line1 = itemView.FindViewById<TextView>(Resource.Id.TextViewLine1);
            viewHolder.Line2 = itemView.FindViewById<TextView>(Resource.Id.TextViewLine2);
            viewHolder.ImageView = itemView.FindViewById<ImageView>(Resource.Id.TitleIcon);
            return viewHolder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var itemHolder = holder as ViewHolderSyncStatus;
            var viewGroup = ViewGroupsStatus[Keys[position]];
            // A recycled holder may still belong to the status it showed before, so that status is
            // cut loose; otherwise two statuses would write to the same card.
            foreach (var other in ViewGroupsStatus.Values)
            {
                if (other.ViewHolder == itemHolder)
                {
                    other.ViewHolder = null;
                }
            }
            viewGroup.ViewHolder = itemHolder;

            // Views are filled by the subscriber, not here, so a card stays blank if nobody
            // handles this event.
            ViewGroupStatusInflated?.Invoke(this, Keys[position]);
        }



        public class ViewHolderSyncStatus : RecyclerView.ViewHolder
        {
            public Button Button1;
            public Button Button2;
            public TextView Title;
            public TextView Line1;
            public TextView Line2;
            public Drawable Icon;
            public ImageView ImageView;

            public ViewHolderSyncStatus(View itemView) : base(itemView)
            {
            }
        }

        public event System.EventHandler<string> ViewGroupStatusInflated;
    }


    public class ViewGroupStatus
    {
        public RecyclerViewAdapterSyncStatus.ViewHolderSyncStatus ViewHolder;
        /// <summary>
        /// &amp; binds tighter than &amp;&amp;, so every view check runs only after ViewHolder is
        /// found non-null.
        /// </summary>
        public bool IsViewGroupInflated { get => ViewHolder != null && ViewHolder.Button1 != null & ViewHolder.Button2 != null & ViewHolder.Title != null & ViewHolder.Line1 != null & ViewHolder.Line2 != null & ViewHolder.ImageView != null; }
        /// <summary>
        /// These forwarders read and write the current holder, so they throw while ViewHolder is
        /// null and should be used only after IsViewGroupInflated is true.
        /// </summary>
        public Button Button1 { get => ViewHolder.Button1; set => ViewHolder.Button1 = value; }
        public Button Button2 { get => ViewHolder.Button2; set => ViewHolder.Button2 = value; }
        public TextView Title { get => ViewHolder.Title; set => ViewHolder.Title = value; }
        public TextView Line1 { get => ViewHolder.Line1; set => ViewHolder.Line1 = value; }
        public TextView Line2 { get => ViewHolder.Line2; set => ViewHolder.Line2 = value; }
        public Drawable Icon;
        public ImageView ImageView { get => ViewHolder.ImageView; set => ViewHolder.ImageView = value; }
    }
}
