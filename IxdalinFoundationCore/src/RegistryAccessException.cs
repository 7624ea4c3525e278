/*
 * Exception for a registry access failure, carrying a message and the underlying cause.
 */
using System;

namespace Ixdalin.Foundation.Core
{
    public class RegistryAccessException : Exception
    {
        public RegistryAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
