/*
 * Plain exception with the standard empty, message, message-plus-inner and serialization
 * constructors, adding no members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Installer.Exceptions
{
	public class VersionEqualOrGreaterException : Exception
	{
		public VersionEqualOrGreaterException() : base() { }
		public VersionEqualOrGreaterException(string message) : base(message) { }
		public VersionEqualOrGreaterException(string message, Exception inner) : base(message, inner) { }

		/// <summary>
		/// The base class handles all deserialization; this constructor adds nothing.
		/// </summary>
		protected VersionEqualOrGreaterException(
		  SerializationInfo info,
		  StreamingContext context) : base(info, context)
		{

		}
	}
}
