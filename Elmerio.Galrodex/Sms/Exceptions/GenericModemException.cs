/*
 * Thrown by the modem client when a command gets an error, an unusable reply, or no complete
 * reply.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class GenericModemException : Exception
	{
		public GenericModemException(string message)
			: base(message)
		{
		}
	}
}
