using System;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Implementation of <see cref="BaseAgentPlugin"/> that is to be used by product agent.
    /// Provides entities for hosting and interacting with the auto update service.
    /// </summary>
    [Plugin("{549659b5-63d6-49c4-8753-40de0ee12f35}", "Auto Update Plugin", Category = Category.Utility)]
    [Publisher(Name = "Torritix Client Framework Team", Support = "PluginSupport", Website = "https://docs.example/auto-update-plugin")]
    public class AutoUpdaterPlugin : BaseAgentPlugin, IAutoUpdate
    {
        #region fields

        /// <summary>
        /// Triggers polling and downloading of updates from <see cref="RegistrationConfig"/>
        /// </summary>
        private readonly AutoUpdater _AutoUpdater;

        /// <summary>
        /// The Plugin Name
        /// </summary>
        private readonly String _PluginName;

        /// <summary>
        /// The Plugin Description
        /// </summary>
        private readonly String _PluginDescription;

        /// <summary>
        /// The Id of the Plugin
        /// </summary>
        private readonly String _PluginId;

        /// <summary>
        /// The Version of the Plugin
        /// </summary>
        private readonly String _PluginApiVersion;

        /// <summary>
        /// Indicates whether the plugin has been disposed
        /// </summary>
        private bool _disposed;

        #endregion fields

        #region Properties

        /// <summary>
        /// Gets or sets the Polling interval for the autoupdater.
        /// </summary>
        /// <value>
        /// The polling Interval.
        /// </value>
        public int PollingInterval
        {
            get
            {
                // The updater takes seconds and keeps milliseconds, so dividing by 1000 reads the
                // value back in seconds, as it was written.
                return _AutoUpdater.PollingInterval / 1000;
            }

            set
            {
                // The value is handed straight to the updater with no range check, so zero or
                // negative values reach it as they are.
                _AutoUpdater.PollingInterval = value;
            }
        }

        /// <summary>
        /// Indicates whether Auto Update is enabled for this instance.
        /// </summary>
        public bool IsAutoUpdateEnabled
        {
            get
            {
                return _AutoUpdater.IsAutoUpdateEnabled;
            }
            set
            {
                _AutoUpdater.IsAutoUpdateEnabled = value;
            }
        }

        /// <summary>
        /// Initial Delay before check for update is performed
        /// </summary>
        public int InitialCheckForUpdateDelay
        {
            get { return _AutoUpdater.InitialCheckForUpdateDelay; }
            set
            {
                _AutoUpdater.InitialCheckForUpdateDelay = value;
            }
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public IProductExperienceSettings Settings
        {
            get
            {
                // Returns null when the updater has no settings helper. When it has one, it
                // returns the helper's SettingsCopy rather than its live settings object.
                return _AutoUpdater.DefaultAppSettingsHelper?.SettingsCopy;
            }
            set
            {
                Log.Info("New ProductExperienceSettings Assigned by the plugin.");
                // When there is no settings helper, the assignment is dropped without notice,
                // although the log line above is still written.
                _AutoUpdater.DefaultAppSettingsHelper?.UpdateDefaultSettings(value);
            }
        }

        /// <summary>
        /// Enables or Disables Trigger workflow for AU Plulgin
        /// When this is set to true the Plugin can accept triggers from the consumer agent to perform specific activities.
        /// To Make the plugin to utilize the trigger workflow the consumer needs to make this flag to true.
        /// </summary>
        /// <value>
        /// <c>true</c> if [enable triggered states]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableTriggeredStates
        {
            get
            {
                return _AutoUpdater.EnableTriggeredStates;
            }
            set
            {
                _AutoUpdater.EnableTriggeredStates = value;
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Occurs when the auto updater reports a status change.
        /// </summary>
        public event EventHandler<IAutoUpdateStatusArgs> AutoUpdateStatusEvent;

        /// <summary>
        /// Occurs when the auto updater reports an error.
        /// </summary>
        public event EventHandler<IAutoUpdateErrorArgs> AutoUpdateErrorEvent;

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="AutoUpdaterPlugin" /> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        public AutoUpdaterPlugin(IAgent agent) : this(agent, "AU") { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoUpdaterPlugin" /> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="logId">The log identifier.</param>
        public AutoUpdaterPlugin(IAgent agent, string logId) : base(agent, logId)
        {
            // The same helper supplies settings to the manifest download and the update manager,
            // and is also passed to the updater, so all of them start from one settings source.
            ISettingsHelper helper = new SettingsHelper(this.Agent);
            // Instantiate dependencies and inject down the chain        
            _AutoUpdater = new AutoUpdater(new DownloadManager(Downloader.BITSDownloader.FileDownloader.Instance),
                                            new ManifestDownload(new ManifestDownloadClientWrapper(), helper.Settings),
                                            new ManifestProcessor(new DefaultProductVersionCheck(new NativeMethods()).DefaultProductVersionCheckCallback),
                                            new UpdateManager(agent.ProductName.RemoveWhiteSpace(), helper.Settings),
                                            helper);

            // Both subscriptions are removed again in Dispose. Any new subscription added here
            // needs a matching removal there, or the updater keeps this plugin alive.
            _AutoUpdater.AutoUpdateStatusEvent += OnAutoUpdaterStatusEvent;
            _AutoUpdater.AutoUpdateErrorEvent += OnAutoUpdaterErrorEvent;

            // Assign Log instance for all consumers
            AutoUpdate.Log.LogInstance = Log;

            // The attribute is searched with inheritance enabled, so a derived plugin without its
            // own attribute reports the values from this class. If no attribute is found, all four
            // fields stay null.
            var attribute = Attribute.GetCustomAttribute(GetType(), typeof(PluginAttribute), true) as PluginAttribute;
            if (attribute != null)
            {
                _PluginName = attribute.Name;
                _PluginDescription = attribute.Description;
                _PluginId = attribute.Id;
                _PluginApiVersion = attribute.Version;
            }

            // ProductName is assigned after the event wiring, so status or error events raised
            // during construction are already forwarded.
            _AutoUpdater.ProductName = agent.ProductName;

            // Polling interval of one day in seconds
            _AutoUpdater.PollingInterval = 60 * 60 * 24;
        }

        #endregion

        #region IAutoUpdate implementation
        /// <summary>
        /// Raises the trigger from consumer.
        /// This will trigger the plugin to either check for update or check to install from already downloaded artifacts
        /// depending on the trigger
        /// </summary>
        /// <param name="trigger">The trigger.</param>
        public void RaiseTrigger(StateTrigger trigger)
        {
            Log.Trace($"AutoUpdaterPlugin - RaiseTrigger - Received {trigger} from product...");

            // When triggered states are disabled, the trigger is only logged and dropped. The
            // caller gets no error and no event.
            if (EnableTriggeredStates)
            {
                // Bypasses the Timer and the plugin determines if it needs 
                // to perform check for update or install for update based on the Trigger            
                _AutoUpdater.RaiseTrigger(trigger);
                // This return keeps the "ignoring" trace from being logged after a trigger that
                // was actually forwarded.
                return;
            }

            // Ignore the state transition
            Log.Trace($"AutoUpdaterPlugin - RaiseTrigger - EnableTriggeredStates is set to false. Ignoring state trigger...");
        }

        /// <summary>
        /// Adds a client-side registration for update checking for
        /// updated releases.
        /// </summary>
        /// <param name="registrationName">Registration Name</param>
        /// <param name="cdnUri">CDN URI where agent plugin will look for updates.</param>
        /// <param name="manifestFileName">Name of the manifest file on the update server</param>
        /// <param name="sslCertVerifier"> Certificate specific to provisioned cert secured TLS. </param>
        /// <param name="manifestCertificateVerifier"> Public key to validate signed manifest. </param>
        /// <param name="fileCertificateVerifier"> Public key to validate updates. </param>
        /// <param name="registrationRebootSettingsOverride"> Optional reboot settings that will supersede manifest reboot settings. </param>
        /// <param name="productUpgradeCheckCallback"> Optional reboot callback to inform client of a product upgrade instead. </param>
        /// <remarks>A full CDN URI should be specified in <paramref name="cdnUri"/> which includes path to any sub-directories or parameters.
        /// The path to a file, if present in the <paramref name="cdnUri"/> will be ignored.</remarks>
        public void RegisterForUpdates(string registrationName,
                                        string cdnUri,
                                        string manifestFileName,
                                        ISslCertVerifier sslCertVerifier,
                                        IJsonSigningVerifier manifestCertificateVerifier,
                                        IFileSigningVerifier fileCertificateVerifier,
                                        RegistrationRebootSettings registrationRebootSettingsOverride = null,
                                        Func<IProductUpgradeCheckInfo, IReleaseInfo> productUpgradeCheckCallback = null)
        {
            // An empty string is also rejected with ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(cdnUri))
            {
                throw new ArgumentNullException(nameof(cdnUri));
            }

            // The scheme is checked before the general URL check, so a non-HTTPS address is
            // reported as insecure even when it is malformed as well.
            if (!cdnUri.IsSecure())
            {
                throw new ArgumentException("cdnUri Please provide a secure url(Only https).");
            }

            if (!cdnUri.IsValidUrl())
            {
                throw new ArgumentException("cdnUri Please provide a valid url.");
            }

            // Duplicate or null registration names are not checked here. Whether
            // AddRegistrationConfig rejects them is up to the updater.
            _AutoUpdater.AddRegistrationConfig(new RegistrationConfig(registrationName, cdnUri, manifestFileName, sslCertVerifier
                , manifestCertificateVerifier, fileCertificateVerifier, registrationRebootSettingsOverride, productUpgradeCheckCallback));
        }

        /// <summary>
        /// Adds a client-side registration for update checking for
        /// updated releases.
        /// </summary>
        /// <param name="registrationName">Registration Name</param>
        /// <param name="cdnUri">CDN URI where agent plugin will look for updates.</param>
        /// <param name="manifestFileName">Name of the manifest file on the update server</param>
        /// <param name="sslCertVerifier"> Certificate specific to provisioned cert secured TLS. </param>
        /// <param name="manifestCertificateVerifier"> Public key to validate signed manifest. </param>
        /// <param name="fileCertificateVerifier"> Public key to validate updates. </param>
        /// <param name="registrationRebootSettingsOverride"> Optional reboot settings that will supersede manifest reboot settings. </param>
        /// <param name="productUpgradeCheckCallback"> Optional reboot callback to inform client of a product upgrade instead. </param>
        /// <remarks>A full CDN URI should be specified in <paramref name="cdnUri"/> which includes path to any sub-directories or parameters.
        /// The path to a file, if present in the <paramref name="cdnUri"/> will be ignored.</remarks>
        public void RegisterForUpdates(string registrationName,
                                        Uri cdnUri,
                                        string manifestFileName,
                                        ISslCertVerifier sslCertVerifier,
                                        IJsonSigningVerifier manifestCertificateVerifier,
                                        IFileSigningVerifier fileCertificateVerifier,
                                        RegistrationRebootSettings registrationRebootSettingsOverride = null,
                                        Func<IProductUpgradeCheckInfo, IReleaseInfo> productUpgradeCheckCallback = null)
        {
            // A null Uri throws NullReferenceException here rather than ArgumentNullException. The
            // absolute URI then goes through the same HTTPS and validity checks as the string
            // overload.
            RegisterForUpdates(registrationName, cdnUri.AbsoluteUri, manifestFileName, sslCertVerifier, manifestCertificateVerifier
                , fileCertificateVerifier, registrationRebootSettingsOverride, productUpgradeCheckCallback);
        }

        #endregion

        #region Public Overridden Methods

        /// <summary>
        /// Should return information pertaining to the Plugin
        /// All mandatory fields must be filled in as defined in the Lorvenia.Common.AgentPluginInfo,
        /// failure to do so will result in plugin initialization failures
        /// </summary>
        /// <returns>
        /// Plugin Info needed by the framework for display
        /// </returns>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            var pluginInfo = new AgentPluginInfo();
            // If the id does not parse, for example because the attribute was absent, the result
            // is ignored and the GUID is left as Guid.Empty.
            Guid.TryParse(_PluginId, out var guid);
            pluginInfo.PluginName = _PluginName;
            pluginInfo.PluginGuid = guid;
            pluginInfo.PluginApiVersion = _PluginApiVersion;
            pluginInfo.PluginDescription = _PluginDescription;
            // The state is read live on every call, so the info reflects the updater at the moment
            // it is queried.
            pluginInfo.PluginState = _AutoUpdater.State.ToString();

            return pluginInfo;
        }
        #endregion

        #region Overrideable method implementation

        /// <summary>
        /// Executed when the plugin starting event is triggered.
        /// Derived classes that wish to change the functionality of OnPluginStarting should override this function
        /// </summary>
        protected override void OnPluginStarting()
        {
            _AutoUpdater.StartAutoUpdater();
        }

        /// <summary>
        /// Executed when the plugin stopping event is triggered
        /// Derived Classes that wish to change the functionality of OnPluginStopping should override this function
        /// </summary>
        protected override void OnPluginStopping()
        {
            _AutoUpdater.StopAutoUpdater();
        }
        #endregion

        #region private methods

        /// <summary>
        /// Raises the <see cref="E:AutoUpdateStatusEvent" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IAutoUpdateStatusArgs" /> instance containing the event data.</param>
        private void OnAutoUpdaterStatusEvent(object sender, IAutoUpdateStatusArgs e)
        {
            // Sender is replaced with the plugin so that consumers never see the internal updater.
            // The event args are passed on unchanged.
            this.AutoUpdateStatusEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="E:AutoUpdateErrorEvent" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="IAutoUpdateErrorArgs" /> instance containing the event data.</param>
        private void OnAutoUpdaterErrorEvent(object sender, IAutoUpdateErrorArgs e)
        {
            this.AutoUpdateErrorEvent?.Invoke(this, e);
        }
        #endregion

        #region IDisposable Support
        /// <summary>
        /// Handles Disposal of the plugin and allows the plugin to be properly cleaned up
        /// before being removed from memory
        /// Derived classes should override this function in order to properly dispose the plugins resources
        /// call base.Dispose(disposing) within the function to ensure that the base class is properly disposed as well
        /// </summary>
        /// <param name="disposing">determines whether or not the derived class's resources should be freed. true if disposing should
        /// occur, false to finalize only</param>
        protected override void Dispose(bool disposing)
        {
            // Repeated calls return before reaching base.Dispose. A call with disposing false does
            // not set the flag, so a later call with true still unsubscribes.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _AutoUpdater.AutoUpdateStatusEvent -= OnAutoUpdaterStatusEvent;
                _AutoUpdater.AutoUpdateErrorEvent -= OnAutoUpdaterErrorEvent;         
                // The flag is set only on the managed path, after the handlers are removed.
                _disposed = true;
            }

            // Runs on both the managed and the finalizer path, but only the first time that
            // disposing is true.
            base.Dispose(disposing);
        }

        #endregion
    }
}
