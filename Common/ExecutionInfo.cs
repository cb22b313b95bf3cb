using System;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Common
{
    /// <summary>
    /// One installer of the execution queue that the update manager service runs. Reboot times
    /// are in seconds.
    /// </summary>
    [Serializable]
    public class ExecutionInfo
    {
        public string FilePath { get; set; }
        public HashType HashType { get; set; }
        public string Hash { get; set; }
        public Architecture Architecture { get; set; }
        public string Arguments { get; set; }
        public int SnoozeNagFrequency { get; set; }
        public int MaxSnoozes { get; set; }
        public int ForceRebootTime { get; set; }
        public bool RebootEnabled { get; set; }
    }
}
