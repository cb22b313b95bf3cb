namespace Torritix.Client.Framework.AutoUpdate.Common
{
    /// <summary>
    /// Install status of a product, written to the registry by the plug-in and the update manager
    /// service. NoStatus is zero.
    /// </summary>
    public enum InstallStatus
    {
        NoStatus,
        InstallPending,
        InstallSuccessNoRebootRequired,
        InstallSuccessRebootRequired,
        InstallFailed
    }
}
