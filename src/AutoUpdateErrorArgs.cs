/*
 * Wraps a single AutoUpdateError, set once by the constructor and exposed read-only, to satisfy
 * IAutoUpdateErrorArgs.
 */
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate
{
    internal class AutoUpdateErrorArgs : IAutoUpdateErrorArgs
    {
        #region Properties

        public AutoUpdateError Error { get; }

        #endregion Properties

        public AutoUpdateErrorArgs(AutoUpdateError autoUpdateError)
        {
            Error = autoUpdateError;
        }
    }
    
}
