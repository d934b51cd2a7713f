// Stand-in for the Android support libraries (Android.Support.V7.Widget, V4.View, V4.App pager adapter,
// Design.Widget, V4.Content, V7.View): toolbar, RecyclerView, ViewPager with fragment pages, tabs, text input
// layouts, floating buttons, snackbars (recorded for the host) and the compat helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidStub;

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Title { get; set; }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        /// <summary>
        /// The context is ignored, and the manager has no effect on how items are laid out.
        /// </summary>
        public LinearLayoutManager(Context context)
        {
        }
    }

    public class RecyclerView : ViewGroup
    {
        Adapter _adapter;
        readonly List<ViewHolder> _holders = new List<ViewHolder>();

        public RecyclerView(Context context) : base(context)
        {
        }

        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void SetAdapter(Adapter adapter)
        {
            if (_adapter != null)
                _adapter.Changed -= Changed;
            _adapter = adapter;
            if (adapter != null)
                adapter.Changed += Changed;
            _holders.Clear();
            Changed();
        }

        public Adapter GetAdapter() => _adapter;

        LayoutManager _layoutManager;

        /// <summary>
        /// The manager is only stored, and LayoutItems lays items out even when none was set,
        /// unlike RecyclerView, which skips layout until it has a layout manager.
        /// </summary>
        public void SetLayoutManager(LayoutManager layout) => _layoutManager = layout;

        internal bool Dirty = true;

        void Changed()
        {
            Dirty = true;
            RequestLayout();
        }

        /// <summary>Creates and binds a holder for every position (the layout pass).</summary>
        internal void LayoutItems()
        {
            // Nothing is culled to the screen or recycled, unlike RecyclerView, which binds
            // holders only for items on screen. A holder is reused only when it sits at the same
            // position with the same view type; otherwise a new one replaces it.
            RemoveAllViews();
            int count = _adapter?.ItemCount ?? 0;
            for (int position = 0; position < count; position++)
            {
                int type = _adapter.GetItemViewType(position);
                ViewHolder holder = position < _holders.Count && _holders[position].ItemViewType == type ? _holders[position] : null;
                if (holder == null)
                {
                    holder = _adapter.OnCreateViewHolder(this, type);
                    holder.ItemViewType = type;
                    if (position < _holders.Count)
                        _holders[position] = holder;
                    else
                        _holders.Add(holder);
                }
                holder.AdapterPosition = position;
                _adapter.OnBindViewHolder(holder, position);
                if (holder.ItemView.ParentGroup == null)
                    AddView(holder.ItemView);
            }
            if (_holders.Count > count)
                _holders.RemoveRange(count, _holders.Count - count);
        }

        internal IReadOnlyList<ViewHolder> Holders => _holders;

        public abstract class LayoutManager : Java.Lang.Object
        {
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal event Action Changed;

            public abstract int ItemCount { get; }

            public virtual int GetItemViewType(int position) => 0;

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public void NotifyDataSetChanged() => Changed?.Invoke();

            /// <summary>
            /// The range is ignored and every item is rebound, where RecyclerView rebinds only the
            /// given range.
            /// </summary>
            public void NotifyItemRangeChanged(int positionStart, int itemCount) => Changed?.Invoke();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// A null itemView is accepted here, while RecyclerView's ViewHolder throws for it.
            /// </summary>
            protected ViewHolder(Android.Views.View itemView)
            {
                ItemView = itemView;
            }

            public Android.Views.View ItemView { get; }

            public int AdapterPosition { get; internal set; } = -1;

            public int ItemViewType { get; internal set; }
        }
    }
}

namespace Android.Support.V7.View
{
    public class ContextThemeWrapper : Android.Views.ContextThemeWrapper
    {
        public ContextThemeWrapper(Context baseContext, int themeResId) : base(baseContext, themeResId)
        {
        }
    }
}

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        internal event Action Changed;

        public abstract int Count { get; }

        public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;

        public string GetPageTitle(int position) => GetPageTitleFormatted(position)?.ToString();

        public virtual void NotifyDataSetChanged() => Changed?.Invoke();

        internal abstract Java.Lang.Object InstantiateItem(ViewGroup container, int position);

        internal abstract void DestroyItem(ViewGroup container, int position, Java.Lang.Object item);

        internal abstract void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object item);

        internal abstract void FinishUpdate(ViewGroup container);

        internal abstract Android.Views.View ViewOf(Java.Lang.Object item);
    }

    public class ViewPager : ViewGroup
    {
        PagerAdapter _adapter;
        int _current;
        readonly Dictionary<int, Java.Lang.Object> _pages = new Dictionary<int, Java.Lang.Object>();
        bool _dirty;

        public ViewPager(Context context) : base(context)
        {
        }

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Values below 1 are kept as they are, while ViewPager raises them to 1.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = 1;

        public event EventHandler<PageSelectedEventArgs> PageSelected;

        internal event Action AdapterChanged;

        public PagerAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter != null)
                {
                    _adapter.Changed -= DataChanged;
                    foreach (var page in _pages)
                        _adapter.DestroyItem(this, page.Key, page.Value);
                    _pages.Clear();
                    _adapter.FinishUpdate(this);
                }
                _adapter = value;
                _current = 0;
                if (value != null)
                    value.Changed += DataChanged;
                DataChanged();
            }
        }

        void DataChanged()
        {
            _dirty = true;
            AdapterChanged?.Invoke();
            RequestLayout();
        }

        public int CurrentItem
        {
            get => _current;
            set => SetCurrentItem(value, true);
        }

        /// <summary>Changes the page (clamped to the pages there are); PageSelected fires when it changed.</summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            // smoothScroll is ignored, so the page changes at once with no scroll animation as in
            // ViewPager.
            int count = _adapter?.Count ?? 0;
            item = Math.Max(0, Math.Min(item, count - 1));
            if (count == 0 || item == _current)
            {
                _current = Math.Max(0, item);
                return;
            }
            _current = item;
            PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
            _dirty = true;
            RequestLayout();
        }

        internal bool NeedsLayout => _dirty;

        /// <summary>Instantiates the current page and its neighbours, removes the others, and sets the primary page.</summary>
        internal void Populate()
        {
            _dirty = false;
            if (_adapter == null)
                return;
            int count = _adapter.Count;
            int first = Math.Max(0, _current - OffscreenPageLimit);
            int last = Math.Min(count - 1, _current + OffscreenPageLimit);
            foreach (int position in _pages.Keys.ToList())
            {
                if (position < first || position > last)
                {
                    _adapter.DestroyItem(this, position, _pages[position]);
                    _pages.Remove(position);
                }
            }
            for (int position = first; position <= last; position++)
                if (!_pages.ContainsKey(position))
                    _pages[position] = _adapter.InstantiateItem(this, position);
            if (_pages.TryGetValue(_current, out Java.Lang.Object primary))
                _adapter.SetPrimaryItem(this, _current, primary);
            _adapter.FinishUpdate(this);
        }

        internal Android.Views.View CurrentPageView => _adapter != null && _pages.TryGetValue(_current, out Java.Lang.Object page) ? _adapter.ViewOf(page) : null;

        internal override IEnumerable<Android.Views.View> ShownChildren
        {
            get
            {
                Android.Views.View page = CurrentPageView;
                return page == null ? Enumerable.Empty<Android.Views.View>() : new[] { page };
            }
        }

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }
}

namespace Android.Support.V4.App
{
    /// <summary>Pages that are fragments: instantiated pages are attached to the pager, pages that leave the range
    /// are detached (their view is destroyed, the fragment kept), and only the primary page has UserVisibleHint.</summary>
    public abstract class FragmentPagerAdapter : Android.Support.V4.View.PagerAdapter
    {
        readonly FragmentManager _fragmentManager;
        /// <summary>
        /// Fragments are kept by item id in this adapter alone. FragmentPagerAdapter instead looks
        /// them up in the FragmentManager by a tag built from the container id and the item id.
        /// </summary>
        readonly Dictionary<long, Fragment> _made = new Dictionary<long, Fragment>();
        readonly List<Fragment> _pendingAttach = new List<Fragment>();
        Fragment _primary;

        protected FragmentPagerAdapter(FragmentManager fm)
        {
            _fragmentManager = fm;
        }

        public abstract Fragment GetItem(int position);

        public virtual long GetItemId(int position) => position;

        internal override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            long id = GetItemId(position);
            if (!_made.TryGetValue(id, out Fragment fragment))
                _made[id] = fragment = GetItem(position);
            if (fragment != _primary)
                fragment.UserVisibleHint = false;
            _pendingAttach.Add(fragment);
            fragment.Container = container;
            return fragment;
        }

        internal override void DestroyItem(ViewGroup container, int position, Java.Lang.Object item)
        {
            _fragmentManager.Detach((Fragment)item);
        }

        internal override void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object item)
        {
            var fragment = (Fragment)item;
            if (fragment == _primary)
                return;
            if (_primary != null)
                _primary.UserVisibleHint = false;
            fragment.UserVisibleHint = true;
            _primary = fragment;
        }

        internal override void FinishUpdate(ViewGroup container)
        {
            foreach (Fragment fragment in _pendingAttach.ToList())
                _fragmentManager.Attach(fragment, container);
            _pendingAttach.Clear();
        }

        internal override Android.Views.View ViewOf(Java.Lang.Object item) => ((Fragment)item).View;
    }
}

namespace Android.Support.Design.Widget
{
    public class TabLayout : HorizontalScrollView
    {
        Android.Support.V4.View.ViewPager _pager;

        public TabLayout(Context context) : base(context)
        {
        }

        public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int TabCount => _pager?.Adapter?.Count ?? 0;

        /// <summary>
        /// With a pager that has no pages this gives 0, not the -1 that TabLayout returns when no
        /// tab is selected.
        /// </summary>
        public int SelectedTabPosition => _pager?.CurrentItem ?? -1;

        /// <summary>
        /// Each call makes a new Tab, where TabLayout returns the Tab object it keeps for that
        /// position.
        /// </summary>
        public Tab GetTabAt(int index) => index >= 0 && index < TabCount ? new Tab(this, index) : null;

        /// <summary>
        /// Only the pager is kept, and no tab views or page-change listener are set up, so count,
        /// titles and selection are read from the pager on each call.
        /// </summary>
        public void SetupWithViewPager(Android.Support.V4.View.ViewPager viewPager) => _pager = viewPager;

        internal string TitleOf(int index) => _pager.Adapter.GetPageTitle(index);

        public sealed class Tab : Java.Lang.Object
        {
            readonly TabLayout _layout;

            internal Tab(TabLayout layout, int position)
            {
                _layout = layout;
                Position = position;
            }

            public int Position { get; }

            public void Select()
            {
                if (_layout._pager != null)
                    _layout._pager.CurrentItem = Position;
            }
        }
    }

    public class TextInputLayout : LinearLayout
    {
        public TextInputLayout(Context context) : base(context)
        {
        }

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>The error shown under the field; setting one enables the error.</summary>
        public string Error
        {
            get => _error;
            set
            {
                _error = value;
                if (!string.IsNullOrEmpty(value))
                    ErrorEnabled = true;
            }
        }

        string _error;

        public bool ErrorEnabled { get; set; }

        public string Hint { get; set; }
    }

    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }

        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public abstract class BaseTransientBottomBar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2;
        public const int LengthLong = 0;
    }

    /// <summary>A snackbar; shown ones are recorded for the host, which can press the action.</summary>
    public sealed class Snackbar : BaseTransientBottomBar
    {
        readonly TextView _text;
        Action<Android.Views.View> _action;

        Snackbar(Android.Views.View anchor, string text, int duration)
        {
            var layout = new LinearLayout(anchor.Context);
            _text = new TextView(anchor.Context) { Id = ResourceTable.GetId("id", "snackbar_text"), Text = text };
            layout.AddView(_text);
            View = layout;
            Duration = duration;
        }

        public Android.Views.View View { get; }

        public int Duration { get; set; }

        public string Text => _text.Text;

        public string ActionText { get; private set; }

        public bool IsShown { get; private set; }

        public bool IsShownOrQueued => IsShown;

        /// <summary>
        /// Any view is accepted, unlike Snackbar.Make, which throws when it finds no
        /// CoordinatorLayout or content frame above the view.
        /// </summary>
        public static Snackbar Make(Android.Views.View view, string text, int duration) => new Snackbar(view, text, duration);

        public static Snackbar Make(Android.Views.View view, int resId, int duration) => new Snackbar(view, view.Resources.GetString(resId), duration);

        /// <summary>
        /// The text and listener are stored even when empty or null, where Snackbar hides its
        /// action in that case.
        /// </summary>
        public Snackbar SetAction(string text, Action<Android.Views.View> action)
        {
            ActionText = text;
            _action = action;
            return this;
        }

        public Snackbar SetAction(int resId, Action<Android.Views.View> action) => SetAction(View.Resources.GetString(resId), action);

        /// <summary>
        /// The bar counts as shown at once and stays so until Dismiss. There is no queue, and
        /// Duration never dismisses it as in Snackbar.
        /// </summary>
        public void Show()
        {
            IsShown = true;
            Recorded.Add(Recorded.Snackbars, this);
        }

        public void Dismiss() => IsShown = false;

        /// <summary>What a tap on the action does: runs it and dismisses the bar.</summary>
        internal void PerformAction()
        {
            // The bar is dismissed before the action runs, and the action gets the whole bar view.
            // Snackbar calls the listener first, with the action button as the view.
            Dismiss();
            _action?.Invoke(View);
        }

        public override string ToString() => Text + (ActionText == null ? "" : " [" + ActionText + "]");
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static int GetColor(Context context, int id) => context.Resources.GetColor(id);

        public static ColorStateList GetColorStateList(Context context, int id) => context.Resources.GetColorStateList(id);

        public static Android.Content.PM.Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
    }
}

namespace Android.Support.V4.App
{
    public static class NotificationCompat
    {
        public class Builder : Android.App.Notification.Builder
        {
            public Builder(Context context) : base(context)
            {
            }
        }
    }
}
