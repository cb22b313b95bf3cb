/*
 * Downloads a product manifest from the CDN, checks its signature, then deserializes and validates
 * it, reporting the outcome through ManifestDownloadResultEvent instead of a return value.
 * DownloadManifest starts the work and returns before it finishes; the event later carries
 * Success, ValidationFailed or DownloadFailed. The bytes are written to a file in the manifest
 * downloads directory so the verifier can read them, and the finally block deletes that file
 * whatever the outcome. Handlers attached after the result is raised never see it.
 */
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Torritix.Client.Framework.AutoUpdate
{
    internal class ManifestDownload : IManifestDownload
    {
        private readonly IManifestDownloadClientWrapper _ManifestDownloadClientWrapper;
        private readonly IProductExperienceSettings _ProductExperienceSettings;

        public event EventHandler<IManifestDownloadResult> ManifestDownloadResultEvent;

        public ManifestDownload(IManifestDownloadClientWrapper manifestDownloadClientWrapper, IProductExperienceSettings productExperienceSettings)
        {
            _ManifestDownloadClientWrapper = manifestDownloadClientWrapper;
            _ProductExperienceSettings = productExperienceSettings;
        }

        public void DownloadManifest(IRegistrationConfig registrationConfig)
        {
            // Returns when the async method first yields; download results, including failures
            // caught inside, come back only through the event.
            DownloadManifestFromSourceAsync(registrationConfig);
        }

        private async void DownloadManifestFromSourceAsync(IRegistrationConfig registrationConfig)
        {
            string manifestUri = registrationConfig.CdnUri.Combine(registrationConfig.ManifestFilename);
            // Stays null until the file has been written, so the finally block deletes only a file
            // that this call created.
            string manifestPath = null;
            Log.Info("Manifest url info is: " + manifestUri + ", downloading manifest.");
            try
            {
                // A new handler is built for each request, so certificate checks use this
                // registration's CdnCertVerifier.
                HttpMessageHandler messageHandler = InitializeHandlerForWebRequest(registrationConfig);
                byte[] manifestBytes = await _ManifestDownloadClientWrapper.GetBytesAsync(manifestUri, messageHandler);
                manifestPath = WriteManifestContentToFile(manifestBytes, registrationConfig);
                string manifestJson;
                // The file is held under FileLock while it is verified. A status of 0 means
                // success, and the JSON parsed below is the text the verifier hands back.
                using (FileLock fileLock = new FileLock(manifestPath, false))
                {
                    int status = registrationConfig.ManifestSignatureVerifier.Verify(fileLock, out manifestJson);
                    if (status != 0)
                    {
                        Log.Error("Unable to open file for verification or signature verification failed.");
                        SignalDownloadResultToSubscriber(registrationConfig, null, ManifestResult.ValidationFailed);
                        // Returning here still runs the finally block, so the file is deleted
                        // after a failed verification too.
                        return;
                    }
                }
                Manifest manifestObject = ConvertJsonToManifest(manifestJson);
                Log.Trace("Manifest \"" + manifestObject.Title + "\" was created successfully.");
                SignalDownloadResultToSubscriber(registrationConfig, manifestObject, ManifestResult.Success);
            }
            catch (Exception exception)
            {
                // Any failure in the download, the write or parsing lands here, including
                // validation errors thrown by ConvertJsonToManifest, and all of them are reported
                // as DownloadFailed rather than ValidationFailed.
                Log.Error(exception.Message);
                Log.Debug(exception.ToString());
                SignalDownloadResultToSubscriber(registrationConfig, null, ManifestResult.DownloadFailed);
            }
            finally
            {
                if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
                    File.Delete(manifestPath);
            }
        }

        private string WriteManifestContentToFile(byte[] manifestBytes, IRegistrationConfig registrationConfig)
        {
            // Directory ACLs are applied before writing, and the file gets the default restricted
            // file ACL right after it is written.
            HelperMethods.SetAclsForDirectoryAfterCreation(_ProductExperienceSettings.ManifestDownloadsDirectory);
            // The file name comes from the registration, so a later download for the same
            // registration overwrites the same file.
            string manifestFilePath = Path.Combine(_ProductExperienceSettings.ManifestDownloadsDirectory, registrationConfig.ManifestFilename);
            File.WriteAllBytes(manifestFilePath, manifestBytes);
            File.SetAccessControl(manifestFilePath, FileSystemAcls.GetDefaultRestrictedAclsForFiles());
            return manifestFilePath;
        }

        private HttpMessageHandler InitializeHandlerForWebRequest(IRegistrationConfig registrationConfig)
        {
            // Redirects are not followed, so the request stays on the host named in manifestUri.
            return new WebRequestHandler
            {
                AllowAutoRedirect = false,
                ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(registrationConfig.CdnCertVerifier.Verify)
            };
        }

        internal Manifest ConvertJsonToManifest(string manifestContent)
        {
            Manifest manifestModel;
            using (MemoryStream memoryStreamJson = new MemoryStream(Encoding.UTF8.GetBytes(manifestContent)))
            {
                manifestModel = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(memoryStreamJson);

                List<ValidationResult> manifestResults = new List<ValidationResult>();
                // Passing true checks every validation attribute on the manifest, not only
                // Required. All error messages are joined with newlines into a single exception.
                if (!Validator.TryValidateObject(manifestModel, new ValidationContext(manifestModel), manifestResults, true))
                {
                    throw new Exception(string.Join(Environment.NewLine, Array.ConvertAll(manifestResults.ToArray(), o => o.ErrorMessage)));
                }
            }
            return manifestModel;
        }

        private void SignalDownloadResultToSubscriber(IRegistrationConfig registrationConfig, Manifest rawManifest, ManifestResult manifestResult)
        {
            IManifestDownloadResult manifestDownloadResult = new ManifestDownloadResult
            {
                ManifestResult = manifestResult,
                Registration = registrationConfig,
                RawManifest = rawManifest
            };
            // With no subscriber attached, the result is silently dropped.
            ManifestDownloadResultEvent?.Invoke(this, manifestDownloadResult);
        }
    }
}
