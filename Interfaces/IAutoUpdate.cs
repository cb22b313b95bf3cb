using System;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Interfaces
{
    /// <summary>
    /// What a product uses of the auto update plug-in.
    /// </summary>
    public interface IAutoUpdate
    {
        /// <summary>
        /// Polling interval in seconds.
        /// </summary>
        int PollingInterval { get; set; }

        bool IsAutoUpdateEnabled { get; set; }

        /// <summary>
        /// Delay in seconds between a registration and the first check for updates.
        /// </summary>
        int InitialCheckForUpdateDelay { get; set; }

        IProductExperienceSettings Settings { get; set; }

        bool EnableTriggeredStates { get; set; }

        event EventHandler<IAutoUpdateStatusArgs> AutoUpdateStatusEvent;

        event EventHandler<IAutoUpdateErrorArgs> AutoUpdateErrorEvent;

        void RaiseTrigger(StateTrigger trigger);

        void RegisterForUpdates(string registrationName, string cdnUri, string manifestFileName, ISslCertVerifier sslCertVerifier,
            IJsonSigningVerifier manifestCertificateVerifier, IFileSigningVerifier fileCertificateVerifier,
            RegistrationRebootSettings registrationRebootSettingsOverride = null,
            Func<IProductUpgradeCheckInfo, IReleaseInfo> productUpgradeCheckCallback = null);

        void RegisterForUpdates(string registrationName, Uri cdnUri, string manifestFileName, ISslCertVerifier sslCertVerifier,
            IJsonSigningVerifier manifestCertificateVerifier, IFileSigningVerifier fileCertificateVerifier,
            RegistrationRebootSettings registrationRebootSettingsOverride = null,
            Func<IProductUpgradeCheckInfo, IReleaseInfo> productUpgradeCheckCallback = null);
    }

    public interface IAutoUpdateStatusArgs
    {
        AutoUpdateStatus Status { get; }
    }

    public interface IAutoUpdateErrorArgs
    {
        AutoUpdateError Error { get; }
    }

    public enum AutoUpdateStatus
    {
        WaitingForRegistration,
        WaitingForPoll,
        GettingManifest,
        WaitingToDownload,
        Downloading,
        DownloadComplete,
        Upgrading,
        UpgradeCompleted,
        Disabled
    }

    public enum AutoUpdateError
    {
        GetManifestError,
        InvalidManifestError,
        DownloadPayloadError,
        InvalidPayloadError,
        UpgradeSetupError,
        UpgradeError
    }

    /// <summary>
    /// Triggers a product can raise in triggered mode.
    /// </summary>
    public enum StateTrigger
    {
        Poll,
        Download,
        Install,
        Cancel
    }

    public enum Architecture
    {
        x86,
        x64,
        ArchAgnostic
    }

    public enum InstallPackageType
    {
        Msi,
        Exe
    }
}
