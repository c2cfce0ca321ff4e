/*
 * Thrown when the reply to the send-to-number command contains "ERROR" anywhere.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class InvalidPhoneNumberException : Exception
	{
		public InvalidPhoneNumberException(string message)
			: base(message)
		{
		}
	}
}
