/*
 * A test screen that, while bound to the background service, puts its CommunicationExtension into
 * readout mode and shows a toast for each card event. SetupLifecycleActions registers
 * AfterBoundToBackgroundService and BevoreUnboundToService to run around service binding with
 * SubscribeType.OnStartOnStop. After binding, the readout switch is queued until a valid
 * configuration exists. Before unbinding, the handlers are detached and the mode goes back to
 * None.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using SPORTident;
using SPORTident.Communication;
using MiniReader.Application;
using MiniReader.Services.Background;
using System;

namespace MiniReader.Activities
{
    [ActivityAttribute(LaunchMode = global::Android.Content.PM.LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Locked, Label = "SPORTident TEST")]
    public class ATestingCommunication : ActivityBaseClassWithService
    {
        /// <summary>
        /// "new" hides the TAG constant inherited from the base class, so log entries carry this
        /// class's name.
        /// </summary>
        public new const string TAG = nameof(ATestingCommunication);
        protected override void OnCreate(Bundle savedInstanceState)
        {
            Logger.Debug(TAG, "OnCreate", "Begin");
            // The bind and unbind callbacks are registered before base.OnCreate runs.
            SetupLifecycleActions(SubscribeType.OnStartOnStop,
                                AfterBoundToBackgroundService,
                                BevoreUnboundToService,
                                false);
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.a_testing_communication);
        }

        void AfterBoundToBackgroundService()
        {
            // The acceptable mode is set to None first, and readout is switched on only inside the
            // queued action once a valid configuration is established.
            SetAcceptableMode(CommunicationExtension.CommunicationMode.None);
            AfterBoundWaitForValidConfigurationEstablishedAndExecuteInQueue(() =>
            {
                ChangeCommunicationOperatingModeToReadout();
            });
        }

        void BevoreUnboundToService()
        {
            ChangeCommunicationOperatingModeToNone();
        }



        #region Communication methods

        void ChangeCommunicationOperatingModeToReadout()
        {
            // Both mode changes silently do nothing when the service is not bound or the extension
            // has no valid configuration.
            if (!CheckIfBound())
            {
                return;
            }

            if (!_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
            {
                return;
            }

            // Removing a handler before adding it keeps repeated calls from attaching it twice.
            // Removing a handler that is not attached is a no-op for C# events.
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= ExtensionCommunication_SiCardIn;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn += ExtensionCommunication_SiCardIn;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= ExtensionCommunication_SiCardReadComplete;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard += ExtensionCommunication_SiCardReadComplete;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeReadout();
        }

        void ChangeCommunicationOperatingModeToNone()
        {
            if (!CheckIfBound())
            {
                return;
            }

            if (!_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration())
            {
                return;
            }

            // The handlers are detached before SetModeNone, so no toast follows the switch back.
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn -= ExtensionCommunication_SiCardIn;
            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardReadCompleteGetCard -= ExtensionCommunication_SiCardReadComplete;

            _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeNone();
        }

        /// <summary>
        /// Card events can arrive off the UI thread, so each toast is posted through RunOnUiThread.
        /// </summary>
        void ExtensionCommunication_SiCardReadComplete(object sender, SportidentCard e)
        {
            RunOnUiThread(() => { Toast.MakeText(this, Resource.String.ace_communication_cardreadout, ToastLength.Short).Show(); });
        }

        void ExtensionCommunication_SiCardIn(object sender, SiCardEventArgs e)
        {
            RunOnUiThread(() => { Toast.MakeText(this, Resource.String.ace_communication_siremove, ToastLength.Short).Show(); });
        }
        #endregion
    }
}
