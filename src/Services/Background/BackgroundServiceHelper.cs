/*
 * IServiceConnection that binds a context to BackgroundService and runs queued actions once the
 * connection is up. Callers enqueue work with ExecuteOrBindAndExecuteIfNessesary. It runs the work
 * at once when bound, starts a bind when neither bound nor waiting, and otherwise just waits.
 * OnServiceConnected takes the service from the binder, marks the helper as bound, drains the
 * queue and then raises Bound. Static helpers start, bind, unbind and stop the service for a given
 * context.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using App = MiniReader.Application;
using System;
using System.Collections.Generic;


namespace MiniReader.Services.Background
{
    public class BackgroundServiceHelper : Java.Lang.Object, IServiceConnection
    {
        const string TAG = "BackgroundServiceHelper";
        // ServiceConnected fires after OnPause, out of sync. Hence, must store the binder:
        public BackgroundService BackgroundService;
        Context _activity;
        /// <summary>
        /// Created on the first enqueue; actions are removed before they run, so each runs at most
        /// once.
        /// </summary>
        Queue<Action> _actions;

        public bool IsBound { get; private set; }

        /// <summary>
        /// True from a successful bind request until the connect callback, a disconnect or
        /// UnbindService; it blocks duplicate bind requests.
        /// </summary>
        public bool IsWaitingForBinding { get; private set; }


        public event EventHandler<System.EventArgs> Bound;


        public BackgroundServiceHelper(Context activity)
        {
            App.Logger.LocalDebug(TAG, TAG, "Activity = " + activity.GetType().ToString());
            _activity = activity;
        }
        

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            App.Logger.LocalDebug(TAG, nameof(OnServiceConnected), "");

            // A direct cast throws for a binder of another type, so the null check only covers a
            // null IBinder.
            var binder = (BackgroundServiceBinder)service;
            if (binder != null)
            {
                this.BackgroundService = binder.GetService();
                IsBound = true;
                IsWaitingForBinding = false;
                // Queued actions run before Bound subscribers are notified.
                OnBound(null);
            }
        }

        void OnBound(EventArgs e)
        {
            App.Logger.LocalDebug(TAG, nameof(OnBound), "");
            Execute();
            this.Bound?.Invoke(this, e);
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            App.Logger.LocalDebug(TAG, nameof(OnServiceDisconnected), "");
            // Android calls this when the service's process goes away; the service reference is
            // kept, but IsBound now stops Execute from using it.
            IsWaitingForBinding = false;
            IsBound = false;
        }


        void Execute()
        {
            // Without a bound service the queue is left untouched for the next OnServiceConnected.
            if (IsBound == false || this.BackgroundService == null || _actions == null)
            {
                return;
            }

            // Actions run on the caller's thread in enqueue order; an exception from one stops the
            // loop and leaves later actions queued.
            while (_actions.Count > 0)
            {
                var action = _actions.Dequeue();
                action();
            }
        }


        public void ExecuteOrBindAndExecuteIfNessesary(Action action, Context activity, Intent extras = null)
        {
            if (_actions == null)
            {
                _actions = new Queue<Action>();
            }
            _actions.Enqueue(action);

            // Bound: everything queued runs now, this action included. Not bound but a bind
            // pending: the action just waits in the queue.
            if (IsBound)
            {
                Execute();
            }
            else if (IsWaitingForBinding == false)
            {
                // The given context replaces the stored one and becomes the owner of the new
                // binding.
                _activity = activity;
                if (extras == null)
                {
                    extras = new Intent();
                }
                this.BindService(extras);
            }
        }
        public void BindService(Context activity, Intent extras = null)
        {
            App.Logger.LocalDebug(TAG, nameof(BindService), "Activity = " + activity.ToString());
            if (extras == null)
            {
                extras = new Intent();
            }
            _activity = activity;
            BindService(extras);
        }

        void BindService(Intent extras)
        {
            App.Logger.LocalDebug(TAG, nameof(BindService), "Intent = " + extras.ToString());

            Intent intent = new Intent(_activity, typeof(BackgroundService));
            intent.PutExtras(extras);

            // Takes the result of the bind call, so a failed bind leaves it false and the next
            // enqueue tries again.
            IsWaitingForBinding = _activity.BindService(intent, this, Bind.AutoCreate);
        }

        public void UnbindService()
        {
            App.Logger.LocalDebug(TAG, nameof(UnbindService), "");
            if (_activity != null)
            {
                _activity.UnbindService(this);
            }
            // IsBound and IsWaitingForBinding are cleared here because no disconnect callback
            // arrives after an explicit unbind.
            IsBound = false;
            IsWaitingForBinding = false;
        }


        public static void StartService(Activity activity, Intent extras)
        {
            // Extras are copied onto a new explicit intent; a failure to start is shown as a toast
            // and logged, not thrown.
            using (Intent intent = new Intent(activity, typeof(BackgroundService)))
            {
                intent.PutExtras(extras);
                try
                {
                    App.Logger.LocalDebug(TAG, nameof(StartService), "Activity = " + activity.GetType().ToString());
                    activity.StartService(intent);
                }
                catch (Exception exception)
                {
                    Toast.MakeText(activity, "Failed to start service.", ToastLength.Long).Show();
                    App.Logger.Error(TAG, nameof(StartService), exception);
                }
            }
        }

        public static BackgroundServiceHelper BindService(Context activity)
        {
            Intent intent = new Intent(activity, typeof(BackgroundService));
            BackgroundServiceHelper backgroundServiceHelper = new BackgroundServiceHelper(activity);

            // Creates a helper and binds in one step; unlike the instance BindService, it sends no
            // extras.
            backgroundServiceHelper.IsWaitingForBinding = activity.BindService(intent, backgroundServiceHelper, Bind.AutoCreate);

            return backgroundServiceHelper;
        }

        public static void UnbindService(Context activity, BackgroundServiceHelper bsHelper)
        {
            // Leaves the helper's IsBound and IsWaitingForBinding flags unchanged.
            activity.UnbindService(bsHelper);
        }

        public static void StopService(Context activity)
        {
            Intent intent = new Intent(activity, typeof(BackgroundService));
            activity.StopService(intent);
        }
    }
}
