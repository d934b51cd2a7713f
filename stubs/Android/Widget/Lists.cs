// Stand-in for Android (Xamarin.Android's list widgets in Android.Widget): lists ask their adapter for row views in
// the layout pass after the adapter is set or its data changes, keep the rows as children, and raise their item
// events when the host taps a row.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public event EventHandler<NothingSelectedEventArgs> NothingSelected;

        internal abstract IAdapter RawAdapter { get; }

        public int Count => RawAdapter?.Count ?? 0;

        public virtual int SelectedItemPosition => -1;

        public Java.Lang.Object SelectedItem => SelectedItemPosition >= 0 && SelectedItemPosition < Count ? RawAdapter.GetItem(SelectedItemPosition) : null;

        public long SelectedItemId => SelectedItemPosition >= 0 && SelectedItemPosition < Count ? RawAdapter.GetItemId(SelectedItemPosition) : long.MinValue;

        public long GetItemIdAtPosition(int position) => position >= 0 && position < Count ? RawAdapter.GetItemId(position) : long.MinValue;

        /// <summary>
        /// Does nothing here, and ListView keeps this; Android's ListView selects the position and
        /// scrolls it into view, or in touch mode only scrolls to it.
        /// </summary>
        public virtual void SetSelection(int position)
        {
        }

        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null)
                return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        internal bool PerformItemLongClick(View view, int position, long id)
        {
            if (ItemLongClick == null)
                return false;
            var args = new ItemLongClickEventArgs(true, this, view, position, id);
            ItemLongClick(this, args);
            return args.Handled;
        }

        internal void RaiseItemSelected(View view, int position)
        {
            if (position < 0)
                NothingSelected?.Invoke(this, new NothingSelectedEventArgs(this));
            else
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, view, position, GetItemIdAtPosition(position)));
        }

        /// <summary>Listens to the adapter and asks for a layout pass when its data changes.</summary>
        internal void Observe(object oldAdapter, object newAdapter)
        {
            if (oldAdapter is IDataSetSource oldSource)
                oldSource.DataSetChanged -= DataChanged;
            if (newAdapter is IDataSetSource newSource)
                newSource.DataSetChanged += DataChanged;
            DataChanged();
        }

        internal bool Dirty = true;

        void DataChanged()
        {
            Dirty = true;
            RequestLayout();
        }

        /// <summary>Rebuilds the rows from the adapter (the layout pass).</summary>
        internal abstract void LayoutRows();

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id)
            {
                Handled = handled;
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public bool Handled { get; set; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class NothingSelectedEventArgs : EventArgs
        {
            public NothingSelectedEventArgs(AdapterView parent)
            {
                Parent = parent;
            }

            public AdapterView Parent { get; }
        }
    }

    public abstract class AbsListView : AdapterView
    {
        protected AbsListView(Context context) : base(context)
        {
        }

        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Never raised in this stub, since nothing scrolls; Android raises it as the list starts
        /// and stops scrolling.
        /// </summary>
        public event EventHandler<ScrollStateChangedEventArgs> ScrollStateChanged;

        public class ScrollStateChangedEventArgs : EventArgs
        {
            public ScrollState ScrollState { get; }
        }
    }

    public enum ScrollState
    {
        Idle = 0,
        TouchScroll = 1,
        Fling = 2,
    }

    public class ListView : AbsListView
    {
        IListAdapter _adapter;

        public ListView(Context context) : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public IListAdapter Adapter
        {
            get => _adapter;
            set
            {
                Observe(_adapter, value);
                _adapter = value;
            }
        }

        internal override IAdapter RawAdapter => _adapter;

        /// <summary>The row views of the last layout pass, by position.</summary>
        internal List<View> Rows { get; } = new List<View>();

        internal List<View> Footers { get; } = new List<View>();

        public void AddFooterView(View view)
        {
            Footers.Add(view);
            Dirty = true;
            RequestLayout();
        }

        /// <summary>
        /// Asks the adapter for every row, each with a null convertView; Android's ListView only
        /// builds the rows that fit on screen and passes recycled views as convertView.
        /// </summary>
        internal override void LayoutRows()
        {
            RemoveAllViews();
            Rows.Clear();
            for (int position = 0; _adapter != null && position < _adapter.Count; position++)
            {
                View row = _adapter.GetView(position, null, this);
                Rows.Add(row);
                if (row.ParentGroup == null)
                    AddView(row);
            }
            AddFooters();
        }

        protected void AddFooters()
        {
            foreach (View footer in Footers)
                if (footer.ParentGroup == null)
                    AddView(footer);
        }

        /// <summary>What a tap on row position does: the row's own click handler, or the list's item click.</summary>
        internal void TapRow(int position)
        {
            View row = Rows[position];
            if (row.PerformClick())
                return;
            if (_adapter.IsEnabled(position))
                PerformItemClick(row, position, _adapter.GetItemId(position));
        }

        internal void LongPressRow(int position)
        {
            View row = Rows[position];
            if (!row.PerformLongClick() && _adapter.IsEnabled(position))
                PerformItemLongClick(row, position, _adapter.GetItemId(position));
        }
    }

    public class ExpandableListView : ListView
    {
        IExpandableListAdapter _adapter;
        readonly HashSet<int> _expanded = new HashSet<int>();

        public ExpandableListView(Context context) : base(context)
        {
        }

        public ExpandableListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Null here, so Count, SelectedItem and GetItemIdAtPosition see no items; Android's
        /// ExpandableListView exposes its groups and children through a wrapping list adapter.
        /// </summary>
        internal override IAdapter RawAdapter => null;

        public void SetAdapter(IExpandableListAdapter adapter)
        {
            Observe(_adapter, adapter);
            _adapter = adapter;
            _expanded.Clear();
        }

        /// <summary>The rows of the last layout pass: (group, -1) for a group row, (group, child) for a child row.</summary>
        internal List<(int Group, int Child, View View)> Entries { get; } = new List<(int, int, View)>();

        public bool IsGroupExpanded(int groupPosition) => _expanded.Contains(groupPosition);

        public bool ExpandGroup(int groupPosition)
        {
            if (!_expanded.Add(groupPosition))
                return false;
            _adapter?.OnGroupExpanded(groupPosition);
            Dirty = true;
            RequestLayout();
            return true;
        }

        public bool CollapseGroup(int groupPosition)
        {
            if (!_expanded.Remove(groupPosition))
                return false;
            _adapter?.OnGroupCollapsed(groupPosition);
            Dirty = true;
            RequestLayout();
            return true;
        }

        internal override void LayoutRows()
        {
            RemoveAllViews();
            Entries.Clear();
            int groups = _adapter?.GroupCount ?? 0;
            _expanded.RemoveWhere(g => g >= groups);
            for (int group = 0; group < groups; group++)
            {
                bool expanded = _expanded.Contains(group);
                Add(group, -1, _adapter.GetGroupView(group, expanded, null, this));
                if (!expanded)
                    continue;
                int children = _adapter.GetChildrenCount(group);
                for (int child = 0; child < children; child++)
                    Add(group, child, _adapter.GetChildView(group, child, child == children - 1, null, this));
            }
            AddFooters();
        }

        void Add(int group, int child, View view)
        {
            Entries.Add((group, child, view));
            if (view.ParentGroup == null)
                AddView(view);
        }

        /// <summary>A tap on a group row: its own click handler, else the group expands or collapses.</summary>
        internal void TapGroup(int group)
        {
            View row = Entries.First(e => e.Group == group && e.Child < 0).View;
            if (row.PerformClick())
                return;
            if (IsGroupExpanded(group))
                CollapseGroup(group);
            else
                ExpandGroup(group);
        }

        /// <summary>
        /// Only the row's own click handler runs; Android's ExpandableListView also reports a tap
        /// on a child to its child click listener.
        /// </summary>
        internal void TapChild(int group, int child)
        {
            View row = Entries.First(e => e.Group == group && e.Child == child).View;
            row.PerformClick();
        }
    }

    public abstract class AbsSpinner : AdapterView
    {
        protected AbsSpinner(Context context) : base(context)
        {
        }

        protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class Spinner : AbsSpinner
    {
        ISpinnerAdapter _adapter;
        int _selected = -1;
        int _notified = -1;

        public Spinner(Context context) : base(context)
        {
        }

        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ISpinnerAdapter Adapter
        {
            get => _adapter;
            set
            {
                Observe(_adapter, value);
                _adapter = value;
                _selected = value != null && value.Count > 0 ? 0 : -1;
            }
        }

        internal override IAdapter RawAdapter => _adapter;

        public int DropDownWidth { get; set; }

        public override int SelectedItemPosition => _selected;

        /// <summary>Sets the selection; ItemSelected follows in the layout pass when it changed.</summary>
        public override void SetSelection(int position)
        {
            _selected = position;
            Dirty = true;
            RequestLayout();
        }

        /// <summary>A tap opens the drop-down list; the host then picks an item with Choose.</summary>
        public override bool PerformClick()
        {
            base.PerformClick();
            return true;
        }

        internal void Choose(int position)
        {
            if (_adapter is IListAdapter list && !list.IsEnabled(position))
                return;
            SetSelection(position);
        }

        internal override void LayoutRows()
        {
            int count = _adapter?.Count ?? 0;
            if (_selected >= count || _selected < 0 && count > 0)
                _selected = count > 0 ? 0 : -1;
            RemoveAllViews();
            View shown = _selected >= 0 ? _adapter.GetView(_selected, null, this) : null;
            if (shown != null && shown.ParentGroup == null)
                AddView(shown);
            if (_selected != _notified)
            {
                _notified = _selected;
                RaiseItemSelected(shown, _selected);
            }
        }
    }
}
