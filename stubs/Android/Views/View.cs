// Stand-in for Android (Xamarin.Android's Android.Views.View and ViewGroup): a real view tree that holds its state
// (id, visibility, enabled, tag, focus) and raises its events when the host taps, long-presses or touches it.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public partial class View : Java.Lang.Object
    {
        public const int NoId = -1;

        ViewStates _visibility = ViewStates.Visible;

        public View(Context context)
        {
            Context = context;
        }

        /// <summary>The inflater applies the layout attributes after construction.</summary>
        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        protected View(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public Context Context { get; }

        /// <summary>
        /// Every view uses the shared resources, whatever its context.
        /// </summary>
        public Resources Resources => Resources.Shared;

        public int Id { get; set; } = NoId;

        public ViewStates Visibility
        {
            get => _visibility;
            set => _visibility = value;
        }

        public bool Enabled { get; set; } = true;

        public bool Clickable { get; set; }

        public bool Focusable { get; set; }

        public bool FocusableInTouchMode { get; set; }

        public Java.Lang.Object Tag { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public ColorStateList BackgroundTintList { get; set; }

        internal ViewGroup ParentGroup { get; set; }

        /// <summary>
        /// A new token is made on each call and it is never null, while Android returns null for a
        /// view that is not attached to a window.
        /// </summary>
        public IBinder WindowToken => new Binder();

        /// <summary>Nominal geometry: every view is as wide as the screen and has no height.</summary>
        public int Left => 0;
        public int Top => 0;
        public int Right => Width;
        public int Bottom => 0;
        public int Width => Resources.DisplayMetrics.WidthPixels;
        public int PaddingRight => 0;

        /// <summary>
        /// A visible parent chain is enough here, whereas Android's IsShown is false for a view
        /// that is not attached to a window.
        /// </summary>
        public bool IsShown
        {
            get
            {
                for (View view = this; view != null; view = view.ParentGroup)
                    if (view.Visibility != ViewStates.Visible)
                        return false;
                return true;
            }
        }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public virtual bool PerformClick()
        {
            if (Click == null)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public virtual bool PerformLongClick()
        {
            if (LongClick == null)
                return false;
            var args = new LongClickEventArgs(true);
            LongClick(this, args);
            return args.Handled;
        }

        /// <summary>Raises Touch as Android's touch listener; true when a handler consumed the event.</summary>
        internal bool DispatchTouch(MotionEvent motionEvent)
        {
            if (Touch == null || !Enabled)
                return false;
            var args = new TouchEventArgs(true, motionEvent);
            Touch(this, args);
            return args.Handled;
        }

        /// <summary>
        /// Focus is always taken and true returned, even for a view that is not focusable, enabled
        /// or shown, where Android refuses and returns false.
        /// </summary>
        public bool RequestFocus()
        {
            View previous = AndroidStub.Focus.Current;
            if (previous == this)
                return true;
            AndroidStub.Focus.Current = this;
            previous?.FocusChange?.Invoke(previous, new FocusChangeEventArgs(false));
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        public View FindViewById(int id) => id == NoId ? null : FindViewTraversal(id);

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        /// <summary>
        /// This and the next two methods are empty: colour, padding and invalidation change
        /// nothing, and PaddingRight stays 0.
        /// </summary>
        public void SetBackgroundColor(Android.Graphics.Color color)
        {
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public void Invalidate()
        {
        }

        public void RequestLayout() => AndroidStub.LayoutPass.Request();

        public override string ToString() => GetType().Name + "{" + AndroidStub.ResourceTable.NameOf(Id) + "}";

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; }
        }
    }

    public interface IViewParent : IJavaObject
    {
    }

    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

        public virtual void AddView(View child) => AddView(child, -1);

        public virtual void AddView(View child, int index)
        {
            if (child.ParentGroup != null)
                throw new InvalidOperationException("The specified child already has a parent.");
            child.ParentGroup = this;
            if (child.LayoutParameters == null || !CheckLayoutParams(child.LayoutParameters))
                child.LayoutParameters = GenerateLayoutParams(child.LayoutParameters);
            if (index < 0 || index > _children.Count)
                _children.Add(child);
            else
                _children.Insert(index, child);
            RequestLayout();
        }

        public virtual void RemoveView(View child)
        {
            if (_children.Remove(child))
                child.ParentGroup = null;
            RequestLayout();
        }

        public virtual void RemoveAllViews()
        {
            foreach (View child in _children)
                child.ParentGroup = null;
            _children.Clear();
            RequestLayout();
        }

        /// <summary>The children as shown (a pager shows only its current page).</summary>
        internal virtual IEnumerable<View> ShownChildren => _children;

        internal IReadOnlyList<View> Children => _children;

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
                return this;
            foreach (View child in _children.ToArray())
            {
                View found = child.FindViewTraversal(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal LayoutParams MakeLayoutParams() => GenerateLayoutParams(null);

        protected virtual bool CheckLayoutParams(LayoutParams p) => p is MarginLayoutParams;

        protected virtual LayoutParams GenerateLayoutParams(LayoutParams p) => p == null ? new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent) : new MarginLayoutParams(p);

        public class LayoutParams : Java.Lang.Object
        {
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public LayoutParams(LayoutParams source) : this(source.Width, source.Height)
            {
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source)
            {
            }

            public int RightMargin { get; set; }
        }
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action, float rawX, float rawY)
        {
            Action = action;
            RawX = rawX;
            RawY = rawY;
        }

        public MotionEventActions Action { get; }

        public float RawX { get; }

        /// <summary>Every view sits at the screen's left edge, so the view's own x is the screen's.</summary>
        public float GetX() => RawX;

        public float RawY { get; }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
    }
}
