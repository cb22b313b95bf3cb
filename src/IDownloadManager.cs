using System;
using System.Linq;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.Downloader.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Downloader.BITSDownloader;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Download Manager event arguments
    /// Internal event args are wrapped (quarantined) as we don't anticipate them being used by plug-ins
    /// </summary>
    internal interface IDownloadResult
    {
        /// <summary>
        /// Final status of download
        /// </summary>
        DownloadResultEnum InstallableItemDownloadResult { get; } //after we wrapped the downloads up to one thing

        /// <summary>
        /// Registration configuration for this download result
        /// </summary>
        IRegistrationConfig RegistrationConfig { get; }

        /// <summary>
        /// Manifest of the result
        /// </summary>
        Manifest ProcessedManifest { get; }
    }

    /// <summary>
    /// Download Manager interface
    /// </summary>
    internal interface IDownloadManager
    {
        /// <summary>
        /// After each registration's files are downloaded or fail, these events are raised serially
        /// Consumers should anticipate that four registrations will cause this event to raise four times.
        /// </summary>
        event EventHandler<IDownloadResult> DownloadResultEvent;

        /// <summary>
        /// Download content from a manifest
        /// Content is only downloaded if the remote manifest is signed properly
        /// This is called from ManifestDownload upon completion of it fetching a manifest
        /// </summary>
        /// <param name="registrationConfig">Registration configuration</param>
        /// <param name="analyzedManifest">Manifest under processing</param>
        /// <param name="settings">Product experience settings</param>
        void Download(IRegistrationConfig registrationConfig, Manifest analyzedManifest, IProductExperienceSettings settings);
    }
}
