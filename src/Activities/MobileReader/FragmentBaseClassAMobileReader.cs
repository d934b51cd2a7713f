/*
 * Base for fragments hosted by the AMobileReader activity that share a progress button and a
 * cloud-status icon. OnCreateView inflates the subclass layout, binds both shared widgets to the
 * static ProgressButtonExchange and CenterIconExchange events, and then passes the view to
 * InitialiseFragment. OnDestroyView calls DestroyFragment and detaches those static handlers.
 * OnResume waits for the activity's upload extension and calls OnUploadExtensionAvailable either
 * at once or when the activity reports it; OnPause cancels that wait. Widget updates are posted to
 * the activity's UI thread.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MiniReader.Application;

namespace MiniReader.Activities.MobileReader
{
    /// <summary>
    /// Subclasses supply the layout and their own setup and teardown. Each layout must contain the
    /// progress bar, its text view and the cloud icon, because those are used without null checks
    /// right after lookup.
    /// </summary>
    public abstract class FragmentBaseClassAMobileReader : Android.Support.V4.App.Fragment
    {
        public const string TAG = "FragmentBaseClass";

        /// <summary>
        /// Casts the hosting activity, so hosting this fragment in any other activity type throws.
        /// The value is null while the fragment is not attached, which is why most callers use
        /// "?.".
        /// </summary>
        protected AMobileReader Parent => (AMobileReader)Activity;

        private ProgressBar _progbutton_bar;
        private TextView _progbutton_text;
        private ImageView _iv_cloudStatus;

        /// <summary>
        /// Zero (the default) means "no layout of my own", and OnCreateView then falls back to the
        /// base implementation without any of the setup below.
        /// </summary>
        protected abstract int LayoutId { get; }
        protected abstract void DestroyFragment();
        protected abstract void InitialiseFragment(View fragment);

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // With no container the fragment has nowhere to show a view, so no widgets are bound
            // and no events are subscribed.
            if (container == null)
            {
                return null;
            }

            if (LayoutId != default)
            {
                View fragment = inflater.Inflate(LayoutId, container, false);

                // The shared widgets are bound before InitialiseFragment so the subclass setup
                // runs after the base state is in place.
                InitialiseProgressButton(fragment);

                InitialiseCloudStatusIcon(fragment);

                InitialiseFragment(fragment);

                return fragment;
            }

            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnDestroyView()
        {
            DestroyFragment();
            // These are static events; a handler left attached would keep this fragment reachable
            // and would keep updating views that are gone.
            ProgressButtonExchange.InformationChanged -= ProgressButton_InformationChanged;
            CenterIconExchange.UploadStatusChanged -= CenterIconExchange_UploadStatusChanged;
            base.OnDestroyView();
        }

        public override void OnResume()
        {
            base.OnResume();

            // Runs after base.OnResume, when the fragment is attached; Parent is dereferenced
            // there without a null check.
            WaitUntilUploadExtensionAvailable();
        }

        public override void OnPause()
        {
            // The activity outlives this fragment, so the wait started in OnResume is dropped
            // here and started again on the next resume.
            if (Parent != null)
            {
                Parent.UploadExtensionAvailable -= Parent_UploadExtensionAvailable;
            }
            base.OnPause();
        }

        private void InitialiseProgressButton(View fragment)
        {
            _progbutton_text = fragment.FindViewById<TextView>(Resource.Id.tv_progButtonText);
            _progbutton_bar = fragment.FindViewById<ProgressBar>(Resource.Id.pb_progButtonProgress);
            // The click is forwarded to the activity's OnProgressButtonClick.
            _progbutton_bar.Click += _progbutton_bar_Click;

            UpdateProgressbutton();
            // Removing first keeps exactly one subscription when the view is recreated for the
            // same fragment instance. Removing a handler that is not attached does nothing.
            ProgressButtonExchange.InformationChanged -= ProgressButton_InformationChanged;
            ProgressButtonExchange.InformationChanged += ProgressButton_InformationChanged;
        }

        private void InitialiseCloudStatusIcon(View fragment)
        {
            _iv_cloudStatus = fragment.FindViewById<ImageView>(Resource.Id.iv_cloudSatus);
            UpdateCloudStatusIcon();

            CenterIconExchange.UploadStatusChanged -= CenterIconExchange_UploadStatusChanged;
            CenterIconExchange.UploadStatusChanged += CenterIconExchange_UploadStatusChanged;
        }

        private void CenterIconExchange_UploadStatusChanged(object sender, EventArgs e)
        {
            UpdateCloudStatusIcon();
        }

        private void ProgressButton_InformationChanged(object sender, EventArgs e)
        {
            // A failure while refreshing is logged as a warning instead of propagating back to the
            // code that raised the event.
            try
            {
                UpdateProgressbutton();
            }
            catch (Exception ex)
            {
                Logger.Warn(TAG, "ProgressButton_InformationChanged", ex);
            }
        }

        private void UpdateCloudStatusIcon()
        {
            // If the fragment is detached, the refresh is skipped. A status value not listed in
            // the switch leaves the current icon unchanged.
            Parent?.RunOnUiThread(() =>
            {
                switch (CenterIconExchange.UploadStatus)
                {
                    case CenterIconExchange.UploadStatusType.AllUploaded:
                        _iv_cloudStatus.SetImageResource(Resource.Drawable.ic_cloud_status_all_uploaded);
                        break;
                    case CenterIconExchange.UploadStatusType.UploadInProgress:
                        _iv_cloudStatus.SetImageResource(Resource.Drawable.ic_cloud_status_upload);
                        break;
                    case CenterIconExchange.UploadStatusType.UploadFailed:
                        _iv_cloudStatus.SetImageResource(Resource.Drawable.ic_cloud_status_warning);
                        break;
                    case CenterIconExchange.UploadStatusType.NotAllUploaded:
                        _iv_cloudStatus.SetImageResource(Resource.Drawable.ic_cloud_status_pending_sync);
                        break;
                    case CenterIconExchange.UploadStatusType.NotLinkedWithEvent:
                        _iv_cloudStatus.SetImageResource(Resource.Drawable.ic_cloud_status_not_linked);
                        break;
                }
            });
        }

        private void UpdateProgressbutton()
        {
            // With no activity there is no UI thread to post to, so the update is logged and
            // dropped.
            if (Activity == null)
            {
                Logger.Warn(TAG, "UpdateProgressbutton", "Activity is null");
                return;
            }

            Parent?.RunOnUiThread(() =>
            {
                _progbutton_bar.Progress = ProgressButtonExchange.Progress;
                _progbutton_text.Text = ProgressButtonExchange.Text;

                // The lambda runs later, so Parent is read again before the colour lookup, which
                // needs it as a Context. Progress and text have already been set at that point.
                if (Parent == null)
                {
                    return;
                }

                // Green uses the theme's secondary colour pair; any other state uses fixed dark
                // gray and gray tints.
                if (ProgressButtonExchange.IsGreen)
                {
                    _progbutton_bar.ProgressTintList = Android.Support.V4.Content.ContextCompat.GetColorStateList(Parent,
                        Resource.Color.ColorSecondary);
                    _progbutton_bar.ProgressBackgroundTintList = Android.Support.V4.Content.ContextCompat.GetColorStateList(Parent,
                        Resource.Color.ColorSecondaryLight);
                }
                else
                {
                    _progbutton_bar.ProgressTintList = ColorStateList.ValueOf(Color.DarkGray);
                    _progbutton_bar.ProgressBackgroundTintList = ColorStateList.ValueOf(Color.Gray);
                }
            });
        }

        private void WaitUntilUploadExtensionAvailable()
        {
            // If there is no extension yet, the fragment subscribes and waits. Remove-then-add
            // prevents repeated resumes from stacking duplicate handlers.
            if (Parent.UploadInBackgroundExtension == null)
            {
                Parent.UploadExtensionAvailable -= Parent_UploadExtensionAvailable;
                Parent.UploadExtensionAvailable += Parent_UploadExtensionAvailable;
            }
            else
            {
                OnUploadExtensionAvailable();
            }
        }

        private void Parent_UploadExtensionAvailable(object sender, EventArgs e)
        {
            // A raise that still finds no extension is only logged. The handler stays attached
            // until OnPause, so a later raise can still succeed.
            if (Parent.UploadInBackgroundExtension == null)
            {
                Logger.Warn(TAG, "OnUploadExtensionAvailable", "uploadInBackgroundExtension is null");
            }
            else
            {
                OnUploadExtensionAvailable();
            }
        }

        /// <summary>
        /// Hook for subclasses; the base does nothing. It may run on every resume, so overrides
        /// should tolerate being called repeatedly.
        /// </summary>
        public virtual void OnUploadExtensionAvailable()
        {
        }

        /// <summary>
        /// Runs the action on the UI thread and logs any exception it throws, instead of letting it
        /// escape. When there is no activity, the action is dropped and the caller's method name is
        /// logged.
        /// </summary>
        public void TryToRunOnUiThread(Action action)
        {
            if (Activity != null)
            {
                Activity.RunOnUiThread(() =>
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        Dictionary<string, string> parameters = new Dictionary<string, string>();
                        // The trace is taken inside the posted lambda, so it shows the UI-thread
                        // stack at run time. At most 16 frames are kept; with 20 frames,
                        // StackTrace0 through StackTrace15 are added.
                        StackFrame[] stackTrace = new StackTrace().GetFrames();
                        for (int i = 0; i < stackTrace.Length && i < 16; i++)
                        {
                            parameters.Add(String.Format("StackTrace{0}", i), stackTrace[i].ToString());
                        }
                        Logger.Error(TAG, "TryToRunOnUiThread", ex, properties: parameters);
                    }
                });
            }
            else
            {
                Logger.Info(TAG, "TryToRunOnUiThread", "Activity not set.", properties: new Dictionary<string, string>
                {
                    { "Caller", new StackFrame(1).GetMethod().Name }
                });
            }
        }

        private void _progbutton_bar_Click(object sender, EventArgs e)
        {
            Parent?.OnProgressButtonClick();
        }
    }
}
