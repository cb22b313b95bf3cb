using System;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// This exception is thrown if the Download Manager receives duplicate registration configs
    /// </summary>
    public class DuplicateRegistrationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateRegistrationException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public DuplicateRegistrationException(string message) : base(message) { }
    }
}
