// Stand-in for Android (Xamarin.Android's Android.App dialogs and the support AlertDialog): a shown dialog is
// recorded on its activity (AndroidStub.Dialogs) with its title, message, buttons, items and custom view; the host
// presses its buttons or items. A button or item press calls the app's handler, then dismisses the dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public class Dialog : Java.Lang.Object
    {
        FrameLayout _content;
        Window _window;

        public Dialog(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public bool IsShowing { get; private set; }

        internal bool Cancelable { get; private set; } = true;

        internal string TitleText { get; private set; }

        public Window Window => _window ?? (_window = new Window(Context));

        public event EventHandler DismissEvent;
        public event EventHandler CancelEvent;
        public event EventHandler ShowEvent;

        internal FrameLayout Content => _content ?? (_content = new FrameLayout(Context));

        public void SetTitle(string title) => TitleText = title;

        public void SetCancelable(bool flag) => Cancelable = flag;

        public virtual void SetContentView(View view)
        {
            Content.RemoveAllViews();
            Content.AddView(view);
        }

        public virtual void Show()
        {
            if (IsShowing)
                return;
            IsShowing = true;
            // In this stub, nothing checks the owning activity; on Android, showing a dialog for
            // an activity that has already finished throws WindowManager.BadTokenException.
            AndroidStub.Dialogs.Open(this);
            ShowEvent?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Dismiss()
        {
            if (!IsShowing)
                return;
            IsShowing = false;
            AndroidStub.Dialogs.Close(this);
            // In this stub, the dismiss, show and cancel events are raised synchronously; on
            // Android their listeners run through messages posted to the dialog's handler, after
            // the call returns.
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel()
        {
            if (!IsShowing)
                return;
            CancelEvent?.Invoke(this, EventArgs.Empty);
            Dismiss();
        }

        // The alert parts (AlertDialog, its support twin and the pickers share them).
        internal string Message;
        internal readonly Dictionary<DialogButtonType, Button> Buttons = new Dictionary<DialogButtonType, Button>();
        internal IListAdapter ItemAdapter;
        internal EventHandler<DialogClickEventArgs> ItemHandler;

        internal void SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var button = new Button(Context) { Text = text, Id = Android.Resource.Id.Button1 - 1 - (int)which };
            button.Click += (s, e) =>
            {
                handler?.Invoke(this, new DialogClickEventArgs((int)which));
                Dismiss();
            };
            Buttons[which] = button;
        }

        /// <summary>What a tap on item position does: the item handler, then the dialog closes.</summary>
        internal void ChooseItem(int position)
        {
            ItemHandler?.Invoke(this, new DialogClickEventArgs(position));
            Dismiss();
        }

        internal int ItemCount => ItemAdapter?.Count ?? 0;

        internal string ItemText(int position) => ItemAdapter.GetItem(position)?.ToString();
    }

    public class AlertDialog : Dialog
    {
        protected internal AlertDialog(Context context) : base(context)
        {
        }

        public Button GetButton(int whichButton) => Buttons.TryGetValue((DialogButtonType)whichButton, out Button button) ? button : null;

        public class Builder : AndroidStub.AlertBuilder<Builder, AlertDialog>
        {
            public Builder(Context context) : base(context, c => new AlertDialog(c))
            {
            }
        }
    }

    /// <summary>
    /// The button and item events of dialogs. On Android these are in Android.Content; they are declared here so
    /// that FragmentEvent.cs, which imports Android.App but not Android.Content, finds them (every file that uses
    /// them imports Android.App).
    /// </summary>
    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public enum DialogButtonType
    {
        Negative = -2,
        Neutral = -3,
        Positive = -1,
    }

    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            UpdateDate(year, monthOfYear, dayOfMonth);
            // In this stub, the button texts are fixed English strings; Android takes them from
            // its localized system resources.
            SetButton(DialogButtonType.Positive, "OK",
                (s, e) => callBack?.Invoke(this, new DateSetEventArgs(Year, Month, DayOfMonth)));
            SetButton(DialogButtonType.Negative, "Cancel", null);
        }

        internal int Year { get; private set; }
        internal int Month { get; private set; }
        internal int DayOfMonth { get; private set; }

        /// <summary>Sets the date shown (month 0-11), as the user's picking does.</summary>
        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            Year = year;
            Month = month;
            DayOfMonth = dayOfMonth;
            // In this stub, the date is kept only as message text, with the month made 1-based
            // (0-11 becomes 01-12); Android's DatePickerDialog shows a DatePicker widget instead.
            Message = $"{year:D4}-{month + 1:D2}-{dayOfMonth:D2}";
        }

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(int year, int month, int dayOfMonth)
            {
                Year = year;
                Month = month;
                DayOfMonth = dayOfMonth;
            }

            public int Year { get; }
            public int Month { get; }
            public int DayOfMonth { get; }
        }
    }
}

namespace Android.Support.V7.App
{
    public class AlertDialog : Android.App.Dialog
    {
        protected internal AlertDialog(Context context) : base(context)
        {
        }

        public void SetView(Android.Views.View view) => SetContentView(view);

        public class Builder : AndroidStub.AlertBuilder<Builder, AlertDialog>
        {
            public Builder(Context context) : base(context, c => new AlertDialog(c))
            {
            }
        }
    }
}

namespace AndroidStub
{
    /// <summary>The builder of both AlertDialogs (Android.App and the support library).</summary>
    public abstract class AlertBuilder<TBuilder, TDialog> : Java.Lang.Object
        where TBuilder : AlertBuilder<TBuilder, TDialog>
        where TDialog : Android.App.Dialog
    {
        readonly Func<Context, TDialog> _make;
        readonly List<Action<TDialog>> _steps = new List<Action<TDialog>>();

        protected AlertBuilder(Context context, Func<Context, TDialog> make)
        {
            Context = context;
            _make = make;
        }

        public Context Context { get; }

        TBuilder Step(Action<TDialog> step)
        {
            _steps.Add(step);
            return (TBuilder)this;
        }

        string Text(int resId) => Context.Resources.GetString(resId);

        public TBuilder SetTitle(string title) => Step(d => d.SetTitle(title));
        public TBuilder SetMessage(string message) => Step(d => d.Message = message);
        public TBuilder SetView(View view) => Step(d => d.SetContentView(view));
        public TBuilder SetCancelable(bool cancelable) => Step(d => d.SetCancelable(cancelable));

        public TBuilder SetPositiveButton(string text, EventHandler<Android.App.DialogClickEventArgs> handler) => Step(d => d.SetButton(Android.App.DialogButtonType.Positive, text, handler));
        public TBuilder SetPositiveButton(int textId, EventHandler<Android.App.DialogClickEventArgs> handler) => SetPositiveButton(Text(textId), handler);
        public TBuilder SetNegativeButton(string text, EventHandler<Android.App.DialogClickEventArgs> handler) => Step(d => d.SetButton(Android.App.DialogButtonType.Negative, text, handler));

        public TBuilder SetAdapter(Android.Widget.IListAdapter adapter, EventHandler<Android.App.DialogClickEventArgs> handler) => Step(d =>
        {
            d.ItemAdapter = adapter;
            d.ItemHandler = handler;
        });

        public virtual TDialog Create()
        {
            TDialog dialog = _make(Context);
            foreach (Action<TDialog> step in _steps)
                step(dialog);
            return dialog;
        }

        public virtual TDialog Show()
        {
            TDialog dialog = Create();
            dialog.Show();
            return dialog;
        }
    }

    /// <summary>The dialogs shown, per activity, newest last.</summary>
    public static class Dialogs
    {
        static readonly List<Android.App.Dialog> _open = new List<Android.App.Dialog>();

        internal static List<Android.App.Dialog> All
        {
            get
            {
                lock (_open)
                    return _open.ToList();
            }
        }

        internal static void Open(Android.App.Dialog dialog)
        {
            lock (_open)
                _open.Add(dialog);
        }

        internal static void Close(Android.App.Dialog dialog)
        {
            lock (_open)
                _open.Remove(dialog);
        }

        internal static Android.App.Activity OwnerOf(Android.App.Dialog dialog)
        {
            for (Context context = dialog.Context; context != null; context = (context as ContextWrapper)?.BaseContext)
                if (context is Android.App.Activity activity)
                    return activity;
            return null;
        }

        /// <summary>The newest dialog shown over the top activity (or with no activity), or null.</summary>
        public static Android.App.Dialog Current
        {
            get
            {
                Android.App.Activity top = ActivityManager.Top;
                lock (_open)
                    return _open.LastOrDefault(d => OwnerOf(d) == null || OwnerOf(d) == top);
            }
        }

        internal static void CloseAll(Android.App.Activity activity)
        {
            lock (_open)
                _open.RemoveAll(d => OwnerOf(d) == activity);
        }
    }
}
