// Stand-in for the Android support library (Android.Support.V4.App, Android.Support.V7.App): FragmentActivity with
// its fragment manager, AppCompatActivity with the support action bar, and support fragments whose lifecycle
// follows the activity.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidStub;

namespace Android.Support.V4.App
{
    public class FragmentActivity : Activity
    {
        FragmentManager _fragmentManager;

        public FragmentManager SupportFragmentManager => _fragmentManager ?? (_fragmentManager = new FragmentManager(this));

        internal override void DispatchFragments(ActivityState state) => _fragmentManager?.Dispatch(state);
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly List<Fragment> _fragments = new List<Fragment>();

        internal FragmentManager(FragmentActivity activity)
        {
            Activity = activity;
        }

        internal FragmentActivity Activity { get; }

        internal ActivityState ActivityState => Activity.Record?.State ?? ActivityState.Initialized;

        /// <summary>Adds (or re-attaches) the fragment with its view inside container and brings it to the activity's state.</summary>
        internal void Attach(Fragment fragment, ViewGroup container)
        {
            if (!_fragments.Contains(fragment))
                _fragments.Add(fragment);
            fragment.Container = container;
            fragment.Detached = false;
            fragment.MoveTo(this, Target(fragment));
        }

        /// <summary>Takes the fragment's view down (FragmentPagerAdapter.DestroyItem); the fragment stays created.</summary>
        internal void Detach(Fragment fragment)
        {
            fragment.Detached = true;
            fragment.MoveTo(this, Target(fragment));
        }

        ActivityState Target(Fragment fragment)
        {
            ActivityState state = ActivityState;
            if (fragment.Detached && state != ActivityState.Destroyed)
                return ActivityState.Created;
            return state == ActivityState.Initialized ? ActivityState.Created : state;
        }

        internal void Dispatch(ActivityState state)
        {
            foreach (Fragment fragment in _fragments.ToList())
                fragment.MoveTo(this, fragment.Detached && state != ActivityState.Destroyed ? ActivityState.Created : state);
        }
    }

    public class Fragment : Java.Lang.Object
    {
        ActivityState _state = ActivityState.Initialized;
        bool _viewCreated;
        FragmentManager _manager;
        bool _userVisibleHint = true;

        public Fragment()
        {
        }

        internal ViewGroup Container;
        internal bool Detached;

        public FragmentActivity Activity => _manager?.Activity;

        public Context Context => Activity;

        /// <summary>
        /// Gives the shared resources even while the fragment is not attached, so GetString below
        /// works then too; Android's support Fragment throws IllegalStateException in that case.
        /// </summary>
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Shared;

        /// <summary>Added and not detached (a pager page out of range is detached), as on Android.</summary>
        public bool IsAdded => _manager != null && !Detached && _state != ActivityState.Destroyed;

        public Android.Views.View View { get; private set; }

        public LayoutInflater LayoutInflater => LayoutInflater.From(Activity);

        public virtual bool UserVisibleHint
        {
            get => _userVisibleHint;
            set => _userVisibleHint = value;
        }

        public string GetString(int resId) => Resources.GetString(resId);

        public virtual void OnAttach(Context context)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        public void StartActivity(Intent intent) => ActivityManager.Start(Activity, intent, -1, null);

        public void StartActivityForResult(Intent intent, int requestCode) => ActivityManager.Start(Activity, intent, requestCode, this);

        /// <summary>Moves the fragment up or down its lifecycle to the target state, as the fragment manager does.</summary>
        internal void MoveTo(FragmentManager manager, ActivityState target)
        {
            if (target == ActivityState.Destroyed)
            {
                TearDown(true);
                return;
            }
            if (_state == ActivityState.Initialized)
            {
                _manager = manager;
                OnAttach(manager.Activity);
                // The saved state is always null here, for OnCreate and for the view callbacks
                // below; Android passes the saved bundle when the fragment is recreated.
                OnCreate(null);
                _state = ActivityState.Created;
            }
            bool up = Rank(target) > Rank(_state);
            if (up)
            {
                // With no container, OnCreateView, OnViewCreated and OnActivityCreated are never
                // called here; Android calls them for a fragment added without a container too,
                // passing a null container.
                if (!_viewCreated && Container != null && Rank(target) >= Rank(ActivityState.Created) && !Detached)
                {
                    _viewCreated = true;
                    View = OnCreateView(LayoutInflater.From(manager.Activity), Container, null);
                    if (View != null)
                    {
                        OnViewCreated(View, null);
                        Container.AddView(View);
                    }
                    OnActivityCreated(null);
                }
                if (Rank(target) >= Rank(ActivityState.Started) && Rank(_state) < Rank(ActivityState.Started))
                {
                    OnStart();
                    _state = ActivityState.Started;
                }
                if (target == ActivityState.Resumed)
                {
                    OnResume();
                    _state = ActivityState.Resumed;
                }
            }
            else
            {
                if (_state == ActivityState.Resumed && Rank(target) < Rank(ActivityState.Resumed))
                {
                    OnPause();
                    _state = ActivityState.Paused;
                }
                if ((_state == ActivityState.Paused || _state == ActivityState.Started) && Rank(target) < Rank(ActivityState.Paused))
                {
                    OnStop();
                    _state = ActivityState.Stopped;
                }
                if (target == ActivityState.Created && Detached)
                    TearDown(false);
                else if (target == ActivityState.Paused || target == ActivityState.Stopped)
                    _state = target;
            }
        }

        static int Rank(ActivityState state)
        {
            switch (state)
            {
                case ActivityState.Created: return 1;
                case ActivityState.Stopped: return 1;
                case ActivityState.Started: return 2;
                case ActivityState.Paused: return 2;
                case ActivityState.Resumed: return 3;
                default: return 0;
            }
        }

        void TearDown(bool destroy)
        {
            if (_state == ActivityState.Resumed)
            {
                OnPause();
                _state = ActivityState.Paused;
            }
            if (_state == ActivityState.Paused || _state == ActivityState.Started)
            {
                OnStop();
                _state = ActivityState.Stopped;
            }
            if (_viewCreated)
            {
                OnDestroyView();
                (View?.ParentGroup)?.RemoveView(View);
                View = null;
                _viewCreated = false;
            }
            if (_state != ActivityState.Initialized)
                _state = ActivityState.Created;
            if (destroy && _manager != null)
            {
                OnDestroy();
                OnDetach();
                _state = ActivityState.Destroyed;
            }
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        ActionBar _actionBar;

        public ActionBar SupportActionBar => _actionBar;

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            _actionBar = toolbar == null ? null : new ActionBar(toolbar);
            if (_actionBar != null && Title != null)
                toolbar.Title = Title;
        }

        public override string Title
        {
            get => base.Title;
            set
            {
                base.Title = value;
                if (_actionBar != null)
                    _actionBar.Title = value;
            }
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Android.Support.V7.Widget.Toolbar _toolbar;

        internal ActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            _toolbar = toolbar;
        }

        public string Title
        {
            get => _toolbar.Title;
            set => _toolbar.Title = value;
        }

        public bool HomeAsUp { get; private set; }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;

        /// <summary>
        /// Ignored here, as is SetHomeAsUpIndicator below; on Android these change whether and how
        /// the toolbar shows its home icon.
        /// </summary>
        public void SetDisplayShowHomeEnabled(bool showHome)
        {
        }

        public void SetHomeAsUpIndicator(int resId)
        {
        }
    }
}
