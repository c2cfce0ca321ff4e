/*
 * Thrown when the SIM asks for its PIN and no reply line to the PIN command is exactly OK.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class InvalidSimPinException : Exception
	{
		public InvalidSimPinException() : base() { }
	}
}
