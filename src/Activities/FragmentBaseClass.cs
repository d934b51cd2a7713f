/*
 * Generic base for fragments hosted by an ActivityType activity. Each lifecycle override calls the
 * base method first and then an abstract *Parent hook, so subclasses implement only the hooks.
 * OnCreateView inflates the subclass's Layout when it is non-zero and passes the view to
 * OnCreateViewParent. OnResume also runs AndroidLanguageHelper against AppManager.LanguageCode.
 * TryToRunOnUiThread posts work to the host activity and logs any exception instead of letting it
 * escape.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using MiniReader.Application;
using MiniReader.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MiniReader.Activities
{
    public abstract class FragmentBaseClass<ActivityType> : Fragment where ActivityType : FragmentActivity
    {
        /// <summary>
        /// nameof on a generic type drops the type argument, so TAG is "FragmentBaseClass" for
        /// every subclass.
        /// </summary>
        public const string TAG = nameof(FragmentBaseClass<ActivityType>);

  
        protected FragmentBaseClass() : base()
        {
         

        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            OnCreateParent(savedInstanceState);      
        }


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            if (container is null)
            {
                // Currently in a layout without a container, so no
                // reason to create our view.
                return null;
            }
            else
            {
                // A Layout of 0 is the default of the get-only property and means "no layout";
                // that case defers to the base Fragment implementation.
                int layout = Layout;
                if(layout != 0)
                {
                    // attachToRoot is false because the fragment manager adds the returned view to
                    // the container itself.
                    View fragment = inflater.Inflate(Layout, container, false);
                    OnCreateViewIntern(fragment);
                    return fragment;
                }
                else
                {
                    return base.OnCreateView(inflater, container, savedInstanceState);
                }
            }
        }

        protected void OnCreateViewIntern(View fragment)
        {
            OnCreateViewParent(fragment);
        }
        protected abstract void OnCreateViewParent(View fragment);

        protected abstract void OnCreateParent(Android.OS.Bundle savedInstanceStat);

        public override void OnResume()
        {
            base.OnResume();
            OnResumeParent();
            // The context and AppManager.LanguageCode go first to LogLanguageDiscrepancy and then
            // to SwitchLanguageIfNecessary, on every resume.
            AndroidLanguageHelper.LogLanguageDiscrepancy(GetType().Name, nameof(OnCreate), Context, AppManager.LanguageCode);
            AndroidLanguageHelper.SwitchLanguageIfNecessary(Context, AppManager.LanguageCode);
        }
        protected abstract void OnResumeParent();

        public override void OnPause()
        {
            base.OnPause();
            OnPauseParent();
        }
        protected abstract void OnPauseParent();

        public override void OnStop()
        {
            base.OnStop();
            OnStopParent();
        }
        protected abstract void OnStopParent();

        public override void OnDestroy()
        {
            base.OnDestroy();
            OnDestroyParent();
        }
        protected abstract void OnDestroyParent();
    

        /// <summary>
        ///  CAUTION!!! Fragment must be attached AND!!! View must be inflated! Leads to rough crashes in GUI
        /// </summary>
        public void TryToRunOnUiThread(Action action)
        {
            // Activity is null when the fragment is detached. In that case the action never runs,
            // and an Info entry records the caller's method name taken from StackFrame(1).
            if (Activity != null)
            {
                Activity.RunOnUiThread(() =>
                {
                    // The catch sits inside the posted lambda because an exception thrown there
                    // would surface on the UI thread, not in the caller.
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        Dictionary<string, string> metaData = new Dictionary<string, string>();
                        // The trace is taken inside the catch, so it shows the UI-thread
                        // callback's stack. At most 16 frames are stored, under keys StackTrace0
                        // to StackTrace15.
                        StackTrace stackTrace = new StackTrace();
                        StackFrame[] stackFrames = stackTrace.GetFrames();
                        for (int i = 0; i < stackFrames.Length && i < 16; i++)
                        {
                            metaData.Add($"StackTrace{i}", stackFrames[i].ToString());
                        }
                        Logger.Error(TAG, nameof(TryToRunOnUiThread), exception, null, metaData);
                    }
                });
            }
            else
            {
                Logger.Info(TAG, nameof(TryToRunOnUiThread), "Activity not set.", new Dictionary<string, string>() { { "Caller", new StackFrame(1).GetMethod().Name } });
            }
        }
        /// <summary>
        /// The cast throws if the host activity is not an ActivityType, and yields null while
        /// detached.
        /// </summary>
        protected ActivityType Parent => (ActivityType)Activity;
      
       
        protected virtual int Layout { get; }

     
    }
}
