// Stand-in for Clans.Fab (FloatingActionButton library): the menu holds its buttons and opens or closes on a tap;
// its buttons are shown only while it is open.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Clans.Fab
{
    public class FloatingActionMenu : ViewGroup
    {
        public FloatingActionMenu(Context context) : base(context)
        {
        }

        public FloatingActionMenu(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public bool IconAnimated { get; set; } = true;

        public bool IsOpened { get; private set; }

        public void Close(bool animate) => IsOpened = false;

        public void Toggle(bool animate) => IsOpened = !IsOpened;

        /// <summary>A tap on the menu's own button opens or closes it.</summary>
        public override bool PerformClick()
        {
            Toggle(true);
            base.PerformClick();
            return true;
        }

        internal override IEnumerable<View> ShownChildren => IsOpened ? base.ShownChildren : Enumerable.Empty<View>();
    }

    public class FloatingActionButton : View
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }

        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>The button's area on the screen; false when it is not shown.</summary>
        public bool GetGlobalVisibleRect(Rect r)
        {
            r.Left = Left;
            r.Top = Top;
            r.Right = Right;
            r.Bottom = Bottom;
            return IsShown && r.Right > r.Left && r.Bottom > r.Top;
        }
    }
}
