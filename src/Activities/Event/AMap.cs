/*
 * Shows the event's downloaded map image in a zoomable view, optionally with an SVG overlay of all
 * controls or of one class's course, and otherwise explains why no map can be shown. OnCreate
 * wires the views and subscribes to the file manager's download-state event. RefreshUI then picks
 * the screen state, and CheckForUpdates may start a download whose state changes re-run RefreshUI
 * on the UI thread. The map is reloaded only when the imported index revision id differs from the
 * one kept in _currentRevisionId, and LoadMap reads the overlay from _overlayFilePath, which both
 * RefreshUI and the selection dialog set. When new local course data exists, a snackbar offers an
 * import that, once confirmed, imports the data and refreshes the screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using DaveMorrisseyLabs.SubScaleView;
using MiniReader.Adapters;
using MiniReader.Entities.XML.IofDefinitions;
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using Svg.Skia;
using Class = MiniReader.Entities.Event.Class;
using Course = MiniReader.Entities.Event.Course;

namespace MiniReader.Activities.Event {

    /// <summary>
    /// Orientation is locked, and with SingleTask an existing instance of this screen is reused
    /// instead of a second one being started.
    /// </summary>
    [Activity (Label = "@string/am_title", ScreenOrientation = Android.Content.PM.ScreenOrientation.Locked, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class AMap : ActivityBaseClass {

        private const string TAG = "AMap";

        /// <summary>
        /// Key passed to GetImportedCourseOverlayPath for the overlay holding every control; it is
        /// the overlay chosen on each new revision and the second entry of the selection dialog.
        /// </summary>
        private const string ALL_CONTROLS_OVERLAY_FILENAME = "all";

        /// <summary>
        /// Kept so that a second snackbar is not shown while one is visible or queued, and so that
        /// it can be dismissed after an import; it is reset to null when the import confirmation is
        /// cancelled.
        /// </summary>
        Snackbar _importCourseDataSnackbar;

        RelativeLayout _rl_info;
        TextView _tv_infoText;
        TextView _tv_infoLink;
        Button _bt_checkForUpdate;
        ProgressBar _pb_downloading;
        FloatingActionButton _fab_overlay;
        MapSubsamplingScaleImageView _mssiv_map;

        /// <summary>
        /// Revision id of the imported index the map was last loaded for; it is null until the
        /// first load, and RefreshUI reloads the map only when the current id differs from it.
        /// </summary>
        string _currentRevisionId;
        /// <summary>
        /// Full path of the SVG overlay drawn on the map, or null for none; it is reset to the
        /// all-controls overlay whenever a new revision is loaded, which replaces any choice made
        /// in the dialog.
        /// </summary>
        string _overlayFilePath;


        protected override void OnCreate (Bundle savedInstanceState) {

            MiniReader.Application.Logger.Debug (TAG, "OnCreate", "Begin");
            // The theme is set before base.OnCreate and SetContentView so that the inflated views
            // use it.
            this.SetTheme (MiniReader.Resource.Style.appTheme);
            base.OnCreate (savedInstanceState);
            this.SetContentView (Resource.Layout.a_map);

            Android.Support.V7.Widget.Toolbar toolbar = this.FindViewById<Android.Support.V7.Widget.Toolbar> (Resource.Id.toolbar);
            this.SetSupportActionBar(toolbar);
            this.SupportActionBar.SetDisplayHomeAsUpEnabled (true);
            this.SupportActionBar.SetDisplayShowHomeEnabled (true);
            this.SetActivityTitle (Resource.String.menu_map);

            _rl_info = FindViewById<RelativeLayout> (Resource.Id.rl_info);
            _tv_infoText = FindViewById<TextView> (Resource.Id.tv_infoText);
            _tv_infoLink = FindViewById<TextView> (Resource.Id.tv_infoLink);
            _bt_checkForUpdate = FindViewById<Button> (Resource.Id.bt_checkForUpdate);
            _bt_checkForUpdate.Click += _bt_checkForUpdate_Click;
            _pb_downloading = FindViewById<ProgressBar> (Resource.Id.pb_downloading);
            _mssiv_map = FindViewById<MapSubsamplingScaleImageView> (Resource.Id.mssiv_map);
            _fab_overlay = FindViewById<FloatingActionButton> (Resource.Id.fab_overlay);

            // Subscribing before the first RefreshUI and CheckForUpdates means a download started
            // by CheckForUpdates already reports its state changes to this screen.
            SubscribeToEvents ();

            this.RefreshUI ();
            CheckForUpdates ();
        }


        /// <summary>
        /// Unsubscribed in OnStop and subscribed again in OnRestart, so a restarted activity
        /// receives download updates again.
        /// </summary>
        protected override void OnRestart () {
            base.OnRestart ();

            SubscribeToEvents ();
            // Picks up any download that finished while the activity was stopped; if the revision
            // is unchanged, RefreshUI returns before reloading the map.
            this.RefreshUI ();
        }


        protected override void OnStop () {
            // While stopped the activity gets no download events, so RefreshUI does not run for a
            // hidden screen; OnRestart subscribes again.
            UnsubscribeFromEvents ();

            base.OnStop ();
        }


        public override bool OnOptionsItemSelected (IMenuItem item) {
            switch (item.ItemId) {
                // Respond to the action bar's Up/Home button
                case Android.Resource.Id.Home:
                    this.OnBackPressed ();
                    break;
            }

            return base.OnOptionsItemSelected (item);
        }


        // Refresh, when loading is finished
        private void SubscribeToEvents () {
            // Removing the handler before adding it keeps exactly one subscription, although both
            // OnCreate and OnRestart call this; a doubled handler would refresh the UI twice per
            // event.
            MiniReader.Application.Center.OcadFileManager.IsDownloadingStateChanged -= OcadFileManager_IsDownloadingStateChanged;
            MiniReader.Application.Center.OcadFileManager.IsDownloadingStateChanged += OcadFileManager_IsDownloadingStateChanged;
        }


        private void UnsubscribeFromEvents () {
            MiniReader.Application.Center.OcadFileManager.IsDownloadingStateChanged -= OcadFileManager_IsDownloadingStateChanged;
        }


        private void OcadFileManager_IsDownloadingStateChanged (object sender, EventArgs e) {
            // RefreshUI changes views, so it is posted to the UI thread whichever thread raises
            // the event.
            this.RunOnUiThread (() => this.RefreshUI ());
        }


        private void CheckForUpdates () {
            // An event that is not linked never downloads; RefreshUI shows the matching text
            // instead.
            if (!MiniReader.Application.Event.EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                return;
            }

            // Signed out: a login is requested only when no map can be displayed yet; with a
            // displayable local map the user is not prompted.
            if (!MiniReader.Application.SportidentCenter.CurrentUser.SignedIn) {
                if (!MiniReader.Application.Center.OcadFileManager.IsMapAvailableForDisplay ()) {
                    // The callback calls CheckForUpdates again, so after login the signed-in path
                    // below is taken.
                    this.ShowLoginDialog (null, () => this.CheckForUpdates ());
                    return;
                }
                return;
            }

            // Download
            if (!MiniReader.Application.Center.OcadFileManager.IsDownloading && MiniReader.Application.AppManager.Settings.SyncCoursesAndMaps) {
                try { 
                    // The file manager is pointed at the open event first, so the check and
                    // download concern this event; any failure is logged and the screen stays as
                    // it is.
                    MiniReader.Application.Center.OcadFileManager.SetEvent (MiniReader.Application.Event.EventManager.EventId);
                    MiniReader.Application.Center.OcadFileManager.CheckForUpdatesAndStartDownloading ();
                } catch (Exception e) {
                    MiniReader.Application.Logger.Warn (TAG, "LoadEvent", e);
                }
            }
        }


        /// <summary>
        /// Chooses one screen state in priority order: event not linked, event switch failure, map
        /// shown, course data without a usable map, local files awaiting import, and a fallback
        /// message. The import snackbar is checked first because it does not depend on that state.
        /// </summary>
        private void RefreshUI () {

            if (MiniReader.Application.Center.OcadFileManager.IsNewLocalCourseDataAvailable()) {
                this.ShowImportSnackBar ();
            }

            // Center not linked
            if (!MiniReader.Application.Event.EventManager.EventRecord.EventSettings.IsLinkedWithCenter) {
                this.ShowInformationText (this.GetString (Resource.String.text_centerNotLinked) + " " + this.GetString (Resource.String.text_centerNotLinked2), true);
                return;
            }

            // Check for EventId match
            if (MiniReader.Application.Center.OcadFileManager.EventId != MiniReader.Application.Event.EventManager.EventId) {
                try {
                    MiniReader.Application.Center.OcadFileManager.SetEvent (MiniReader.Application.Event.EventManager.EventId);
                } catch (Exception e) {
                    MiniReader.Application.Logger.Warn (TAG, "RefreshUI", e);
                    this.ShowInformationText (this.GetString (Resource.String.text_errorLoadFiles));
                    return;
                }
            }

            // Check if any file is available
            if (MiniReader.Application.Center.OcadFileManager.IsMapAvailableForDisplay()) {
                string revisionId = MiniReader.Application.Center.OcadFileManager.GetLocalImportedIndexRevisionId();

                // A null revision means there is no imported index, and an equal one means this
                // map is already on screen; both leave the view untouched, which also keeps an
                // overlay the user picked across refreshes.
                if (revisionId == null || revisionId == _currentRevisionId) {
                    return;
                }

                _currentRevisionId = revisionId;
                // Each newly loaded revision starts with the all-controls overlay.
                _overlayFilePath = MiniReader.Application.Center.OcadFileManager.GetImportedCourseOverlayPath (ALL_CONTROLS_OVERLAY_FILENAME);

                this.HideInformationElements ();

                this.ActivateFabSelectOverlay ();

                this.LoadMap ();
                return;
            }

            // Course data imported, but no map
            if (MiniReader.Application.Event.EventManager.EventRecord.ClassCourseData.HasImportedCourses) {
                // When Maps is empty, FirstOrDefault gives null and the ?. makes the file name
                // null, so "no maps" and "a map without a file name" both show the not-linked text
                // with the help link and the update button.
                if (MiniReader.Application.Event.EventManager.EventRecord.ClassCourseData.Maps.Values.FirstOrDefault()?.FileName == null) {
                    this.ShowInformationText (this.GetString (Resource.String.text_centerNotLinked) + " " + this.GetString (Resource.String.text_centerNotLinked2), showOcadLink: true);
                    this.ShowButtonCheckForUpdates ();
                    return;
                }

                // A map file is recorded but not yet shown: a running download gets the progress
                // bar, otherwise the error text and the update button follow.
                if (MiniReader.Application.Center.OcadFileManager.IsDownloading) {
                    this.ShowInformationText(this.GetString (Resource.String.text_isDownloading));
                    this.ShowProgressBarDownload ();
                    return;
                }

                this.ShowInformationText (this.GetString (Resource.String.text_errorLoadFiles));
                this.ShowButtonCheckForUpdates ();
                return;
            }

            // Nothing downloaded, but check if local map from OCAD is available
            if (MiniReader.Application.Center.OcadFileManager.IsMapAvailableForImport ()) {
                this.ShowInformationText (this.GetString (Resource.String.text_informationText2));
                return;
            }

            this.ShowInformationText (this.GetString (Resource.String.text_centerNotLinked) + " " + this.GetString (Resource.String.text_centerNotLinked2), showOcadLink: true);
        }


        /// <summary>
        /// Sets the text and shows the info panel; the help link is hidden unless requested, so a
        /// link from an earlier state does not linger. The update button and the progress bar are
        /// left to the caller.
        /// </summary>
        private void ShowInformationText (string text, bool showOcadLink = false) {
            _tv_infoText.Text = text;

            if (showOcadLink) {
                _tv_infoLink.Visibility = ViewStates.Visible;
                _tv_infoLink.TextFormatted = AndroidHelper.GetFormattedTextLink ("http://www.ocad.com/wiki/ocad/en/index.php?title=Upload_to_SPORTident_Center", this.Resources.GetString(Resource.String.text_seeHere));
                // LinkMovementMethod makes the formatted link react to taps.
                _tv_infoLink.MovementMethod = LinkMovementMethod.Instance;
            } else {
                _tv_infoLink.Visibility = ViewStates.Gone;
            }

            _rl_info.Visibility = ViewStates.Visible;
        }


        private void HideInformationElements () {
            // The overlay button is not touched here; ActivateFabSelectOverlay shows it
            // separately.
            _rl_info.Visibility = ViewStates.Gone;
            _bt_checkForUpdate.Visibility = ViewStates.Gone;
            _pb_downloading.Visibility = ViewStates.Gone;
        }


        private void ShowButtonCheckForUpdates () {
            _bt_checkForUpdate.Visibility = ViewStates.Visible;
            _pb_downloading.Visibility = ViewStates.Gone;
        }


        private void _bt_checkForUpdate_Click (object sender, EventArgs e) {
            this.CheckForUpdates ();
        }


        private void ShowProgressBarDownload () {
            _pb_downloading.Visibility = ViewStates.Visible;
            _bt_checkForUpdate.Visibility = ViewStates.Gone;
        }


        private void ActivateFabSelectOverlay () {
            _fab_overlay.Visibility = ViewStates.Visible;
            // Remove-then-add keeps a single click handler, although this runs for every newly
            // loaded revision.
            _fab_overlay.Click -= _fab_overlay_Click;
            _fab_overlay.Click += _fab_overlay_Click;
        }


        private void _fab_overlay_Click (object sender, EventArgs e) {
            this.ShowSelectOverlayDialog ();
        }


        /// <summary>
        /// Builds two parallel lists, overlay keys and display labels, filled in the same order, so
        /// the index of the tapped row selects its key.
        /// </summary>
        private void ShowSelectOverlayDialog () {

            // Create dialog entries
            List<string> overlayFilenames = new List<string> ();
            ArrayAdapter<string> classNameAdapter = new ArrayAdapter<string> (this, Resource.Layout.select_dialog_item_material);

            // Entry 1: no overlay
            overlayFilenames.Add (null);
            // The null key is turned into a null overlay path in the click handler, which makes
            // LoadMap show the map alone.
            classNameAdapter.Add (this.GetString (Resource.String.text_no_overlay));

            // Entry 2: all
            overlayFilenames.Add (ALL_CONTROLS_OVERLAY_FILENAME);
            classNameAdapter.Add (this.GetString (Resource.String.text_filterAll));

            // Many entries: overlay of each class's imported course
            foreach (Class eventClass in MiniReader.Application.Event.EventManager.EventRecord.ClassCourseData.Classes.Values) {
                // A class is skipped when its course has no imported id or when the overlay file
                // for that id does not exist, so each listed class has an overlay file on disk;
                // classes sharing a course each get their own row with the same key.
                Course course = MiniReader.Application.Event.EventManager.GetCourse (eventClass.CourseId);

                if (course?.ImportedCourseId == null) {
                    continue;
                }

                string overlayFilePath = MiniReader.Application.Center.OcadFileManager.GetImportedCourseOverlayPath (course.ImportedCourseId);

                if (!File.Exists (overlayFilePath)) {
                    continue;
                }

                overlayFilenames.Add (course.ImportedCourseId);
                classNameAdapter.Add (eventClass.Name);
            }

            // select_dialog_item
            Android.App.AlertDialog.Builder dialogSelect = new Android.App.AlertDialog.Builder (this);
            // The dialog can be dismissed without choosing, which leaves the current overlay in
            // place.
            dialogSelect.SetCancelable (true);

            dialogSelect.SetAdapter (classNameAdapter, delegate (object sender, DialogClickEventArgs e) {

                // Example: row 0 gives null, row 1 gives "all", and row 2 gives the imported
                // course id of the first class kept by the loop.
                string overlayFilename = overlayFilenames [e.Which];
                _overlayFilePath = string.IsNullOrEmpty (overlayFilename) ? null : MiniReader.Application.Center.OcadFileManager.GetImportedCourseOverlayPath (overlayFilename);

                this.LoadMap ();

                dialogSelect.Dispose ();
            });

            // Show the dialog
            if (!this.IsFinishing) {
                dialogSelect.Show ();
            }
        }


        /// <summary>
        /// Does nothing when the map file is missing. With an existing overlay file it delegates to
        /// LoadMapWithSvgOverlay; when the overlay path is null or its file is gone, the map is
        /// shown alone.
        /// </summary>
        private void LoadMap () {
            string mapFilePath = MiniReader.Application.Center.OcadFileManager.GetMapFilename ();

            // Map not available
            if (!File.Exists (mapFilePath)) {
                return;
            }

            // Load with SVG Overlay
            if (_overlayFilePath != null && File.Exists (_overlayFilePath)) {
                this.LoadMapWithSvgOverlay (mapFilePath, _overlayFilePath);
                return;
            }

            // Load without SVG Overlay
            this.RunOnUiThread (() => {
                _mssiv_map.SetImage (ImageSource.InvokeUri (mapFilePath));
                // Clears an overlay left from an earlier selection or revision.
                _mssiv_map.OverlaySvg = null;
            });
        }


        private void LoadMapWithSvgOverlay (string mapFilePath, string overlayFilePath) {

            try {

                // DTD declarations in the SVG are parsed, but with XmlResolver set to null no
                // external files they point to are fetched.
                XmlReaderSettings settings = new XmlReaderSettings {
                    DtdProcessing = DtdProcessing.Parse,
                    XmlResolver = null
                };

                using(XmlReader svgReader = XmlReader.Create (overlayFilePath, settings)) {

                    SKSvg loadedSvg = new SKSvg ();
                    loadedSvg.Load (svgReader);
                    _mssiv_map.OverlaySvg = loadedSvg;
                }

            } catch (Exception e) {
                MiniReader.Application.Logger.Warn (TAG, "LoadMapWithSvgOverlay", e, "Could not load SVG document.");
                // Any read or parse error clears the overlay, so one from an earlier selection is
                // not drawn over this map.
                _mssiv_map.OverlaySvg = null;
            }

            // Show map, even with SVG could not be loaded
            _mssiv_map.SetImage (ImageSource.InvokeUri (mapFilePath));
        }


        /// <summary>
        /// Shows at most one snackbar, anchored to the map view, on the UI thread. Its action asks
        /// for confirmation: confirming runs ImportCourseData, and cancelling forgets the reference
        /// so that a later RefreshUI can offer the import again.
        /// </summary>
        private void ShowImportSnackBar () {
            string text = this.GetString (Resource.String.text_newCourseDataAvailable);
            bool indefinite = true;

            this.RunOnUiThread (() => {

                // Abort, if snack bar is already visible
                if (_importCourseDataSnackbar != null && _importCourseDataSnackbar.IsShownOrQueued) {
                    return;
                }

                // Snackbar.Make needs a view to attach to; without the map view the offer is
                // silently skipped.
                View view = this.FindViewById (Resource.Id.mssiv_map);

                if (view == null) {
                    return;
                }

                // indefinite is true here, so the snackbar uses LengthIndefinite and stays until
                // dismissed.
                int duration = indefinite ? Snackbar.LengthIndefinite : Snackbar.LengthLong;
                string buttonAccept = this.GetString (Resource.String.text_importData);

                _importCourseDataSnackbar = Snackbar.Make (view, text, duration).SetAction (buttonAccept, (obj) => {

                    this.ShowConfirmCancelDialog (
                        this.GetString (Resource.String.text_importMapAndCourseData),
                        this.GetString (Resource.String.text_importMapAndCourseData2),
                        confirmAction: () => this.ImportCourseData (),
                        cancelAction: () => _importCourseDataSnackbar = null
                    );
                });

                // The snackbar's own text view is found by its id so the message can be drawn in
                // white.
                TextView textView = (TextView)_importCourseDataSnackbar.View.FindViewById (Resource.Id.snackbar_text);
                textView.SetTextColor (Color.White);

                _importCourseDataSnackbar.Show ();
            });
        }


        /// <summary>
        /// The course data, the latest index and courses revision ids, and map availability are
        /// read from the file manager and handed to the class import. Files are then imported if
        /// the file manager still reports them as pending. On success a toast appears, the snackbar
        /// is dismissed and the screen refreshes; an exception inside the try is logged and a
        /// failure toast shown.
        /// </summary>
        private void ImportCourseData () {
            CourseData courseData = MiniReader.Application.Center.OcadFileManager.GetCourseData ();
            string localLatestIndexRevisionId = MiniReader.Application.Center.OcadFileManager.GetLocalLatestIndexRevisionId ();
            string localLatestCoursesRevisionId = MiniReader.Application.Center.OcadFileManager.GetLocalLatestCoursesRevisionId ();
            bool isMapAvailableForImport = MiniReader.Application.Center.OcadFileManager.IsMapAvailableForImport ();

            try {

                MiniReader.Application.Event.EventManager.Classes.ImportCourseData (
                    courseData,
                    localLatestIndexRevisionId,
                    localLatestCoursesRevisionId,
                    isMapAvailableForImport
                );

                // Check if new imported course files are actually available
                if (MiniReader.Application.Center.OcadFileManager.LatestFilesNeedToBeImported ()) {
                    MiniReader.Application.Center.OcadFileManager.TryToImportLocalFiles();
                }

                // Message and refresh UI
                this.ShowToast (this.GetString (Resource.String.text_courseDataImported));
                // If the imported revision id has changed, RefreshUI loads the new map and resets
                // the overlay to all controls.
                this.RunOnUiThread (() => {

                    // Close snackbar
                    _importCourseDataSnackbar?.Dismiss();

                    // Refresh map
                    this.RefreshUI ();
                });

            } catch (Exception e) {
                MiniReader.Application.Logger.Warn (TAG, "ImportCourseData", e);
                this.ShowToast (this.GetString (Resource.String.text_errorImportData));
            }
        }


    }
}
