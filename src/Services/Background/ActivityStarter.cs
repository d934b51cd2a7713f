/*
 * Activity that can start, bind, unbind and stop the background service, and once bound waits for
 * the device connection before switching the device to readout mode. BindToBackgroundService hands
 * ActionAfterBound to the helper. The helper runs it at once if already bound, or after the
 * binding completes. ActionAfterBound checks the helper, the binding and the service reference,
 * then WaitForFinishedSiSetup holds the mode change back until the setup state reports Connected.
 * The lifecycle overrides only call their base implementations.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using App = MiniReader.Application;
using MiniReader.Activities;

namespace MiniReader.Services.Background
{
	[Activity(Label = "ActivityStarter")]
	public class ActivityStarter : Activity
	{
		// Background and BackgroundService Stuff:
		BackgroundServiceHelper _backgroundServiceHelper;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		protected override void OnStart()
		{
			base.OnStart();
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		//--------------------------------
		// Service things:
		//--------------------------------

		void StartS()
		{
			Intent intent = new Intent(this, typeof(BackgroundService));
			StartService(intent);
		}

		void BindS()
		{
			Intent intent = new Intent(this, typeof(BackgroundService));
			_backgroundServiceHelper = new BackgroundServiceHelper(this);
			bool result = BindService(intent, _backgroundServiceHelper, Bind.AutoCreate);
		}

		void UnbindS()
		{
			UnbindService(_backgroundServiceHelper);
		}

		void StopS()
		{
			Intent intent = new Intent(this, typeof(BackgroundService));
			StopService(intent);
		}

		void BindToBackgroundService()
		{
			if (_backgroundServiceHelper == null)
			{
				_backgroundServiceHelper = new BackgroundServiceHelper(this);
			}

			// The lambda is queued in the helper: it runs during this call if already bound,
			// otherwise from OnServiceConnected once the bind started here completes.
			_backgroundServiceHelper.ExecuteOrBindAndExecuteIfNessesary(() => ActionAfterBound(), this);
		}

		void ActionAfterBound()
		{
			// Without a usable helper, binding and service reference the mode change is skipped
			// without any message.
			if (_backgroundServiceHelper == null)
			{
				return;
			}
			if (_backgroundServiceHelper.IsBound == false)
			{
				return;
			}
			if (_backgroundServiceHelper.BackgroundService == null)
			{
				return;
			}

			WaitForFinishedSiSetup(() => ChangeCommunicationOperatingModeToReadout());
		}

		public void WaitForFinishedSiSetup(Action action)
		{
			// Wait until the device is connected.
			if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState() == CommunicationExtension.DeviceSetupState.Connecting ||
				_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState() == CommunicationExtension.DeviceSetupState.Disconnected)
			{
				// Subscribes to the connection event so the check is repeated once communication
				// is established; each repeat calls this method again with the same action.
				_backgroundServiceHelper.BackgroundService.CommunicationExtension.OneValidCommunicationEstablished -= HandleOneValidCommunicationEstablished;
				_backgroundServiceHelper.BackgroundService.CommunicationExtension.OneValidCommunicationEstablished += HandleOneValidCommunicationEstablished;
			}
			// Only the Connected state runs the action; a state other than Connecting,
			// Disconnected or Connected neither runs it nor subscribes.
			if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.GetSetupState() == CommunicationExtension.DeviceSetupState.Connected)
			{
				action();
				return;
			}

			// The local handler captures action, so each subscription re-enters the check with the
			// action it was created for.
			void HandleOneValidCommunicationEstablished(object s, EventArgs e)
			{
				WaitForFinishedSiSetup(action);
			}
		}

		/// <summary>
		/// Attaches card in and card out handlers and then requests readout mode; each further call
		/// adds another pair of handlers.
		/// </summary>
		void ChangeCommunicationOperatingModeToReadout()
		{
			// Handle Card Events
			_backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardIn += (s, e) =>
			{
			};
			_backgroundServiceHelper.BackgroundService.CommunicationExtension.SiCardOut += (s, e) =>
			{
			};
			// Change the Device to Readout mode
			_backgroundServiceHelper.BackgroundService.CommunicationExtension.SetModeReadout();
		}

		public void BoundServiceAndSetMode(Action<int> method)
		{
		}
	}

}
