/*
 * Stores a product's install status as an integer value under one fixed registry path, reads it
 * back, deletes it, and watches that path for changes. Writing, reading and removing go straight
 * to the registry through RegistryHelper for the chosen architecture. Monitoring combines a
 * RegistryMonitor, whose callback rereads the value, with an immediate read and a second read two
 * seconds later. Every read that finds a new status other than NoStatus raises
 * InstallStatusChanged. Only one monitor is held at a time, because starting, stopping and
 * removing all release the current one first.
 */
using System;
using System.Threading.Tasks;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Common;
using Microsoft.Win32;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// This implements the methods to write, read or monitor the InstallStatus enum in the registry.
    /// </summary>
    public class InstallStatusHelper : IInstallStatusHelper
    {
        #region Private fields
        /// <summary>
        /// Last status published through InstallStatusChanged, touched only under _Lock; it starts
        /// at the enum's default value, so a first read equal to that default raises no event.
        /// </summary>
        private InstallStatus _currentInstallStatus;
        /// <summary>
        /// Active watcher on _RegistryPath, or null when not monitoring; it is replaced and
        /// disposed only through ReleaseRegistryMonitor.
        /// </summary>
        private RegistryMonitor _registryMonitor;

        #endregion Private fields

        #region Public fields

        /// <summary>
        /// Passed to RegistryHelper.GetRegBaseKey on every registry access to pick the base key
        /// that the fixed path is opened under.
        /// </summary>
        public readonly Architecture _Architecture;
        #endregion Public field

        #region Public Events

        /// <summary>
        /// Event to notify when InstallStatus changes.
        /// </summary>
        public event EventHandler<InstallStatusEventArgs> InstallStatusChanged;

        #endregion Public Events

        #region Properties

        /// <inheritdoc />
        public InstallStatus InstallStatus { get; set; }

        /// <inheritdoc />
        public string ProductName { get; set; }

        #endregion Properties

        #region Private constant

        /// <summary>
        ///     Registry key name for tracking product install status.
        /// </summary>
        private readonly string _ProductInstallStatusKey;

        /// <summary>
        ///     RegistryPath
        /// </summary>
        private readonly string _RegistryPath;

        #endregion Private constant

        #region Private fields

        /// <summary>
        /// Serializes NotifyCurrentInstallStatus, which runs from the caller, from registry-change
        /// callbacks and from the delayed recheck, so the compare-and-publish on
        /// _currentInstallStatus never interleaves.
        /// </summary>
        private readonly object _Lock = new object();

        #endregion

        /// <summary>
        ///     Constructor
        /// </summary>
        public InstallStatusHelper(string productName, Architecture architecture)
        {
            ProductName = productName ?? throw new ArgumentNullException(nameof(productName));
            // One value per product under a shared key: for product name Foo the value is named
            // Foo-InstallStatus, so helpers for different products can use the same path.
            _ProductInstallStatusKey = ProductName + "-InstallStatus";
            _RegistryPath = "Software\\Torritix\\AutoUpdatePlugin\\UpdateManager";
            _Architecture = architecture;
        }

        #region IInstallStatusHelper

        /// <inheritdoc />
        public InstallStatus GetInstallStatusRegKey()
        {
            var currentInstallStatus = InstallStatus.NoStatus;
            try
            {
                using (var regKey = RegistryHelper.GetRegBaseKey(_Architecture).OpenSubKey(_RegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // OpenSubKey returns null when the path does not exist yet, and a missing key
                    // or value reads as NoStatus instead of failing.
                    if (regKey == null)
                    {
                        Log.Trace("GetInstallStatusRegKey - does not exist: " + _RegistryPath);
                        return currentInstallStatus;
                    }
                    if (regKey.GetValue(_ProductInstallStatusKey) == null)
                    {
                        Log.Trace("GetInstallStatusRegKey - " + _ProductInstallStatusKey + " does not exist in registry.");
                        return currentInstallStatus;
                    }
                    var resultObj = regKey.GetValue(_ProductInstallStatusKey);
                    // SetInstallStatusRegKey stores the enum as an int, so a value it wrote passes
                    // this check and casts back; any other stored value is logged and thrown.
                    if (Enum.IsDefined(typeof(InstallStatus), resultObj))
                        currentInstallStatus = (InstallStatus) resultObj;
                    else
                    {
                        var error = string.Format("Could not get value from path: {0}, installStatusKeyValue: {1}", _RegistryPath, resultObj);
                        Log.Error(error);
                        throw new Exception(error);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("An error occured while trying to get the InstallStatus regkey for " + ProductName);
                Log.Trace(e.ToString());
                // Every failure, including the undefined-value case above, is logged here and
                // rethrown unchanged.
                throw;
            }
            return currentInstallStatus;
        }

        /// <inheritdoc />
        public bool SetInstallStatusRegKey(InstallStatus installStatus)
        {
            try
            {
                // CreateSubKey opens the path and creates any missing parts of it, so the first
                // write needs no setup.
                using (var regKey = RegistryHelper.GetRegBaseKey(_Architecture).CreateSubKey(_RegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (regKey == null)
                    {
                        Log.Trace("SetInstallStatusRegKey - could not open key: " + _RegistryPath);
                        throw new Exception("Could not open key: " + _RegistryPath);
                    }
                    // Stored as an int so GetInstallStatusRegKey can check it with Enum.IsDefined;
                    // the method returns true or throws, never false.
                    regKey.SetValue(_ProductInstallStatusKey, (int) installStatus);
                    Log.Trace("SetInstallStatusRegKey - setting the " + installStatus.ToString() + " to the registry.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("An error occured while trying to set the InstallStatus regkey");
                Log.Trace(e.ToString());
                throw;
            }
        }

        /// <inheritdoc />
        public bool RemoveInstallStatusRegKey()
        {
            try
            {
                // The monitor is stopped before the value is deleted, so the deletion raises no
                // status callback from this helper.
                ReleaseRegistryMonitor();
                using (var regKey = RegistryHelper.GetRegBaseKey(_Architecture).OpenSubKey(_RegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // Both missing cases return false, letting callers tell that there was nothing
                    // to delete apart from a successful deletion.
                    if (regKey == null)
                    {
                        Log.Trace("RemoveInstallStatusRegKey - does not exist: " + _RegistryPath + ".");
                        return false;
                    }
                    if (regKey.GetValue(_ProductInstallStatusKey) == null)
                    {
                        Log.Trace("RemoveInstallStatusRegKey - " + _ProductInstallStatusKey + " does not exist in registry.");
                        return false;
                    }
                    regKey.DeleteValue(_ProductInstallStatusKey);
                    Log.Trace("Removed reg monitor key: " + _ProductInstallStatusKey + " successfully from registry.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error("An error occured while trying to delete InstallStatus registry key or stopping the registry monitor for " + ProductName);
                Log.Trace(e.ToString());
                throw;
            }
        }

        /// <summary>
        ///     Begin monitoring InstallStatus.
        /// </summary>
        public void MonitorInstallStatusChanges()
        {
            try
            {
                // Publishes the stored status before listening starts, so subscribers learn the
                // present value even if it never changes again.
                NotifyCurrentInstallStatus();

                // in case there are multiple InstallStatusHelper instances
                // and they are monitoring the same registry key
                // release the current monitor and start a new one
                ReleaseRegistryMonitor();

                // The monitor calls OnNotify on each change to the fixed path, and OnNotify
                // rereads the value rather than using the notification's content.
                _registryMonitor = new RegistryMonitor(_RegistryPath, null, OnNotify);
                _registryMonitor.Start(false);
                Log.Info("Started monitoring for " + _RegistryPath + " registry changes!");
                // The recheck is not awaited, so the method returns at once; it publishes a value
                // written before the monitor began listening.
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(task =>
                {
                    Log.Trace("Checking the Install Status again after 2 seconds.");
                    NotifyCurrentInstallStatus();
                });
            }
            catch (Exception e)
            {
                Log.Error("An error occured while starting the registry monitor.");
                Log.Trace(e.ToString());
                throw;
            }
        }

        /// <summary>
        ///     Stop monitoring InstallStatus.
        /// </summary>
        public void StopMonitoringInstallStatusChanges()
        {
            try
            {
                ReleaseRegistryMonitor();
                Log.Info("Stopped monitoring for " + _RegistryPath + " registry changes!");
            }
            catch(Exception e)
            {
                Log.Error("An error occured while stopping the registry monitor.");
                Log.Trace(e.ToString());
                throw;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        ///     Notify InstallStatus.
        /// </summary>
        private void NotifyCurrentInstallStatus()
        {
            lock (_Lock)
            {
                // A read failure throws out of the lock and publishes nothing; the exception
                // reaches whoever triggered this call.
                var newInstallStatus = GetInstallStatusRegKey();
                Log.Trace("New install status is " + newInstallStatus.ToString());
                // NoStatus, meaning a missing key or value, is never published, and
                // _currentInstallStatus keeps its old value.
                if (newInstallStatus != InstallStatus.NoStatus)
                {
                    // When the monitor callback and the two-second recheck both see the same
                    // status, the event is raised only once.
                    if (newInstallStatus != _currentInstallStatus)
                    {
                        _currentInstallStatus = newInstallStatus;

                        Log.Trace("Published install status - " + _currentInstallStatus.ToString());
                        // The event is raised while _Lock is held, so one helper's handlers never
                        // run concurrently and the next notification waits until they return.
                        InstallStatusChanged?.Invoke(this, new InstallStatusEventArgs { InstallStatus = _currentInstallStatus });
                    }
                }
            }
        }

        /// <summary>
        ///     Callback on InstallStatus change.
        /// </summary>
        /// <param name="code"></param>
        private void OnNotify(RegistryMonitor.NotifyCode code)
        {
            // The code is only logged, and every kind of change leads to the same full reread.
            Log.Trace($"Received registry change notification: {code}");
            NotifyCurrentInstallStatus();
        }

        /// <summary>
        ///     Cleanly dispose and free up _registryMonitor. This function MUST succeed for the overall code to run correctly. If
        ///     it doesn't, the service MUST thrown an exception and exit with non-zero exit code.
        /// </summary>
        private void ReleaseRegistryMonitor()
        {
            // Returning early on null lets start, stop and remove call this whether or not a
            // monitor exists.
            if (_registryMonitor == null)
            {
                Log.Trace("Registry monitor object is null.");
                return;
            }

            // Stop monitoring
            _registryMonitor.Stop();

            // Release registry monitor object
            _registryMonitor.Dispose();

            // Free up the registry monitor object
            _registryMonitor = null;

            // With the field cleared, the next MonitorInstallStatusChanges builds a fresh monitor
            // instead of reusing this one.
            Log.Info("Invoked Stop and Dispose on the registry monitor object, also explicitly marked the Registry monitor object as null.");
        }

        #endregion
    }
}
