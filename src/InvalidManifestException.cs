using System;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    ///     This exception is thrown when manifest fails vlaidation
    /// </summary>
    [Serializable]
    internal class InvalidManifestException : Exception
    {
        /// <summary>
        /// Carries only a message; no inner exception is kept.
        /// </summary>
        public InvalidManifestException(string message) : base(message)
        {
        }
    }
}
