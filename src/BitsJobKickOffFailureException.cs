using System;

namespace Torritix.Client.Framework.AutoUpdate
{
    /// <summary>
    /// This exception is thrown if BITS job creation fails
    /// </summary>
    public class BitsJobKickOffFailureException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BitsJobKickOffFailureException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public BitsJobKickOffFailureException(string message) : base(message) { }
    }
}
