/*
 * Drives automatic product updates through a Stateless state machine that runs on one dedicated
 * thread. Every state change is requested by pushing a trigger onto a locked queue, and FsmMain
 * drains that queue and fires each trigger in order. Registrations added by plugins feed a
 * per-registration status table, which is rebuilt on each pass through CheckForExistingQ and then
 * carries manifest, download and validation results through the later states. Timers, download and
 * bootstrapper callbacks, install-status events, the enable flag and RaiseTrigger move the machine
 * only by queueing triggers, so every transition runs on the FSM thread. StartAutoUpdater must be
 * called before anything happens, and status and error notifications reach subscribers on
 * thread-pool tasks.
 */
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Downloader.Interfaces;
using Torritix.Client.Framework.Security;
using Stateless;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Torritix.Client.Framework.AutoUpdate
{
    [ExcludeFromCodeCoverage]
    internal class AutoUpdater : IDisposable
    {
        /// <summary>
        /// The machine begins in Start, and Start permits only Initialize. A trigger queued before
        /// StartAutoUpdater is held in the queue and fired first, then dropped in Start. For
        /// example, clearing IsAutoUpdateEnabled early queues DisableAutoUpdate, which is lost, but
        /// InitializeEntry reads the flag again and routes to Disabled anyway.
        /// </summary>
        private readonly StateMachine<StateMachineDefinitions.AutoUpdateState, StateMachineDefinitions.Triggers> _StateMachine
            = new StateMachine<StateMachineDefinitions.AutoUpdateState, StateMachineDefinitions.Triggers>(StateMachineDefinitions.AutoUpdateState.Start);

        /// <summary>
        /// Raised synchronously on the FSM thread by OnTransitionedAction with the destination
        /// state, so a slow handler holds up every later trigger.
        /// </summary>
        internal event EventHandler<StateMachineDefinitions.AutoUpdateState> StateChangedEvent;


        /// <summary>
        /// Milliseconds, passed straight to the restart timer's Interval: 300000 ms is a
        /// five-minute wait between download retries. It has no setter, so it cannot be tuned at
        /// run time.
        /// </summary>
        public int DownloadFailedRetry { get; } = 300000;
        /// <summary>
        /// Same unit and value as DownloadFailedRetry: a five-minute wait between retries after the
        /// network is found unavailable.
        /// </summary>
        internal int CommFailureRetry { get; } = 300000;
        /// <summary>
        /// The setter takes seconds and multiplies by 1000, so 3600 sets a 3,600,000 ms (one-hour)
        /// interval. The getter returns the timer's interval in milliseconds. System.Timers.Timer
        /// starts with a 100 ms interval, so this needs setting before WaitForPoll starts the
        /// timer.
        /// </summary>
        internal int PollingInterval { get => (int) _PollingTimer.Interval; set => _PollingTimer.Interval = (value * 1000); }
        /// <summary>
        /// Seconds. WaitForRegistration builds TimeSpan(0, 0, 0, 300), which is five minutes, and
        /// sleeps that long before queueing Registration.
        /// </summary>
        internal int InitialCheckForUpdateDelay { get; set; } = 300;
        internal ISettingsHelper DefaultAppSettingsHelper { get; set; }
        internal string ProductName { get; set; }

        internal StateMachineDefinitions.AutoUpdateState State { get => _StateMachine.State; }

        /// <summary>
        /// Defaults to true from its backing field. Changing it only queues a trigger, so the
        /// machine changes state once the FSM thread processes that trigger.
        /// </summary>
        internal bool IsAutoUpdateEnabled
        {
            get => _isAutoUpdateEnabled;
            set
            {
                // Assigning the current value returns here, so repeated sets do not queue
                // duplicate Enable or Disable triggers.
                if (value == _isAutoUpdateEnabled)
                {
                    return;
                }
                _isAutoUpdateEnabled = value;

                Log.Info($"Auto Update IsAutoUpdateEnabled set to {_isAutoUpdateEnabled}");

                // EnableAutoUpdate is permitted only from Disabled, which it leaves for
                // WaitForRegistration. DisableAutoUpdate is permitted only from Initialize,
                // WaitForRegistration, CheckForExistingQ, WaitForPoll, ValidateDownload and
                // SetUpBootstrapper. In other states the trigger is dropped, but several entry
                // actions and the polling timer read the flag again later.
                QueueTrigger(_isAutoUpdateEnabled ? StateMachineDefinitions.Triggers.EnableAutoUpdate : StateMachineDefinitions.Triggers.DisableAutoUpdate);
            }
        }

        /// <summary>
        /// Both events are raised from Task.Run by NotifyPluginOfStatus and NotifyPluginOfError,
        /// never on the FSM thread.
        /// </summary>
        public event EventHandler<IAutoUpdateStatusArgs> AutoUpdateStatusEvent;
        public event EventHandler<IAutoUpdateErrorArgs> AutoUpdateErrorEvent;

        /// <summary>
        /// A one-way latch. Once true, WaitForPoll, AnalyzeManifests and ValidateDownload stop
        /// advancing on their own and wait for RaiseTrigger.
        /// </summary>
        public bool EnableTriggeredStates
        {
            get => _triggeredStatesEnabled;
            set
            {
                // Only a change from true to false throws. Setting true again, or false while it
                // is already false, is accepted.
                if(_triggeredStatesEnabled && !value)
                {
                    throw new InvalidOperationException("Cannot disable Triggered States once enabled.");
                }
                _triggeredStatesEnabled = value;
            }
        }

        bool _isAutoUpdateEnabled = true;

        /// <summary>
        /// Guards _RegisteredPlugins against concurrent registration calls. It also guards the
        /// rebuild of the status table from that dictionary.
        /// </summary>
        private readonly object _RegistrationLock = new object();
        /// <summary>
        /// Created by StartAutoUpdater and set to null by StopAutoUpdater after its join, whether
        /// or not the join completed.
        /// </summary>
        private Thread _fsmThread = null;

        /// <summary>
        /// Counts consecutive CommFailure entries. It runs 1 to 3 with a restart each time, returns
        /// to 0 on the fourth entry, and also resets whenever the network is seen as available.
        /// </summary>
        private int _commErrorCount = 0;
        /// <summary>
        /// Counts consecutive DownloadFailed entries, with the same 0-to-3 rule.
        /// ValidateDownloadEntry also clears it after any completed download round.
        /// </summary>
        private int _downloadFailedCount = 0;

        /// <summary>
        /// Created signalled and set by every QueueTrigger. Several Sets before one WaitOne
        /// collapse into a single wake-up, which is why FsmMain drains the whole queue on each wake
        /// rather than firing one trigger.
        /// </summary>
        private readonly System.Threading.AutoResetEvent _FsmThreadTrigger;
        /// <summary>
        /// Set by AddRegistrationConfig and reset when WaitForRegistration is exited. It releases
        /// the background wait started by CheckForRegistrationEntry.
        /// </summary>
        private readonly ManualResetEventSlim _FsmRegisterForUpdateMRES;
        /// <summary>
        /// A FIFO of pending triggers, locked on itself in QueueTrigger and FsmMain. Triggers are
        /// fired in the order they were queued, whatever thread queued them.
        /// </summary>
        private readonly Queue<StateMachineDefinitions.Triggers> _FsmTriggerQ;
        /// <summary>
        /// Repeats (AutoReset true) and queues Poll or DisableAutoUpdate on each tick once
        /// WaitForPoll has started it.
        /// </summary>
        private readonly System.Timers.Timer _PollingTimer;
        /// <summary>
        /// One-shot (AutoReset false): each StartRestartTrigger call yields at most one Restart
        /// trigger.
        /// </summary>
        private readonly System.Timers.Timer _FsmRestartTriggerTimer;
        private readonly Dictionary<string, IRegistrationConfig> _RegisteredPlugins;

        /// <summary>
        /// Holds the current cycle's manifest, download and validation results, keyed by
        /// registration name. Entries are created only from the registrations present when
        /// CheckForExistingQ was last entered, so a registration added later joins at the next
        /// pass.
        /// </summary>
        private Dictionary<string, IRegistrationStatus> _registrationExecutionStatus = new Dictionary<string, IRegistrationStatus>();

        private IDownloadManager DownloadManager { get; }
        private IManifestDownload ManifestDownload { get; }
        private IManifestProcessor ManifestProcessor { get; }
        private IUpdateManager UpdateManager { get; }
        private bool _triggeredStatesEnabled;

        /// <summary>
        /// Checked by the FSM loop before each wait and after each fired trigger. Setting it ends
        /// FsmMain.
        /// </summary>
        private bool _pluginStopped = false;
        /// <summary>
        /// Cleared by WaitForPollEntry on its first non-triggered visit and never set back to true,
        /// so only the first poll skips the timer.
        /// </summary>
        private bool _firstPoll = true;
        /// <summary>
        /// A new source is made on each entry to WaitForRegistration and is cancelled and disposed
        /// on exit.
        /// </summary>
        private CancellationTokenSource _waitForRegistrationCancellationTokenSource;

        internal AutoUpdater(IDownloadManager downloadManager, IManifestDownload manifestDownload, IManifestProcessor manifestProcessor,
            IUpdateManager updateManager, ISettingsHelper appSettingsHelper)
        {
            // All five dependencies are required. The state handlers call them without null
            // checks.
            DownloadManager = downloadManager ?? throw new ArgumentNullException(nameof(downloadManager));
            ManifestDownload = manifestDownload ?? throw new ArgumentNullException(nameof(manifestDownload));
            ManifestProcessor = manifestProcessor ?? throw new ArgumentNullException(nameof(manifestProcessor));
            UpdateManager = updateManager ?? throw new ArgumentNullException(nameof(updateManager));
            DefaultAppSettingsHelper = appSettingsHelper ?? throw new ArgumentException(nameof(appSettingsHelper));

            _RegisteredPlugins = new Dictionary<string, IRegistrationConfig>();
            _PollingTimer = new System.Timers.Timer();
            _FsmRestartTriggerTimer = new System.Timers.Timer();
            _FsmTriggerQ = new Queue<StateMachineDefinitions.Triggers>();
            // Created signalled, so the FSM thread's first WaitOne returns at once. If Initialize
            // is not queued yet, that pass finds an empty queue, fires nothing and waits for the
            // Set from QueueTrigger.
            _FsmThreadTrigger = new AutoResetEvent(true);
            _FsmRegisterForUpdateMRES = new ManualResetEventSlim(false);

            // Configured before the timer handlers are attached, so no tick can queue a trigger
            // into an unconfigured machine.
            ConfigureStateMachine();

            _FsmRestartTriggerTimer.AutoReset = false;
            _FsmRestartTriggerTimer.Elapsed += OnRestartTriggerEvent;
            _PollingTimer.AutoReset = true;
            _PollingTimer.Elapsed += OnPollingTimerElapsed;
        }

        /// <summary>
        /// Names are matched with the dictionary's default string comparison, which is
        /// case-sensitive. A second config with the same name throws and leaves the first in place.
        /// </summary>
        internal void AddRegistrationConfig(IRegistrationConfig config)
        {
            lock (_RegistrationLock)
            {
                if (_RegisteredPlugins.ContainsKey(config.RegistrationName))
                {
                    throw new DuplicateRegistrationException($"Registration failed. A registration with name {config.RegistrationName} already exists.");
                }
                _RegisteredPlugins.Add(config.RegistrationName, config);
                // Releases a WaitForRegistration wait in progress. If none is in progress, the
                // event stays set until WaitForRegistration is next exited and resets it.
                _FsmRegisterForUpdateMRES.Set();
            }
        }

        internal void RemoveRegistrationConfig(string registrationName)
        {
            lock(_RegistrationLock)
            {
                // Removing a name that is not registered does nothing. The status table keeps the
                // entry until CheckForExistingQ next rebuilds it.
                _RegisteredPlugins.Remove(registrationName);
            }                 
        }

        internal void NotifyPluginOfStatus(Interfaces.AutoUpdateStatus autoUpdateStatus)
        {
            // Handlers run on a thread-pool task so they cannot block the FSM thread. Two
            // notifications sent back to back may therefore reach handlers in either order.
            IAutoUpdateStatusArgs eventArgs = new AutoUpdateStatus(autoUpdateStatus);
            _ = Task.Run(() =>
            {
                Log.Debug($"Received {autoUpdateStatus}. Notifying the product...");
                AutoUpdateStatusEvent?.Invoke(this, eventArgs);
            });
        }

        internal void NotifyPluginOfError(AutoUpdateError autoUpdateError)
        {
            // Raised on a thread-pool task like status notifications, so an error and a status
            // sent together are not ordered relative to each other.
            IAutoUpdateErrorArgs eventArgs = new AutoUpdateErrorArgs(autoUpdateError);
            _ = Task.Run(() =>
            {
                Log.Debug($"Received {autoUpdateError}. Notifying product...");
                AutoUpdateErrorEvent?.Invoke(this, eventArgs);
            });
        }

        internal void RaiseTrigger(StateTrigger trigger)
        {
            Log.Trace($"AutoUpdater - RaiseTrigger - Received {trigger} from AutoUpdaterPlugin");

            // Without the triggered-states latch, every external trigger is logged and ignored.
            if (EnableTriggeredStates)
            {
                switch (trigger)
                {
                    // Poll is permitted in WaitForPoll, where it leads to GetManifests. It is also
                    // permitted in CommFailure and DownloadFailed, where it ends the retries and
                    // returns to WaitForPoll.
                    case StateTrigger.Poll:
                        QueueTrigger(StateMachineDefinitions.Triggers.Poll);
                        break;

                    // RequestDownload is permitted only in AnalyzeManifests. Cancel is permitted
                    // in AnalyzeManifests and ValidateDownload, and in both it returns to
                    // WaitForPoll.
                    case StateTrigger.Download:
                        QueueTrigger(StateMachineDefinitions.Triggers.RequestDownload);
                        break;

                    // PrepareForInstall is permitted only in ValidateDownload, where it starts the
                    // bootstrapper setup.
                    case StateTrigger.Install:
                        QueueTrigger(StateMachineDefinitions.Triggers.PrepareForInstall);
                        break;

                    case StateTrigger.Cancel:
                        QueueTrigger(StateMachineDefinitions.Triggers.Cancel);
                        break;

                    default:
                        Log.Error($"Received an unknown state trigger - {trigger}");
                        break;
                }
            }
            else
            {
                Log.Trace($"AutoUpdater - RaiseTrigger - EnableTriggeredStates is set to false. Ignoring state trigger...");
            }
        }

        internal void StartAutoUpdater()
        {
            // The flag is cleared before the thread starts, so a loop started after
            // StopAutoUpdater is not ended at once.
            _pluginStopped = false;
            try
            {
                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until its loop ends.
                _fsmThread = new Thread(FsmMain);
                _fsmThread.Start();
                // Queued after the thread starts. The thread's first wake may see an empty queue,
                // and this trigger's Set wakes it again.
                QueueTrigger(StateMachineDefinitions.Triggers.Initialize);
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while attempting to initialize FSM thread for Auto Update");
                Log.Debug(ex.ToString());
            }
        }

        internal void StopAutoUpdater()
        {
            // The flag is set before the wake-up, so the loop sees it as soon as WaitOne returns
            // or the current trigger finishes.
            _pluginStopped = true;
            try
            {
                if (_fsmThread.IsAlive)
                {
                    // Wakes a thread blocked in WaitOne so it can re-check the flag and leave.
                    // Triggers still queued are not fired.
                    _FsmThreadTrigger.Set();
                    // Waits at most one second. A trigger being fired finishes first, so a longer
                    // entry action makes the join time out.
                    _fsmThread.Join(1000);
                    _fsmThread = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown while stopping FSM thread for AutoUpdate");
                Log.Debug(ex.ToString());
            }
        }

        [ExcludeFromCodeCoverage]
        public void Dispose()
        {
            Dispose(true);
            // No finalizer exists, so this only marks the object as fully disposed.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _PollingTimer.Dispose();
                _FsmRestartTriggerTimer.Dispose();
                _FsmThreadTrigger.Dispose();
            }
        }

        /// <summary>
        /// Each wake drains the queue. For example, Initialize is dequeued with count 0 and fired,
        /// and InitializeEntry queues CheckForRegistration and sets the event. The inner loop ends
        /// because count was 0, and WaitOne returns at once for the new trigger.
        /// </summary>
        private void FsmMain()
        {
            while (!_pluginStopped)
            {
                // Reset on every pass, so an empty queue leaves None and nothing is fired.
                StateMachineDefinitions.Triggers trigger = StateMachineDefinitions.Triggers.None;
                int count = 0;

                _FsmThreadTrigger.WaitOne();
                do
                {
                    lock (_FsmTriggerQ)
                    {
                        if (_FsmTriggerQ.Count > 0)
                        {
                            trigger = _FsmTriggerQ.Dequeue();
                            // The number of triggers still waiting after this dequeue decides
                            // whether the inner loop continues. A trigger queued later is still
                            // seen because its Set wakes the outer wait.
                            count = _FsmTriggerQ.Count;
                        }
                    }
                    try
                    {
                        if (trigger != StateMachineDefinitions.Triggers.None)
                        {
                            // Fire runs the exit action, OnTransitionedAction and the entry action
                            // synchronously on this thread. Entry actions queue follow-up triggers
                            // rather than firing them, so each transition completes before the
                            // next starts.
                            _StateMachine.Fire(trigger);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception while handling FSM trigger \"{trigger}\"");
                        // An exception from an action is logged and the loop carries on with the
                        // next queued trigger.
                        Log.Debug(ex.ToString());
                    }
                } while (count > 0 && !_pluginStopped);
            }
        }

        #region State Machine Methods

        private void ConfigureStateMachine()
        {
            // Runs after every transition. Together with the OnUnhandledTrigger handler at the
            // end, which replaces the library's default exception, a trigger that the current
            // state does not permit is dropped without any log entry.
            _StateMachine.OnTransitioned(OnTransitionedAction);

            // Initialize is entered only from Start, so InitializeEntry and its event
            // subscriptions run at most once per instance.
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.Start)
                .Permit(StateMachineDefinitions.Triggers.Initialize, StateMachineDefinitions.AutoUpdateState.Initialize);

            // STATE: Initialize
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.Initialize)
                .OnEntry(InitializeEntry)
                .OnExit(InitializeExit)
                .Permit(StateMachineDefinitions.Triggers.CheckForRegistration, StateMachineDefinitions.AutoUpdateState.WaitForRegistration)
                .Permit(StateMachineDefinitions.Triggers.DisableAutoUpdate, StateMachineDefinitions.AutoUpdateState.Disabled);

            // STATE: Wait For Registration
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.WaitForRegistration)
                .OnEntry(CheckForRegistrationEntry)
                .OnExit(CheckForRegistrationExit)
                // A registration has been received.
                .Permit(StateMachineDefinitions.Triggers.Registration, StateMachineDefinitions.AutoUpdateState.CheckForExistingQ)
                .Permit(StateMachineDefinitions.Triggers.DisableAutoUpdate, StateMachineDefinitions.AutoUpdateState.Disabled);

            // STATE: CheckForExistingQ
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.CheckForExistingQ)
                .OnEntry(CheckForExistingQEntry)
                .OnExit(CheckForExistingQExit)
                // No Queue in registry -> Go to WaitForPoll State.
                .Permit(StateMachineDefinitions.Triggers.NoExistingQ, StateMachineDefinitions.AutoUpdateState.WaitForPoll)
                // Queue is present in registry -> move to next state.
                .Permit(StateMachineDefinitions.Triggers.ExistingQ, StateMachineDefinitions.AutoUpdateState.SetUpBootstrapper)
                // Check to see if previous job is still running or is already executed successfully.
                .Permit(StateMachineDefinitions.Triggers.CheckPreviousJob, StateMachineDefinitions.AutoUpdateState.Installing)
                .Permit(StateMachineDefinitions.Triggers.InstallFailed, StateMachineDefinitions.AutoUpdateState.WaitForPoll)
                .Permit(StateMachineDefinitions.Triggers.DisableAutoUpdate, StateMachineDefinitions.AutoUpdateState.Disabled);

            //STATE: WaitForPoll
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.WaitForPoll)
                .OnEntry(WaitForPollEntry)
                .OnExit(WaitForPollExit)
                .Permit(StateMachineDefinitions.Triggers.Poll, StateMachineDefinitions.AutoUpdateState.GetManifests)
                .Permit(StateMachineDefinitions.Triggers.DisableAutoUpdate, StateMachineDefinitions.AutoUpdateState.Disabled);

            // STATE: GetManifests
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.GetManifests)
                .OnEntry(GetManifestsEntry)
                .OnExit(GetManifestsExit)
                // Cannot reach the CDN
                .Permit(StateMachineDefinitions.Triggers.CommError, StateMachineDefinitions.AutoUpdateState.CommFailure)
                // Cdn can be reached and a registration exists
                .Permit(StateMachineDefinitions.Triggers.AnalyzeManifest, StateMachineDefinitions.AutoUpdateState.AnalyzeManifests)
                // Cdn can be reached but no registration exists
                .Permit(StateMachineDefinitions.Triggers.NoManifest, StateMachineDefinitions.AutoUpdateState.WaitForPoll);

            // STATE: CommFailure
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.CommFailure)
                .OnEntry(CommFailureEntry)
                .OnExit(CommFailureExit)
                // Retry comm, Poll x3
                .Permit(StateMachineDefinitions.Triggers.Restart, StateMachineDefinitions.AutoUpdateState.GetManifests)
                // Retry count reached, move to wait for next poll cycle
                .Permit(StateMachineDefinitions.Triggers.Poll, StateMachineDefinitions.AutoUpdateState.WaitForPoll);

            //STATE: AnalyzeManifests
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.AnalyzeManifests)
                .OnEntry(AnalyzeManifestsEntry)
                .OnExit(AnalyzeManifestsExit)
                // Do we have a new version?
                .Permit(StateMachineDefinitions.Triggers.RequestDownload, StateMachineDefinitions.AutoUpdateState.Downloading)
                // No, wait till next poll
                .Permit(StateMachineDefinitions.Triggers.NoInstallables, StateMachineDefinitions.AutoUpdateState.WaitForPoll)
                .Permit(StateMachineDefinitions.Triggers.Cancel, StateMachineDefinitions.AutoUpdateState.WaitForPoll);

            // STATE: Downloading
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.Downloading)
                .OnEntry(DownloadingEntry)
                .OnExit(DownloadingExit)
                // Problem during downloading a registration file, either it can not be reached or
                // file was corrupt. Signal the Auto Updater of failure. The failure must lead to a wait for next polling
                // cycle
                .Permit(StateMachineDefinitions.Triggers.DownloadError, StateMachineDefinitions.AutoUpdateState.DownloadFailed)
                .Permit(StateMachineDefinitions.Triggers.DownloadComplete, StateMachineDefinitions.AutoUpdateState.ValidateDownload)
                // Cannot reach the CDN
                .Permit(StateMachineDefinitions.Triggers.CommError, StateMachineDefinitions.AutoUpdateState.CommFailure);

            // STATE: DownloadFailed
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.DownloadFailed)
                .OnEntry(DownloadFailedEntry)
                .OnExit(DownloadFailedExit)                
                // Retry count not reached yet - fire restart
                .Permit(StateMachineDefinitions.Triggers.Restart, StateMachineDefinitions.AutoUpdateState.GetManifests)
                // Retry count reached - wait for the next poll cycle
                .Permit(StateMachineDefinitions.Triggers.Poll, StateMachineDefinitions.AutoUpdateState.WaitForPoll);

            // STATE: ValidateDownload
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.ValidateDownload)
                .OnEntry(ValidateDownloadEntry)
                .OnExit(ValidateDownloadExit)
                // Validation passed
                .Permit(StateMachineDefinitions.Triggers.PrepareForInstall, StateMachineDefinitions.AutoUpdateState.SetUpBootstrapper)
                // Validation failed
                .Permit(StateMachineDefinitions.Triggers.ValidationFailed, StateMachineDefinitions.AutoUpdateState.WaitForPoll)
                .Permit(StateMachineDefinitions.Triggers.DisableAutoUpdate, StateMachineDefinitions.AutoUpdateState.Disabled)
                .Permit(StateMachineDefinitions.Triggers.Cancel, StateMachineDefinitions.AutoUpdateState.WaitForPoll);

            // STATE: SetUpBootstrapper
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.SetUpBootstrapper)
                .OnEntry(SetUpBootstrapperEntry)
                .OnExit(SetUpBootstrapperExit)
                // Bootstrapper setup successful, need to install
                .Permit(StateMachineDefinitions.Triggers.InstallRequired, StateMachineDefinitions.AutoUpdateState.Installing)
                // Bootstrapper setup failed
                .Permit(StateMachineDefinitions.Triggers.BootstrapperSetupFailed, StateMachineDefinitions.AutoUpdateState.WaitForPoll)
                .Permit(StateMachineDefinitions.Triggers.DisableAutoUpdate, StateMachineDefinitions.AutoUpdateState.Disabled);

            //STATE: Disabled
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.Disabled)
               .OnEntry(AutoUpdateDisabledEntry)
               .OnExit(AutoUpdateDisabledExit)
               .Permit(StateMachineDefinitions.Triggers.EnableAutoUpdate, StateMachineDefinitions.AutoUpdateState.WaitForRegistration);

            // STATE: Installing
            _StateMachine.Configure(StateMachineDefinitions.AutoUpdateState.Installing)
                .OnEntry(OnInstallingEntry)
                .OnExit(OnInstallingExit)
                .Permit(StateMachineDefinitions.Triggers.InstallDone, StateMachineDefinitions.AutoUpdateState.CheckForExistingQ);

            // Global Unhandled Triggers
            _StateMachine.OnUnhandledTrigger((state, trigger) =>
            {
                // catch any triggers that don't have registered state handling
                // needed for hybrid triggered states until all states are handled
            });
        }

        private void OnTransitionedAction(StateMachine<StateMachineDefinitions.AutoUpdateState, StateMachineDefinitions.Triggers>.Transition transition)
        {
            // Logs every transition with its source and trigger before subscribers see the new
            // state.
            Log.Info($"State transitioned to {transition.Destination} from {transition.Source} because of trigger {transition.Trigger}");

            StateChangedEvent?.Invoke(this, transition.Destination);
        }

        private void OnPollingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // A tick while disabled queues DisableAutoUpdate, so WaitForPoll moves to Disabled on
            // the next tick after the flag is cleared. Ticks in other states are mostly dropped,
            // apart from Poll in CommFailure and DownloadFailed.
            QueueTrigger(IsAutoUpdateEnabled ? StateMachineDefinitions.Triggers.Poll : StateMachineDefinitions.Triggers.DisableAutoUpdate);
        }

        private void OnRestartTriggerEvent(object sender, ElapsedEventArgs e)
        {
            // Restart is permitted only in CommFailure and DownloadFailed, and both go back to
            // GetManifests.
            QueueTrigger(StateMachineDefinitions.Triggers.Restart);
        }

        private void StartRestartTrigger(int interval)
        {
            try
            {
                // Stopping first means a timer already counting starts over with the full new
                // interval rather than firing early.
                _FsmRestartTriggerTimer.Stop();
                _FsmRestartTriggerTimer.Interval = interval;
                _FsmRestartTriggerTimer.Start();
            }
            catch(Exception ex)
            {
                // A failure to start the timer is only logged, which leaves the machine in its
                // retry state until a Poll arrives.
                Log.Error("Exception thrown while attempting to start restart trigger for Auto Update Plugin");
                Log.Debug(ex.ToString());
            }
        }

        private void StopRestartTrigger()
        {
            _FsmRestartTriggerTimer.Stop();
        }

        private void QueueTrigger(StateMachineDefinitions.Triggers trigger)
        {
            lock (_FsmTriggerQ)
            {
                // Only the enqueue is locked. The Set after the lock wakes the FSM thread, so any
                // thread may call this.
                _FsmTriggerQ.Enqueue(trigger);
            }
            _FsmThreadTrigger.Set();
        }

        private void InitializeEntry()
        {
            // Subscribed once, since Initialize is entered once. Manifest, download, bootstrapper
            // and install-status results all come back through these four handlers.
            ManifestDownload.ManifestDownloadResultEvent += OnManifestDownloadComplete;
            DownloadManager.DownloadResultEvent += OnFileDownloadComplete;
            UpdateManager.KickoffBootstrapperResultEvent += OnBootstrapperSetupComplete;
            UpdateManager.InstallStatusHelper.InstallStatusChanged += OnInstallStatusChanged;
            // CheckForRegistration leads to WaitForRegistration. A disabled updater goes to
            // Disabled instead.
            QueueTrigger(IsAutoUpdateEnabled ? StateMachineDefinitions.Triggers.CheckForRegistration : StateMachineDefinitions.Triggers.DisableAutoUpdate);
        }

        private void InitializeExit()
        {
        }

        private void CheckForRegistrationEntry()
        {
            // Force a transition in the case of a first enable
            if (!IsAutoUpdateEnabled)
            {
                QueueTrigger(StateMachineDefinitions.Triggers.DisableAutoUpdate);
                return;
            }
            
            // Sent only when enabled, because the disabled branch has already returned.
            NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.WaitingForRegistration);

            _waitForRegistrationCancellationTokenSource = new CancellationTokenSource();
            
            // Turned on for the time spent in WaitForRegistration and turned off in
            // CheckForRegistrationExit.
            DefaultAppSettingsHelper.AllowUpdateSettings(true);
            
            // The blocking wait runs off the FSM thread, so triggers such as DisableAutoUpdate are
            // still processed while no plugin has registered. Leaving the state cancels the wait.
            _ = Task.Run(() =>
              {
                  WaitForRegistration(_waitForRegistrationCancellationTokenSource.Token);
              });
        }

        private void WaitForRegistration(CancellationToken cancellationToken)
        {
            // Hang and wait for a registration to be completed
            {
                try
                {
                    // With a registration already present, the wait is skipped and only the delay
                    // applies.
                    if (_RegisteredPlugins.Count == 0)
                    {
                        Log.Info($"Waiting for Registration from plugin on a new thread.");
                        // Wait for registration from Auto update plugin
                        // If this unblocks with error, _RegisteredPlugins will be empty and then
                        // we will go back to WaitForRegistration state
                        _FsmRegisterForUpdateMRES.Wait(cancellationToken);
                    }
                    Log.Info($"Plugin registered for update.");

                    // Added delay as well initial delay
                    Log.Info($"Waiting for {InitialCheckForUpdateDelay} secs before checking for update.");

                    // TimeSpan(days, hours, minutes, seconds): the default 300 gives five minutes.
                    // The sleep does not observe the token, so Registration is still queued after
                    // a cancellation during the sleep, and dropped if the state no longer permits
                    // it.
                    Thread.Sleep(new TimeSpan(0, 0, 0, InitialCheckForUpdateDelay));
                        
                    // Registration moves WaitForRegistration to CheckForExistingQ.
                    QueueTrigger(StateMachineDefinitions.Triggers.Registration);                        
                }
                catch (OperationCanceledException)
                {
                    // Wait throws OperationCanceledException when CheckForRegistrationExit cancels
                    // the token, and then no Registration is queued.
                    Log.Trace("WaitForRegistrationCancellationTokenSource is cancelled because AutoUpdate is disabled.");
                }
            }
        }

        private void CheckForRegistrationExit()
        {
            // Cancelling ends a background wait that is still blocked. The null checks cover an
            // exit when the disabled branch returned before a source was made.
            _waitForRegistrationCancellationTokenSource?.Cancel();
            _waitForRegistrationCancellationTokenSource?.Dispose();

            // Clears an earlier AddRegistrationConfig signal, so the next visit with an empty
            // registry blocks until a new registration arrives.
            _FsmRegisterForUpdateMRES.Reset();

            DefaultAppSettingsHelper.AllowUpdateSettings(false);
        }

        /// <summary>
        /// Decides how to resume. A queue in the registry goes to ProcessExistingQueue. An install
        /// still pending goes to Installing. Otherwise the old job is cleaned up and the machine
        /// waits for the next poll.
        /// </summary>
        private void CheckForExistingQEntry()
        {
            if (IsAutoUpdateEnabled)
            {
                lock (_RegistrationLock)
                {
                    // Rebuilt on every entry, including after each install, so removed
                    // registrations drop out and every registration starts the cycle with fresh
                    // statuses.
                    _registrationExecutionStatus.Clear();
                    foreach (var item in _RegisteredPlugins.Values)
                    {
                        IRegistrationStatus regStatus = new RegistrationStatus(item);
                        _registrationExecutionStatus.Add(item.RegistrationName, regStatus);
                        Log.Info("Added plugin to the _registrationExecutionStatus dictionary.");
                    }
                }

                if (IsQueueInRegistry())
                {
                    ProcessExistingQueue();
                    return;
                }
                else
                {
                    Log.Trace("There is no existing queue in the registry.");

                    //Check install status in BackgroundRegistration registry.
                    //If it is in InstallPending or InstallSuccessRebootRequired, just wait for install complete.
                    //Otherwise, try to remove the BackgroundRegistration and with the previous InstallStatus, trigger NotifyPluginOfStatus() or NotifyPluginOfError().
                    InstallStatus installStatus = UpdateManager.InstallStatusHelper.GetInstallStatusRegKey();
                    Log.Info($"Install Status in {nameof(CheckForExistingQEntry)} is {installStatus}.");

                    // CheckPreviousJob moves to Installing, where install-status monitoring waits
                    // for the final result instead of starting a new cycle.
                    if (installStatus == InstallStatus.InstallPending || installStatus == InstallStatus.InstallSuccessRebootRequired)
                    {
                        QueueTrigger(StateMachineDefinitions.Triggers.CheckPreviousJob);
                        return;
                    }
                    else
                    {
                        // The uninstall runs off the FSM thread. The machine stays in
                        // CheckForExistingQ until this task queues its trigger.
                        _ = Task.Run(() =>
                           {
                               Log.Info("UnInstalling previous job from CheckForExistingQEntry method on a new thread.");

                               //Uninstall the BackgroundRegistration and remove the InstallStatus registry if exists.
                               CleanUpPreviousJob();

                               // InstallFailed and NoExistingQ both lead to WaitForPoll, so the
                               // error notification is the only difference for a failed install.
                               // Any status other than the four named ones simply queues
                               // NoExistingQ.
                               if (installStatus == InstallStatus.InstallFailed)
                               {
                                   NotifyPluginOfError(AutoUpdateError.UpgradeError);
                                   QueueTrigger(StateMachineDefinitions.Triggers.InstallFailed);
                                   return;
                               }
                               else if (installStatus == InstallStatus.InstallSuccessNoRebootRequired)
                               {
                                   NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.UpgradeCompleted);
                               }

                               QueueTrigger(StateMachineDefinitions.Triggers.NoExistingQ);
                           });
                    }
                }                
            }
            else
            {
                // Disabled before any work is done, so the status table is left as it was.
                QueueTrigger(StateMachineDefinitions.Triggers.DisableAutoUpdate);
            }
        }

        private void ProcessExistingQueue()
        {
            Log.Trace($"ProcessExistingQueue - Processing the existing registry queue.");

            // Spaces are stripped from the product name, so a ProductName of "Sample Product"
            // gives SampleProductUpdateManagerService. CleanUpPreviousJob builds the same name.
            string serviceName = ExtensionUtils.RemoveWhiteSpace(ProductName) + "UpdateManagerService";
            ServiceController sc = UpdateManager.GetUpdateManagerService(serviceName);

            if (sc == null)
            {
                Log.Trace($"{serviceName} is not found.");
                // With no service installed, ExistingQ leads to SetUpBootstrapper, which cleans up
                // and reinstalls the items recorded in the queue.
                QueueTrigger(StateMachineDefinitions.Triggers.ExistingQ);
                return;
            }

            if (sc.Status != ServiceControllerStatus.Running)
            {
                try
                {
                    Log.Trace($"{serviceName} found, but not running, waiting for 1 min.");
                    // TimeSpan(0, 0, 60) is 60 seconds. This blocks the FSM thread, so no other
                    // trigger is fired while the service is starting.
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
                    QueueTrigger(StateMachineDefinitions.Triggers.CheckPreviousJob);
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    Log.Trace($"{serviceName} did not start in 1 min timeout!");
                    // A timeout or any other failure goes to SetUpBootstrapper as if no service
                    // existed.
                    QueueTrigger(StateMachineDefinitions.Triggers.ExistingQ);
                }
                catch (Exception ex)
                {
                    Log.Trace(ex.ToString());
                    QueueTrigger(StateMachineDefinitions.Triggers.ExistingQ);
                }
            }
            else if (sc.Status == ServiceControllerStatus.Running)
            {
                Log.Trace($"CheckForExistingQEntry - {serviceName} is running.");
                // A running service means the previous install may still be in progress, so
                // Installing monitors it.
                QueueTrigger(StateMachineDefinitions.Triggers.CheckPreviousJob);
            }
            // Reached from both status branches. The early return above had no controller to
            // dispose.
            sc.Dispose();
        }

        /// <summary>
        /// Uninstall the update manager service and remove the install status.
        /// </summary>
        private void CleanUpPreviousJob()
        {
            string serviceName = ExtensionUtils.RemoveWhiteSpace(ProductName) + "UpdateManagerService";
            // The uninstall result is only logged. The install-status key is removed either way.
            Log.Info(UpdateManager.UninstallService(serviceName) ? $"{serviceName} was successfully uninstalled." : $"{serviceName} could not be uninstalled.");

            //Remove the InstallStatus registry.
            UpdateManager.InstallStatusHelper.RemoveInstallStatusRegKey();
        }

        private bool IsQueueInRegistry()
        {
            // The registry check is scoped to ProductName, so two products do not see each other's
            // queue.
            return UpdateManager.IsQueueInRegistry(ProductName);
        }

        private void CheckForExistingQExit()
        {
        }

        private void WaitForPollEntry()
        {
            Log.Trace("Waiting to reach out to CDN");
            // Sent on every entry, including the first immediate poll and the disabled case.
            NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.WaitingForPoll);
            if (IsAutoUpdateEnabled)
            {
                if(!EnableTriggeredStates)
                {
                    // The first visit polls at once instead of waiting a full PollingInterval.
                    // Later visits start the repeating timer.
                    if (_firstPoll)
                    {
                        _firstPoll = false;
                        Log.Info("Checking for update before going to poll.");

                        QueueTrigger(StateMachineDefinitions.Triggers.Poll);
                    }
                    else
                    {
                        // Settings may change only while idle here. WaitForPollExit turns this off
                        // again.
                        DefaultAppSettingsHelper.AllowUpdateSettings(true);
                        // Started on each later visit. With AutoReset set, the timer keeps ticking
                        // after WaitForPoll is left, and its Poll triggers are dropped wherever
                        // Poll is not permitted.
                        _PollingTimer.Start();
                    }
                }
                else
                {
                    // No timer is started in triggered mode, so only RaiseTrigger with Poll moves
                    // on.
                    Log.Trace($"WaitForPollEntry - EnableTriggeredStates is set to true. Awaiting state trigger...");
                }
            }
            else
            {
                QueueTrigger(StateMachineDefinitions.Triggers.DisableAutoUpdate);
            }
        }

        private void WaitForPollExit()
        {
            // Also called when the entry left settings off, such as on the first poll or in
            // triggered mode.
            DefaultAppSettingsHelper.AllowUpdateSettings(false);
        }

        private void GetManifestsEntry()
        {
            NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.GettingManifest);

            // GetIsNetworkAvailable only reports whether a network interface is up. A reachable
            // interface with an unreachable server shows up later as a manifest download failure.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                // A visible network ends any CommFailure retry series.
                _commErrorCount = 0;
                if (_registrationExecutionStatus.Any())
                {
                    _registrationExecutionStatus.Values.ToList().ForEach(status =>
                    {
                        // Marked Waiting before each request, so OnManifestDownloadComplete treats
                        // this registration as outstanding until its own result arrives.
                        status.ManifestDownloadStatus = ManifestDownloadStatus.Waiting;
                        ManifestDownload.DownloadManifest(status.RegistrationConfig);
                    });
                }
                else
                {
                    Log.Info("No Registered Plugins");
                    // NoManifest returns to WaitForPoll without any download attempt.
                    QueueTrigger(StateMachineDefinitions.Triggers.NoManifest);
                }
            }
            else
            {
                QueueTrigger(StateMachineDefinitions.Triggers.CommError);
            }
        }

        /// <summary>
        /// Each result updates its registration's entry. Only when no entry is NoAttempt or Waiting
        /// is one trigger queued for the whole round.
        /// </summary>
        private void OnManifestDownloadComplete(object sender, IManifestDownloadResult e)
        {
            if (_registrationExecutionStatus.ContainsKey(e.Registration.RegistrationName))
            {
                IRegistrationStatus regStatus = _registrationExecutionStatus[e.Registration.RegistrationName];

                if (e.ManifestResult == ManifestResult.Success)
                {
                    regStatus.ManifestDownloadStatus = ManifestDownloadStatus.Success;
                }
                else
                {
                    // DownloadFailed maps to GetManifestError, and any other non-success result
                    // maps to InvalidManifestError.
                    NotifyPluginOfError(e.ManifestResult == ManifestResult.DownloadFailed ? AutoUpdateError.GetManifestError : AutoUpdateError.InvalidManifestError);
                    regStatus.ManifestDownloadStatus = ManifestDownloadStatus.Failure;
                }
                // Stored even on failure. A null manifest is later skipped by
                // AnalyzeManifestsEntry and AnyManifestsToAnalyze.
                regStatus.Manifest = e.RawManifest;

                // With two registrations, A's Success leaves B Waiting and nothing is queued. B's
                // later DownloadFailed completes the round, and AnalyzeManifest is queued if A's
                // manifest is not null.
                if (_registrationExecutionStatus.Values.ToList().TrueForAll(status => status.ManifestDownloadStatus != ManifestDownloadStatus.NoAttempt &&
                    status.ManifestDownloadStatus != ManifestDownloadStatus.Waiting))
                {
                    QueueTrigger(AnyManifestsToAnalyze() ? StateMachineDefinitions.Triggers.AnalyzeManifest : StateMachineDefinitions.Triggers.NoManifest);
                }
            }
            else
            {
                // A result for a registration no longer in the table, for example one dropped at
                // the last rebuild, is ignored.
                Log.Warning($"Received a download complete event for an unknown registration: \"{e.Registration.RegistrationName}\"");
            }
        }

        private void GetManifestsExit()
        {
        }

        private void CommFailureEntry()
        {
            // Entries one to three raise the counter to 1, 2, then 3 and schedule a Restart back
            // to GetManifests five minutes later. The fourth entry resets it and gives up until
            // the next poll.
            if (_commErrorCount < 3)
            {
                _commErrorCount++;
                Log.Trace($"Network connection is not available, retry count: {_commErrorCount}");
                StartRestartTrigger(CommFailureRetry);
            }
            else
            {
                _commErrorCount = 0;
                // Poll from CommFailure goes to WaitForPoll, which restarts the polling timer.
                QueueTrigger(StateMachineDefinitions.Triggers.Poll);
            }
        }

        private void CommFailureExit()
        {
            // A Poll can leave CommFailure while a Restart is pending. Stopping the timer keeps
            // that Restart from being queued in the next state.
            if (_FsmRestartTriggerTimer.Enabled)
            {
                StopRestartTrigger();
            }
        }

        private void AnalyzeManifestsEntry()
        {
            // A registration whose manifest download failed has no manifest to analyse.
            _registrationExecutionStatus.Values.Where(status => status.Manifest != null).ToList().ForEach(status => ProcessManifest(status));

            // True when any registration's manifest still has installables after processing.
            if (ShouldDownload())
            {
                NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.WaitingToDownload);
                // In triggered mode the machine waits in AnalyzeManifests for RaiseTrigger with
                // Download or Cancel.
                if (!EnableTriggeredStates)
                {
                    QueueTrigger(StateMachineDefinitions.Triggers.RequestDownload);
                }
                else
                {
                    Log.Trace($"AnalyzeManifestsEntry - EnableTriggeredStates is set to true. Awaiting state trigger...");
                }
            }
            else
            {
                Log.Info("No suitable products defined in the manifest");
                // NoInstallables returns to WaitForPoll.
                QueueTrigger(StateMachineDefinitions.Triggers.NoInstallables);
            }
        }

        private void ProcessManifest(IRegistrationStatus status)
        {
            try
            {
                ManifestProcessor.ProcessManifest(status.RegistrationConfig, status.Manifest);
            }
            catch (InvalidManifestException e)
            {
                Log.Error(e.Message);
                Log.Trace(e.ToString());
            }
        }

        private void AnalyzeManifestsExit()
        {
        }

        private void DownloadingEntry()
        {
            // Checked again because the network may have dropped since GetManifests.
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                _commErrorCount = 0;
                try
                {
                    if (_registrationExecutionStatus.Values.Any())
                    {
                        NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.Downloading);
                        // A registration with nothing to install, such as one whose manifest
                        // failed, is marked failed up front and not downloaded.
                        _registrationExecutionStatus.Values.ToList().ForEach(status =>
                            status.FileDownloadStatus = AnyInstallables(status) ? FileDownloadStatus.Waiting : FileDownloadStatus.Failure);
                        // Only registrations marked Waiting are downloaded. Their results arrive
                        // through OnFileDownloadComplete, which also counts the entries marked
                        // Failure above as finished.
                        _registrationExecutionStatus.Values.Where(status => status.FileDownloadStatus == FileDownloadStatus.Waiting).ToList().ForEach(status =>
                        {
                            DownloadManager.Download(status.RegistrationConfig, status.Manifest, DefaultAppSettingsHelper.Settings);
                        });
                     }
                }
                catch (Exception ex)
                {
                    // An exception while starting downloads goes to DownloadFailed and its retry
                    // series.
                    Log.Error(ex.ToString());
                    QueueTrigger(StateMachineDefinitions.Triggers.DownloadError);
                }
            }
            else
            {
                QueueTrigger(StateMachineDefinitions.Triggers.CommError);
            }
        }

        /// <summary>
        /// Completes the round only when no entry is NoAttempt or Waiting. It then goes on if at
        /// least one registration downloaded successfully.
        /// </summary>
        private void OnFileDownloadComplete(object sender, IDownloadResult e)
        {
            if (_registrationExecutionStatus.ContainsKey(e.RegistrationConfig.RegistrationName))
            {
                IRegistrationStatus regStatus = _registrationExecutionStatus[e.RegistrationConfig.RegistrationName];

                if (e.InstallableItemDownloadResult == DownloadResultEnum.Success)
                {
                    regStatus.FileDownloadStatus = FileDownloadStatus.Success;
                }
                else
                {
                    // DownloadFailed maps to DownloadPayloadError, and any other failure maps to
                    // InvalidPayloadError.
                    NotifyPluginOfError(e.InstallableItemDownloadResult == DownloadResultEnum.DownloadFailed ? AutoUpdateError.DownloadPayloadError : AutoUpdateError.InvalidPayloadError);
                    regStatus.FileDownloadStatus = FileDownloadStatus.Failure;
                }

                List<IRegistrationStatus> regStatuses = _registrationExecutionStatus.Values.ToList();
                if (regStatuses.TrueForAll(status => status.FileDownloadStatus != FileDownloadStatus.NoAttempt &&
                    status.FileDownloadStatus != FileDownloadStatus.Waiting))
                {
                    // With three registrations, where one was marked Failure up front, one fails
                    // to download and one succeeds, the last result queues DownloadComplete. Only
                    // when none succeeds is DownloadError queued.
                    QueueTrigger(regStatuses.Any(status => status.FileDownloadStatus == FileDownloadStatus.Success)
                         ? StateMachineDefinitions.Triggers.DownloadComplete
                         : StateMachineDefinitions.Triggers.DownloadError);
                }
            }
            else
            {
                Log.Warning($"Received a download complete event for an unknown registration: \"{e.RegistrationConfig.RegistrationName}\"");
            }
        }

        private void DownloadingExit()
        {
        }

        private void DownloadFailedEntry()
        {
            // Up to three retries, each after DownloadFailedRetry ms. Restart goes back to
            // GetManifests, so manifests are fetched again before downloading.
            if (_downloadFailedCount < 3)
            {
                _downloadFailedCount++;
                Log.Trace($"Download failed error, retry count: {_downloadFailedCount}");
                StartRestartTrigger(DownloadFailedRetry);
            }
            else
            {
                // After the third retry the counter resets and Poll returns to WaitForPoll.
                _downloadFailedCount = 0;
                QueueTrigger(StateMachineDefinitions.Triggers.Poll);
            }
        }

        private void DownloadFailedExit()
        {
        }

        private void ValidateDownloadEntry()
        {
            // Any completed download round ends the failure series, even if validation then
            // rejects every installer.
            _downloadFailedCount = 0;

            // Runs before the decision below, so manifests of downloaded registrations keep only
            // installers that passed verification.
            _registrationExecutionStatus.Values.ToList().ForEach(status => ValidateDownloads(status));

            // This is evaluated after the invalid installers have been removed from the manifests
            // of the downloaded registrations, so it reflects only installers that passed
            // verification.
            bool anyValidInstallables = _registrationExecutionStatus.Values.ToList().Exists(status =>
                    status.FileDownloadStatus == FileDownloadStatus.Success && AnyInstallables(status));

            if (!anyValidInstallables)
            {
                Log.Info("Installer(s) failed validation/cert check. Auto Update will now wait to poll at the next cycle.");

                // In triggered mode with nothing valid, the code falls through and queues
                // ValidationFailed without waiting for a trigger.
                if (EnableTriggeredStates)
                {
                    Log.Trace($"ValidateDownloadEntry - EnableTriggeredStates is set to true but there are no valid installers.");
                }
            }
            else
            {
                NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.DownloadComplete);

                if (EnableTriggeredStates)
                {
                    Log.Trace($"ValidateDownloadEntry - EnableTriggeredStates is set to true. Awaiting state trigger...");
                    // In triggered mode with valid installers, the machine waits in
                    // ValidateDownload for RaiseTrigger with Install or Cancel.
                    return;
                }
            }

            // Disabled queues DisableAutoUpdate. Otherwise the result picks PrepareForInstall (to
            // SetUpBootstrapper) or ValidationFailed (to WaitForPoll).
            QueueTrigger(IsAutoUpdateEnabled ?
                        (anyValidInstallables ? StateMachineDefinitions.Triggers.PrepareForInstall : StateMachineDefinitions.Triggers.ValidationFailed) :
                        StateMachineDefinitions.Triggers.DisableAutoUpdate);
        }

        private void ValidateDownloads(IRegistrationStatus status)
        {
            // Registrations whose download did not succeed keep their manifests and are skipped.
            if (status.FileDownloadStatus == FileDownloadStatus.Success)
            {
                status.Manifest.Products.ForEach(product => RemoveInvalidInstallablesFromManifest(product, status));
                // Runs once per successful registration, and each run checks the directory against
                // every successful registration's remaining installers.
                CleanDownloadDirectory(status);
            }
        }

        private void RemoveInvalidInstallablesFromManifest(Manifest.Product product, IRegistrationStatus status)
        {
            // Downloads are looked up in this directory by the file name part of the manifest's
            // FilePath.
            string tempDir = DefaultAppSettingsHelper.Settings.InstallerDownloadsDirectory;

            // Only the first installable of each product's first release is verified.
            string filePath = product.Releases[0].Installables[0].FilePath;
            if (filePath != null)
            {
                using (var dlFileLock = new FileLock(Path.Combine(tempDir, Path.GetFileName(filePath)), false, null))
                {
                    // Any verifier result other than Success removes the installable.
                    // AnyInstallables may then report false for this registration.
                    if (status.RegistrationConfig.InstallableItemVerifier.Verify(dlFileLock, false) != DialogCertVerifierResult.Success)
                    {
                        product.Releases[0].Installables.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// Every file in the downloads directory that does not match a remaining installable of
        /// a downloaded registration, by name and hash, is deleted.
        /// </summary>
        private void CleanDownloadDirectory(IRegistrationStatus status)
        {
            // Every file in the directory is kept only if it matches a remaining installable of
            // some successfully downloaded registration.
            string downloadsDir = DefaultAppSettingsHelper.Settings.InstallerDownloadsDirectory;
            Log.Debug($"Cleaning out the downloads directory: {downloadsDir}");

            try
            {
                foreach (string file in Directory.EnumerateFiles(downloadsDir))
                {
                    bool found = false;
                    string fileName = Path.GetFileName(file) ?? throw new ArgumentException();

                    // Downloads of every registration share this folder, so the installables of
                    // each downloaded registration are kept.
                    foreach (var product in _registrationExecutionStatus.Values.Where(other => other.FileDownloadStatus == FileDownloadStatus.Success).SelectMany(other => other.Manifest.Products))
                    {
                        // A match needs the same file name and a matching hash, checked by
                        // IsValidInstaller. The first match stops the product loop.
                        if (product.Releases[0].Installables.Any(installable => IsValidInstaller(installable, Path.Combine(downloadsDir, fileName))))
                        {
                            found = true;
                        }

                        if (found)
                        {
                            break;
                        }
                    }

                    // Unmatched files are deleted, including files that failed verification and
                    // were just removed from the manifest.
                    if (!found && File.Exists(Path.Combine(downloadsDir, fileName)))
                    {
                        File.Delete(Path.Combine(downloadsDir, fileName));
                    }
                }
                Log.Debug($"Finished cleaning out downloads directory.");
            }
            catch (Exception e)
            {
                // One exception ends the whole pass, so files not yet visited are left in place.
                Log.Error($"An error occurred while trying to clean out the downloads directory.");
                Log.Trace(e.ToString());
            }
        }


        private bool IsValidInstaller(Manifest.InstallableItem installable, string filePath)
        {
            try
            {
                string file = filePath ?? throw new InvalidOperationException();
                Log.Debug($"File path is: {file}");

                // The file names are compared with case-sensitive ordinal equality before the hash
                // is computed, so a hash is computed only for a name match.
                if ((Path.GetFileName(installable.FilePath) ?? throw new ArgumentException()).Equals(Path.GetFileName(filePath)))
                {
                    return InstallerHashUtil.CompareInstallerHash(file, installable.Hash);
                }

                Log.Trace($"Installer file name did not match, returning false.");
                return false;
            }
            catch (Exception e)
            {
                Log.Error($"An error occurred while trying to validate {filePath}");
                Log.Trace(e.ToString());
                // Any exception counts as no match, so the caller deletes that file.
                return false;
            }
        }

        private void ValidateDownloadExit()
        {
        }

        private void SetUpBootstrapperExit()
        {
        }

        private void SetUpBootstrapperEntry()
        {

            // A disabled updater queues DisableAutoUpdate instead, which leads to Disabled.
            if (IsAutoUpdateEnabled)
            {
                try
                {
                    // A registry queue is present here after CheckForExistingQ found one and
                    // ProcessExistingQueue queued ExistingQ.
                    if (IsQueueInRegistry())
                    {
                        // Cleanup and reinstall run off the FSM thread. Every status entry is
                        // passed with true, whatever its download status.
                        Task.Run(()=> { 
                            Log.Trace($"SetUpBootstrapperEntry - Processing the existing registry queue on a new thread.");

                            CleanUpPreviousJob();

                            _registrationExecutionStatus.Values.ToList().ForEach(status =>
                            {
                                UpdateManager.InstallItems(status, true);
                            });
                        });
                    }
                    else
                    {
                        // On the normal path, only registrations that downloaded and kept verified
                        // installables are installed, with false.
                        _registrationExecutionStatus.Values.Where(status => status.FileDownloadStatus == FileDownloadStatus.Success && AnyInstallables(status)).ToList().ForEach(status =>
                        {
                            UpdateManager.InstallItems(status, false);
                        });
                    }
                }
                catch (Exception e)
                {
                    Log.Error("An error occurred attempting to set up the bootstrapper");
                    Log.Info(e.ToString());
                    // A synchronous exception takes the failure path: UpgradeSetupError, then
                    // BootstrapperSetupFailed back to WaitForPoll.
                    OnBootstrapperSetupComplete(this, false);
                }
            }
            else
            {
                QueueTrigger(StateMachineDefinitions.Triggers.DisableAutoUpdate);
            }
        }

        private void OnBootstrapperSetupComplete(object sender, bool bootstrapperResolutionStatus)
        {
            // A false result notifies the plugin and returns to WaitForPoll.
            if (!bootstrapperResolutionStatus)
            {
                NotifyPluginOfError(AutoUpdateError.UpgradeSetupError);
                QueueTrigger(StateMachineDefinitions.Triggers.BootstrapperSetupFailed);
                return;
            }

            // InstallRequired moves to Installing, where install-status monitoring takes over.
            QueueTrigger(StateMachineDefinitions.Triggers.InstallRequired);
        }

        private void AutoUpdateDisabledEntry()
        {
            Log.Info("Auto Update is disabled.");
            NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.Disabled);
            // Settings may change while disabled. AutoUpdateDisabledExit turns this off when
            // EnableAutoUpdate leaves for WaitForRegistration.
            DefaultAppSettingsHelper.AllowUpdateSettings(true);
        }

        private void AutoUpdateDisabledExit()
        {
            Log.Info("Exiting AutoUpdateDisabled state.");
            DefaultAppSettingsHelper.AllowUpdateSettings(false);
        }

        private void OnInstallingEntry()
        {
            NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.Upgrading);

            //Start watching install status.
            UpdateManager.InstallStatusHelper.MonitorInstallStatusChanges();
        }

        private void OnInstallingExit()
        {
            //Stop monitoring install status.
            UpdateManager.InstallStatusHelper.StopMonitoringInstallStatusChanges();
        }

        private void OnInstallStatusChanged(object sender, InstallStatusEventArgs installStatusEventArgs)
        {
            Log.Info($"Install Status changed value received in AutoUpdateFSM is {installStatusEventArgs.InstallStatus}");

            // Intermediate statuses are ignored, so the machine stays in Installing until a final
            // status arrives.
            if (installStatusEventArgs.InstallStatus == InstallStatus.InstallPending || installStatusEventArgs.InstallStatus == InstallStatus.InstallSuccessRebootRequired)
            {
                return;
            }

            if (installStatusEventArgs.InstallStatus == InstallStatus.InstallSuccessNoRebootRequired)
            {
                NotifyPluginOfStatus(Interfaces.AutoUpdateStatus.UpgradeCompleted);
            }

            if (installStatusEventArgs.InstallStatus == InstallStatus.InstallFailed)
            {
                NotifyPluginOfError(AutoUpdateError.UpgradeError);
            }

            // Every final status, including ones other than success or failure, queues
            // InstallDone. That returns to CheckForExistingQ, which rebuilds the status table and
            // reads the registry again.
            QueueTrigger(StateMachineDefinitions.Triggers.InstallDone);
        }

        private bool AnyManifestsToAnalyze()
        {
            // True when at least one registration kept a manifest, even one whose download
            // reported failure.
            return _registrationExecutionStatus.Values.ToList().Exists(status => status.Manifest != null);
        }

        private bool ShouldDownload()
        {
            return _registrationExecutionStatus.Values.ToList().Exists(regStatus => AnyInstallables(regStatus));
        }

        private bool AnyInstallables(IRegistrationStatus regStatus)
        {
            // A null manifest counts as having no installables, so registrations whose manifest
            // download failed are never downloaded or installed.
            return regStatus.Manifest != null && regStatus.Manifest.HasAnyInstallables();
        }

        #endregion State Machine Methods
    }
}
