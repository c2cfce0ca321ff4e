/*
 * Thrown for an unrecognised PIN status, with the whole status response as its message.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class SimFailureException : Exception
	{
		public SimFailureException(string errorCode) : base(errorCode) { }
	}
}
