/*
 * Keeps this activity bound to a background service, either from OnStart to OnStop or from
 * OnCreate to OnDestroy, and lets callers defer work until the service's communication extension
 * is ready. SetupLifecycleActions stores the mode and the after-bind and before-unbind callbacks,
 * and the lifecycle overrides read them, so a subclass must call it before the matching base
 * lifecycle method runs. Two queues hold deferred actions. One is drained once a valid
 * configuration exists, for any mode or for the mode set by SetAcceptableMode. The other is
 * drained once the device reports Connected. Queuing only works while bound; otherwise the action
 * is dropped.
 */
using Android.Content;
using Android.Support.V4.App;
using MiniReader.Entities;
using MiniReader.Services.Background;
using Plugin.Permissions;
using System;
using System.Collections;
using System.Collections.Generic;
using static MiniReader.Services.Background.CommunicationExtension;

namespace MiniReader.Activities
{
    public abstract class ActivityBaseClassWithService : ActivityBaseClass
    {
        /// <summary>
        /// With None, neither OnCreate nor OnStart binds automatically, and neither OnStop nor
        /// OnDestroy runs the before-unbind callback.
        /// </summary>
        public enum SubscribeType { None, OnStartOnStop, OnCreateOnDestroy }

        const string TAG = "ActivityBaseClassWithService";

        public BackgroundServiceHelper _backgroundServiceHelper;

        /// <summary>
        /// Only suppresses automatic binding; unbinding in OnStop or OnDestroy still follows
        /// _autoSubscribeUnsubscribe whenever a binding exists.
        /// </summary>
        protected bool _doNotSubscribe = false;
        protected SubscribeType _autoSubscribeUnsubscribe = SubscribeType.OnStartOnStop;
        private Action _afterBoundAction;
        private Queue<Action> _afterValidConfigurationEstablishedActions;
        private Queue<Action> _afterConnectedActions;
        private Action _beforeUnboundAction;
        /// <summary>
        /// None lets a valid configuration for any mode satisfy the wait; any other value requires
        /// a valid configuration for exactly that mode.
        /// </summary>
        private CommunicationExtension.CommunicationMode _acceptedMode = CommunicationExtension.CommunicationMode.None;

        /// <summary>
        /// Must run before base.OnCreate for OnCreateOnDestroy, or before OnStart for
        /// OnStartOnStop, because those overrides read the fields set here. Null callbacks become
        /// DoNothing, so later invocations need no null check.
        /// </summary>
        protected void SetupLifecycleActions(SubscribeType autoBindUnbind, Action afterBindAction = null, Action beforeUnbindAction = null, bool doNotBind = false)
        {
            _autoSubscribeUnsubscribe = autoBindUnbind;
            _doNotSubscribe = doNotBind;
            if (afterBindAction == null)
            {
                afterBindAction = DoNothing;
            }
            _afterBoundAction = afterBindAction;
            if (beforeUnbindAction == null)
            {
                beforeUnbindAction = DoNothing;
            }
            _beforeUnboundAction = beforeUnbindAction;
        }
        private void DoNothing()
        {

        }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            if (!_doNotSubscribe && _autoSubscribeUnsubscribe == SubscribeType.OnCreateOnDestroy)
            {
                // Defaulted here too because SetupLifecycleActions may never have been called,
                // which would leave the field null.
                if (_afterBoundAction == null)
                {
                    _afterBoundAction = DoNothing;
                }
                BindToBackgroundServiceIfUnboundAndExcecute(_afterBoundAction);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            // bind to service here or in other lifecycle functions where the Service should be always bound 
            if (!_doNotSubscribe && _autoSubscribeUnsubscribe == SubscribeType.OnStartOnStop)
            {
                if (_afterBoundAction == null)
                {
                    _afterBoundAction = DoNothing;
                }
                BindToBackgroundServiceIfUnboundAndExcecute(_afterBoundAction);
            }
        }

        protected override void OnStop()
        {
            // unbind from service here or in other lifecycle functions where the Service should be always bound 
            if (_autoSubscribeUnsubscribe == SubscribeType.OnStartOnStop && CheckIfBound())
            {
                // The callback runs while the service is still bound, before UnbindService
                // releases it.
                _beforeUnboundAction?.Invoke();
                _backgroundServiceHelper.UnbindService();
            }
            base.OnStop();
        }
        protected override void OnDestroy()
        {
            if (_autoSubscribeUnsubscribe == SubscribeType.OnCreateOnDestroy && CheckIfBound())
            {
                _beforeUnboundAction?.Invoke();
                _backgroundServiceHelper.UnbindService();
            }

            // Unbinds once more, whatever the mode. Any exception is swallowed, including the
            // NullReferenceException raised when no helper was ever created.
            try
            {
                _backgroundServiceHelper.UnbindService();
            }
            catch
            {

            }
            
            base.OnDestroy();
        }

        /// <summary>
        /// Creates the helper on first use and reuses it afterwards. The action is wrapped in a
        /// lambda and passed, together with this activity, to ExecuteOrBindAndExecuteIfNessesary.
        /// </summary>
        public void BindToBackgroundServiceIfUnboundAndExcecute(Action action)
        {
            if (_backgroundServiceHelper == null)
            {
                _backgroundServiceHelper = new BackgroundServiceHelper(this);
            }
            _backgroundServiceHelper.ExecuteOrBindAndExecuteIfNessesary(() =>
            {
                action();
            }, this, null);
        }

        /// <summary>
        /// True only when the helper exists, reports IsBound, and exposes a non-null
        /// BackgroundService with a non-null CommunicationExtension. The queue methods rely on this
        /// to dereference that chain without further checks.
        /// </summary>
        public bool CheckIfBound()
        {
            if (_backgroundServiceHelper == null)
            {
                return false;
            }

            if (!_backgroundServiceHelper.IsBound)
            {
                return false;
            }

            if (_backgroundServiceHelper.BackgroundService == null)
            {
                return false;
            }

            if (_backgroundServiceHelper.BackgroundService.CommunicationExtension == null)
            { 
                return false; 
            }

            return true;
        }

        /// <summary>
        /// Drains the whole queue in FIFO order, so actions left waiting by earlier calls run
        /// together with the newest one. If the binding is gone, the queue is kept and a warning is
        /// logged.
        /// </summary>
        private void ExecuteAfterValidConfigurationEstablished()
        {
            if (!CheckIfBound())
            {
                MiniReader.Application.Logger.Warn(TAG, "ExecuteAfterValidConfigurationEstablished", "CheckIfBound not successful");
                return;
            }
            if (_afterValidConfigurationEstablishedActions == null)
            {
                return;
            }
            while (_afterValidConfigurationEstablishedActions.Count > 0)
            {
                Action nextAction = _afterValidConfigurationEstablishedActions.Dequeue();
                nextAction();
            }
        }

        /// <summary>
        /// Dereferences the service chain without checks, so it must only run while bound.
        /// </summary>
        private bool ValidConfigurationEstablishedCondition()
        {
            if (_acceptedMode == CommunicationMode.None)
            {
                return _backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasOneValidConfiguration();
            }
            else
            {
                return _backgroundServiceHelper.BackgroundService.CommunicationExtension.GetHasValidConfigurationForMode(_acceptedMode);
            }
        }

        /// <summary>
        /// When not bound, the action is discarded rather than queued. Otherwise it is enqueued
        /// first. The queue is then either drained at once or left for a DeviceConnected handler to
        /// drain once the condition holds.
        /// </summary>
        public void AfterBoundWaitForValidConfigurationEstablishedAndExecuteInQueue(Action action)
        {
            if (!CheckIfBound())
            {
                return;
            }

            if (_afterValidConfigurationEstablishedActions == null)
            {
                _afterValidConfigurationEstablishedActions = new Queue<Action>();
            }

            _afterValidConfigurationEstablishedActions.Enqueue(action);

            if (ValidConfigurationEstablishedCondition())
            {
                ExecuteAfterValidConfigurationEstablished();
            }
            else
            {
                // Removing before adding keeps a single subscription of this handler, so repeated
                // calls while waiting don't drain the queue several times per event.
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.DeviceConnected -= CommunicationExtension_DeviceConnected;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.DeviceConnected += CommunicationExtension_DeviceConnected;
            }
        }

        /// <summary>
        /// Stays subscribed through connections that still lack a valid configuration, and detaches
        /// itself only after draining the queue once the condition holds.
        /// </summary>
        private void CommunicationExtension_DeviceConnected(object sender, EventArgs e)
        {
            if (ValidConfigurationEstablishedCondition())
            {
                ExecuteAfterValidConfigurationEstablished();
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.DeviceConnected -= CommunicationExtension_DeviceConnected;
            }
        }

        public void SetAcceptableMode(CommunicationExtension.CommunicationMode acceptedMode)
        {
            _acceptedMode = acceptedMode;
        }

        /// <summary>
        /// Replaces the queue instead of clearing it. A DeviceConnected handler that is still
        /// attached will later find it empty and run nothing.
        /// </summary>
        public void ClearValidConfigurationEstablishedQueue()
        {
            _afterValidConfigurationEstablishedActions = new Queue<Action>();
        }

        /// <summary>
        /// Short-circuits to false when not bound, so the responsiveness query is made only against
        /// an existing extension.
        /// </summary>
        public bool CheckIfDeviceIsAwakeNowIfConnected()
        {
            return CheckIfBound() && _backgroundServiceHelper.BackgroundService.CommunicationExtension.GetIsDeviceStillResponding();
        }

        /// <summary>
        /// Drains the connected queue the same way as the configuration queue, but keeps the queue
        /// without logging when unbound.
        /// </summary>
        private void ExecuteAfterConnected()
        {
            if (!CheckIfBound())
            {
                return;
            }

            if (_afterConnectedActions == null)
            {
                return;
            }
            while (_afterConnectedActions.Count > 0)
            {
                Action nextAction = _afterConnectedActions.Dequeue();
                nextAction();
            }
        }

        /// <summary>
        /// Reacts only to the Connected setup state; other transitions leave the queue untouched.
        /// </summary>
        private void CommunicationExtension_SetupStateChanged(object sender, SetupStateChangedEventArgs e)
        {
            if (e.SetupState == DeviceSetupState.Connected)
            {
                ExecuteAfterConnected();
            }
        }

        /// <summary>
        /// Works like the configuration wait but keys on IsConnected. The SetupStateChanged handler
        /// is never detached here, so every later Connected transition drains whatever has been
        /// queued since.
        /// </summary>
        public void AfterBoundWaitForConnectedAndExecuteInQueue(Action action)
        {
            if (!CheckIfBound())
            {
                return;
            }

            if (_afterConnectedActions == null)
            {
                _afterConnectedActions = new Queue<Action>();
            }

            _afterConnectedActions.Enqueue(action);

            if (_backgroundServiceHelper.BackgroundService.CommunicationExtension.IsConnected)
            {
                ExecuteAfterConnected();
            }
            else
            {
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged -= CommunicationExtension_SetupStateChanged;
                _backgroundServiceHelper.BackgroundService.CommunicationExtension.SetupStateChanged += CommunicationExtension_SetupStateChanged;
            }
        }
        /// <summary>
        /// Queued actions are dropped; any attached SetupStateChanged handler stays attached.
        /// </summary>
        public void ClearConnectedQueue()
        {
            _afterConnectedActions = new Queue<Action>();
        }
    }
}
