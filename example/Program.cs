using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Torritix.Client.Framework.AutoUpdate;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Example
{
    /// <summary>
    /// Does the host's part: loads the plug-in for one product, registers its update channel and
    /// prints what the plug-in reports.
    /// Usage: AutoUpdateExample productName agentDataFolder cdnUri manifestFileName initialDelaySeconds runSeconds
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.WriteLine("Usage: AutoUpdateExample productName agentDataFolder cdnUri manifestFileName initialDelaySeconds runSeconds");
                return 1;
            }

            using (var plugin = new AutoUpdaterPlugin(new Agent(args[0], args[1])))
            {
                var info = plugin.GetAgentPluginInfo();
                Console.WriteLine($"{info.PluginName} {info.PluginGuid} version {info.PluginApiVersion}, state {info.PluginState}");
                plugin.AutoUpdateStatusEvent += (sender, e) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} status: {e.Status}");
                plugin.AutoUpdateErrorEvent += (sender, e) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} error: {e.Error}");

                plugin.InitialCheckForUpdateDelay = int.Parse(args[4]);
                plugin.Start();
                try
                {
                    plugin.RegisterForUpdates(args[0], args[2], args[3], new CdnCertVerifier(), new JsonSigningManifestDllVerifier(), new InstallerVerifier());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Registration refused: " + ex.Message);
                }

                Thread.Sleep(TimeSpan.FromSeconds(int.Parse(args[5])));
                plugin.Stop();
            }
            return 0;
        }

        private class Agent : IAgent
        {
            public Agent(string productName, string agentDataDirectory)
            {
                ProductName = productName;
                AgentDataDirectory = agentDataDirectory;
            }

            public string ProductName { get; }

            public string AgentDataDirectory { get; }
        }

        /// <summary>
        /// Accepts the CDN certificate when the system trusts it.
        /// </summary>
        private class CdnCertVerifier : ISslCertVerifier
        {
            public bool Verify(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            }
        }

        /// <summary>
        /// Accepts an installer with a valid Authenticode signature.
        /// </summary>
        private class InstallerVerifier : IFileSigningVerifier
        {
            public DialogCertVerifierResult Verify(IFileLock fileLock, bool throwExceptions = false)
            {
                return new PeAuthenticodeVerifier().Verify(fileLock) == SignatureStatus.Valid ? DialogCertVerifierResult.Success : DialogCertVerifierResult.Failure;
            }
        }
    }
}
