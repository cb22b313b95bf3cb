using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Downloader.Interfaces;
using IO = System.IO;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Download Manager implementation. Use Download to initiate asynchronous operation.
    /// If <see cref="DuplicateRegistrationException"/> is thrown, the caller is responsible for either catching
    /// the exception or changing download settings that use the same registration for another IDownloadManager.
    /// If the manifest did not contain any installable items no file downloads are initiated and event DownloadResultEvent is fired
    /// IMPORTANT NOTE ABOUT MULTIPLE INSTANCES:
    /// IDownloadManager supports multiple instances if each instance has a unique Download() call. However, only one
    /// instance receives a DownloadResultEvent. Never use the same instance to pass more than one registrationConfig.
    /// </summary>
    internal class DownloadManager : IDownloadManager
    {
        #region fields

        /// <summary>
        /// The downloader is shared, and events for jobs owned by other instances arrive here as
        /// well. Such events are filtered by job id.
        /// </summary>
        private readonly IDownloader _Downloader;

        /// <summary>
        /// Maps job id to the pending result. An entry exists only while its job is in flight and
        /// is removed on success or error.
        /// </summary>
        private readonly Dictionary<string, DownloadResult> _JobData;

        /// <summary>
        /// Guards _JobData, because completion callbacks arrive on downloader threads while
        /// Download runs on the caller's thread.
        /// </summary>
        private readonly Object _Lock;

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when the download manager is completes a download operation.
        /// </summary>
        public event EventHandler<IDownloadResult> DownloadResultEvent;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new IDownloadManager instance using a provided IDownloader.
        /// </summary>
        /// <param name="downloader"> Instance of downloader object, which has been initialized. </param>
        internal DownloadManager(IDownloader downloader)
        {
            // The downloader dependency can never be null
            _Downloader = downloader ?? throw new ArgumentNullException(nameof(downloader)); 
            // Handlers are attached in the constructor and never detached, so the downloader keeps
            // this instance reachable.
            _JobData = new Dictionary<string, DownloadResult>();
            _Lock = new Object();

            Log.Debug("Performing download success subscription");
            _Downloader.DownloadComplete += OnDownloadComplete;
            Log.Debug("Performing download error subscription");
            _Downloader.DownloadError += OnDownloadError;
            Log.Debug("Performing log entry request subscription");
            _Downloader.LogEntryRequest += OnLogEntryRequest;
        }
        #endregion


        #region IDownloadManager implementation

        /// <summary>
        /// Performs an asynchronous download operation based on the supplied parameters.
        /// Results are passed back to the client via DownloadResultEvent.
        /// If the manifest did not contain any installable items no file downloads are initiated and event DownloadResultEvent is fired
        /// IMPORTANT NOTE ABOUT MULTIPLE INSTANCES:
        /// IDownloadManager supports multiple instances if each instance has a unique Download() call. However, only one
        /// instance receives a DownloadResultEvent. Never use the same instance to pass more than one registrationConfig.
        /// </summary>
        /// <param name="registrationConfig"> Registration configuration, which is used to build the CDN download request. </param>
        /// <param name="analyzedManifest"> The manifest, which is used to obtain a destination directory. </param>
        /// <param name="settings"> The product experience settings which contains the InstallerDownloadsDirectory. </param>
        /// <exception cref="DuplicateRegistrationException">An active download for the specified registration configuration is already in progress.</exception>
        public void Download(IRegistrationConfig registrationConfig, Manifest analyzedManifest, IProductExperienceSettings settings)
        {
            try
            {
                // Verify duplication of registration usage
                lock (_Lock)
                {
                    // The duplicate check only sees registrations that currently have a job in
                    // flight. A registration whose files were all on disk never appears in
                    // _JobData. The check and the later Add are not under one lock, so two
                    // concurrent calls for the same config can both pass.
                    if (_JobData.Any(result => result.Value.RegistrationConfig.Equals(registrationConfig)))
                    {
                        throw new DuplicateRegistrationException("Registration configuration is already being used in an active BITS job!");
                    }
                }
                 
                LogAnalyzedManifestDetails(analyzedManifest);

                // Throws if the config or manifest is null. This constructor is the null check for
                // both.
                DownloadResult downloadResult = new DownloadResult(registrationConfig, analyzedManifest);

                // Products, Releases or Installables lists that are null throw here, although the
                // logging above tolerates them.
                var candidates = downloadResult.ProcessedManifest.Products.SelectMany(p => p.Releases)
                    .SelectMany(r => r.Installables).ToList();

                if (candidates.Any())
                {
                    DownloadRequestedItems(candidates, downloadResult, registrationConfig.CdnUri, settings.InstallerDownloadsDirectory);
                }
                else
                {
                    // With no candidates the result is raised at once, with its default outcome.
                    Log.Info("Manifest did not contain any installable items.");
                    this.DownloadResultEvent?.Invoke(this, downloadResult);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An exception occured during the download set up process");
                Log.Trace(ex.ToString());
                // Rethrown after logging, so the caller sees DuplicateRegistrationException and
                // any setup failure.
                throw;
            }
        }

        /// <summary>
        /// Downloads the requested items.
        /// </summary>
        /// <param name="downloadCandidates">The download candidates.</param>
        /// <param name="downloadResult">The download result.</param>
        /// <param name="cdnUri">The cdn URI.</param>
        /// <param name="destinationFilePath">The destination file path.</param>
        /// <exception cref="BitsJobKickOffFailureException">BITS job failed to kick off download operation!</exception>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void DownloadRequestedItems(IEnumerable<Manifest.InstallableItem> downloadCandidates, DownloadResult downloadResult, string cdnUri, string destinationFilePath)
        {
            try
            {
                Log.Debug("Entering DownloadRequestedItems");

                List<FileDownload> files = new List<FileDownload>();

                // Add any requesting accounts with write only permissions to the installable files folder
                HelperMethods.SetAclsForDirectoryAfterCreation(destinationFilePath);

                foreach (var candidate in downloadCandidates)
                {
                    // A file whose on-disk hash check fails or throws is counted as absent and
                    // downloaded again.
                    if (!IsInstallerOnDisk(candidate, destinationFilePath))
                    {
                        var file = new FileDownload
                        {
                            SourceUrl = cdnUri.Combine(candidate.FilePath),
                            DestinationFileName = IO.Path.Combine(destinationFilePath, IO.Path.GetFileName(candidate.FilePath) ?? throw new InvalidOperationException()),
                            HashType = (VerificationCodeType)candidate.HashType,
                            Hash = candidate.Hash,
                        };

                        LogFileDetails(file);

                        files.Add(file);
                    }
                    else
                    {
                        Log.Info($"Skipping download of {IO.Path.GetFileName(candidate.FilePath)}.");
                    }
                }

                if (files.Any())
                {
                    // All missing files go into one job, so the result is a single success or
                    // failure for the whole set.
                    InitiateDownload(files, downloadResult);
                }
                else
                {
                    // All of the files were on disk, return a successful download
                    downloadResult.InstallableItemDownloadResult = DownloadResultEnum.Success;
                    // When every file is already present, the event is raised synchronously on the
                    // caller's thread, before Download returns.
                    this.DownloadResultEvent?.Invoke(this, downloadResult);
                }

                Log.Debug("Exiting DownloadRequestedItems");
            }
            catch (Exception ex)
            {
                Log.Error($"An exception occured when trying to initiate the file download process from {downloadResult.RegistrationConfig.CdnUri}.");
                Log.Trace(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Create a job and associate the downloadResult with the job id.
        /// </summary>
        /// <param name="files">The files.</param>
        /// <param name="downloadResult"></param>
        /// <exception cref="BitsJobKickOffFailureException"></exception>
        private void InitiateDownload(List<FileDownload> files, DownloadResult downloadResult)
        {
            // The job name uses the short time, so it is only minute-resolution and not unique.
            // Jobs are told apart by JobId instead. Empty network credentials are supplied.
            // The lock is held from the start of the job until its id is stored, so a completion
            // arriving on a downloader thread waits for its entry.
            JobContext jc;
            lock (_Lock)
            {
                jc = _Downloader.Download("job@" + DateTime.Now.ToShortTimeString(), files, new NetworkCredential());

                if (jc != null)
                {
                    // Tag the registration config and the Job ID so that we can send it back to the client asynchronously
                    _JobData.Add(jc.JobId, downloadResult);
                }
            }

            if (jc != null)
            {
                Log.Trace($"Job with id: {jc.JobId} was initiated successfully");
            }
            else
            {
                // A null job context is the only signal of failure to start. Nothing is stored in
                // _JobData, so the registration can be retried.
                throw new BitsJobKickOffFailureException("BITS job failed to kick off download operation!");
            }
        }
        #endregion

        #region Private event handlers
        /// <summary>
        /// Handles the DownloadComplete event of the Downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="DownloadEventArgs" /> instance containing the event data.</param>
        private void OnDownloadComplete(object sender, DownloadEventArgs args)
        {
            // Test to ensure the download completed succesfully
            if (!args.IsChecksumValidationSuccessful)
            {
                // A completed job whose checksum failed is routed to the error path, where error
                // code 0 with no reason is classed as a validation failure.
                ProcessDownloadError(args.JobId, args.ErrorCode, args.ErrorReason);
            }
            else
            {
                ProcessDownloadSuccess(args.JobId);
            }
        }

        /// <summary>
        /// Handles the DownloadError event of the Downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="DownloadEventArgs" /> instance containing the event data.</param>
        private void OnDownloadError(object sender, DownloadEventArgs args)
        {
            ProcessDownloadError(args.JobId, args.ErrorCode, args.ErrorReason);
        }

        /// <summary>
        /// Handles the LogEntryRequest event of the Downloader control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="LogRequestArgs"/> instance containing the event data.</param>
        private void OnLogEntryRequest(object sender, LogRequestArgs e)
        {
            Log.Info($"Log trace from BITS Library: {e.Entry} reported from {e.ModuleId}");
        }
        #endregion

        #region Private Helper Functions

        /// <summary>
        /// Processes the download success. Annotates results with a DownloadResultEnum.Success.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        private void ProcessDownloadSuccess(string jobId)
        {
            try
            {
                Log.Info($"Job with id: {jobId} completed successfully.");

                DownloadResult downloadResult;

                lock (_Lock)
                {
                    if (_JobData.ContainsKey(jobId))
                    {
                        // Removed under the lock, so a second notification for the same job is
                        // treated as foreign and the result is raised only once.
                        downloadResult = _JobData[jobId];
                        downloadResult.InstallableItemDownloadResult = DownloadResultEnum.Success;
                        _JobData.Remove(jobId);
                    }
                    else
                    {
                        Log.Warning($"Ignoring successful download notification for job {jobId}. Its not owned by this instance of download manager.");
                        return;
                    }
                }

                // Raised outside the lock, so handlers can call Download again without deadlock.
                DownloadResultEvent?.Invoke(this, downloadResult);
            }
            catch (Exception ex)
            {
                Log.Error("An exception occured when trying to pass the downloaded candidates back to the plugin");
                // Swallowed, because this runs on a downloader callback where there is no caller
                // to rethrow to.
                Log.Trace(ex.ToString());
            }
        }

        /// <summary>
        /// Processes the download error.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="errorReason">The error reason.</param>
        private void ProcessDownloadError(string jobId, int errorCode, string errorReason)
        {
            DownloadResult downloadResult;

            lock (_Lock)
            {
                if (_JobData.ContainsKey(jobId))
                {
                    downloadResult = _JobData[jobId];
                }
                else
                {
                    Log.Warning($"Ignoring download error notification for job {jobId}. Its not owned by this instance of download manager.");
                    return;
                }

                // Any nonzero code or any reason counts as a transfer failure. Only a clean code
                // with no reason is classed as a checksum failure.
                if (errorCode != 0 || !String.IsNullOrEmpty(errorReason))
                {
                    downloadResult.InstallableItemDownloadResult = DownloadResultEnum.DownloadFailed;
                    Log.Info($"Job with id: {jobId} did not finish.");
                    Log.Trace($"Error Code: {errorCode}");
                    Log.Trace($"Error Reason: {errorReason}");
                }
                else
                {    //If CRC is wrong
                    downloadResult.InstallableItemDownloadResult =
                        DownloadResultEnum.ValidationFailed;
                    Log.Info($"Job with id: {jobId} was downloaded but failed Checksum validation");
                }
            
                _JobData.Remove(jobId);
            }

            // Raised outside the lock, just as on the success path. This method has no try/catch,
            // so a throwing handler propagates into the downloader callback.
            DownloadResultEvent?.Invoke(this, downloadResult);
        }

        /// <summary>
        /// Logs the file download details.
        /// </summary>
        /// <param name="fileDownload">The file download.</param>
        private void LogFileDetails(FileDownload fileDownload)
        {
            Log.Info($"Candidate url: {fileDownload.SourceUrl}");
            Log.Info($"Candidate destination dir: {fileDownload.DestinationFileName}");
            Log.Info($"Candidate Hash Type: {fileDownload.HashType}");
            Log.Info($"Candidate Hash: {fileDownload.Hash}");
        }

        /// <summary>
        /// Determines whether the installer is on disk with the same checksum
        /// </summary>
        /// <param name="candidate"></param>
        /// <param name="destinationFilePath"></param>
        /// <returns></returns>
        private bool IsInstallerOnDisk(Manifest.InstallableItem candidate, string destinationFilePath)
        {
            try
            {
                // Compares against the same flattened destination name that the download uses, so
                // the skip test and the download target agree.
                return InstallerHashUtil.CompareInstallerHash(IO.Path.Combine(destinationFilePath, IO.Path.GetFileName(candidate.FilePath) ?? throw new InvalidOperationException()), candidate.Hash);
            }
            catch (Exception ex)
            {
                Log.Error($"An error occurred while trying to determine if {IO.Path.GetFileName(candidate.FilePath)} is on disk.");
                Log.Trace(ex.ToString());
            }

            // Errors are logged and reported as not on disk, so the file is downloaded rather than
            // wrongly skipped.
            return false;
        }

        /// <summary>
        /// Logs the analyzed manifest details.
        /// </summary>
        /// <param name="analyzedManifest">The analyzed manifest.</param>
        internal void LogAnalyzedManifestDetails(Manifest analyzedManifest)
        {
            // Only logs. A null manifest is ignored here and rejected later by the DownloadResult
            // constructor.
            if (analyzedManifest == null)
            {
                return;
            }

            Log.Trace($"Opening manifest \"{analyzedManifest.Title}\"");
            analyzedManifest.Products?.ForEach(product =>
            {
                product.Releases?.ForEach(release =>
                {
                    Log.Trace($"Found new version {release.Version}, upgrade from minimum version {release.MinimumUpgradableVersion}");
                    release.Installables?.ForEach(installable =>
                    {
                        Log.Trace($"Found installable for {installable.Architecture}: {installable.FilePath}");
                    });
                });
            });

            if (analyzedManifest.RebootSettings != null)
            {
                Log.Trace($"Found reboot settings: rebootDialogEnabled={analyzedManifest.RebootSettings.RebootDialogEnabled}, " +
                          $"snoozeNagFrequency={analyzedManifest.RebootSettings.SnoozeNagFrequency}, " +
                          $"maxSnoozes={analyzedManifest.RebootSettings.MaxSnoozes}, " +
                          $"forceRebootTime={analyzedManifest.RebootSettings.ForceRebootTime}");
            }
        }
        #endregion
    }
}
