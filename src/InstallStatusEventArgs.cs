using System;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// Event args for InstallStatusChanged
    /// </summary>
    public class InstallStatusEventArgs : EventArgs
    {
        /// <summary>
        /// InstallStatus.
        /// </summary>
        public InstallStatus InstallStatus { get; set; }
    }
}
