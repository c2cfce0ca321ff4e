/*
 * Holds one stored message from the list reply: its numeric index, the box and number fields of
 * the header, the parsed time and the text line.
 */
using System;

namespace Elmerio.Galrodex.Sms
{
	public struct Message
	{
		public long Id { get; set; }

		public string Box { get; set; }

		public string PhoneNumber { get; set; }

		public DateTime Date { get; set; }

		public string Text { get; set; }
	}

}
