/*
 * Downloads a manifest's bytes from a URL through an HttpClient built on the caller's handler,
 * behind IManifestDownloadClientWrapper.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    ///     Manifest Download wrapper to avoid the dll dependency
    /// </summary>
    internal class ManifestDownloadClientWrapper : IManifestDownloadClientWrapper
    {
        /// <inheritdoc />
        public async Task<byte[]> GetBytesAsync(string manifestUrl, HttpMessageHandler webRequestHandler)
        {
            // This constructor overload makes the client dispose the handler too, so the handler
            // passed in cannot be reused after the call.
            using (var manifestDownloader = new HttpClient(webRequestHandler))
            {
                ServicePointManagerSecurityProtocol.UseDefault(true);
                return await manifestDownloader.GetByteArrayAsync(manifestUrl);
            }
        }
    }
}
