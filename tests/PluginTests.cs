/*
 * Runs an AutoUpdaterPlugin through PluginHarness, which records every status, error and state
 * name the plugin reports. The tests check its lifecycle: waiting for registration, disabling and
 * re-enabling, triggered polling, and the settings object that moves the installer download
 * folder. Polls here end in GetManifestError, after which the plugin returns to WaitForPoll. The
 * folder paths show that the agent folder for these tests is the root, and the settings test's
 * finally block removes every folder it may have created.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Xunit;
using Status = Torritix.Client.Framework.AutoUpdate.Interfaces.AutoUpdateStatus;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class PluginTests : IDisposable
    {
        private readonly PluginHarness _Harness = new PluginHarness("PluginTestProduct");

        public void Dispose()
        {
            _Harness.Dispose();
        }

        /// <summary>
        /// Counts how often a status was reported, for checks that a step ran exactly once.
        /// </summary>
        private int Count(Status status) => _Harness.Statuses.Count(s => s == status);

        [Fact]
        public void Host_ReadsInfo_StartsAndStops()
        {
            var info = _Harness.Plugin.GetAgentPluginInfo();
            Assert.Equal("Auto Update Plugin", info.PluginName);
            Assert.Equal(new Guid("549659b5-63d6-49c4-8753-40de0ee12f35"), info.PluginGuid);
            Assert.Equal("Start", info.PluginState);
            _Harness.Plugin.PollingInterval = 600;
            Assert.Equal(600, _Harness.Plugin.PollingInterval);

            _Harness.Plugin.Start();
            _Harness.WaitForStatus(Status.WaitingForRegistration);
            Assert.Equal("WaitForRegistration", _Harness.State);

            // Stopped before registering; after the half-second pause, WaitingForRegistration must
            // still be the only status reported.
            _Harness.Plugin.Stop();
            _Harness.Register();
            Thread.Sleep(500);
            Assert.Equal(new[] { Status.WaitingForRegistration.ToString() }, _Harness.Statuses.Select(s => s.ToString()));
        }

        [Fact]
        public void DisposedPlugin_ForwardsNoEvent()
        {
            // Start on a disposed plugin must not throw, and it must report nothing.
            _Harness.Plugin.Dispose();
            _Harness.Plugin.Start();
            Thread.Sleep(500);

            Assert.Empty(_Harness.Statuses);
        }

        [Fact]
        public void AutoUpdate_DisabledFromEitherWait_AndEnabledAgain()
        {
            _Harness.Plugin.Start();
            _Harness.WaitForStatus(Status.WaitingForRegistration);

            _Harness.Plugin.IsAutoUpdateEnabled = false;
            _Harness.WaitForStatus(Status.Disabled);
            // Setting false again while already disabled must not raise a second Disabled status.
            _Harness.Plugin.IsAutoUpdateEnabled = false;
            Thread.Sleep(300);
            Assert.Equal(1, Count(Status.Disabled));
            Assert.Equal("Disabled", _Harness.State);

            _Harness.Plugin.IsAutoUpdateEnabled = true;
            _Harness.WaitForStatus(Status.WaitingForRegistration, 2);
            _Harness.Register();
            // Disabling is checked from the poll wait here, after being checked from the
            // registration wait above.
            _Harness.WaitUntil(() => _Harness.Errors.Contains(AutoUpdateError.GetManifestError) && _Harness.State == "WaitForPoll", "a failed poll");

            _Harness.Plugin.IsAutoUpdateEnabled = false;
            _Harness.WaitForStatus(Status.Disabled, 2);
            Assert.Equal("Disabled", _Harness.State);
        }

        [Fact]
        public void TriggeredMode_PollsOnlyOnTrigger_AndCannotBeTurnedOff()
        {
            // Triggered mode is turned on before Start; after registration the plugin waits
            // without polling until a Poll trigger arrives.
            _Harness.Plugin.EnableTriggeredStates = true;
            _Harness.Plugin.Start();
            _Harness.Register();
            _Harness.WaitForStatus(Status.WaitingForPoll);
            Thread.Sleep(300);
            Assert.Equal(0, Count(Status.GettingManifest));

            _Harness.Plugin.RaiseTrigger(StateTrigger.Poll);

            _Harness.WaitForStatus(Status.WaitingForPoll, 2);
            Assert.Equal(1, Count(Status.GettingManifest));
            // Once turned on, triggered mode refuses to be turned off.
            Assert.Throws<InvalidOperationException>(() => _Harness.Plugin.EnableTriggeredStates = false);
        }

        [Fact]
        public void Triggers_AreIgnoredWhileModeIsOff()
        {
            _Harness.Plugin.Start();
            _Harness.Register();
            _Harness.WaitUntil(() => _Harness.Errors.Contains(AutoUpdateError.GetManifestError) && _Harness.State == "WaitForPoll", "the first poll");

            // With the mode off, a Poll trigger is ignored, so GettingManifest stays at the single
            // one from the first poll.
            _Harness.Plugin.RaiseTrigger(StateTrigger.Poll);
            Thread.Sleep(300);

            Assert.Equal(1, Count(Status.GettingManifest));
        }

        [Fact]
        public void SettingsCopy_IsAppliedOnlyWhileAllowed_UnderTheAgentFolder()
        {
            string[] folders = { "/InstallerDownloads", "/SettingsTestDownloads", "/SettingsTestOther" };
            Array.ForEach(folders.Take(2).ToArray(), folder => Directory.CreateDirectory(folder));
            try
            {
                IProductExperienceSettings settings = _Harness.Plugin.Settings;
                // Set before Start: the change is not applied yet, so the old folder is still
                // there after the pause.
                settings.InstallerDownloadsDirectory = "SettingsTestDownloads";
                Thread.Sleep(300);
                Assert.True(Directory.Exists("/InstallerDownloads"));

                _Harness.Plugin.Start();
                // Starting the plugin applies the pending setting, and the folder at the old path
                // is removed.
                _Harness.WaitUntil(() => !Directory.Exists("/InstallerDownloads"), "the old folder removed");

                settings.InstallerDownloadsDirectory = "SettingsTestOther";
                _Harness.WaitUntil(() => !Directory.Exists("/SettingsTestDownloads"), "the moved folder removed");
                // The settings object keeps its identity; later changes to it are applied without
                // it being replaced.
                Assert.Same(settings, _Harness.Plugin.Settings);
            }
            finally
            {
                Array.ForEach(folders, folder => Helpers.TryCleanUpDirectory(folder));
            }
        }

        [Theory]
        [InlineData("", typeof(ArgumentNullException))]
        [InlineData("Downloads?", typeof(ArgumentException))]
        public void InvalidFolder_IsRefused(string folder, Type exception)
        {
            // An empty name throws ArgumentNullException, and a name with a character not allowed
            // in paths throws ArgumentException.
            Assert.Throws(exception, () => _Harness.Plugin.Settings.InstallerDownloadsDirectory = folder);
        }

        [Theory]
        [InlineData("/AgentOther")]
        [InlineData("..")]
        public void FolderOutsideTheAgentFolder_IsRefused(string folder)
        {
            // Both resolve outside /Agent: one is a sibling whose name begins with the same text,
            // the other is the parent. So the check is not a plain string-prefix test.
            Assert.Throws<ArgumentException>(() => folder.IsValidSetting("/Agent"));
        }

        [Fact]
        public void SettingsApply_AfterAFailedOne_StillApplies()
        {
            using (var helper = new SettingsHelper(new TestAgent(_Harness.ProductName)))
            {
                // Accepted as a name, but too long once under the agent folder: this apply fails.
                var incoming = new DefaultProductExperienceSettings(new TestAgent(_Harness.ProductName)) { InstallerDownloadsDirectory = new string('d', 200) };
                helper.AllowUpdateSettings(true);
                // The failed apply must not block later ones: the next call, with a short name,
                // still takes effect and resolves to /SettingsTestOther.
                helper.UpdateDefaultSettings(incoming);

                incoming.InstallerDownloadsDirectory = "SettingsTestOther";
                helper.UpdateDefaultSettings(incoming);

                Assert.Equal("/SettingsTestOther", helper.Settings.InstallerDownloadsDirectory);
            }
        }

        [Fact]
        public void OverlongFolder_IsRefused()
        {
            // 201 characters is over the limit for this setting, while 200 was accepted as a name
            // in the test above.
            Assert.Throws<ArgumentOutOfRangeException>(() => _Harness.Plugin.Settings.DependencyExtractionDirectory = new string('d', 201));
        }
    }
}
