using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// The host's agent, with the data folder that the settings rules accept on Linux.
    /// </summary>
    internal class TestAgent : IAgent
    {
        public TestAgent(string productName)
        {
            ProductName = productName;
        }

        public string ProductName { get; }

        public string AgentDataDirectory => "/";
    }
}
