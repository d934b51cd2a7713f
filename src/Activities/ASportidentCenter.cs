/*
 * Hosts the SPORTident Center web front end inside a WebView activity. Static Show helpers build
 * an admin, classic-admin or results URL, put it and a title into an Intent, and start this
 * activity. OnCreate wires the toolbar, WebView and error views, then loads the URL from the
 * extras. URLs that carry the access-token placeholder get the current token substituted at load
 * time, after a login dialog if no user is signed in. Three nested handlers share the activity:
 * the WebView client drives the loading, completed and error state, the chrome client runs file
 * uploads through a single result callback, and the download listener hands attachments to the
 * system DownloadManager.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using MiniReader.Application;
using Plugin.Permissions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Threading;
using static Android.Views.View;
using static Android.Webkit.WebChromeClient;

namespace MiniReader.Activities
{

	/// <summary>
	/// The orientation is locked, and SingleTask launch mode makes Android reuse an existing
	/// instance of this activity in its task instead of stacking a second one.
	/// </summary>
	[Activity(Label = "@string/as_tv_sportidentCenterHeading",
		ScreenOrientation = ScreenOrientation.Locked,
		LaunchMode = LaunchMode.SingleTask)]
	public class ASportidentCenter : ActivityBaseClass
	{
		/// <summary>
		/// Holds one pending result handler at a time. Each call to the three-argument
		/// StartActivity overwrites it, and OnActivityResult clears it after one delivery.
		/// </summary>
		private Action<int, Result, Intent> _activityResultCallback;

		/// <summary>
		/// The extra keys are prefixed with this class name, so INTENT_EXTRA_TITLE is
		/// "ASportidentCenter:TITLE".
		/// </summary>
		private const string TAG = nameof(ASportidentCenter);
		public const string INTENT_EXTRA_TITLE = TAG + ":" + "TITLE";
		public const string INTENT_EXTRA_INITIAL_URL = TAG + ":" + "INITIAL_URL";
		/// <summary>
		/// Marker embedded in URLs that need authentication. LoadUrl swaps it for the current
		/// access token just before loading, so the stored URL keeps the marker and can be reloaded
		/// with a newer token.
		/// </summary>
		private const string ACCESS_TOKEN_PLACEHOLDER = "{accessToken}";

		#region UI

		private ProgressBar _pb_loadPage;
		private LinearLayout _ll_error;
		private TextView _tv_errorMessage;
		private Button _btn_tryAgain;
		private WebView _wv_center;

		/// <summary>
		/// Starts as Loading, but views only change when the State setter runs.
		/// </summary>
		private PageLoadingState _state = PageLoadingState.Loading;
		public enum PageLoadingState
		{
			Loading,
			LoadingCompleted,
			Error
		}

		#endregion UI

		#region lifecycle events

		public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
		{
			base.OnCreate(savedInstanceState, persistentState);
		}

		#endregion

		#region activity result and permission handling

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		/// <summary>
		/// Lets nested helpers such as the file chooser receive their own result. The callback must
		/// be stored before the activity is started so that OnActivityResult can find it.
		/// </summary>
		public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> resultCallback)
		{
			_activityResultCallback = resultCallback;
			StartActivityForResult(intent, requestCode);
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// The callback is invoked for every request code. Each receiver has to check the code
			// itself, as the chrome client's OnActivityResult does.
			_activityResultCallback?.Invoke(requestCode, resultCode, data);
			_activityResultCallback = null;
		}

		#endregion

		#region activity extras and intents

		public static void ShowManageEvents(Context context)
		{
			var route = "events";
			ShowAdminFrontend(context, context.GetString(Resource.String.manageEvents), route);
		}

		/// <summary>
		/// For example, centerEventId 42 gives the route "events/42", which ShowAdminFrontend turns
		/// into "{base}/admin/events/42?kioskMode=true#bearerToken={accessToken}".
		/// </summary>
		public static void ShowManageEvent(Context context, int centerEventId)
		{
			var route = $"events/{centerEventId}";
			ShowAdminFrontend(context, context.GetString(Resource.String.manageEvent), route);
		}

		public static void ShowManageResults(Context context, int centerEventId)
		{
			var route = $"events/{centerEventId}/results";
			ShowAdminFrontend(context, context.GetString(Resource.String.manageEvent), route);
		}

		/// <summary>
		/// Registration and password reset are opened without the token placeholder, because the
		/// user may have no account or session yet.
		/// </summary>
		public static void ShowCreateAccount(Context context)
		{
			var route = $"register";
			ShowAdminFrontendWithoutToken(context, context.GetString(Resource.String.createAccount), route);
		}

		public static void ShowPasswordReset(Context context)
		{
			var route = $"password-reset-request";
			ShowAdminFrontendWithoutToken(context, context.GetString(Resource.String.resetPassword), route);
		}

		public static void ShowManageAccount(Context context)
		{
			var route = $"account";
			ShowAdminFrontend(context, context.GetString(Resource.String.manageAccount), route);
		}

		public static void ShowManageSubscription(Context context)
		{
			var route = $"account/subscription";
			ShowAdminFrontend(context, context.GetString(Resource.String.manageAccount), route);
		}

		public static void ShowManageCompetitorDb(Context context)
		{
			var route = $"competitor-db";
			ShowAdminFrontend(context, context.GetString(Resource.String.manageCompetitorDb), route);
		}

		/// <summary>
		/// This classic-front-end route already carries its own query string and gets no kioskMode
		/// parameter.
		/// </summary>
		public static void ShowMonitorPunches(Context context, int eventId)
		{
			var route = $"monitor?eventId={eventId}";
			ShowAdminClassicFrontend(context, "Monitor punches", route);
		}

		public static void ShowEventResults(Context context, string url)
		{
			var title = context.GetString(Resource.String.eventResults);
			ShowActivity(context, title, url);
		}

		private static void ShowAdminFrontendWithoutToken(Context context, string title, string route)
		{
			// The query is appended with "?", which assumes the route itself carries no query
			// string. No route passed here has one.
			var url = $"{SportidentCenter.GetFrontendBaseUrl()}/admin/{route}";
			url += "?kioskMode=true";
			ShowActivity(context, title, url);
		}

		private static void ShowAdminFrontend(Context context, string title, string route)
		{
			var url = $"{SportidentCenter.GetFrontendBaseUrl()}/admin/{route}";
			url += "?kioskMode=true";
			// The token placeholder goes into the fragment after "#". Under standard URL rules the
			// fragment is not part of the HTTP request sent to the server.
			url += $"#bearerToken={ACCESS_TOKEN_PLACEHOLDER}";
			ShowActivity(context, title, url);
		}

		private static void ShowAdminClassicFrontend(Context context, string title, string route)
		{
			var url = $"{SportidentCenter.GetFrontendBaseUrl()}/admin-classic/{route}";
			ShowActivity(context, title, url);
		}

		/// <summary>
		/// Every Show helper ends here. The URL and title travel as string extras and are read back
		/// in ProcessIntentExtras.
		/// </summary>
		private static void ShowActivity(Context context, string title, string url)
		{
			using (var intent = new Intent())
			{
				intent.SetClass(context, typeof(ASportidentCenter));
				intent.SetFlags(ActivityFlags.SingleTop);
				intent.PutExtra(INTENT_EXTRA_INITIAL_URL, url);
				intent.PutExtra(INTENT_EXTRA_TITLE, title);
				// A null context skips the start silently. The using block then releases the
				// managed Intent wrapper.
				context?.StartActivity(intent);
			}
		}

		#endregion

		#region init UI and events

		/// <summary>
		/// The order matters. The State setter touches the WebView, progress bar and error views,
		/// so both initializers must run before ProcessIntentExtras sets State and loads the URL.
		/// </summary>
		protected override void OnCreate(Bundle savedInstanceState)
		{
			MiniReader.Application.Logger.Debug(TAG, nameof(OnCreate), "Begin");

			// show activity in fullscreen mode
			SetTheme(Resource.Style.FullscreenTheme);

			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.aSportidentCenter);

			InitializeToolbar();
			InitializeWebView();
			InitializeAdditionalLayoutElements();
			ProcessIntentExtras();
		}

		private void InitializeToolbar()
		{
			// attach toolbar to action bar
			var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.tb_centerToolbar);
			SetSupportActionBar(toolbar);

			// add back icon to toolbar
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			// The up arrow appears as the Home item, which OnOptionsItemSelected maps to back
			// navigation.
			SupportActionBar.SetDisplayShowHomeEnabled(true);
		}

		private void InitializeWebView()
		{
			_wv_center = FindViewById<WebView>(Resource.Id.wv_center);
			// The three handlers keep a reference to this activity so they can change State, show
			// errors and start other activities.
			_wv_center.SetWebViewClient(new CustomWebViewClient(this));
			_wv_center.SetWebChromeClient(new CustomWebChromeClient(this));
			_wv_center.SetDownloadListener(new CustomDownloadListener(this));
			_wv_center.Settings.JavaScriptEnabled = true;
		}

		private void InitializeAdditionalLayoutElements()
		{
			_pb_loadPage = FindViewById<ProgressBar>(Resource.Id.pb_loadPage);
			_ll_error = FindViewById<LinearLayout>(Resource.Id.ll_error);
			_tv_errorMessage = FindViewById<TextView>(Resource.Id.tv_errorMessage);
			_btn_tryAgain = FindViewById<Button>(Resource.Id.btn_tryAgain);

			// Retry reloads the original URL from the extras, not the last URL the WebView was
			// showing.
			_btn_tryAgain.Click += (object sender, EventArgs e) =>
			{
				LoadInitialUrl();
			};
		}

		/// <summary>
		/// Reads only the Intent that created the activity. Without a URL extra nothing is loaded
		/// and the progress state is never entered.
		/// </summary>
		private void ProcessIntentExtras()
		{
			if (Intent.HasExtra(INTENT_EXTRA_TITLE))
			{
				SetActivityTitle(Intent.GetStringExtra(INTENT_EXTRA_TITLE));
			}

			if (Intent.HasExtra(INTENT_EXTRA_INITIAL_URL))
			{
				State = PageLoadingState.Loading;
				InitialUrl = Intent.GetStringExtra(INTENT_EXTRA_INITIAL_URL);
				LoadInitialUrl();
			}
		}

		#endregion

		#region option menu events

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			// doesn't contain any items 
			return base.OnCreateOptionsMenu(menu);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			int selectedItemId = item.ItemId;
			// The toolbar's up arrow behaves like the device back button.
			if (selectedItemId == Android.Resource.Id.Home)
			{
				OnBackPressed();
			}

			return base.OnOptionsItemSelected(item);
		}

		#endregion

		#region properties

		/// <summary>
		/// Set from the intent extra and kept with its placeholder unreplaced. It is read by retry,
		/// by the 401 handler and by LoadInitialUrl.
		/// </summary>
		private string InitialUrl { get; set; }

		/// <summary>
		/// Each assignment first hides all three views and then shows exactly one of them: the
		/// progress bar for Loading, the WebView for LoadingCompleted and the error panel for
		/// Error. An error message must therefore be set before switching to Error, because only
		/// the other two states clear it.
		/// </summary>
		public PageLoadingState State
		{
			get { return _state; }
			set
			{
				// hide all visual elements
				_wv_center.Visibility = ViewStates.Gone;
				_pb_loadPage.Visibility = ViewStates.Gone;
				_ll_error.Visibility = ViewStates.Gone;

				switch (value)
				{
					case PageLoadingState.Loading:
						ErrorMessage = string.Empty;
						_pb_loadPage.Visibility = ViewStates.Visible;
						break;
					case PageLoadingState.LoadingCompleted:
						ErrorMessage = string.Empty;
						_wv_center.Visibility = ViewStates.Visible;
						break;
					case PageLoadingState.Error:
						_ll_error.Visibility = ViewStates.Visible;
						break;
				}

				_state = value;
			}
		}

		/// <summary>
		/// Write-only. It exists so callers can fill in the error panel text before switching to
		/// the Error state.
		/// </summary>
		public string ErrorMessage
		{
			set
			{
				_tv_errorMessage.Text = value;
			}
		}

		#endregion

		#region url methods

		private static bool UrlContainsAccessToken(string url)
		{
			// A null URL yields false rather than throwing.
			return url?.Contains(ACCESS_TOKEN_PLACEHOLDER) == true;
		}

		private static string ReplaceAccessTokenPlaceholder(string url, string accessToken)
		{
			return url.Replace(ACCESS_TOKEN_PLACEHOLDER, SportidentCenter.AccessToken);
		}

		private void LoadInitialUrl()
		{
			// A null InitialUrl means the activity was started without a URL extra, so there is
			// nothing to show and the activity is left.
			if (InitialUrl == null)
			{
				OnBackPressed();
				return;
			}

			LoadUrl(InitialUrl);
		}

		/// <summary>
		/// Shows the progress bar first. The placeholder is replaced in a local copy only, so
		/// InitialUrl keeps the marker.
		/// </summary>
		private void LoadUrl(string url)
		{
			State = PageLoadingState.Loading;

			// authentication required
			if (UrlContainsAccessToken(url))
			{
				if (!SportidentCenter.CurrentUser.SignedIn)
				{
					// When no user is signed in, two callbacks are passed. One substitutes the
					// token and loads the page, the other leaves the activity. The method returns
					// right away and loading is deferred to the dialog outcome.
					ShowLoginDialog(null, new Action(() =>
					{
						// NOTE access token may change
						url = ReplaceAccessTokenPlaceholder(url, SportidentCenter.AccessToken);
						_wv_center.LoadUrl(url);
					}), new Action(() =>
					{
						OnBackPressed();
					}));
					return;
				}

				// NOTE access token may change
				url = ReplaceAccessTokenPlaceholder(url, SportidentCenter.AccessToken);
			}

			_wv_center.LoadUrl(url);
		}
		#endregion

		#region internal classes

		private class CustomWebViewClient : WebViewClient
		{
			private readonly ASportidentCenter _activity;

			public CustomWebViewClient(ASportidentCenter activity)
			{
				_activity = activity;
			}

			/// <summary>
			/// Returning true cancels the WebView's own navigation, because the link was handled
			/// here. Returning false lets the WebView load the page itself.
			/// </summary>
			public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
			{
				// Email links are handed to an app chooser and never loaded in the WebView.
				if (request.Url.Scheme == "mailto")
				{
					var email = new Intent(Intent.ActionSendto);
					email.SetData(Android.Net.Uri.Parse(request.Url.EncodedSchemeSpecificPart));
					_activity.StartActivity(Intent.CreateChooser(email, "Send email using: "));
					return true;
				}

				// add query parameter kioskMode=true in case of missing query string
				if (request.Url.Host == SportidentCenter.GetFrontendHostName()
					&& request.Url.Path.StartsWith("/results/")
					&& request.Url.Query == null)
				{
					var kioskUrl = request.Url.ToString() + "?kioskMode=true";
					_activity._wv_center.LoadUrl(kioskUrl);
					return true;
				}

				// Hosts are compared with exact, case-sensitive string equality. Any host other
				// than the front-end, API or short-URL host opens in an external app through
				// ACTION_VIEW.
				var isWebsiteUrl = request.Url.Host != SportidentCenter.GetFrontendHostName()
					&& request.Url.Host != SportidentCenter.GetApiHostName()
					&& request.Url.Host != SportidentCenter.GetShortUrlHostName();
				if (isWebsiteUrl)
				{
					var intent = new Intent(Intent.ActionView);
					intent.SetData(request.Url);
					_activity.StartActivity(intent);

					return true;
				}

				return false;
			}

			public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
			{
				var restApiUrl = SportidentCenter.GetRestBaseUrl();
				var restApiProductionUrl = restApiUrl.Replace(SportidentCenter.GetApiHostName(), SportidentCenter.GetFrontendHostName());
				var isServiceUrl = request.Url.ToString().StartsWith(restApiUrl)
					|| request.Url.ToString().StartsWith(restApiProductionUrl);

				if (request.Method == "GET" && isServiceUrl && !request.RequestHeaders.ContainsKey("Authorization"))
				{
					var accessToken = SportidentCenter.AccessToken;
				}

				return base.ShouldInterceptRequest(view, request);
			}

			/// <summary>
			/// Each navigation, including the kiosk reload and retry, hides the WebView behind the
			/// progress bar until OnPageFinished.
			/// </summary>
			public override void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
			{
				_activity.State = PageLoadingState.Loading;

				base.OnPageStarted(view, url, favicon);
			}

			public override void OnPageFinished(WebView view, string url)
			{
				// An error raised while the page was loading is kept on screen instead of being
				// replaced by a finished, but failed, page.
				if (_activity.State != PageLoadingState.Error)
				{
					_activity.State = PageLoadingState.LoadingCompleted;
				}

				base.OnPageFinished(view, url);
			}

			/// <summary>
			/// This is called for failing sub-resources as well as for the main page. Status codes
			/// other than 401, 503 and 504 are only logged.
			/// </summary>
			public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
			{
				MiniReader.Application.Logger.Debug(TAG, nameof(OnReceivedHttpError), $"HttpStatus {errorResponse.StatusCode}", new Dictionary<string, string>()
				{
					{ "RequestUrl", request.Url.ToString() }
				});

				switch (errorResponse.StatusCode)
				{
					case 401: // unauthorized
						// A new token is requested with the stored refresh token. The initial URL
						// is reloaded only when it carries the placeholder, so LoadUrl substitutes
						// the token current at reload time.
						SportidentCenter.LoginWithRefreshToken(AppManager.Settings.SportidentCenterOAuthRefreshToken);

						// update url in case of access token from authenticated user
						// to avoid another 401 unauthorized error
						if (UrlContainsAccessToken(_activity.InitialUrl))
						{
							_activity.LoadInitialUrl();
						}
						break;
					case 503: // service unavailable
					case 504: // timeout
						_activity.ErrorMessage = $"SPORTident Center is temporarily not available.";
						// Once a page has finished loading, a later failing request only updates
						// the message and leaves the page visible.
						if (_activity.State != PageLoadingState.LoadingCompleted)
						{
							_activity.State = PageLoadingState.Error;
						}
						break;
				}

				base.OnReceivedHttpError(view, request, errorResponse);
			}

			public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
			{
				MiniReader.Application.Logger.Debug(TAG, nameof(OnReceivedError), error.Description, new Dictionary<string, string>()
				{
					{ "RequestUrl", request.Url.ToString() }
				});

				switch (error.Description)
				{
					// Unreachable-address errors share the default message. Only a
					// disconnected-internet error gets its own text.
					case "net::ERR_ADDRESS_UNREACHABLE":
					default:
						_activity.ErrorMessage = $"Could not connect to SPORTident Center.";
						break;
					case "net::ERR_INTERNET_DISCONNECTED":
						_activity.ErrorMessage = $"Internet connection not available.";
						break;
				}

				// The same rule as for HTTP errors applies: a completed page is not hidden by a
				// later failing request.
				if (_activity.State != PageLoadingState.LoadingCompleted)
				{
					_activity.State = PageLoadingState.Error;
				}
				base.OnReceivedError(view, request, error);
			}

			private WebResourceResponse FetchResource(string url, IDictionary<string, string> requestHeaders)
			{
				// create http web request
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "GET";

				// set request headers
				SetRequestHeaders(request, requestHeaders);

				// set authorization header
				request.PreAuthenticate = true;
				request.Headers.Add("Authorization", "Bearer " + MiniReader.Application.SportidentCenter.AccessToken);

				// get response
				try
				{
					return GetResponse(request);
				}
				catch (WebException webException)
				{
					MiniReader.Application.Logger.Warn(TAG, nameof(FetchResource), webException);
					return null;
				}
				catch (System.Exception exc)
				{
					MiniReader.Application.Logger.Warn(TAG, nameof(FetchResource), exc);
					return null;
				}
			}

			private WebResourceResponse GetResponse(HttpWebRequest request)
			{
				var content = new byte[0];
				string mimeType = "application/json";
				string encoding = "utf-8";
				var responseHeaders = new Dictionary<string, string>();
				using (var httpResponse = (HttpWebResponse)request.GetResponse())
				{
					// response content type
					var contentType = httpResponse.ContentType.Split(";");
					mimeType = contentType[0];
					encoding = contentType.Length > 1 ? contentType[1] : null;

					// response body
					using (var memory = new MemoryStream())
					{
						httpResponse.GetResponseStream().CopyTo(memory);
						content = memory.ToArray();
					}

					// response headers
					foreach (var key in httpResponse.Headers.AllKeys)
					{
						responseHeaders.Add(key, httpResponse.Headers.Get(key));
					}
				}

				var response = new WebResourceResponse(mimeType, encoding, new MemoryStream(content));
				response.ResponseHeaders = responseHeaders;
				return response;
			}

			private void SetRequestHeaders(HttpWebRequest request, IDictionary<string, string> requestHeaders)
			{
				foreach (var reqHeader in requestHeaders)
				{
					switch (reqHeader.Key.ToLower())
					{
						case "accept":
							request.Accept = reqHeader.Value;
							break;
						case "content-length":
							if (long.TryParse(reqHeader.Value, out var contentLength))
							{
								request.ContentLength = contentLength;
							}
							break;
						case "content-type":
							request.ContentType = reqHeader.Value;
							break;
						case "referer":
							request.Referer = reqHeader.Value;
							break;
						case "transfer-encoding":
							request.TransferEncoding = reqHeader.Value;
							break;
						case "user-agent":
							request.UserAgent = reqHeader.Value;
							break;
						default: // additional headers
							request.Headers.Add(reqHeader.Key, reqHeader.Value);
							break;
					}
				}
			}
		}

		private class CustomWebChromeClient : WebChromeClient
		{
			private const string TAG = nameof(CustomWebChromeClient);

			/// <summary>
			/// Used as the request code for the file-chooser activity, and checked again when the
			/// result comes back.
			/// </summary>
			private static int _filechooserId = 1;

			/// <summary>
			/// The WebView upload callback waiting for a file-chooser result. It is set only after
			/// permission is granted and cleared after one delivery.
			/// </summary>
			private IValueCallback _filePathCallback;
			private ASportidentCenter _activity;

			public CustomWebChromeClient(ASportidentCenter context)
			{
				this._activity = context;
			}

			public override void OnProgressChanged(WebView view, int newProgress)
			{
				base.OnProgressChanged(view, newProgress);
			}

			/*file upload callback (Android 5.0 (API level 21) -- current) (public method)*/
			public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
			{

				if (_activity == null)
				{
					MiniReader.Application.Logger.Warn(TAG, nameof(OnShowFileChooser), $"{nameof(_activity)} is null");
					return false;
				}

				this.RequestPermissionIfNecessaryAsync(filePathCallback, fileChooserParams);

				return true;

			}

			/// <summary>
			/// The method is async void, so the caller does not wait for it. Storage permission is
			/// checked and requested if needed. When it is granted, the chooser opens through the
			/// activity's callback-taking StartActivity, and a denial answers the WebView with a
			/// canceled result.
			/// </summary>
			private async void RequestPermissionIfNecessaryAsync(IValueCallback filePathCallback, FileChooserParams fileChooserParams)
			{
				try
				{
					var storagePermissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
					if (storagePermissionStatus != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
					{
						var shouldShowRequestPermissionRationale = await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Storage);
						storagePermissionStatus = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
					}

					if (storagePermissionStatus == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
					{
						this._filePathCallback = filePathCallback;

						var intent = fileChooserParams.CreateIntent();
						// add additional category for requesting openable files
						// (see also https://stackoverflow.com/questions/59752734/android-web-chromeclient-fileuploads-opens-the-wrong-picker)
						intent.AddCategory(Intent.CategoryOpenable);
						_activity.StartActivity(Intent.CreateChooser(intent, "Selcet File"), _filechooserId, OnActivityResult);
					}
					else // request permission denied
					{
						filePathCallback.OnReceiveValue(FileChooserParams.ParseResult((int)Result.Canceled, null));
					}
				}
				catch (Exception exc)
				{
					MiniReader.Application.Logger.Warn(TAG, nameof(RequestPermissionIfNecessaryAsync), exc);
				}
			}


			/// <summary>
			/// Results with another request code, or arriving when no upload is pending, are
			/// ignored. A null Intent counts as a canceled selection. The callback is cleared after
			/// use so it cannot be answered twice.
			/// </summary>
			private void OnActivityResult(int requestCode, Result resultCode, Intent data)
			{
				if (this._filePathCallback == null || requestCode != _filechooserId)
				{
					return;
				}

				if (data != null)
				{
					_filePathCallback.OnReceiveValue(FileChooserParams.ParseResult((int)resultCode, data));
				}
				else
				{
					_filePathCallback.OnReceiveValue(FileChooserParams.ParseResult((int)Result.Canceled, null));
				}
				this._filePathCallback = null;
			}
		}

		private class CustomDownloadListener : Java.Lang.Object, IDownloadListener
		{
			/// <summary>
			/// The request code passed with the write-storage permission request.
			/// </summary>
			private const int RC_REQUEST_WRITE_EXTERNAL_STORAGE_PERMISSION = 123;

			private readonly ActivityBaseClass _activity;

			public CustomDownloadListener(ActivityBaseClass activity)
			{
				_activity = activity;
			}

			/// <summary>
			/// For example, "attachment; filename=results.csv" passes the check and yields
			/// "results.csv". Inline dispositions, and headers whose filename cannot be parsed, are
			/// ignored without any message.
			/// </summary>
			public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
			{
				// accept content disposition type 'attachment' only
				if (!contentDisposition.StartsWith("attachment"))
				{
					return;
				}

				// get attachment filemame
				var filename = GetContentDispositionFilename(contentDisposition);
				if (filename == null)
				{
					return;
				}

				// show confirm dialog
				_activity?.ShowConfirmCancelDialog($"File '{filename}' will be stored in your download folder.", "Download file?", () =>
				{
					// The permission request does not block. Building a request here and disposing
					// it only checks that a request can be created for this URL and file name, and
					// EnqueueDownload then builds its own.
					RequestWriteExternalStoragePermission();
					// check whether the download folder is accessible
					using (var downloadManagerRequest = GetDownloadManagerRequest(url, filename))
					{
						if (downloadManagerRequest != null)
						{
							EnqueueDownload(url, filename);
						}
					}
				});
			}

			/// <summary>
			/// Parsed with System.Net.Mime.ContentDisposition. A malformed header raises
			/// FormatException, which is logged and turned into null.
			/// </summary>
			private string GetContentDispositionFilename(string contentDispositionHeaderValue)
			{
				try
				{
					var dispositionHeader = new ContentDisposition(contentDispositionHeaderValue);
					return dispositionHeader.FileName;
				}
				catch (FormatException exc)
				{
					MiniReader.Application.Logger.Warn(TAG, nameof(GetContentDispositionFilename), exc);
					return null;
				}
			}

			private void RequestWriteExternalStoragePermission()
			{
				if (CheckWriteExternalStoragePermission()) { return; }

				// request permission to write into the device's external public download directory
				_activity?.RequestPermissions(new string[] { Android.Manifest.Permission.WriteExternalStorage }, RC_REQUEST_WRITE_EXTERNAL_STORAGE_PERMISSION);
			}

			/// <summary>
			/// A null activity counts as not granted.
			/// </summary>
			private bool CheckWriteExternalStoragePermission()
			{
				var context = (Context)_activity;
				if (context == null) { return false; }

				return context.CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted;
			}

			/// <summary>
			/// Returns true only if the DownloadManager accepted the request. A request that cannot
			/// be built, or an exception from Enqueue, gives false.
			/// </summary>
			private bool EnqueueDownload(string url, string filename)
			{
				using (var downloadManagerRequest = GetDownloadManagerRequest(url, filename))
				{
					if (downloadManagerRequest == null)
					{
						return false;
					}
					try
					{
						var downloadManager = DownloadManager.FromContext(_activity);
						var downloadId = downloadManager.Enqueue(downloadManagerRequest);
						return true;
					}
					catch (Exception exc)
					{
						MiniReader.Application.Logger.Warn(TAG, nameof(EnqueueDownload), exc);
					}
					return false;
				}
			}

			/// <summary>
			/// The file lands in the public Downloads directory under the attachment's name, and a
			/// notification is shown on completion. Any failure while building the request is
			/// logged and gives null.
			/// </summary>
			private DownloadManager.Request GetDownloadManagerRequest(string url, string filename)
			{
				try
				{
					var downloadUri = Android.Net.Uri.Parse(url);
					var request = new DownloadManager.Request(downloadUri);
					request.AllowScanningByMediaScanner();
					request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);
					request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, filename);

					var title = filename;
					// Results and start-list files get the current event's name in front, so
					// "results.csv" for an event named "Cup" is titled "Cup: results.csv".
					if (filename.StartsWith("results") || filename.StartsWith("startlist"))
					{
						title = $"{MiniReader.Application.Event.EventManager.EventRecord.Name}: {title}";
					}
					request.SetTitle(title);
					request.SetDescription(AppManager.AppTitle);
					// The bearer token is attached only for SPORTident Center hosts, so downloads
					// from other hosts are made without it.
					if (IsCenterHost(downloadUri))
					{
						request.AddRequestHeader("Authorization", $"Bearer {MiniReader.Application.SportidentCenter.AccessToken}");
					}
					return request;
				}
				catch (Exception exc)
				{
					MiniReader.Application.Logger.Warn(TAG, nameof(GetDownloadManagerRequest), exc);
					return null;
				}
			}

			/// <summary>
			/// Matches the front-end, API and short-URL host names, ignoring case. A null URI or an
			/// empty host gives false.
			/// </summary>
			private static bool IsCenterHost(Android.Net.Uri uri)
			{
				var host = uri?.Host;
				if (string.IsNullOrEmpty(host)) { return false; }

				return string.Equals(host, MiniReader.Application.SportidentCenter.GetFrontendHostName(), StringComparison.OrdinalIgnoreCase)
					|| string.Equals(host, MiniReader.Application.SportidentCenter.GetApiHostName(), StringComparison.OrdinalIgnoreCase)
					|| string.Equals(host, MiniReader.Application.SportidentCenter.GetShortUrlHostName(), StringComparison.OrdinalIgnoreCase);
			}
		}

		#endregion
	}
}
