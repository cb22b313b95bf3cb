/*
 * Carries one manifest download outcome to event subscribers; RawManifest is null unless
 * ManifestResult is Success.
 */
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    internal class ManifestDownloadResult : IManifestDownloadResult
    {
        public ManifestResult ManifestResult { get; set; }
        public IRegistrationConfig Registration { get; set; }
        public Manifest RawManifest { get; set; }
    }
}
