/*
 * Base activity that keeps each screen's language in step with AppManager.LanguageCode, both when
 * the context is attached and on every resume. It records the started activity's type in
 * AppManager, leaving ARedirect out, and tracks whether the activity is in the foreground. It
 * passes permission results on to Xamarin.Essentials and Plugin.Permissions, and reapplies the
 * keep-screen-on setting on each resume. It also offers toast and dialog helpers. These post their
 * work with RunOnUiThread, so any thread may call them, and they skip showing a dialog once the
 * activity is finishing. The device-configuration dialogs build their message from the device's
 * current state and pass it to ShowConfirmCancelDialog.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Application.Center;
using Android.Support.V7.App;
using Android.Support.V7.View;
using Android.Support.V7.Widget;
using System.Collections.Generic;

using Android.Views.InputMethods;
using System;
using Xamarin.Essentials;
using Android.Content.PM;
using Plugin.Permissions;
using Android.Support.V4.Content;
using Android.Support.V4.App;
using MiniReader.Helpers;
using AlertDialog = Android.Support.V7.App.AlertDialog;



namespace MiniReader.Activities
{
	public abstract class ActivityBaseClass : AppCompatActivity
	{
		private const string TAG = "ActivityBaseClass";
		
		/// <summary>
		/// True from OnResume until OnPause.
		/// </summary>
		protected bool ActivityInForeground { get; private set; }

		/// <summary>
		/// Ensures that language switch at runtime is applied correctly
		/// </summary>
		/// <param name="baseContext"></param>
		protected override void AttachBaseContext(Android.Content.Context baseContext)
		{
			// The flag is static, so only the first attach in the process skips the discrepancy
			// log. Every later attach, in any activity, logs a mismatch before switching.
			if (!_isFirstCallOfAttachBaseContext)
			{
				AndroidLanguageHelper.LogLanguageDiscrepancy(GetType().Name, "AttachBaseContext", baseContext, AppManager.LanguageCode);
			}
			AndroidLanguageHelper.SwitchLanguageIfNecessary(baseContext, AppManager.LanguageCode);
			_isFirstCallOfAttachBaseContext = false;
			base.AttachBaseContext(baseContext);
		}

		/// <summary>
		/// Shared by all activity instances in the process, not per activity.
		/// </summary>
		protected static bool _isFirstCallOfAttachBaseContext = true;

		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			// Xamarin.Essentials is initialised with this activity before the base OnCreate runs.
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);
			base.OnCreate(savedInstanceState);
		}

		

		/// <summary>
		/// Each library gets the result so its own pending permission request can complete, then
		/// the base class handles it.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
		{
			Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}


		protected override void OnStart()
		{
			base.OnStart();
			// ARedirect is left out so it never overwrites the recorded current or last activity.
			if (GetType() == typeof(ARedirect))
				return;

			AppManager.CurrentActivity = GetType();
			AppManager.LastActivity = GetType();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (GetType() == typeof(ARedirect))
				return;

			// Clears only if this type is still the recorded one. If another activity started
			// meanwhile, its entry stays. LastActivity is never cleared here.
			if (GetType() == AppManager.CurrentActivity)
				AppManager.CurrentActivity = null;
		}

		protected override void OnResume()
		{
			base.OnResume();
			ActivityInForeground = true;

			// Reapplied on every resume, so a changed setting takes effect when the user returns
			// to a screen.
			if (AppManager.Settings.KeepScreenOn)
				Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
			else
				Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);


			//Check if Android version corresponds with choosen language
			AndroidLanguageHelper.LogLanguageDiscrepancy(GetType().Name, "OnCreate", this, AppManager.LanguageCode);
			AndroidLanguageHelper.SwitchLanguageIfNecessary(this, AppManager.LanguageCode);

			// The title is refreshed after a possible language switch, so it shows the current
			// language.
			AndroidLanguageHelper.ResetActivityTitle(this);
		}

		protected override void OnPause()
		{
			base.OnPause();
			ActivityInForeground = false;
		}

		public void ShowToast(string text)
		{
			RunOnUiThread(() => { Toast.MakeText(this, text, ToastLength.Long).Show(); });
		}

		public void ShowToastShort(string text)
		{
			RunOnUiThread(() => { Toast.MakeText(this, text, ToastLength.Short).Show(); });
		}

		/// <summary>
		/// Shown only when debugging is enabled, wrapped in brackets to mark it as debug output.
		/// </summary>
		public void ShowDebugToast(string text)
		{
			if (!AppManager.Settings.DebuggingEnabled) return;
			ShowToast("[ " + text + " ]");
		}

		/// <summary>
		/// A null title leaves the dialog untitled. The OK handler is empty because the button
		/// alone closes the dialog.
		/// </summary>
		public void ShowOkDialog(string message, string title = null, bool cancelable = true)
		{
			RunOnUiThread(() =>
			{
				ContextThemeWrapper cw = new ContextThemeWrapper(this, Resource.Style.MyDialogTheme);
				var dlg = new AlertDialog.Builder(cw);
				dlg.SetMessage(message).SetCancelable(cancelable).SetPositiveButton(Resources.GetString(Resource.String.show_ok), (s, ev) => { });
				var dialog = dlg.Create();
				if (title != null)
					dialog.SetTitle(title);
				if (!IsFinishing)
					dialog.Show();
			});
		}

		/// <summary>
		/// Info dialogs can't be cancelled, so the user must press OK; error dialogs can also be
		/// dismissed with back.
		/// </summary>
		public void ShowInfoDialog(string message)
		{
			var infoText = this.Resources.GetString(Resource.String.show_info);
			ShowOkDialog(message, infoText, false);
		}

		public void ShowErrorDialog(string message)
		{
			var errorText = this.Resources.GetString(Resource.String.show_error);
			ShowOkDialog(message, errorText, true);
		}

		/// <summary>
		/// Cancel only closes the dialog; a null tryAgainAction makes Try again close it too.
		/// </summary>
		public void ShowTryAgainDialog(string message, Action tryAgainAction)
		{
			RunOnUiThread(() =>
			{
				ContextThemeWrapper cw = new ContextThemeWrapper(this, Resource.Style.MyDialogTheme);
				var dlg = new AlertDialog.Builder(cw);
				dlg.SetMessage(message)
					.SetCancelable(true)
					.SetPositiveButton(Resources.GetString(Resource.String.show_try_again), delegate
					{
						tryAgainAction?.Invoke();
					})
					.SetNegativeButton(Resources.GetString(Resource.String.show_cancel), delegate {});
				var dialog = dlg.Create();
				if (!IsFinishing)
					dialog.Show();
			});
		}


		/// <summary>
		/// Unlike the other dialogs, this one uses the activity's default theme. The username is
		/// prefilled from settings and the password is left blank.
		/// </summary>
		public void ShowLoginDialog(string message = null, Action successAction = null, Action cancelAction = null)
		{
			if (message == null)
				message = Resources.GetString(Resource.String.login_message);


			RunOnUiThread(() =>
			{
				var builder = new AlertDialog.Builder(this);
				var dialog = builder.Create();
				dialog.SetTitle(Resources.GetString(Resource.String.login_title));
				var layout = LayoutInflater.Inflate(Resource.Layout.dialog_login, null);
				var messageView = layout.FindViewById<TextView>(Resource.Id.m_loginMessage);
				messageView.Text = message;
				var userName = layout.FindViewById<EditText>(Resource.Id.m_username);
				userName.Text = AppManager.Settings.SportidentCenterUsername;
				var userPassword = layout.FindViewById<EditText>(Resource.Id.m_password);
				var loginButton = layout.FindViewById<Button>(Resource.Id.m_loginAccept);
				var cancelButton = layout.FindViewById<Button>(Resource.Id.m_loginCancel);
				var createAccountLink = layout.FindViewById<TextView>(Resource.Id.m_createAccountLink);
				createAccountLink.Paint.UnderlineText = true;
				createAccountLink.Clickable = true;
				createAccountLink.Click += (sender, e) =>
				{
					ASportidentCenter.ShowCreateAccount(this);
				};
				var passwordResetLink = layout.FindViewById<TextView>(Resource.Id.m_passwordResetLink);
				passwordResetLink.Paint.UnderlineText = true;
				passwordResetLink.Clickable = true;
				passwordResetLink.Click += (sender, e) =>
				{
					ASportidentCenter.ShowPasswordReset(this);
				};
				// Inside ASportidentCenter itself, the account and password-reset links are
				// hidden.
				if (this is ASportidentCenter)
				{
					createAccountLink.Visibility = global::Android.Views.ViewStates.Gone;
					passwordResetLink.Visibility = global::Android.Views.ViewStates.Gone;
				}
				else
				{
					createAccountLink.Visibility = global::Android.Views.ViewStates.Visible;
					passwordResetLink.Visibility = global::Android.Views.ViewStates.Visible;
				}
				// A failed login keeps the dialog open for another try. An out-of-date app closes
				// it and runs cancelAction. Any other exception isn't caught here.
				loginButton.Click += (s, e) =>
				{
					try
					{
						SportidentCenter.LoginWithCredentials(userName.Text, userPassword.Text);
						if (SportidentCenter.CurrentUser.SignedIn)
						{
							Logger.Info(TAG, "ShowLoginDialog", "Login successful.", new Dictionary<string, string>() { { "Username", userName.Text } });
							ShowToast(Resources.GetString(Resource.String.login_successful));
							dialog.Dismiss();
							successAction?.Invoke();
						}
						else
						{
							Logger.Info(TAG, "ShowLoginDialog", "Login failed.", new Dictionary<string, string>() { { "Username", userName.Text } });
							ShowToast(Resources.GetString(Resource.String.login_not_successful));
						}
					}
					catch (AppIsOutOfDateException)
					{
						Logger.Info(TAG, "TryLoginWithCredentials", "Login failed. App is out of date.", new Dictionary<string, string>() { { "Username", userName.Text } });
						ShowToast(Resources.GetString(Resource.String.version_outdated));
						dialog.Dismiss();
						cancelAction?.Invoke();
					}
				};
				cancelButton.Click += (s, e) =>
				{
					dialog.Dismiss();
					cancelAction?.Invoke();
				};
				dialog.SetCancelable(true);
				dialog.SetView(layout);
				if (!IsFinishing)
					dialog.Show();
			});
		}

		/// <summary>
		/// Either action may be null; then its button just closes the dialog.
		/// </summary>
		public void ShowYesNoDialog(string message, string title, Action yesAction = null, Action noAction = null)
		{
			RunOnUiThread(() =>
			{
				ContextThemeWrapper cw = new ContextThemeWrapper(this, Resource.Style.MyDialogTheme);
				var dlg = new AlertDialog.Builder(cw);
				dlg.SetMessage(message)
					.SetCancelable(true)
					.SetPositiveButton(Resources.GetString(Resource.String.show_yes), (s, ev) => { yesAction?.Invoke(); })
					.SetNegativeButton(Resources.GetString(Resource.String.show_no), (s, ev) => { noAction?.Invoke(); });
				var dialog = dlg.Create();
				dialog.SetTitle(title);
				if (!IsFinishing)
					dialog.Show();
			});
		}

		public void ShowConfirmCancelDialog(string message, string title, Action confirmAction = null, Action cancelAction = null)
		{
			RunOnUiThread(() =>
			{
				ContextThemeWrapper cw = new ContextThemeWrapper(this, Resource.Style.MyDialogTheme);
				var dlg = new AlertDialog.Builder(cw);
				dlg.SetMessage(message)
					.SetCancelable(true)
					.SetPositiveButton(Resources.GetString(Resource.String.show_confirm), (s, ev) => { confirmAction?.Invoke(); })
					.SetNegativeButton(Resources.GetString(Resource.String.show_cancel), (s, ev) => { cancelAction?.Invoke(); });
				var dialog = dlg.Create();
				dialog.SetTitle(title);
				if (!IsFinishing)
					dialog.Show();
			});
		}

		/// <summary>
		/// Does nothing in any app variant other than Orienteering.
		/// </summary>
		public void ShowAppIntro()
		{
			if (AppManager.AppVariant == AppVariant.Orienteering)
			{
				Android.Content.Intent intentHelp = new Android.Content.Intent();
				intentHelp.SetClass(BaseContext, typeof(AAppIntro));
				intentHelp.SetFlags(Android.Content.ActivityFlags.SingleTop);
				StartActivity(intentHelp);
			}
		}

		/// <summary>
		/// positiveAction runs on Yes; No only closes the dialog.
		/// </summary>
		public void ShowProposeDeviceConfigurationChangeDialogForBothModes(Action positiveAction)
		{
			string title = Resources.GetString(Resource.String.sportident_device_configuration_dialog_title);
			string msg = Resources.GetString(Resource.String.sportident_device_configuration_dialog_message_propose) + " " + Resources.GetString(Resource.String.sportident_device_configuration_dialog_message_propose_question);
			ShowYesNoDialog(msg, title, positiveAction);
		}

		/// <summary>
		/// Adds one sentence for each setting that stands in the way of readout: a mode other than
		/// Readout, auto-send on, legacy protocol on. Example: a readout-mode device with auto-send
		/// on and legacy off gives the auto-send text followed by the change-needed text. The
		/// change-needed text is always appended, even when no setting matched.
		/// </summary>
		public void ShowConfirmDeviceConfigurationChangeDialogToReadout(SPORTident.Communication.SportidentDevice device, Action positiveAction)
		{
			string title = Resources.GetString(Resource.String.sportident_device_configuration_dialog_title);
			string msg = "";

			if (device.OperatingMode != SPORTident.OperatingMode.Readout)
			{
				msg += Resources.GetString(Resource.String.sportident_device_info_operating_mode) + " ";
			}
			if (device.AutoSendMode)
			{
				msg += Resources.GetString(Resource.String.sportident_device_info_auto_send) + " ";
			}
			if (device.LegacyProtocolMode)
			{
				msg += Resources.GetString(Resource.String.sportident_device_info_legacy_protocol) + " ";
			}
			msg += Resources.GetString(Resource.String.sportident_device_configuration_dialog_message_change_needed);

			ShowConfirmCancelDialog(msg, title, positiveAction);
		}

		/// <summary>
		/// For auto-send use, auto-send being off and legacy protocol being on each add a sentence,
		/// then the change-needed text follows.
		/// </summary>
		public void ShowConfirmDeviceConfigurationChangeDialogToAutosend(SPORTident.Communication.SportidentDevice device, Action positiveAction)
		{
			string title = Resources.GetString(Resource.String.sportident_device_configuration_dialog_title);
			string msg = "";

			if (!device.AutoSendMode)
			{
				msg += Resources.GetString(Resource.String.sportident_device_info_auto_send_on) + " ";
			}
			if (device.LegacyProtocolMode)
			{
				msg += Resources.GetString(Resource.String.sportident_device_info_legacy_protocol) + " ";
			}
			msg += Resources.GetString(Resource.String.sportident_device_configuration_dialog_message_change_needed);

			ShowConfirmCancelDialog(msg, title, positiveAction);

		}

		protected void SetActivityTitle(int resId)
		{
			SetActivityTitle(this.Resources.GetString(resId));
		}

		/// <summary>
		/// Sets both the activity title and the support action bar title. SetSupportActionBar must
		/// have run first, as AAssignCard does.
		/// </summary>
		protected void SetActivityTitle(string title)
		{
			this.Title = title;
			SupportActionBar.Title = title;
		}
	}
}
