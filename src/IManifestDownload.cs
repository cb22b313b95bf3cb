using System;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using System.Threading.Tasks;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Downloader.Interfaces;
using Torritix.Client.Framework.Security.Interfaces;
using System.Security.Cryptography.X509Certificates;
using Torritix.Client.Framework.Security;
using System.Net.Http;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Download Manager event arguments related objects packaged here and sent to the download manager
    /// Internal event args are wrapped as we don't anticipate them being used by plug-ins
    /// </summary>
    internal interface IManifestDownloadResult
    {
        /// <summary>
        /// Final result of manifest download
        /// </summary>
        ManifestResult ManifestResult { get; }

        /// <summary>
        /// Registration configuration for this result
        /// RegistrationConfig can answer for the source of the manifest and schema info
        /// </summary>
        IRegistrationConfig Registration { get; }

        /// <summary>
        /// Raw and unsigned manifest reflects the basic content that was returned from the server
        /// Signed here means validation of the outer JSON envelope before we strip that off.
        /// If manifest validation fails, then this field will be blank (string)
        /// </summary>
        Manifest RawManifest { get; }
    }

    /// <summary>
    /// Support code wrapper for AutoUpdater's manifest content download code 
    /// </summary>
    internal interface IManifestDownload
    {
        /// <summary>
        /// This event is raised at the conclusion of a manifest download.
        /// </summary>
        event EventHandler<IManifestDownloadResult> ManifestDownloadResultEvent;

        /// <summary>
        /// Async download, which, when done, raises the manifest download result event.
        /// !Important Note!
        /// Subscribers to this class's event should use BeginInvoke(method as delegate,..)
        /// to prevent a recursive call back onto hosted code.
        /// </summary>
        /// <param name="registrationConfig">Communication channel configuration</param>
        void DownloadManifest(IRegistrationConfig registrationConfig);
    }

    /// <summary>
    /// Interface supporting manifest downloads
    /// </summary>
    internal interface IManifestDownloadClientWrapper
    {
        /// <summary>
        /// Interface for the pseudo TPL setup...
        /// </summary>
        /// <param name="manifestUrl">Server URI to fetch</param>
        /// <param name="webRequestHandler">handler holding security-related (cert checking) callback</param>
        /// <returns></returns>
        Task<byte[]> GetBytesAsync(string manifestUrl, HttpMessageHandler webRequestHandler);
    }
}
