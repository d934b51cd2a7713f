/*
 * Shows and edits the account settings for the SportidentCenter sign-in and a manually entered
 * SOAP upload key, writing each change straight into AppManager.Settings. OnCreate binds the views
 * in InitializeUi and draws them. When the user is signed out but a refresh token is stored,
 * OnCreate also starts a background login; when signed in, OnResume refreshes the user information
 * in the background. Login work runs on plain threads that post the busy state and the final
 * redraw back through RunOnUiThread. UpdateUiState alone derives visibility and text from sign-in
 * state, subscription data and settings, so each switch handler ends by calling it through
 * UpdateUiStateCatchException.
 */
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Application.Center;
using MiniReader.Activities;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MiniReader.Activities
{
    /// <summary>
    /// With SingleTask launch mode, the menu's user-account entry, which starts this same activity,
    /// brings the existing instance forward instead of stacking a second copy.
    /// </summary>
    [Activity(Label = "@string/aua_title", LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Locked)]
    public class AUserAccount : ActivityBaseClass
    {
        #region Constants and Fields
        
        /// <summary>
        /// Passed as the source name to every Logger call in this class.
        /// </summary>
        public const string TAG = "AUserAccount";

        // SOAP Upload API Key.
        private TextInputLayout _til_soapUploadApiKey;
        /// <summary>
        /// Loaded from settings in InitializeUi; its trimmed text is written back to settings only
        /// in OnPause, not on each keystroke.
        /// </summary>
        private EditText _et_soapUploadApiKey;

        // Streaming Syncing using SPORTident Center.
        private TextView _tv_sportidentCenterHeading;
        /// <summary>
        /// The username is saved to settings when a login is attempted; the password field is never
        /// saved and is cleared on a successful logout.
        /// </summary>
        private EditText _et_sportidentCenterUsername;
        private EditText _et_sportidentCenterPassword;
        private TextView _tvCreateAccountLink;
        private TextView _tvResetPasswordLink;
        private Button _btn_sportidentCenterLogin;
        private Button _btn_manageSubscription;
        private Button _btn_editAccountInformation;
        /// <summary>
        /// The separator always copies the visibility of the synchronization block, so the two
        /// appear and disappear together.
        /// </summary>
        private LinearLayout _ll_accountSynchronization;
        private LinearLayout _ll_accountSynchronizationSeparator;
        private Switch _sw_syncCoursesAndMaps;
        /// <summary>
        /// Bound and wired like the other sync switches, but InitializeUi always hides it.
        /// </summary>
        private Switch _sw_syncStartlists;
        private Switch _sw_syncResults;
        private Switch _sw_syncCompetitorDatabases;
        private Switch _sw_useStagingEnvironmentForSoap;
        /// <summary>
        /// Changing this switch signs the user out, because a session is not kept across
        /// environments.
        /// </summary>
        private Switch _sw_useStagingEnvironment;
        private Switch _sw_useManuallyEnteredSoapApiKey;

        #endregion

        #region Lifecycle Functions

        /// <summary>
        /// A new activity is being created.
        /// </summary>
        /// <param name="savedInstanceState">Provides activity startup data.</param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");

            // The theme is set before base.OnCreate and SetContentView so that the inflated views
            // use it.
            SetTheme(Resource.Style.AppActivityStyle);

            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Activity_UserAccount);

            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            // SupportActionBar is only usable after this call; the home-as-up arrow enabled next
            // is handled as Back in OnOptionsItemSelected.
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);

            SetActivityTitle(Resource.String.app_userAccount_title);

            // Keeps the keyboard closed on entry even though the screen opens with editable
            // fields.
            Window.SetSoftInputMode(SoftInput.StateAlwaysHidden);

            // InitializeUi must run first because UpdateUiState dereferences the fields it
            // assigns.
            this.InitializeUi();
            this.UpdateUiStateCatchException();

            // Auto-login happens only when signed out and a refresh token is stored; with an empty
            // token the user must type credentials.
            if (!SportidentCenter.CurrentUser.SignedIn && !string.IsNullOrEmpty(AppManager.Settings.SportidentCenterOAuthRefreshToken))
            {
                // The network login runs off the UI thread; TryLoginWithRefreshToken marshals its
                // own UI updates back.
                Thread thread = new Thread(() => this.TryLoginWithRefreshToken(AppManager.Settings.SportidentCenterOAuthRefreshToken));
                thread.Start();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Each resume while signed in re-fetches the user information, such as subscription
            // data, so returning from the manage-subscription or edit-account screens shows
            // current values.
            if (SportidentCenter.CurrentUser.SignedIn)
            {
                Thread thread = new Thread(() =>
                {
                    // This is a blocking call, which is why it runs on a separate thread; the
                    // redraw afterwards must go back to the UI thread.
                    SportidentCenter.RetrieveUserInformation();

                    /* We need to use the UI thread again to update the UI. */
                    this.RunOnUiThread(() => this.UpdateUiStateCatchException());
                });
                thread.Start();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            /* Ensure the SOAP API key is updated. */
            AppManager.Settings.SoapApiKey = _et_soapUploadApiKey.Text.Trim();
        }

        /// <summary>
        /// Creates the options menu.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.Media_Cache_Waypoints, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Handle clicks on menu options.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Each case only starts an activity or goes back; the return value always comes from
            // the base implementation.
            switch (item.ItemId)
            {
                case (Resource.Id.action_userAccount):
                    // Because of SingleTask launch mode, this reuses the current instance rather
                    // than opening a duplicate.
                    Intent intent_userAccount = new Intent();
                    intent_userAccount.SetClass(this.BaseContext, typeof(AUserAccount));
                    this.StartActivity(intent_userAccount);
                    break;

                case (Resource.Id.action_settings):
                    Intent intent_settings = new Intent();
                    intent_settings.SetClass(this.BaseContext, typeof(ASettings));
                    this.StartActivity(intent_settings);
                    break;

                case (Resource.Id.action_about):
                    Intent intent_about = new Intent();
                    intent_about.SetClass(this.BaseContext, typeof(AAbout));
                    this.StartActivity(intent_about);
                    break;

                // The toolbar's up arrow behaves like the Back button.
                case Android.Resource.Id.Home:
                    this.OnBackPressed();
                    break;

                default:
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region User Interface

        /// <summary>
        /// The UI is initialized with the initially required resources and registers any event handlers.
        /// </summary>
        private void InitializeUi()
        {
            _til_soapUploadApiKey = FindViewById<TextInputLayout>(Resource.Id.wait_et_soapUploadApiKeyHelper);
            _et_soapUploadApiKey = FindViewById<EditText>(Resource.Id.wait_et_soapUploadApiKey);
            // Each view is filled from settings before its change handler is attached, so loading
            // stored values does not trigger writes or redraws.
            _et_soapUploadApiKey.Text = AppManager.Settings.SoapApiKey;

            _tv_sportidentCenterHeading = FindViewById<TextView>(Resource.Id.aua_sportidentCenterHeading);
            _et_sportidentCenterUsername = FindViewById<EditText>(Resource.Id.wait_et_sportidentCenterlUsername);
            _et_sportidentCenterUsername.Text = AppManager.Settings.SportidentCenterUsername;
            _et_sportidentCenterUsername.InputType = InputTypes.TextVariationPersonName;

            _et_sportidentCenterPassword = FindViewById<EditText>(Resource.Id.wait_et_sportidentCenterlPassword);
            // Keeps the default typeface while the transformation masks the typed characters.
            _et_sportidentCenterPassword.SetTypeface(Typeface.Default, TypefaceStyle.Normal);
            _et_sportidentCenterPassword.TransformationMethod = new PasswordTransformationMethod();

            _tvCreateAccountLink = FindViewById<TextView>(Resource.Id.wait_tvCreateAccountLink);
            _tvCreateAccountLink.Paint.UnderlineText = true;
            _tvCreateAccountLink.Clickable = true;
            // The create-account and reset-password links open flows through ASportidentCenter,
            // passing this activity as the host.
            _tvCreateAccountLink.Click += (object sender, EventArgs e) => ASportidentCenter.ShowCreateAccount(this);

            _tvResetPasswordLink = FindViewById<TextView>(Resource.Id.wait_tvResetPasswordLink);
            _tvResetPasswordLink.Paint.UnderlineText = true;
            _tvResetPasswordLink.Clickable = true;
            _tvResetPasswordLink.Click += (object sender, EventArgs e) => ASportidentCenter.ShowPasswordReset(this);

            _btn_sportidentCenterLogin = FindViewById<Button>(Resource.Id.aua_btnSportidentCenterLogin);
            // A single button serves both for login and for logout; its click handler branches on
            // the current sign-in state.
            _btn_sportidentCenterLogin.Click += _btn_sportidentCenterLogin_Click;

            _btn_manageSubscription = FindViewById<Button>(Resource.Id.aua_btnManageSubscription);
            _btn_manageSubscription.Click += (object sender, EventArgs e) => ASportidentCenter.ShowManageSubscription(this);

            _btn_editAccountInformation = FindViewById<Button>(Resource.Id.aua_btnEditAccountInformation);
            _btn_editAccountInformation.Click += (object sender, EventArgs e) => ASportidentCenter.ShowManageAccount(this);

            _ll_accountSynchronization = FindViewById<LinearLayout>(Resource.Id.aua_ll_accountSynchronization);
            _ll_accountSynchronizationSeparator = FindViewById<LinearLayout>(Resource.Id.aua_ll_accountSynchronizationSeparator);

            _sw_syncCoursesAndMaps = FindViewById<Switch>(Resource.Id.aua_swSyncCoursesAndMaps);
            _sw_syncStartlists = FindViewById<Switch>(Resource.Id.aua_swSyncStartlists);
            _sw_syncResults = FindViewById<Switch>(Resource.Id.aua_swSyncResults);
            _sw_syncCompetitorDatabases = FindViewById<Switch>(Resource.Id.aua_swSyncCompetitorDatabases);

            _sw_syncCoursesAndMaps = FindViewById<Switch>(Resource.Id.aua_swSyncCoursesAndMaps);
            // Checked is assigned before CheckedChange is subscribed, so setting the stored value
            // does not call the handler.
            _sw_syncCoursesAndMaps.Checked = AppManager.Settings.SyncCoursesAndMaps;
            _sw_syncCoursesAndMaps.CheckedChange += _sw_syncCoursesAndMaps_CheckedChange;

            _sw_syncStartlists = FindViewById<Switch>(Resource.Id.aua_swSyncStartlists);
            _sw_syncStartlists.Checked = AppManager.Settings.SyncStartlists;
            _sw_syncStartlists.CheckedChange += _sw_syncStartlists_CheckedChange;
            // Hidden regardless of the stored value, although the value is still loaded and its
            // handler still writes changes.
            _sw_syncStartlists.Visibility = ViewStates.Gone;

            _sw_syncResults = FindViewById<Switch>(Resource.Id.aua_swSyncResults);
            _sw_syncResults.Checked = AppManager.Settings.SyncResults;
            _sw_syncResults.CheckedChange += _sw_syncResults_CheckedChange;

            _sw_syncCompetitorDatabases = FindViewById<Switch>(Resource.Id.aua_swSyncCompetitorDatabases);
            _sw_syncCompetitorDatabases.Checked = AppManager.Settings.SyncCompetitorDatabases;
            _sw_syncCompetitorDatabases.CheckedChange += _sw_syncCompetitorDatabases_CheckedChange;

            _sw_useStagingEnvironmentForSoap = FindViewById<Switch>(Resource.Id.aua_swUseStagingEnvironmentForSoap);
            _sw_useStagingEnvironmentForSoap.Checked = AppManager.Settings.UseStagingEnvironmentForSoap;
            _sw_useStagingEnvironmentForSoap.CheckedChange += _sw_useStagingEnvironmentForSoap_CheckedChange;

            _sw_useStagingEnvironment = FindViewById<Switch>(Resource.Id.aua_swUseStagingEnvironment);
            _sw_useStagingEnvironment.Checked = AppManager.Settings.UseStagingEnvironment;
            _sw_useStagingEnvironment.CheckedChange += _sw_useStagingEnvironment_CheckedChange;

            _sw_useManuallyEnteredSoapApiKey = FindViewById<Switch>(Resource.Id.aua_swUseManuallyEnteredSoapApiKey);
            _sw_useManuallyEnteredSoapApiKey.Checked = AppManager.Settings.UseManuallyEnteredSoapApiKey;
            _sw_useManuallyEnteredSoapApiKey.CheckedChange += _sw_useManuallyEnteredSoapApiKey_CheckedChange;

            // When the OCAD import feature is off, the courses-and-maps switch is hidden while
            // keeping its stored value.
            if (!AppManager.Settings.EnableFeatureOcadImport)
            {
                _sw_syncCoursesAndMaps.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// The user clicks on the button to "manage the SPORTident Center account".
        /// 
        /// It has two functions:
        /// - Log in to SPORTident Center.
        /// - Log out of SPORTident Center.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event args.</param>
        private void _btn_sportidentCenterLogin_Click(object sender, EventArgs e)
        {
            // When signed out, the click either runs a special command or starts a login; when
            // signed in, it logs out.
            if (!SportidentCenter.CurrentUser.SignedIn)
            {
                // This prefix test is case-insensitive but does not trim: "SET testing=1" becomes
                // "set testing=1", is treated as a command, and the field is cleared without any
                // login; " set testing=1" with a leading space would be sent as a username.
                if (_et_sportidentCenterUsername.Text.ToLower().StartsWith("set "))
                {
                    this.ExecuteSpecialCommand(_et_sportidentCenterUsername.Text);
                    _et_sportidentCenterUsername.Text = string.Empty;
                    return;
                }

                // Both texts are read here on the UI thread and passed as plain strings, so the
                // login thread never touches the views.
                string username = _et_sportidentCenterUsername.Text;
                string password = _et_sportidentCenterPassword.Text;

                // The username is stored before the outcome is known, so even a failed attempt
                // keeps it in the field next time.
                AppManager.Settings.SportidentCenterUsername = username;

                /* Login on background thread. */
                Thread thread = new Thread(() => this.TryLoginWithCredentials(username, password));
                thread.Start();
            }
            else
            {
                // Logout runs synchronously on the UI thread, and its result is checked straight
                // afterwards.
                SportidentCenter.Logout();

                // The refresh token and typed password are cleared only when the sign-out actually
                // took effect; otherwise the stored token stays available for automatic login.
                if (!SportidentCenter.CurrentUser.SignedIn)
                {
                    AppManager.Settings.SportidentCenterOAuthRefreshToken = string.Empty;
                    _et_sportidentCenterPassword.Text = string.Empty;
                }

                this.UpdateUiStateCatchException();
            }
        }

        private void _sw_syncCoursesAndMaps_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Every switch handler follows the same pattern: copy the switch state into its
            // setting, then redraw, since visibility elsewhere depends on these settings.
            AppManager.Settings.SyncCoursesAndMaps = _sw_syncCoursesAndMaps.Checked;
            this.UpdateUiStateCatchException();
        }

        private void _sw_syncStartlists_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.SyncStartlists = _sw_syncStartlists.Checked;
            this.UpdateUiStateCatchException();
        }

        private void _sw_syncResults_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.SyncResults = _sw_syncResults.Checked;
            this.UpdateUiStateCatchException();
        }

        private void _sw_syncCompetitorDatabases_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.SyncCompetitorDatabases = _sw_syncCompetitorDatabases.Checked;
            this.UpdateUiStateCatchException();
        }

        private void _sw_useStagingEnvironmentForSoap_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.UseStagingEnvironmentForSoap = _sw_useStagingEnvironmentForSoap.Checked;
            this.UpdateUiStateCatchException();
        }

        private void _sw_useStagingEnvironment_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // The setting is written before logging out, so the redraw shows the new environment
            // in the heading.
            AppManager.Settings.UseStagingEnvironment = _sw_useStagingEnvironment.Checked;

            // Switching environments signs the current user out, so the session is not carried
            // over to the other environment.
            if (SportidentCenter.CurrentUser.SignedIn)
            {
                SportidentCenter.Logout();
            }

            this.UpdateUiStateCatchException();
        }

        private void _sw_useManuallyEnteredSoapApiKey_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            AppManager.Settings.UseManuallyEnteredSoapApiKey = _sw_useManuallyEnteredSoapApiKey.Checked;
            this.UpdateUiStateCatchException();
        }

        /// <summary>
        /// Wrapper to trap exceptions.
        /// </summary>
        private void UpdateUiStateCatchException()
        {
            // Exceptions from UpdateUiState are logged and swallowed, so a failed redraw does not
            // propagate out of event handlers or RunOnUiThread callbacks.
            try
            {
                UpdateUiState();
            }
            catch (Exception ex)
            {
                Logger.Error(TAG, "UpdateUiStateCatchException", ex);
            }
        }

        /// <summary>
        /// The Ui state is updated with the current information.
        /// </summary>
        private void UpdateUiState()
        {
            // These views are looked up on every call instead of being cached in fields.
            TextView tvPleaseLogin = FindViewById<TextView>(Resource.Id.aua_tvPleaseLogin);
            LinearLayout ll_credentials = FindViewById<LinearLayout>(Resource.Id.aua_ll_credentials);
            LinearLayout ll_buttons = FindViewById<LinearLayout>(Resource.Id.aua_ll_buttons);
            TextView tv_userInformation1 = FindViewById<TextView>(Resource.Id.aua_tv_userInformation1);
            TextView tv_userInformation2 = FindViewById<TextView>(Resource.Id.aua_tv_userInformation2);
            TextView tv_userInformation3 = FindViewById<TextView>(Resource.Id.aua_tv_userInformation3);
            TextView tv_userInformation4 = FindViewById<TextView>(Resource.Id.aua_tv_userInformation4);
            TextView tv_userInformation5 = FindViewById<TextView>(Resource.Id.aua_tv_userInformation5);
            LinearLayout ll_userInformation = FindViewById<LinearLayout>(Resource.Id.aua_ll_userInformation);
            LinearLayout ll_whenNotSignedIn = FindViewById<LinearLayout>(Resource.Id.aua_ll_whenNotSignedIn);

            TextView tv_fullName = FindViewById<TextView>(Resource.Id.aua_tvFullName);
            TextView tv_emailAddress = FindViewById<TextView>(Resource.Id.aua_tvEmailAddress);
            TextView tv_organisationName = FindViewById<TextView>(Resource.Id.aua_tvOrganisationName);

            LinearLayout ll_apiAccessTest = FindViewById<LinearLayout>(Resource.Id.aua_ll_apiAccessTest);
            LinearLayout ll_apiAccessTestLast = FindViewById<LinearLayout>(Resource.Id.aua_ll_apiAccessTestLast);

            // The API access test sections appear only in testing mode; both always share one
            // visibility.
            ll_apiAccessTestLast.Visibility = AppManager.Settings.TestingEnabled ? ViewStates.Visible : ViewStates.Gone;
            ll_apiAccessTest.Visibility = ll_apiAccessTestLast.Visibility;

            // The staging switch shows when staging is on or testing is enabled; with testing off
            // and staging off it stays hidden, so only the "set staging=1" command can turn
            // staging on.
            bool showSwitchStagingEnvironment = AppManager.Settings.UseStagingEnvironment || AppManager.Settings.TestingEnabled;
            _sw_useStagingEnvironment.Visibility = showSwitchStagingEnvironment ? ViewStates.Visible : ViewStates.Gone;

            // The heading is reset from the resource before the suffix is appended, so repeated
            // redraws do not stack several " (...)" suffixes.
            _tv_sportidentCenterHeading.Text = Resources.GetString(Resource.String.aua_sportidentCenterHeading);
            _tv_sportidentCenterHeading.Text += AppManager.Settings.UseStagingEnvironment ? " (" + this.Resources.GetString(Resource.String.aua_sportidentCenter_stagingEnvironment) + ")" : "";

            // When signed in, the username field is locked, the password field and links are
            // hidden, and account details are shown.
            if (SportidentCenter.CurrentUser.SignedIn)
            {
                tvPleaseLogin.Visibility = ViewStates.Gone;
                _btn_sportidentCenterLogin.Text = Resources.GetString(Resource.String.aua_logoutSportidentCenter);
                _et_sportidentCenterPassword.Visibility = ViewStates.Gone;
                _et_sportidentCenterUsername.Enabled = false;
                _et_sportidentCenterUsername.Focusable = false;
                _et_sportidentCenterUsername.FocusableInTouchMode = false;
                _tvCreateAccountLink.Visibility = ViewStates.Gone;
                _tvResetPasswordLink.Visibility = ViewStates.Gone;
                ll_userInformation.Visibility = ViewStates.Visible;
                ll_whenNotSignedIn.Visibility = ViewStates.Visible;
                // The credentials and buttons blocks, and the synchronization block below, appear
                // only for the two app variants accepted by VisibleIfOrienteeringApp.
                ll_buttons.Visibility = VisibleIfOrienteeringApp();
                ll_credentials.Visibility = ll_buttons.Visibility;
                _ll_accountSynchronization.Visibility = VisibleIfOrienteeringApp();
                _ll_accountSynchronizationSeparator.Visibility = _ll_accountSynchronization.Visibility;

                // A session without valid user data, for example before the information has been
                // retrieved, hides both user-information blocks while keeping the logout button.
                if (SportidentCenter.CurrentUser.HasValidData)
                {
                    tv_fullName.Text = SportidentCenter.CurrentUser.FullName;
                    tv_emailAddress.Text = SportidentCenter.CurrentUser.EmailAddress;
                    tv_organisationName.Text = SportidentCenter.CurrentUser.OrganisationName;

                    if (!SportidentCenter.CurrentUser.HasActiveSubscription)
                    {
                        tv_userInformation4.Visibility = ViewStates.Gone;
                        tv_userInformation5.Text = this.Resources.GetString(Resource.String.aua_subscription_noSubscription);
                        tv_userInformation5.SetTypeface(null, TypefaceStyle.Normal);
                        tv_userInformation3.Visibility = ViewStates.Gone;
                        tv_userInformation2.Visibility = ViewStates.Gone;

                        if (SportidentCenter.CurrentUser.TrialSubscriptionAvailable)
                        {
                            tv_userInformation1.Text = this.Resources.GetString(Resource.String.aua_subscription_trialAvailable);
                            tv_userInformation1.SetTypeface(null, TypefaceStyle.Normal);
                            tv_userInformation1.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            tv_userInformation1.Visibility = ViewStates.Gone;
                        }
                    }
                    else
                    {
                        tv_userInformation4.Visibility = ViewStates.Visible;
                        tv_userInformation5.SetTypeface(null, TypefaceStyle.Bold);
                        tv_userInformation3.Visibility = ViewStates.Visible;
                        tv_userInformation2.Visibility = ViewStates.Visible;
                        tv_userInformation1.Visibility = ViewStates.Visible;

                        tv_userInformation1.SetTypeface(null, TypefaceStyle.Bold);
                        tv_userInformation5.Text = SportidentCenter.CurrentUser.ActiveSubscription.Name;
                        // The resource string supplies the format, with {0} replaced by the
                        // subscription's athlete limit.
                        tv_userInformation3.Text = string.Format(this.Resources.GetString(Resource.String.aua_subscription_maximumAthletes), SportidentCenter.CurrentUser.ActiveSubscription.MaximumAthletes);
                        // The invariant culture keeps the date as four-digit year, month and day
                        // joined by hyphens on every device locale; a renew or no-renew note in
                        // parentheses is added next.
                        tv_userInformation1.Text = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", SportidentCenter.CurrentUser.ActiveSubscription.EndDate);

                        if (SportidentCenter.CurrentUser.ActiveSubscription.AutoRenew)
                        {
                            tv_userInformation1.Text += " (" + this.Resources.GetString(Resource.String.aua_subscription_willRenew) + ")";
                        }
                        else
                        {
                            tv_userInformation1.Text += " (" + this.Resources.GetString(Resource.String.aua_subscription_willNotRenew) + ")";
                        }
                    }
                }
                else
                {
                    ll_userInformation.Visibility = ViewStates.Gone;
                    ll_whenNotSignedIn.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                tvPleaseLogin.Visibility = ViewStates.Visible;
                _btn_sportidentCenterLogin.Text = Resources.GetString(Resource.String.aua_loginSportidentCenter);
                // When signed out, the password field is hidden while a refresh token is stored
                // and shown once the token is empty.
                _et_sportidentCenterPassword.Visibility = string.IsNullOrEmpty(AppManager.Settings.SportidentCenterOAuthRefreshToken) ? ViewStates.Visible : ViewStates.Gone;
                _et_sportidentCenterUsername.Enabled = true;
                _et_sportidentCenterUsername.Focusable = true;
                _et_sportidentCenterUsername.FocusableInTouchMode = true;
                _tvCreateAccountLink.Visibility = ViewStates.Visible;
                _tvResetPasswordLink.Visibility = ViewStates.Visible;
                ll_userInformation.Visibility = ViewStates.Gone;
                ll_whenNotSignedIn.Visibility = ViewStates.Gone;
                // When signed out, the credentials, buttons and synchronization blocks are always
                // hidden, whatever the app variant.
                ll_credentials.Visibility = ViewStates.Gone;
                ll_buttons.Visibility = ViewStates.Gone;
                _ll_accountSynchronization.Visibility = ViewStates.Gone;
                _ll_accountSynchronizationSeparator.Visibility = ViewStates.Gone;
            }

            // The SOAP key input and its staging switch depend only on the manual-key setting, not
            // on sign-in state.
            if (AppManager.Settings.UseManuallyEnteredSoapApiKey)
            {
                _sw_useStagingEnvironmentForSoap.Visibility = ViewStates.Visible;
                _til_soapUploadApiKey.Visibility = ViewStates.Visible;
            }
            else
            {
                _sw_useStagingEnvironmentForSoap.Visibility = ViewStates.Gone;
                _til_soapUploadApiKey.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Returns Visible for the Orienteering and MiniReader variants and Gone for any other
        /// variant.
        /// </summary>
        private static ViewStates VisibleIfOrienteeringApp()
        {
            if (AppManager.AppVariant == AppVariant.Orienteering || AppManager.AppVariant == AppVariant.MiniReader)
            {
                return ViewStates.Visible;
            }

            return ViewStates.Gone;
        }

        #endregion

        #region Thread Functions

        /// <summary>
        /// This function is run on a different thread.
        /// </summary>
        private void TryLoginWithCredentials(string username, string password)
        {
            /* Indicate that we are busy. */
            this.RunOnUiThread(() =>
            {
                // The button shows a busy label and is disabled, so repeated taps cannot start a
                // second login thread while one is running.
                _btn_sportidentCenterLogin.Text = this.Resources.GetString(Resource.String.aua_loggingIn);
                _btn_sportidentCenterLogin.Enabled = false;
            });

            try
            {
                // This is a blocking call; success is judged afterwards from CurrentUser.SignedIn
                // rather than from a return value.
                SportidentCenter.LoginWithCredentials(username, password);

                if (SportidentCenter.CurrentUser.SignedIn)
                {
                    // Only the username is logged, never the password.
                    Logger.Info(TAG, "TryLoginWithCredentials", "Login successful.", new Dictionary<string, string> { { "Username", username } });
                }
                else
                {
                    Logger.Info(TAG, "TryLoginWithCredentials", "Login failed.", new Dictionary<string, string> { { "Username", username } });
                    ShowToast(this.Resources.GetString(Resource.String.aua_loginFailed));
                }
            }
            catch (AppIsOutOfDateException)
            {
                Logger.Info(TAG, "TryLoginWithCredentials", "Login failed. App is out of date.", new Dictionary<string, string> { { "Username", username } });
                ShowToast(this.Resources.GetString(Resource.String.sportidentCenterAction_AppIsOutOfDate));
            }

            // Runs after both success and failure: the redraw restores the button label for the
            // new state, and the button is enabled again.
            this.RunOnUiThread(() =>
            {
                this.UpdateUiStateCatchException();
                _btn_sportidentCenterLogin.Enabled = true;
            });
        }

        /// <summary>
        /// This function is run on a different thread.
        /// </summary>
        private void TryLoginWithRefreshToken(string refreshToken)
        {
            /* Indicate that we are busy. */
            this.RunOnUiThread(() =>
            {
                _btn_sportidentCenterLogin.Text = this.Resources.GetString(Resource.String.aua_loggingIn);
                _btn_sportidentCenterLogin.Enabled = false;
            });

            try
            {
                // An automatic login reports nothing to the user; success and failure are only
                // logged, unlike the credential login.
                SportidentCenter.LoginWithRefreshToken(refreshToken);

                if (SportidentCenter.CurrentUser.SignedIn)
                {
                    Logger.Info(TAG, "TryLoginWithRefreshToken", "Login successful.");

                    if (SportidentCenter.CurrentUser.HasValidData)
                    {
                        // The field is refilled from the stored username only after a successful
                        // login with valid user data, on the UI thread because this method runs in
                        // the background.
                        this.RunOnUiThread(() =>
                        {
                            _et_sportidentCenterUsername.Text = AppManager.Settings.SportidentCenterUsername;
                        });
                    }
                }
                else
                {
                    Logger.Info(TAG, "TryLoginWithRefreshToken", "Login failed.");
                }
            }
            catch (AppIsOutOfDateException)
            {
                Logger.Info(TAG, "TryLoginWithRefreshToken", "Login failed. App is out of date.");
            }

            // Like the credential login, the busy state set at the start is always undone here,
            // whatever the outcome.
            this.RunOnUiThread(() =>
            {
                this.UpdateUiStateCatchException();
                _btn_sportidentCenterLogin.Enabled = true;
            });
        }

        #endregion

        #region Utilities

        private void ExecuteSpecialCommand(string command)
        {
            // Commands are matched exactly after lower-casing and trimming, so "Set Testing=1 "
            // matches; any other text does nothing, though the caller still clears the field.
            string normalised_command = command.ToLower().Trim();

            if (normalised_command == "set testing=1")
            {
                /* Testing. */
                AppManager.Settings.TestingEnabled = true;
                // A redraw is needed because testing mode controls the test sections and the
                // staging switch's visibility.
                this.UpdateUiStateCatchException();
                ShowToast(this.Resources.GetString(Resource.String.aua_command_testing_msg_enabled));
            }
            else if (normalised_command == "set testing=0")
            {
                /* Testing. */
                AppManager.Settings.TestingEnabled = false;
                this.UpdateUiStateCatchException();
                ShowToast(this.Resources.GetString(Resource.String.aua_command_testing_msg_disabled));
            }
            else if (normalised_command == "set staging=1")
            {
                /* Staging environment. */
                AppManager.Settings.UseStagingEnvironment = true;
                // Assigning Checked fires the switch's CheckedChange handler when the value
                // changes, which writes the same setting again and redraws.
                _sw_useStagingEnvironment.Checked = AppManager.Settings.UseStagingEnvironment;
                this.UpdateUiStateCatchException();
                ShowToast(this.Resources.GetString(Resource.String.aua_command_staging_msg_enabled));
            }
            else if (normalised_command == "set staging=0")
            {
                /* Staging environment. */
                AppManager.Settings.UseStagingEnvironment = false;
                _sw_useStagingEnvironment.Checked = AppManager.Settings.UseStagingEnvironment;
                this.UpdateUiStateCatchException();
                ShowToast(this.Resources.GetString(Resource.String.aua_command_staging_msg_disabled));
            }
            else if (normalised_command == "set writelog=1")
            {
                /* Write log file. */
                AppManager.Settings.WriteLogFile = true;
                // No redraw follows because no view depends on the log-file setting.
                ShowToast("Write log file enabled.");
            }
            else if (normalised_command == "set writelog=0")
            {
                /* Write log file. */
                AppManager.Settings.WriteLogFile = false;
                ShowToast("Write log file disabled.");
            }
        }

        #endregion
    }
}
