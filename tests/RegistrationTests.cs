/*
 * Registers one channel on a fresh plugin. It checks that an https Uri is accepted, an http
 * address is refused with ArgumentException and an empty one with ArgumentNullException. A second
 * registration under the same name is refused even with a different address.
 */
using System;
using Xunit;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void RegisterForUpdates_AcceptsHttpsChannel_RefusesBadAddressesAndDuplicateNames()
        {
            using (var plugin = new AutoUpdaterPlugin(new TestAgent("RegistrationTest")))
            {
                plugin.RegisterForUpdates("channel", new Uri("https://cdn.example/updates/"), "manifest.dll", null, null, null);

                Assert.Throws<ArgumentException>(() => plugin.RegisterForUpdates("other", "http://cdn.example/updates/", "manifest.dll", null, null, null));
                Assert.Throws<ArgumentNullException>(() => plugin.RegisterForUpdates("other", "", "manifest.dll", null, null, null));
                Assert.Throws<DuplicateRegistrationException>(() => plugin.RegisterForUpdates("channel", "https://cdn.example/other/", "manifest.dll", null, null, null));
            }
        }
    }
}
