/*
 * Exception for a failed uninstall, with empty, message, and message-plus-inner-cause
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Installer.Exceptions
{
    public class UninstallFailException : Exception, ISerializable
    {
        public UninstallFailException()
            : base()
        {
        }

        public UninstallFailException(string message)
            : base(message)
        {
        }

        public UninstallFailException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Restores the exception from serialized data through the base Exception constructor.
        /// </summary>
        protected UninstallFailException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
