/*
 * Thrown when the PIN status query reports "SIM PUK2"; it carries no message.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class Puk2RequiredException : Exception
	{
		public Puk2RequiredException() : base() { }
	}
}
