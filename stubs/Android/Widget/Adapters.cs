// Stand-in for Android (Xamarin.Android's adapters and filters in Android.Widget): adapters tell their lists about
// changed data; ArrayAdapter makes its rows from a layout whose root (or field id) is a TextView; a Filter filters
// on a worker thread and publishes on the main thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Views;

namespace Android.Widget
{
    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
        bool IsEnabled(int position);
    }

    public interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }

    public interface IFilterable : IJavaObject
    {
        Filter Filter { get; }
    }

    /// <summary>What a list listens to on its adapter (DataSetObserver).</summary>
    internal interface IDataSetSource
    {
        event Action DataSetChanged;
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter, IDataSetSource
    {
        event Action DataSetChangedEvent;

        event Action IDataSetSource.DataSetChanged
        {
            add => DataSetChangedEvent += value;
            remove => DataSetChangedEvent -= value;
        }

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
        public virtual bool IsEnabled(int position) => true;

        public virtual void NotifyDataSetChanged() => DataSetChangedEvent?.Invoke();
    }

    public class ArrayAdapter : BaseAdapter
    {
        readonly Context _context;
        readonly int _resource;
        readonly int _fieldId;
        int _dropDownResource;
        internal readonly List<object> Items = new List<object>();

        public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, 0, null)
        {
        }

        public ArrayAdapter(Context context, int textViewResourceId, IList objects) : this(context, textViewResourceId, 0, objects)
        {
        }

        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList objects)
        {
            _context = context;
            _resource = _dropDownResource = resource;
            _fieldId = textViewResourceId;
            // This stub copies the items; Android's ArrayAdapter keeps the caller's list, so a
            // change through either shows in both.
            if (objects != null)
                Items.AddRange(objects.Cast<object>());
        }

        public override int Count => Items.Count;

        public override Java.Lang.Object GetItem(int position) => Java.Lang.Object.Wrap(Items[position]);

        public override long GetItemId(int position) => position;

        public void Add(Java.Lang.Object item) => AddItem(item);

        internal void AddItem(object item)
        {
            Items.Add(item);
            NotifyDataSetChanged();
        }

        public void Clear()
        {
            Items.Clear();
            NotifyDataSetChanged();
        }

        public int GetPosition(Java.Lang.Object item) => Items.FindIndex(i => Equals(Java.Lang.Object.Wrap(i), item));

        public void SetDropDownViewResource(int resource) => _dropDownResource = resource;

        public override View GetView(int position, View convertView, ViewGroup parent) => Row(position, convertView, parent, _resource);

        public override View GetDropDownView(int position, View convertView, ViewGroup parent) => Row(position, convertView, parent, _dropDownResource);

        View Row(int position, View convertView, ViewGroup parent, int resource)
        {
            View view = convertView ?? LayoutInflater.From(_context).Inflate(resource, parent, false);
            TextView text = _fieldId == 0 ? view as TextView : view.FindViewById<TextView>(_fieldId);
            if (text == null)
                throw new Java.Lang.IllegalStateException("ArrayAdapter requires the resource ID to be a TextView");
            // A null item gives no text in this stub; Android's ArrayAdapter calls toString on it
            // and throws.
            text.Text = Items[position]?.ToString();
            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId)
        {
        }

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, (IList)objects.ToList())
        {
        }

        public void Add(T item) => AddItem(item);
    }

    public interface IExpandableListAdapter : IJavaObject
    {
        int GroupCount { get; }
        bool HasStableIds { get; }
        Java.Lang.Object GetGroup(int groupPosition);
        long GetGroupId(int groupPosition);
        View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        int GetChildrenCount(int groupPosition);
        Java.Lang.Object GetChild(int groupPosition, int childPosition);
        long GetChildId(int groupPosition, int childPosition);
        View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        bool IsChildSelectable(int groupPosition, int childPosition);
        void OnGroupExpanded(int groupPosition);
        void OnGroupCollapsed(int groupPosition);
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter, IDataSetSource
    {
        event Action DataSetChangedEvent;

        event Action IDataSetSource.DataSetChanged
        {
            add => DataSetChangedEvent += value;
            remove => DataSetChangedEvent -= value;
        }

        public abstract int GroupCount { get; }
        public abstract bool HasStableIds { get; }
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract int GetChildrenCount(int groupPosition);
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);

        public virtual void OnGroupExpanded(int groupPosition)
        {
        }

        public virtual void OnGroupCollapsed(int groupPosition)
        {
        }

        public virtual void NotifyDataSetChanged() => DataSetChangedEvent?.Invoke();
    }

    public abstract class Filter : Java.Lang.Object
    {
        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);

        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);

        public void InvokeFilter(string constraint) => InvokeFilter(constraint == null ? null : new Java.Lang.String(constraint));

        /// <summary>Filters on a worker thread, then publishes the results on the main thread.</summary>
        public void InvokeFilter(Java.Lang.ICharSequence constraint)
        {
            // This stub filters for every call; Android drops an earlier request that has not
            // started when a newer one arrives.
            AndroidStub.MainThread.RunInBackground(() =>
            {
                FilterResults results = PerformFiltering(constraint);
                AndroidStub.MainThread.Post(() => PublishResults(constraint, results));
            });
        }

        public class FilterResults : Java.Lang.Object
        {
            public Java.Lang.Object Values { get; set; }

            public int Count { get; set; }
        }
    }
}
