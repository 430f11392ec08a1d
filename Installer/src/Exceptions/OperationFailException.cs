/*
 * Exception that carries only a message, used to signal that an operation failed.
 */
using System;
using System.Runtime.Serialization;

namespace Installer.Exceptions
{
    public class OperationFailException : Exception, ISerializable
    {
        public OperationFailException(string message)
            : base(message)
        {
        }
    }
}
