/*
 * Thrown when the PIN status query reports "SIM PUK"; it carries no message.
 */
using System;

namespace Elmerio.Galrodex.Sms.Exceptions
{
	[Serializable]
	public class Puk1RequiredException : Exception
	{
		public Puk1RequiredException() : base() { }
	}
}
