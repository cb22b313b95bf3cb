using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Interfaces;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Helper class to update/keep settings in sync with Plugin.
    /// </summary>
    public class SettingsHelper : ISettingsHelper, IDisposable
    {
        #region variables
        private readonly string _AgentDataDirectory;
        private readonly object _ApplySettingsLock = new object();
        private readonly ManualResetEvent _ApplySettingMre;
        private bool _Disposed;
        private Task _UpdateSettingsTask;
        #endregion

        #region Properties

        /// <summary>
        /// Provides an object that gives access to currently running AU settings
        /// </summary>
        public DefaultProductExperienceSettings Settings { get; set; }

        /// <summary>
        /// Provides an object that gives access to latest copy of the AU settings
        /// </summary>
        public DefaultProductExperienceSettings SettingsCopy { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsHelper"/> class.
        /// </summary>
        /// <param name="agent">An instance of <see cref="IAgent"/>.</param>
        public SettingsHelper(IAgent agent)
        {
            _ApplySettingMre = new ManualResetEvent(false);
            _AgentDataDirectory = agent.AgentDataDirectory;
            Settings = new DefaultProductExperienceSettings(agent);
            // The subscription made below ties changes on this copy to applying them onto
            // Settings.
            SettingsCopy = new DefaultProductExperienceSettings(agent, Settings);

            // Subscribe to PropertyChanged event of SettingsCopy
            SubscribeForSettingsCopyPropertyChanges(true);
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Allows or blocks any setting updation.
        /// </summary>
        /// <param name="allowUpdateSettings"><c>True</c> to allow applying AU Settings, <c>False</c> to hold them until set to true again.</param>
        public void AllowUpdateSettings(bool allowUpdateSettings)
        {
            // If we do not want to apply settings without check, set this flag to false
            if (allowUpdateSettings)
            {
                // The event stays signaled, so every waiting apply is released and later applies
                // pass straight through until Reset.
                _ApplySettingMre?.Set();
                Log.Info("AllowUpdateSettings set to true.");
                return;
            }
            // Reset only holds applies that have not yet passed WaitOne; an apply already past it
            // still finishes.
            _ApplySettingMre?.Reset();
            Log.Info("AllowUpdateSettings set to false.");
        }

        /// <summary>
        /// Update the AU settings with latest copies as propagated by Plugin
        /// </summary>
        /// <param name="settingsCopy">A copy of <see cref="IProductExperienceSettings"/> to be used to update current running copy.</param>
        public void UpdateDefaultSettings(IProductExperienceSettings settingsCopy)
        {
            Log.Info("New Setting received from the plugin.");
            // We have recieved two setting change notifications even before 
            // we could apply first setting change, so better to return on receiving subsequent change requests
            // as both teh requests are for same set of changes and we have already received these changes.
            if (_UpdateSettingsTask != null && !_UpdateSettingsTask.IsCompleted)
            {
                // The request is dropped rather than queued, so changes arriving during a pending
                // apply rely on the shared SettingsCopy already holding them.
                Log.Trace("Waiting for the previous task to get completed, ignoring this update request.");
                return;
            }

            try
            {
                // Start a thread to update the settings.
                _UpdateSettingsTask = Task.Run(() =>
                                    {
                                        lock (_ApplySettingsLock)
                                        {
                                            // WaitOne runs inside the lock, so while the gate is
                                            // closed any later apply queues on the lock behind
                                            // this one.
                                            Log.Info("Waiting for ApplySettings signal to be released by AU state machine.");
                                            // Till the time AU state machine change the signal to release, do not apply settings
                                            _ApplySettingMre.WaitOne();

                                            // Always the value of AllowInteractiveInstalls is respected
                                            // Update it to new value
                                            if (Settings.AllowInteractiveInstalls != settingsCopy.AllowInteractiveInstalls)
                                            {
                                                // The interactive-install choice is copied on every
                                                // apply, before the directory cleanup.
                                                Settings.AllowInteractiveInstalls = settingsCopy.AllowInteractiveInstalls;
                                            }

                                            // There's a chance that new directory paths have been set in the settings, clean up previous directories
                                            TryCleanUpPreviousSettings(Settings, settingsCopy);

                                            // Update must run after the cleanup, because the
                                            // cleanup compares the old paths in Settings with the
                                            // incoming ones. After Update both sides would hold
                                            // the same paths.
                                            Settings.Update(settingsCopy);
                                            Log.Info("Successfully updated the settings.");
                                        }
                                    });

                // Wait blocks the caller until the gate opens and the new settings are applied,
                // and surfaces any task exception as an AggregateException for the catch below.
                _UpdateSettingsTask.Wait();
            }
            catch (Exception ex)
            {
                Log.Error("Exception while trying to Update DefaultSettings.");
                Log.Trace(ex.ToString());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Methods

        #region Private Methods

        private void TryCleanUpPreviousSettings(IProductExperienceSettings productExperienceSettings, IProductExperienceSettings productExperienceSettingsCopy)
        {
            if (CanDeleteDirectory(productExperienceSettings.DependencyExtractionDirectory, productExperienceSettingsCopy.DependencyExtractionDirectory))
            {
                Helpers.TryCleanUpDirectory(productExperienceSettings.DependencyExtractionDirectory);
            }

            if (CanDeleteDirectory(productExperienceSettings.InstallerDownloadsDirectory, productExperienceSettingsCopy.InstallerDownloadsDirectory))
            {
                Helpers.TryCleanUpDirectory(productExperienceSettings.InstallerDownloadsDirectory);
            }

            if (CanDeleteDirectory(productExperienceSettings.ManifestDownloadsDirectory, productExperienceSettingsCopy.ManifestDownloadsDirectory))
            {
                Helpers.TryCleanUpDirectory(productExperienceSettings.ManifestDownloadsDirectory);
            }
        }

        private bool CanDeleteDirectory(string settingDirectory, string newSettingDirectory)
        {
            // The agent data directory itself is never deleted, even when a setting points at it.
            if (settingDirectory.IsEqualTo(_AgentDataDirectory))
            {
                Log.Trace("Current setting directory is set as Agent's directory, so skipping delete.");
                return false;
            }

            // The new path is taken as relative to the agent data directory. With "C:\Data" and
            // "Downloads", a current path of "C:\Data\Downloads" is kept and any other path is
            // deleted. If the new path is rooted, Path.Combine returns it unchanged.
            return !settingDirectory.IsEqualTo(Path.Combine(_AgentDataDirectory, newSettingDirectory));
        }

        /// <summary>
        /// Performs the task needed to prepare the object for garbage collection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    // Unsubscribe for property changes
                    // Use SubscribeForSettingsCopyPropertyChanges() to Unsubscribe
                    SubscribeForSettingsCopyPropertyChanges(false);
                    _ApplySettingMre.Dispose();
                }
            }
            // Setting the flag even when not disposing makes later Dispose calls do nothing more.
            _Disposed = true;
        }

        private void SubscribeForSettingsCopyPropertyChanges(bool subscribe)
        {
            if (subscribe)
            {
                SettingsCopy.PropertyChanged += SettingsCopy_PropertyChanged;
            }
            else
            {
                SettingsCopy.PropertyChanged -= SettingsCopy_PropertyChanged;
            }
        }

        private void SettingsCopy_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler runs on the thread pool, so whoever raised PropertyChanged is not
            // blocked while UpdateDefaultSettings waits for the gate.
            Task.Run(() => UpdateDefaultSettings(SettingsCopy));
        }
        #endregion
    }
}
