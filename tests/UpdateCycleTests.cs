/*
 * Drives the auto-update cycle through a CycleHarness. Each test queues manifest results and
 * serves installer bytes, then starts the harness and waits for a state. It then checks the
 * recorded states, statuses, errors, server requests and files in the downloads folder. xUnit
 * creates a fresh harness for each test and disposes it afterwards. The last test calls
 * DownloadManager directly with a downloader whose completion races its own return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Downloader.Interfaces;
using Torritix.Client.Framework.Security;
using Xunit;
using static Torritix.Client.Framework.AutoUpdate.StateMachineDefinitions.AutoUpdateState;
using static Torritix.Client.Framework.AutoUpdate.Tests.TestManifests;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class UpdateCycleTests : IDisposable
    {
        /// <summary>
        /// Picks the architecture code that matches this OS, so the reported installable applies
        /// here. 1 - ThisArchitecture gives the other code, for example 0 on a 64-bit machine.
        /// </summary>
        private static readonly int ThisArchitecture = Environment.Is64BitOperatingSystem ? 1 : 0;
        private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer payload");
        private readonly CycleHarness _Harness = new CycleHarness();

        public void Dispose()
        {
            _Harness.Dispose();
        }

        private void ReportManifest(string hash, int architecture = -1, string file = "x64/setup.exe")
        {
            string json = Json(Release("2.0.0.0", "1.0.0.0", Installable(file, architecture < 0 ? ThisArchitecture : architecture, hash)));
            _Harness.ManifestDownload.Results.Enqueue(Tuple.Create(ManifestResult.Success, json));
        }

        /// <summary>
        /// The tests expect the manifest's x64/setup.exe to be stored flat in the downloads folder
        /// under its file name.
        /// </summary>
        private string DownloadedInstaller => Path.Combine(_Harness.DownloadsFolder, "setup.exe");

        [Fact]
        public void ReportedManifest_IsAnalysedDownloadedValidatedAndHandedOff()
        {
            _Harness.Server.Files["x64/setup.exe"] = Installer;
            ReportManifest(CycleHarness.Sha256(Installer));

            _Harness.Start();
            _Harness.WaitForState(WaitForPoll, 2);

            // The first ten states trace one whole cycle, from Initialize back to WaitForPoll.
            // Take(10) ignores any later polls.
            Assert.Equal(string.Join(", ", new[] { Initialize, WaitForRegistration, CheckForExistingQ, WaitForPoll, GetManifests, AnalyzeManifests, Downloading, ValidateDownload, SetUpBootstrapper, WaitForPoll }), string.Join(", ", _Harness.States.Take(10)));
            // The DownloadComplete status is awaited before the subset check, which then only
            // requires that each listed status was raised at least once. Their order and any
            // repeats are ignored.
            _Harness.WaitUntil(() => _Harness.Statuses.Contains(Interfaces.AutoUpdateStatus.DownloadComplete), "DownloadComplete");
            Assert.Subset(new[] { Interfaces.AutoUpdateStatus.WaitingForRegistration, Interfaces.AutoUpdateStatus.WaitingForPoll, Interfaces.AutoUpdateStatus.GettingManifest,
                Interfaces.AutoUpdateStatus.WaitingToDownload, Interfaces.AutoUpdateStatus.Downloading, Interfaces.AutoUpdateStatus.DownloadComplete }.ToHashSet(), _Harness.Statuses.ToHashSet());
            Assert.Equal(Installer, File.ReadAllBytes(DownloadedInstaller));
            // Exactly one request reached the server, so the installer was fetched once and only
            // from the manifest's path.
            Assert.Equal("x64/setup.exe", Assert.Single(_Harness.Server.Requests));
        }

        [Fact]
        public void FailedOrInvalidManifest_ReportsErrorAndWaitsForNextPoll()
        {
            // Two polls consume these results in turn: the first fails to download and the second
            // fails validation. This is why the test waits for the third WaitForPoll.
            _Harness.ManifestDownload.Results.Enqueue(Tuple.Create(ManifestResult.DownloadFailed, (string)null));
            _Harness.ManifestDownload.Results.Enqueue(Tuple.Create(ManifestResult.ValidationFailed, (string)null));

            _Harness.Start();
            _Harness.WaitForState(WaitForPoll, 3);

            _Harness.WaitUntil(() => _Harness.Errors.Count == 2, "two errors");
            // The errors must arrive in the same order as the queued failures.
            Assert.Equal(string.Join(", ", new[] { AutoUpdateError.GetManifestError, AutoUpdateError.InvalidManifestError }), string.Join(", ", _Harness.Errors));
            Assert.DoesNotContain(AnalyzeManifests, _Harness.States);
        }

        [Fact]
        public void NoInstallableForThisMachine_WaitsForNextPollWithoutDownloading()
        {
            // The installable targets the other architecture, so nothing applies here. The hash
            // "00" is never checked because no download starts.
            ReportManifest("00", 1 - ThisArchitecture);

            _Harness.Start();
            _Harness.WaitForState(WaitForPoll, 2);

            // Skip(4) passes Initialize, WaitForRegistration, CheckForExistingQ and the first
            // WaitForPoll. Analysis then goes straight back to polling.
            Assert.Equal(string.Join(", ", new[] { GetManifests, AnalyzeManifests, WaitForPoll }), string.Join(", ", _Harness.States.Skip(4).Take(3)));
            Assert.Empty(_Harness.Server.Requests);
        }

        [Fact]
        public void InstallerOnDiskWithRightHash_IsNotFetchedAgain()
        {
            Directory.CreateDirectory(_Harness.DownloadsFolder);
            // This pre-seeds the exact bytes whose hash the manifest reports, so validation can
            // succeed without a request.
            File.WriteAllBytes(DownloadedInstaller, Installer);
            ReportManifest(CycleHarness.Sha256(Installer));

            _Harness.Start();
            _Harness.WaitForState(SetUpBootstrapper);

            Assert.Empty(_Harness.Server.Requests);
            Assert.DoesNotContain(DownloadFailed, _Harness.States);
        }

        [Theory]
        [InlineData(true, AutoUpdateError.InvalidPayloadError)]
        [InlineData(false, AutoUpdateError.DownloadPayloadError)]
        public void WrongHashOrMissingInstaller_LeavesDownloadingForDownloadFailed(bool served, AutoUpdateError error)
        {
            // When served, the download succeeds but its hash belongs to another payload, which
            // gives InvalidPayloadError. When not served, the fetch fails, which gives
            // DownloadPayloadError.
            if (served)
                _Harness.Server.Files["x64/setup.exe"] = Installer;
            ReportManifest(CycleHarness.Sha256(Encoding.ASCII.GetBytes("another payload")));

            _Harness.Start();
            _Harness.WaitForState(DownloadFailed);

            _Harness.WaitUntil(() => _Harness.Errors.Contains(error), error.ToString());
            // States six and seven show that Downloading leads straight to DownloadFailed,
            // skipping ValidateDownload.
            Assert.Equal(string.Join(", ", new[] { Downloading, DownloadFailed }), string.Join(", ", _Harness.States.Skip(6).Take(2)));
        }

        [Fact]
        public void RefusedInstaller_IsDroppedAndDownloadsFolderCleaned()
        {
            // The download matches its hash but is refused by the certificate verdict.
            // ValidateDownload then returns to WaitForPoll instead of SetUpBootstrapper.
            _Harness.InstallerVerdict = DialogCertVerifierResult.Failure;
            _Harness.Server.Files["x64/setup.exe"] = Installer;
            ReportManifest(CycleHarness.Sha256(Installer));
            Directory.CreateDirectory(_Harness.DownloadsFolder);
            string foreign = Path.Combine(_Harness.DownloadsFolder, "foreign.exe");
            // This file is listed in no manifest, so the cleanup removes it as well as the refused
            // installer.
            File.WriteAllText(foreign, "not in the manifest");

            _Harness.Start();
            _Harness.WaitForState(WaitForPoll, 2);

            Assert.Equal(string.Join(", ", new[] { Downloading, ValidateDownload, WaitForPoll }), string.Join(", ", _Harness.States.Skip(6).Take(3)));
            Assert.False(File.Exists(foreign));
            Assert.False(File.Exists(DownloadedInstaller));
        }

        [Fact]
        public void TwoRegistrations_KeepEachOthersDownloads()
        {
            _Harness.Server.Files["x64/setup.exe"] = Installer;
            _Harness.Server.Files["x64/second.exe"] = Installer;
            ReportManifest(CycleHarness.Sha256(Installer));
            // The two manifests name different files, so each registration downloads under its own
            // name. Both files must still exist after bootstrapping.
            ReportManifest(CycleHarness.Sha256(Installer), file: "x64/second.exe");

            _Harness.Start("channel", "second");
            _Harness.WaitForState(SetUpBootstrapper);

            Assert.True(File.Exists(DownloadedInstaller));
            Assert.True(File.Exists(Path.Combine(_Harness.DownloadsFolder, "second.exe")));
        }

        [Fact]
        public void OneRegistrationsManifestFailing_DoesNotStopTheOther()
        {
            // The failing result is queued first, so one registration's manifest fetch fails while
            // the other gets the good manifest and still completes its download.
            _Harness.ManifestDownload.Results.Enqueue(Tuple.Create(ManifestResult.DownloadFailed, (string)null));
            _Harness.Server.Files["x64/setup.exe"] = Installer;
            ReportManifest(CycleHarness.Sha256(Installer));

            _Harness.Start("channel", "second");
            _Harness.WaitForState(SetUpBootstrapper);

            Assert.Equal(Installer, File.ReadAllBytes(DownloadedInstaller));
            _Harness.WaitUntil(() => _Harness.Errors.Contains(AutoUpdateError.GetManifestError), "GetManifestError");
        }

        /// <summary>
        /// A downloader whose job finishes on its own thread before Download returns.
        /// </summary>
        private sealed class EarlyFinishingDownloader : IDownloader
        {
            public event EventHandler<DownloadEventArgs> DownloadComplete;
            /// <summary>
            /// Empty accessors drop every subscription, so these events never fire.
            /// </summary>
            public event EventHandler<DownloadEventArgs> DownloadError { add { } remove { } }
            public event EventHandler<LogRequestArgs> LogEntryRequest { add { } remove { } }

            public JobContext Download(string jobName, List<FileDownload> files, NetworkCredential credential)
            {
                var job = new JobContext { JobId = "early", JobName = jobName };
                // Completion is raised on another thread, and Join waits up to 500 ms. This
                // normally lets DownloadComplete fire before Download returns the job it refers
                // to.
                var finish = new Thread(() => DownloadComplete?.Invoke(this, new DownloadEventArgs { JobId = job.JobId, IsChecksumValidationSuccessful = true }));
                finish.Start();
                finish.Join(500);
                return job;
            }
        }

        [Fact]
        public void DownloadManager_ReportsEveryRegistration_WithoutInstallablesOrFinishedEarly()
        {
            var results = new ConcurrentQueue<IDownloadResult>();
            var manager = new DownloadManager(new EarlyFinishingDownloader());
            manager.DownloadResultEvent += (sender, result) => results.Enqueue(result);

            // This release has no installables, yet the manager must still report a result for the
            // registration.
            manager.Download(new RegistrationConfig("empty", _Harness.Server.Address, "manifest.dll", null, null, null, null, null),
                Parse(Json(Release("2.0.0.0", "1.0.0.0"))), _Harness.Settings.Settings);
            manager.Download(new RegistrationConfig("early", _Harness.Server.Address, "manifest.dll", null, null, null, null, null),
                Parse(Json(Release("2.0.0.0", "1.0.0.0", Installable("x64/setup.exe", ThisArchitecture)))), _Harness.Settings.Settings);

            _Harness.WaitUntil(() => results.Count == 2, "two results");
            // Results arrive in call order, one per registration, even for the registration whose
            // completion came early.
            Assert.Equal(new[] { "empty", "early" }, results.Select(result => result.RegistrationConfig.RegistrationName));
            // The early completion is still matched to its registration and reported as Success.
            Assert.Equal(DownloadResultEnum.Success, results.Last().InstallableItemDownloadResult);
        }
    }
}
