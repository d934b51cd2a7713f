// Stand-in for Android: what a person does on the phone, for the Phone host and the tests. Each action runs on the
// main thread and then waits until the app is idle; views are named by their id name in the app's Resource class.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;

namespace AndroidStub
{
    public static partial class Host
    {
        /// <summary>The top activity of the task.</summary>
        public static Activity Current => ActivityManager.Top;

        /// <summary>The dialog open over the top activity, or null.</summary>
        public static Dialog Dialog => Dialogs.Current;

        /// <summary>The id of an id name in the app's Resource.Id (or "android:id/home" style framework names).</summary>
        public static int IdOf(string idName)
        {
            int id = idName.StartsWith("android:", StringComparison.Ordinal)
                ? ResourceTable.ParseReference("@" + idName)
                : ResourceTable.GetId("id", idName);
            if (id == 0)
                throw new HostException("no id named " + idName);
            return id;
        }

        /// <summary>The view with that id on screen: in the open dialog, the shown page of the activity, then the
        /// whole activity (its fragments included); null when there is none.</summary>
        public static View Find(string idName)
        {
            int id = IdOf(idName);
            return MainThread.Invoke(() =>
            {
                var roots = new List<View>();
                if (Dialog != null)
                    roots.Add(Dialog.Content);
                if (Current != null)
                    roots.Add(Current.ContentRoot);
                foreach (View root in roots)
                {
                    View shown = FindShown(root, id);
                    if (shown != null)
                        return shown;
                }
                return roots.Select(r => r.FindViewById(id)).FirstOrDefault(v => v != null);
            });
        }

        static View FindShown(View view, int id)
        {
            if (view.Visibility != ViewStates.Visible)
                return null;
            if (view.Id == id)
                return view;
            if (view is ViewGroup group)
                foreach (View child in group.ShownChildren.ToList())
                {
                    View found = FindShown(child, id);
                    if (found != null)
                        return found;
                }
            return null;
        }

        static T Get<T>(string idName) where T : View
        {
            View view = Find(idName) ?? throw new HostException("no view " + idName + " on screen");
            return view as T ?? throw new HostException(idName + " is a " + view.GetType().Name + ", not a " + typeof(T).Name);
        }

        static void Do(Action action)
        {
            MainThread.Invoke(action);
            Idle();
        }

        static Activity OwnerActivity(View view) => Dialog != null && IsIn(view, Dialog.Content) ? null : Current;

        static bool IsIn(View view, View root)
        {
            for (View v = view; v != null; v = v.ParentGroup)
                if (v == root)
                    return true;
            return false;
        }

        public static void Tap(string idName)
        {
            View view = Get<View>(idName);
            Do(() => Input.Tap(view, OwnerActivity(view)));
        }

        /// <summary>Taps the view number index (from 0) of those with that id on screen, e.g. an icon in a list's row.</summary>
        public static void Tap(string idName, int index)
        {
            int id = IdOf(idName);
            View view = MainThread.Invoke(() => Descendants(Dialog?.Content ?? Current.ContentRoot).Where(v => v.Id == id && v.IsShown).ElementAtOrDefault(index))
                ?? throw new HostException("no view " + idName + " number " + index + " on screen");
            Do(() => Input.Tap(view, OwnerActivity(view)));
        }

        public static void LongPress(string idName)
        {
            View view = Get<View>(idName);
            Do(() =>
            {
                if (!view.IsShown || !view.Enabled)
                    throw new HostException(view + " is not shown or disabled");
                view.PerformLongClick();
            });
        }

        /// <summary>Types text into a field: focuses it and replaces its text (TextChanged fires).</summary>
        public static void Type(string idName, string text)
        {
            TextView field = Get<TextView>(idName);
            Do(() =>
            {
                if (!field.IsShown || !field.Enabled)
                    throw new HostException(field + " is not shown or disabled");
                field.RequestFocus();
                field.Text = text;
            });
        }

        /// <summary>Switches a switch or check box on or off with a tap (nothing when it already is).</summary>
        public static void Check(string idName, bool on)
        {
            CompoundButton button = Get<CompoundButton>(idName);
            if (MainThread.Invoke(() => button.Checked) != on)
                Do(() => Input.Tap(button, OwnerActivity(button)));
        }

        /// <summary>Picks item position of a spinner's drop-down, or sets a number picker's wheel.</summary>
        public static void Select(string idName, int position)
        {
            View view = Get<View>(idName);
            Do(() =>
            {
                switch (view)
                {
                    case Spinner spinner when spinner.IsShown && spinner.Enabled:
                        if (position < 0 || position >= spinner.Count)
                            throw new HostException(idName + " has no item " + position);
                        spinner.Choose(position);
                        break;
                    case NumberPicker picker when picker.IsShown && picker.Enabled:
                        picker.Choose(position);
                        break;
                    default:
                        throw new HostException(idName + " is no shown, enabled spinner or number picker");
                }
            });
        }

        /// <summary>Taps row position of a list (an expandable list's group row, a recycler's item).</summary>
        public static void Row(string idName, int position) => RowAction(idName, position, false);

        public static void LongRow(string idName, int position) => RowAction(idName, position, true);

        static void RowAction(string idName, int position, bool longPress)
        {
            View view = Get<View>(idName);
            Do(() =>
            {
                switch (view)
                {
                    case ExpandableListView expandable:
                        if (!expandable.Entries.Any(e => e.Group == position && e.Child < 0))
                            throw new HostException(idName + " has no group " + position);
                        if (longPress)
                            expandable.Entries.First(e => e.Group == position && e.Child < 0).View.PerformLongClick();
                        else
                            expandable.TapGroup(position);
                        break;
                    case ListView list:
                        if (position < 0 || position >= list.Rows.Count)
                            throw new HostException(idName + " has no row " + position);
                        if (longPress)
                            list.LongPressRow(position);
                        else
                            list.TapRow(position);
                        break;
                    case Android.Support.V7.Widget.RecyclerView recycler:
                        if (position < 0 || position >= recycler.Holders.Count)
                            throw new HostException(idName + " has no row " + position);
                        View item = recycler.Holders[position].ItemView;
                        if (longPress)
                            item.PerformLongClick();
                        else
                            item.PerformClick();
                        break;
                    default:
                        throw new HostException(idName + " is not a list");
                }
            });
        }

        /// <summary>Taps child row of group in an expandable list (the group is expanded first, as a person would).</summary>
        public static void Child(string idName, int group, int child)
        {
            ExpandableListView list = Get<ExpandableListView>(idName);
            if (!MainThread.Invoke(() => list.IsGroupExpanded(group)))
                Do(() => list.TapGroup(group));
            Do(() =>
            {
                if (!list.Entries.Any(e => e.Group == group && e.Child == child))
                    throw new HostException(idName + " has no child " + group + "/" + child);
                list.TapChild(group, child);
            });
        }

        /// <summary>Picks an options-menu item of the top activity.</summary>
        public static void Menu(string idName)
        {
            int id = IdOf(idName);
            Do(() =>
            {
                Activity activity = Current ?? throw new HostException("no activity");
                activity.BuildOptionsMenu();
                IMenuItem item = activity.OptionsMenu?.FindItem(id);
                if (item == null || !item.IsVisible || !item.IsEnabled)
                    throw new HostException("no shown, enabled menu item " + idName);
                activity.OnOptionsItemSelected(item);
            });
        }

        /// <summary>The up arrow of the action bar (android:id/home).</summary>
        public static void Up() => Do(() =>
        {
            Activity activity = Current ?? throw new HostException("no activity");
            activity.OnOptionsItemSelected(new MenuItemImpl(0, Android.Resource.Id.Home, "Up"));
        });

        /// <summary>The back key: cancels a cancelable dialog, else goes to the activity.</summary>
        public static void Back() => Do(() =>
        {
            Dialog dialog = Dialog;
            if (dialog != null)
            {
                if (dialog.Cancelable)
                    dialog.Cancel();
                return;
            }
            (Current ?? throw new HostException("no activity")).OnBackPressed();
        });

        /// <summary>Selects tab index of the top activity's tab layout (or its pager).</summary>
        public static void Tab(int index) => Do(() =>
        {
            View root = Current?.ContentRoot ?? throw new HostException("no activity");
            var tabs = Descendants(root).OfType<Android.Support.Design.Widget.TabLayout>().FirstOrDefault(t => t.IsShown);
            if (tabs != null)
            {
                (tabs.GetTabAt(index) ?? throw new HostException("no tab " + index)).Select();
                return;
            }
            var pager = Descendants(root).OfType<Android.Support.V4.View.ViewPager>().FirstOrDefault(p => p.IsShown) ?? throw new HostException("no tabs");
            pager.CurrentItem = index;
        });

        /// <summary>Presses a button of the open dialog ("positive", "negative", "neutral") or picks its item N.</summary>
        public static void DialogAction(string which) => Do(() =>
        {
            Dialog dialog = Dialog ?? throw new HostException("no dialog open");
            if (int.TryParse(which, out int position))
            {
                if (position < 0 || position >= dialog.ItemCount)
                    throw new HostException("the dialog has no item " + position);
                dialog.ChooseItem(position);
                return;
            }
            if (!Enum.TryParse(which, true, out DialogButtonType type) || !dialog.Buttons.TryGetValue(type, out Button button))
                throw new HostException("the dialog has no " + which + " button");
            if (!button.Enabled)
                throw new HostException("the dialog's " + which + " button is disabled");
            button.PerformClick();
        });

        /// <summary>Picks a date in the open date picker dialog (then press its positive button).</summary>
        public static void PickDate(DateTime date) => Do(() =>
        {
            var picker = Dialog as DatePickerDialog ?? throw new HostException("no date picker open");
            picker.UpdateDate(date.Year, date.Month - 1, date.Day);
        });

        /// <summary>Taps the action of the newest snackbar shown.</summary>
        public static void SnackbarAction()
        {
            Android.Support.Design.Widget.Snackbar snackbar;
            lock (Recorded.Snackbars)
                snackbar = Recorded.Snackbars.LastOrDefault(s => s.IsShown && s.ActionText != null);
            if (snackbar == null)
                throw new HostException("no snackbar with an action shown");
            Do(snackbar.PerformAction);
        }

        /// <summary>Waits, letting the app's timers and background work run.</summary>
        public static void Wait(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
            Idle();
        }

        internal static IEnumerable<View> Descendants(View view)
        {
            yield return view;
            if (view is ViewGroup group)
                foreach (View child in group.Children.ToList())
                    foreach (View descendant in Descendants(child))
                        yield return descendant;
        }
    }
}
