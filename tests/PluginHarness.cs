/*
 * Wraps an AutoUpdaterPlugin built on a test agent and queues every status and error event it
 * raises, so tests can poll for them. Register adds a channel, and WaitForStatus and WaitUntil
 * poll through TestWait with a failure message that shows the state, statuses and errors. Dispose
 * stops and disposes the plug-in, then removes the product's registry values.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// The plug-in as a host makes it, with its status and error events recorded.
    /// </summary>
    internal sealed class PluginHarness : IDisposable
    {
        public PluginHarness(string productName)
        {
            ProductName = productName;
            Plugin = new AutoUpdaterPlugin(new TestAgent(productName)) { InitialCheckForUpdateDelay = 0 };
            Plugin.AutoUpdateStatusEvent += (sender, e) => Statuses.Enqueue(e.Status);
            Plugin.AutoUpdateErrorEvent += (sender, e) => Errors.Enqueue(e.Error);
        }

        public string ProductName { get; }
        public AutoUpdaterPlugin Plugin { get; }
        public ConcurrentQueue<Interfaces.AutoUpdateStatus> Statuses { get; } = new ConcurrentQueue<Interfaces.AutoUpdateStatus>();
        public ConcurrentQueue<AutoUpdateError> Errors { get; } = new ConcurrentQueue<AutoUpdateError>();
        public string State => Plugin.GetAgentPluginInfo().PluginState;

        /// <summary>
        /// Registers a channel whose upgrade check offers the first release; it has no CDN
        /// certificate verifier, so each manifest download fails.
        /// </summary>
        public void Register(string name = "channel")
        {
            Plugin.RegisterForUpdates(name, "https://cdn.example/updates/", "manifest.dll", null, null, null, null, info => info.ReleasesAvailable.FirstOrDefault());
        }

        public void WaitUntil(Func<bool> condition, string what)
        {
            TestWait.Until(condition, () => $"{what}. State: {State}; statuses: {string.Join(", ", Statuses)}; errors: {string.Join(", ", Errors)}");
        }

        public void WaitForStatus(Interfaces.AutoUpdateStatus status, int times = 1)
        {
            // Counts every matching status recorded since the harness was made, so times 2 returns
            // once that status has arrived twice in total.
            WaitUntil(() => Statuses.Count(s => s == status) >= times, status.ToString());
        }

        public void Dispose()
        {
            Plugin.Stop();
            Plugin.Dispose();
            // Clears the product's install status and queue values, so a later test using the same
            // product name starts without them.
            TestRegistry.RemoveProduct(ProductName);
        }
    }
}
