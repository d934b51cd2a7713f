// Stand-in for Android's activity manager: one task with a back stack. StartActivity and Finish post transitions
// to the main thread that call the lifecycle callbacks in Android's order; launch modes come from [Activity].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidStub
{
    public enum ActivityState
    {
        Initialized,
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed,
    }

    internal sealed class ActivityRecord
    {
        internal Activity Activity;
        internal ActivityState State;
        internal bool Finishing;
        internal Activity ResultTo;
        internal Android.Support.V4.App.Fragment ResultToFragment;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
    }

    public static class ActivityManager
    {
        static readonly List<ActivityRecord> _stack = new List<ActivityRecord>();
        static readonly List<Intent> _otherIntents = new List<Intent>();

        public static Activity Top
        {
            get
            {
                lock (_stack)
                    return _stack.LastOrDefault(r => !r.Finishing)?.Activity;
            }
        }

        /// <summary>Intents no activity of the app handles (share, mail, browser, settings): what the user would see open.</summary>
        public static List<Intent> TakeOtherIntents()
        {
            lock (_otherIntents)
            {
                var intents = new List<Intent>(_otherIntents);
                _otherIntents.Clear();
                return intents;
            }
        }

        internal static void Start(Context from, Intent intent, int requestCode, Android.Support.V4.App.Fragment fragment)
        {
            Intent copy = new Intent(intent);
            MainThread.Post(() => Launch(from as Activity, copy, requestCode, fragment));
        }

        internal static Type Resolve(Intent intent)
        {
            if (intent.Component != null)
                return intent.Component;
            if (intent.Action == null)
                return null;
            // An implicit intent matches an activity here by its action alone, unlike Android,
            // whose intent filter matching also checks the intent's categories, data and type.
            return AppManifest.Components<ActivityAttribute>().FirstOrDefault(t => AppManifest.Filters(t).Contains(intent.Action));
        }

        static void Launch(Activity from, Intent intent, int requestCode, Android.Support.V4.App.Fragment fragment)
        {
            Type type = Resolve(intent);
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                // When no activity of the app matches, the intent is only recorded for
                // TakeOtherIntents, unlike Android, which starts a matching activity of another
                // app or throws ActivityNotFoundException when there is none.
                lock (_otherIntents)
                    _otherIntents.Add(intent);
                return;
            }
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            LaunchMode mode = attribute?.LaunchMode ?? LaunchMode.Multiple;
            ActivityRecord top = TopRecord();

            ActivityRecord existing;
            lock (_stack)
                existing = _stack.LastOrDefault(r => !r.Finishing && r.Activity.GetType() == type);
            bool singleTop = mode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
            // SingleInstance is handled like SingleTask inside the one task here, unlike Android,
            // which gives a singleInstance activity a task of its own.
            bool reuse = existing != null && (mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance
                || intent.Flags.HasFlag(ActivityFlags.ClearTop) && singleTop
                || singleTop && existing == top);
            if (existing != null && !reuse && intent.Flags.HasFlag(ActivityFlags.ClearTop))
            {
                FinishAbove(existing);
                existing.Finishing = true;
                Destroy(existing);
            }
            if (reuse)
            {
                FinishAbove(existing);
                if (existing.State == ActivityState.Resumed)
                    Pause(existing);
                existing.Activity.PerformNewIntent(intent);
                Resume(existing);
                return;
            }

            if (top != null && top.State == ActivityState.Resumed)
                Pause(top);
            var record = new ActivityRecord { RequestCode = requestCode, ResultTo = requestCode >= 0 ? from : null, ResultToFragment = requestCode >= 0 ? fragment : null };
            Activity activity = (Activity)Activator.CreateInstance(type);
            record.Activity = activity;
            activity.Record = record;
            lock (_stack)
                _stack.Add(record);
            activity.AttachBaseContextInternal(new BaseContextImpl());
            activity.Intent = intent;
            if (attribute?.Label != null)
                activity.Title = Host.ResolveText(attribute.Label);
            if (attribute?.Theme != null)
                activity.SetTheme(ResourceTable.ParseReference(attribute.Theme));
            activity.PerformCreate(null);
            record.State = ActivityState.Created;
            if (record.Finishing)
            {
                Destroy(record);
                if (top != null && !top.Finishing && top.State != ActivityState.Destroyed)
                    Resume(top);
                return;
            }
            Resume(record);
            // As on Android, the activity below stops once the new one is up: after what is already queued.
            MainThread.Post(() =>
            {
                if (top != null && top.State != ActivityState.Destroyed && top.State != ActivityState.Resumed)
                {
                    Stop(top);
                    if (top.Finishing)
                        Destroy(top);
                }
            });
        }

        static ActivityRecord TopRecord()
        {
            lock (_stack)
                return _stack.LastOrDefault(r => r.State != ActivityState.Destroyed);
        }

        static void FinishAbove(ActivityRecord record)
        {
            List<ActivityRecord> above;
            lock (_stack)
                above = _stack.Skip(_stack.IndexOf(record) + 1).Reverse().ToList();
            foreach (ActivityRecord r in above)
            {
                r.Finishing = true;
                if (r.State == ActivityState.Resumed)
                    Pause(r);
                Destroy(r);
            }
        }

        internal static void Finish(Activity activity)
        {
            ActivityRecord record = activity.Record;
            if (record == null || record.Finishing)
                return;
            record.Finishing = true;
            // Finish inside OnCreate: the launch itself destroys the activity.
            if (record.State == ActivityState.Initialized)
                return;
            MainThread.Post(() => CompleteFinish(record));
        }

        static void CompleteFinish(ActivityRecord record)
        {
            if (record.State == ActivityState.Destroyed)
                return;
            bool wasResumed = record.State == ActivityState.Resumed;
            if (wasResumed)
                Pause(record);
            ActivityRecord below;
            lock (_stack)
                below = _stack.LastOrDefault(r => r != record && !r.Finishing && r.State != ActivityState.Destroyed);
            if (record.ResultTo != null && record.ResultTo.Record.State != ActivityState.Destroyed)
            {
                if (record.ResultToFragment != null)
                    record.ResultToFragment.OnActivityResult(record.RequestCode, (int)record.ResultCode, record.ResultData);
                else
                    record.ResultTo.PerformActivityResult(record.RequestCode, record.ResultCode, record.ResultData);
            }
            if (wasResumed && below != null && IsAbove(record, below))
                Resume(below);
            Destroy(record);
        }

        static bool IsAbove(ActivityRecord upper, ActivityRecord lower)
        {
            lock (_stack)
                return _stack.IndexOf(upper) > _stack.IndexOf(lower);
        }

        static void Resume(ActivityRecord record)
        {
            Activity activity = record.Activity;
            if (record.State == ActivityState.Stopped)
            {
                activity.PerformRestart();
                record.State = ActivityState.Created;
            }
            if (record.State == ActivityState.Created)
            {
                activity.PerformStart();
                record.State = ActivityState.Started;
                activity.DispatchFragments(ActivityState.Started);
            }
            if (record.State == ActivityState.Started || record.State == ActivityState.Paused)
            {
                activity.PerformResume();
                record.State = ActivityState.Resumed;
                activity.DispatchFragments(ActivityState.Resumed);
                activity.OnShown();
                LayoutPass.Request();
            }
        }

        static void Pause(ActivityRecord record)
        {
            record.Activity.DispatchFragments(ActivityState.Paused);
            record.Activity.PerformPause();
            record.State = ActivityState.Paused;
        }

        static void Stop(ActivityRecord record)
        {
            if (record.State == ActivityState.Resumed)
                Pause(record);
            if (record.State != ActivityState.Paused && record.State != ActivityState.Started)
                return;
            record.Activity.DispatchFragments(ActivityState.Stopped);
            record.Activity.PerformStop();
            record.State = ActivityState.Stopped;
        }

        static void Destroy(ActivityRecord record)
        {
            if (record.State == ActivityState.Destroyed)
                return;
            Stop(record);
            record.Activity.DispatchFragments(ActivityState.Destroyed);
            record.Activity.PerformDestroy();
            record.State = ActivityState.Destroyed;
            lock (_stack)
                _stack.Remove(record);
            Dialogs.CloseAll(record.Activity);
        }

        /// <summary>Delivers an intent as Android does: to a running activity (OnNewIntent) or by starting one.</summary>
        public static void Send(Intent intent) => Start(Host.Application, intent, -1, null);
    }
}
