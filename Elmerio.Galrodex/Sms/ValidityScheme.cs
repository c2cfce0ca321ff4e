using System;

namespace Elmerio.Galrodex.Sms
{
	public enum ValidityScheme : byte
	{
		/// <summary>
		/// Encodes hours between 1 and 12 <see cref="ValiditySchemeExtension.EncodeValue"/>
		/// </summary>
		Hours = 0x00,
		/// <summary>
		/// Encodes days between 1 and 30 <see cref="ValiditySchemeExtension.EncodeValue"/>
		/// </summary>
		Days = 0x01,
		/// <summary>
		/// Encodes weeks between 1 and 53 <see cref="ValiditySchemeExtension.EncodeValue"/>
		/// </summary>
		Weeks = 0x02
	}

	/// <summary>
	/// Maps a validity count to the relative validity period byte.
	/// </summary>
	public static class ValiditySchemeExtension
	{
		/// <summary>
		/// 0 to 143, (TP-VP + 1) x 5 minutes ( i.e. 5 minutes intervals
		///              up to 12 hours)
		///     144 to 167, 12 hours + ((TP-VP –143) x 30 minutes)
		///     168 to 196, (TP-VP –166) days
		///     197 to 255, (TP-VP –192) weeks
		/// </summary>
		public static byte EncodeValue(this ValidityScheme scheme, byte value)
		{
			switch (scheme)
			{
				// Hours between 1 and 12
				// expired after (val + 1) * 5 min
				case ValidityScheme.Hours:
					{
						if (value < 1 || value > 12)
							throw new ArgumentException("The validity must be between 1 and 12 hours", "value");

						// 12 hours gives 143, the top of the 5-minute range; 1 hour gives 11, i.e.
						// 60 minutes.
						return (byte)((value * 60 / 5) - 1);
					}
				case ValidityScheme.Days:
					{
						if (value < 1 || value > 30)
							throw new ArgumentException("The validity must be between 1 and 30 days", "value");

						// 1 day gives 167 and 30 days gives 196, matching the day range 168 to 196
						// only from 2 days up.
						return (byte)(value + 166);
					}
				case ValidityScheme.Weeks:
					{
						if (value < 1 || value > 53)
							throw new ArgumentException("The validity must be between 1 and 53 weeks", "value");

						// The week range 197 to 255 starts at 5 weeks, so 1 to 4 weeks are given
						// in days (7 to 28 days, 173 to 194); 53 weeks gives 245.
						return (byte)(value < 5 ? value * 7 + 166 : value + 192);
					}
				default:
					// An undefined scheme value encodes as 0.
					return 0;
			}
		}

	}
}
