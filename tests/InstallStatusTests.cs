/*
 * Drives the install-status registry value for one product through InstallStatusHelper and checks
 * how the plugin, run inside a PluginHarness, reacts to each value. It also checks the helper's
 * own read, write, remove and change-monitoring behaviour. xUnit builds a fresh instance per test,
 * so each test gets its own helper and harness. StartWith writes the status before starting the
 * plugin and registering, so the plugin finds it at startup. Dispose tears down the harness and
 * removes the second product's value written by the monitoring test, so no value carries into the
 * next test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Common.Utilities;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class InstallStatusTests : IDisposable
    {
        private const string ProductName = "StatusTestProduct";
        /// <summary>
        /// Key under the architecture-specific base key where the status values live; the raw
        /// writes below show that each product's value is named with the product name plus
        /// "-InstallStatus".
        /// </summary>
        private const string StatusKey = @"Software\Torritix\AutoUpdatePlugin\UpdateManager";
        private readonly InstallStatusHelper _Status = new InstallStatusHelper(ProductName, HelperMethods.GetOsArchitecture());
        private readonly PluginHarness _Harness = new PluginHarness(ProductName);

        public void Dispose()
        {
            _Harness.Dispose();
            TestRegistry.RemoveProduct("OtherStatusTestProduct");
        }

        /// <summary>
        /// Order matters: the status is written before Start so the plugin sees it from the
        /// beginning, and Register comes last so the plugin can move past waiting for registration.
        /// </summary>
        private void StartWith(InstallStatus status)
        {
            _Status.SetInstallStatusRegKey(status);
            _Harness.Plugin.Start();
            _Harness.Register();
        }

        [Fact]
        public void PendingInstallAfterRestart_IsWatchedUntilItSucceeds()
        {
            // A pending install found at start sends the plugin straight into Upgrading with state
            // Installing. Writing a success value must then lead to UpgradeCompleted and
            // WaitingForPoll, and the plugin clears the value back to NoStatus.
            StartWith(InstallStatus.InstallPending);
            _Harness.WaitForStatus(Interfaces.AutoUpdateStatus.Upgrading);
            Assert.Equal("Installing", _Harness.State);

            _Status.SetInstallStatusRegKey(InstallStatus.InstallSuccessNoRebootRequired);

            // SkipWhile drops everything before the first UpgradeCompleted, so only a
            // WaitingForPoll reported after it satisfies the wait.
            _Harness.WaitUntil(() => _Harness.Statuses.SkipWhile(s => s != Interfaces.AutoUpdateStatus.UpgradeCompleted).Contains(Interfaces.AutoUpdateStatus.WaitingForPoll), "WaitingForPoll after UpgradeCompleted");
            Assert.Equal(InstallStatus.NoStatus, _Status.GetInstallStatusRegKey());
        }

        /// <summary>
        /// Two routes to the same outcome: InstallFailed already present at start, or
        /// InstallPending at start with InstallFailed written while upgrading. NoStatus as the
        /// second value means nothing is written later.
        /// </summary>
        [Theory]
        [InlineData(InstallStatus.InstallFailed, InstallStatus.NoStatus)]
        [InlineData(InstallStatus.InstallPending, InstallStatus.InstallFailed)]
        public void FailedInstall_FoundOrWritten_ReportsUpgradeErrorThenWaits(InstallStatus found, InstallStatus written)
        {
            StartWith(found);
            if (written != InstallStatus.NoStatus)
            {
                _Harness.WaitForStatus(Interfaces.AutoUpdateStatus.Upgrading);
                _Status.SetInstallStatusRegKey(written);
            }

            _Harness.WaitUntil(() => _Harness.Errors.Contains(AutoUpdateError.UpgradeError) && _Harness.Statuses.Contains(Interfaces.AutoUpdateStatus.WaitingForPoll), "UpgradeError and WaitingForPoll");
            // A failure must never be reported as a completed upgrade, yet the value is still
            // cleared afterwards.
            Assert.DoesNotContain(Interfaces.AutoUpdateStatus.UpgradeCompleted, _Harness.Statuses);
            Assert.Equal(InstallStatus.NoStatus, _Status.GetInstallStatusRegKey());
        }

        [Fact]
        public void RebootRequired_KeepsInstalling()
        {
            StartWith(InstallStatus.InstallPending);
            _Harness.WaitForStatus(Interfaces.AutoUpdateStatus.Upgrading);

            _Status.SetInstallStatusRegKey(InstallStatus.InstallSuccessRebootRequired);
            // A fixed pause instead of a wait condition, because the expected outcome is that
            // nothing changes; one second gives the plugin time to read the new value.
            Thread.Sleep(1000);

            Assert.Equal("Installing", _Harness.State);
            Assert.Empty(_Harness.Errors);
            Assert.DoesNotContain(Interfaces.AutoUpdateStatus.UpgradeCompleted, _Harness.Statuses);
        }

        [Fact]
        public void StatusValue_ReadWrittenAndRemoved()
        {
            // Deleting the whole key gives the helper a missing key: reading reports NoStatus and
            // removing returns false instead of throwing.
            RegistryKey baseKey = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture());
            baseKey.DeleteSubKeyTree(StatusKey, false);
            Assert.Equal(InstallStatus.NoStatus, _Status.GetInstallStatusRegKey());
            Assert.False(_Status.RemoveInstallStatusRegKey());

            _Status.SetInstallStatusRegKey(InstallStatus.InstallSuccessRebootRequired);
            Assert.Equal(InstallStatus.InstallSuccessRebootRequired, _Status.GetInstallStatusRegKey());
            // Remove returns true only when a value was there to delete, so the second remove
            // after clearing gives false.
            Assert.True(_Status.RemoveInstallStatusRegKey());
            Assert.Equal(InstallStatus.NoStatus, _Status.GetInstallStatusRegKey());
            Assert.False(_Status.RemoveInstallStatusRegKey());

            using (var key = baseKey.OpenSubKey(StatusKey, true))
            {
                // Written straight through the registry, not through the helper, to store a number
                // the helper must refuse to map; reading it then has to throw.
                key.SetValue(ProductName + "-InstallStatus", 99);
            }
            Assert.ThrowsAny<Exception>(() => _Status.GetInstallStatusRegKey());
        }

        [Fact]
        public void Monitor_RaisesEachNewStatusOnce_AndStopsWhenTold()
        {
            // A concurrent queue, because InstallStatusChanged is raised from the monitor's own
            // thread and not from the test thread.
            var raised = new ConcurrentQueue<InstallStatus>();
            _Status.InstallStatusChanged += (sender, e) => raised.Enqueue(e.InstallStatus);
            // A second product writes its value under the same key; that change must not raise an
            // event on this helper.
            var other = new InstallStatusHelper("OtherStatusTestProduct", HelperMethods.GetOsArchitecture());
            _Status.SetInstallStatusRegKey(InstallStatus.InstallPending);
            var started = Stopwatch.StartNew();

            // Monitoring starts with InstallPending already present, and that current value is
            // itself raised once, giving the first of the two expected events.
            _Status.MonitorInstallStatusChanges();
            other.SetInstallStatusRegKey(InstallStatus.InstallFailed);
            Thread.Sleep(500);
            _Status.SetInstallStatusRegKey(InstallStatus.InstallSuccessRebootRequired);
            TestWait.Until(() => raised.Count == 2, () => string.Join(", ", raised));
            // Deleting the value after the second event must raise nothing, so a removal is not
            // reported as a change.
            using (var key = RegistryHelper.GetRegBaseKey(HelperMethods.GetOsArchitecture()).OpenSubKey(StatusKey, true))
            {
                key.DeleteValue(ProductName + "-InstallStatus");
            }
            // Keeps the monitor running until about 2.5 seconds after the stopwatch started, so it
            // has time to notice the deletion. For example, 1,900 ms elapsed gives a 600 ms sleep,
            // and anything past 2,500 ms gives 0.
            Thread.Sleep(Math.Max(0, 2500 - (int)started.ElapsedMilliseconds));
            _Status.StopMonitoringInstallStatusChanges();
            // Written after stopping; the half-second pause gives a still-running monitor time to
            // raise it, which the assertion would catch.
            _Status.SetInstallStatusRegKey(InstallStatus.InstallFailed);
            Thread.Sleep(500);

            // An exact, ordered match: each status appears once, with nothing for the other
            // product, the deletion, or the write made after stopping.
            Assert.Equal(new[] { InstallStatus.InstallPending, InstallStatus.InstallSuccessRebootRequired }.Select(s => s.ToString()), raised.Select(s => s.ToString()));
        }
    }
}
