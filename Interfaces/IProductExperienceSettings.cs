using System.Collections.Generic;

namespace Torritix.Client.Framework.AutoUpdate.Interfaces
{
    /// <summary>
    /// Folders and install choices of the auto updater; folders are relative to the agent data folder.
    /// </summary>
    public interface IProductExperienceSettings
    {
        bool AllowInteractiveInstalls { get; set; }
        string DependencyExtractionDirectory { get; set; }
        string InstallerDownloadsDirectory { get; set; }
        string ManifestDownloadsDirectory { get; set; }
        string UpdateManagerLoggingRootDirectory { get; set; }
    }

    /// <summary>
    /// A product of the manifest and the releases of it that suit this machine.
    /// </summary>
    public interface IProductUpgradeCheckInfo
    {
        string ProductName { get; }
        string UpgradeCode { get; }
        List<IReleaseInfo> ReleasesAvailable { get; }
    }

    public interface IReleaseInfo
    {
        string Version { get; }
        InstallPackageType PackageType { get; }
        string MinimumVersionDependency { get; }
    }

    /// <summary>
    /// Reboot settings of a registration; they supersede the manifest's. Times are in minutes.
    /// </summary>
    public class RegistrationRebootSettings
    {
        public bool RebootDialogEnabled { get; set; } = true;
        public int SnoozeNagFrequency { get; set; }
        public int MaxSnoozes { get; set; }
        public int ForceRebootTime { get; set; }
    }
}
