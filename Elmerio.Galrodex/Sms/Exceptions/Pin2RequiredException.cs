/*
 * Thrown when the PIN status query reports "SIM PIN2"; it carries no message.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class Pin2RequiredException : Exception
	{
		public Pin2RequiredException() : base() { }
	}
}
