// Stand-in for Android (Xamarin.Android's Android.App.Activity): lifecycle callbacks called by the stand-in's
// activity manager (AndroidStub.ActivityManager) on the main thread, content view, results and the UI thread.
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Activity : ContextThemeWrapper
    {
        internal AndroidStub.ActivityRecord Record;
        Intent _intent;
        string _title;

        public Activity()
        {
        }

        public Intent Intent
        {
            get => _intent;
            set => _intent = value;
        }

        public bool IsFinishing => Record != null && Record.Finishing;

        public bool IsDestroyed => Record != null && Record.State == AndroidStub.ActivityState.Destroyed;

        public ComponentName ComponentName => new ComponentName(this, GetType());

        public virtual string Title
        {
            get => _title;
            set => _title = value;
        }

        public void SetTitle(int titleId) => Title = Resources.GetString(titleId);

        /// <summary>
        /// Empty here, and nothing checks that an override calls it; on Android the base OnCreate,
        /// OnStart, OnResume, OnPause, OnStop and OnDestroy do real work, and an override that
        /// skips the base call makes Android throw SuperNotCalledException.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPostResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void Finish() => AndroidStub.ActivityManager.Finish(this);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            Record.ResultCode = resultCode;
            Record.ResultData = data;
        }

        public override void StartActivity(Intent intent) => AndroidStub.ActivityManager.Start(this, intent, -1, null);

        public virtual void StartActivityForResult(Intent intent, int requestCode) => AndroidStub.ActivityManager.Start(this, intent, requestCode, null);

        public void RunOnUiThread(Action action) => AndroidStub.MainThread.RunOrPost(action);

        internal void PerformCreate(Bundle bundle) => OnCreate(bundle);
        internal void PerformStart() => OnStart();
        internal void PerformRestart() => OnRestart();
        internal void PerformResume()
        {
            OnResume();
            OnPostResume();
        }
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }
}
