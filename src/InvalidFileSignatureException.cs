/*
 * Signals that a file's signature failed a check, carrying an optional message and inner
 * exception; the protected constructor lets serialization rebuild an instance from
 * SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Client.Framework.AutoUpdate
{
    [Serializable]
    public class InvalidFileSignatureException : Exception
    {
        public InvalidFileSignatureException(string message) : base(message)
        {
        }

        public InvalidFileSignatureException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public InvalidFileSignatureException()
        {
        }

        protected InvalidFileSignatureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
