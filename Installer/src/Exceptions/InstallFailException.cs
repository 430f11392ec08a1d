/*
 * Exception that carries only a message, used to signal that an installation failed.
 */
using System;
using System.Runtime.Serialization;

namespace Installer.Exceptions
{
    public class InstallFailException : Exception, ISerializable
    {
        public InstallFailException(string message)
            : base(message)
        {
        }
    }
}
