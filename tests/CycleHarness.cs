/*
 * Builds an AutoUpdater from the real download, manifest-processing and update-manager parts, but
 * gives it a fake manifest source. It records every state change, status and error the updater
 * raises in thread-safe queues. A test queues manifest results on ManifestDownload, calls Start to
 * register channels and launch the updater, and then polls with WaitUntil or WaitForState.
 * Installer signature checks go through InstallerVerifier, which reads InstallerVerdict each time
 * it runs, so a test can change the verdict while the updater is running. Dispose stops the
 * updater and removes the registry values and folders that a cycle leaves behind.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Downloader.BITSDownloader;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// AutoUpdater built as the plug-in builds it, but with the manifest download replaced: a
    /// Windows-only ACL call stops the real one here. Records states, statuses and errors.
    /// </summary>
    internal sealed class CycleHarness : IDisposable
    {
        public const string ProductName = "CycleTestProduct";

        public CycleHarness()
        {
            Settings = new SettingsHelper(new TestAgent(ProductName));
            // ManifestDownload and Server are property initializers, so they are already set when
            // this constructor body passes ManifestDownload to the updater.
            Updater = new AutoUpdater(new DownloadManager(FileDownloader.Instance), ManifestDownload,
                new ManifestProcessor(new DefaultProductVersionCheck(new NativeMethods()).DefaultProductVersionCheckCallback),
                new UpdateManager(ProductName, Settings.Settings), Settings)
            {
                ProductName = ProductName,
                InitialCheckForUpdateDelay = 0,
                PollingInterval = 1
            };
            // These handlers can run off the test thread, because FakeManifestDownload raises its
            // result through Task.Run. That is why the records are ConcurrentQueues that WaitUntil
            // can read from the test thread.
            Updater.StateChangedEvent += (sender, state) => States.Enqueue(state);
            Updater.AutoUpdateStatusEvent += (sender, e) => Statuses.Enqueue(e.Status);
            Updater.AutoUpdateErrorEvent += (sender, e) => Errors.Enqueue(e.Error);
        }

        public SettingsHelper Settings { get; }
        public AutoUpdater Updater { get; }
        public FakeManifestDownload ManifestDownload { get; } = new FakeManifestDownload();
        public InstallerServer Server { get; } = new InstallerServer();
        public ConcurrentQueue<StateMachineDefinitions.AutoUpdateState> States { get; } = new ConcurrentQueue<StateMachineDefinitions.AutoUpdateState>();
        public ConcurrentQueue<Interfaces.AutoUpdateStatus> Statuses { get; } = new ConcurrentQueue<Interfaces.AutoUpdateStatus>();
        public ConcurrentQueue<AutoUpdateError> Errors { get; } = new ConcurrentQueue<AutoUpdateError>();
        public DialogCertVerifierResult InstallerVerdict { get; set; } = DialogCertVerifierResult.Success;
        public string DownloadsFolder => Settings.Settings.InstallerDownloadsDirectory;

        /// <summary>
        /// Registers the channels (one by default) on the test server, each with an upgrade check
        /// that offers the first release available, and starts the updater.
        /// </summary>
        public void Start(params string[] channels)
        {
            // With no arguments, one channel named "channel" is registered; with two names, two
            // registrations share the same server address. Each registration's upgrade check picks
            // the first available release, or null when none is offered.
            foreach (string channel in channels.DefaultIfEmpty("channel"))
                Updater.AddRegistrationConfig(new RegistrationConfig(channel, Server.Address, "manifest.dll", null, null, new InstallerVerifier(this), null,
                    info => info.ReleasesAvailable.FirstOrDefault()));
            Updater.StartAutoUpdater();
        }

        public void WaitUntil(Func<bool> condition, string what)
        {
            // The failure message is built only on timeout and lists everything recorded so far,
            // so a hung cycle shows how far it got.
            TestWait.Until(condition, () => $"{what}. States: {string.Join(", ", States)}; statuses: {string.Join(", ", Statuses)}; errors: {string.Join(", ", Errors)}");
        }

        public void WaitForState(StateMachineDefinitions.AutoUpdateState state, int times = 1)
        {
            // Counts occurrences rather than checking the latest state. For example, times 2 waits
            // until the state has been raised twice, which lets a test wait for a second polling
            // cycle.
            WaitUntil(() => States.Count(s => s == state) >= times, state.ToString());
        }

        public static string Sha256(byte[] content)
        {
            using (var sha = SHA256.Create())
            {
                // Gives the hash as uppercase hex with the dashes removed, for example "0A1B…", 64
                // characters for SHA-256.
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", string.Empty);
            }
        }

        public void Dispose()
        {
            // The updater is stopped and disposed before its server, registry values and folders
            // are removed.
            Updater.StopAutoUpdater();
            Updater.Dispose();
            Server.Dispose();
            TestRegistry.RemoveProduct(ProductName);
            Helpers.TryCleanUpDirectory(Settings.Settings.InstallerDownloadsDirectory);
            Helpers.TryCleanUpDirectory(Settings.Settings.DependencyExtractionDirectory);
        }

        /// <summary>
        /// Reports, for each registration, the next of the queued results: a manifest parsed by
        /// ManifestDownload.ConvertJsonToManifest, or a failure.
        /// </summary>
        internal sealed class FakeManifestDownload : IManifestDownload
        {
            public ConcurrentQueue<Tuple<ManifestResult, string>> Results { get; } = new ConcurrentQueue<Tuple<ManifestResult, string>>();

            public event EventHandler<IManifestDownloadResult> ManifestDownloadResultEvent;

            public void DownloadManifest(IRegistrationConfig registrationConfig)
            {
                // Each call consumes one queued result, in call order. When the queue is empty,
                // next is null and the registration is reported as DownloadFailed.
                Results.TryDequeue(out var next);
                // The event is raised on a pool thread, so DownloadManifest returns before the
                // updater sees the result. The raw manifest is parsed only for Success; for any
                // other result the queued JSON is ignored.
                Task.Run(() => ManifestDownloadResultEvent?.Invoke(this, new ManifestDownloadResult
                {
                    Registration = registrationConfig,
                    ManifestResult = next?.Item1 ?? ManifestResult.DownloadFailed,
                    RawManifest = next?.Item1 == ManifestResult.Success ? TestManifests.Parse(next.Item2) : null
                }));
            }
        }

        private sealed class InstallerVerifier : IFileSigningVerifier
        {
            private readonly CycleHarness _Harness;

            public InstallerVerifier(CycleHarness harness)
            {
                _Harness = harness;
            }

            public DialogCertVerifierResult Verify(IFileLock fileLock, bool throwExceptions = false)
            {
                // A missing installer file always fails, whatever verdict the test has set.
                return File.Exists(fileLock.Filepath) ? _Harness.InstallerVerdict : DialogCertVerifierResult.Failure;
            }
        }
    }
}
