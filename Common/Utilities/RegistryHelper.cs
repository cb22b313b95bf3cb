using Microsoft.Win32;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Common.Utilities
{
    public static class RegistryHelper
    {
        /// <summary>
        /// The LocalMachine view for the architecture.
        /// </summary>
        public static RegistryKey GetRegBaseKey(Architecture architecture)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, architecture == Architecture.x64 ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
