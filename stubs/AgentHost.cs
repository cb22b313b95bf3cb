// Stand-in for the product agent host of the hosting framework: the agent contract, the plug-in
// base class the host loads and starts, the plug-in info and the annotations it reads.
using System;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The product agent that hosts the plug-ins.
    /// </summary>
    public interface IAgent
    {
        string ProductName { get; }
        string AgentDataDirectory { get; }
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Base class of a plug-in: the host calls Start and Stop, which run the plug-in's own steps.
    /// </summary>
    public abstract class BaseAgentPlugin : IDisposable
    {
        protected BaseAgentPlugin(IAgent agent, string logId)
        {
            Agent = agent ?? throw new ArgumentNullException(nameof(agent));
            Log = new ConsoleLog(logId);
        }

        public IAgent Agent { get; }

        public ILog Log { get; }

        public abstract AgentPluginInfo GetAgentPluginInfo();

        public void Start()
        {
            OnPluginStarting();
        }

        public void Stop()
        {
            OnPluginStopping();
        }

        protected virtual void OnPluginStarting() { }

        protected virtual void OnPluginStopping() { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>
    /// What the host shows of a plug-in.
    /// </summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginState { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    public enum Category
    {
        Utility
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
        public string Version { get; set; } = "1.0";
        public Category Category { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Support { get; set; }
        public string Website { get; set; }
    }
}
