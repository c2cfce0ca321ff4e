using System;

namespace Elmerio.Galrodex.Sms
{
	/// Bit 1 and Bit 0 of the submit mode
	/// <value>00 – Deliver</value>
	/// <value>10 – Submit</value>
	/// <value>11 - Reserved</value>
	/// 
	/// Bit 2 Reject Duplicates
	/// <value>0 - The TA will not reject messages to a particular number within a minute</value>
	/// 
	/// Bit 4 and Bit 3 contain the “Validity Period Format” as described 
	/// <value>00 - field not present </value>
	/// <value>10 - VP field present a relative format</value>
	/// <value>01 - VP field present an enhanced format</value>
	/// <value>11 - VP field present an absolute format</value>
	[Flags]
	public enum SmsOptions : byte
	{
		/// <summary>
		/// With Submit and ValidityPeriodPresent set the byte is 0x11, i.e. 17, which is written
		/// directly as the first CSMP field.
		/// </summary>
		Submit = 0x01,
		RejectDuplicates = 0x04,
		ValidityPeriodPresent = 0x10,
		RequestDeliveryReport = 0x20,
		RequestReplyPath = 0x80,
	}
}
