/*
 * Builds the text AT command strings sent to a serial modem. Each method returns one complete
 * command ending in carriage return and line feed, except the message body, which ends in the 0x1A
 * character instead. The text-mode parameter command packs the SmsOptions flags, an encoded
 * validity period, a protocol identifier and the coding scheme byte into one line. When the scheme
 * is Unicode, the body is sent as hex text of its UTF-16 big-endian bytes.
 */
using System;

namespace Elmerio.Galrodex.Sms
{
	public static class ATCommandFactory
	{
		public static string CreateGetSignalStrengthCommand()
		{
			return "AT+CSQ\r\n";
		}

		public static string CreateSetTextModeCommand()
		{
			return "AT+CMGF=1\r\n";
		}

		/// <summary>
		/// Unicode selects the UCS2 character set, and any other scheme selects GSM.
		/// </summary>
		public static string CreateSelectCharacterSetCommand(DataCodingScheme dataCodingScheme = DataCodingScheme.Unicode)
		{
			return string.Format("AT+CSCS=\"{0}\"\r\n", dataCodingScheme == DataCodingScheme.Unicode ? "UCS2" : "GSM");
		}

		public static string CreateSetTextModeParametersCommand(SmsOptions options, ValidityScheme validityScheme = ValidityScheme.Days, byte validityValue = 1, DataCodingScheme dataCodingScheme = DataCodingScheme.Unicode, byte protocolIdentifier = 0)
		{
			// With Submit|ValidityPeriodPresent and the defaults this gives "AT+CSMP=17,167,0,8":
			// 0x01+0x10 is 17, one day encodes as 167, and Unicode is 8. EncodeValue throws before
			// anything is formatted when the validity is out of range.
			return string.Format("AT+CSMP={0},{1},{2},{3}\r\n", (byte)options, validityScheme.EncodeValue(validityValue), protocolIdentifier, (byte)dataCodingScheme);
		}

		public static string CreateSendMessageCommand(string phoneNumber)
		{
			return string.Format("AT+CMGS=\"{0}\"\r\n", phoneNumber);
		}

		public static string CreateSendMessageBodyCommand(string message, DataCodingScheme dataCodingScheme = DataCodingScheme.Unicode)
		{
			// The body gets no CR LF; this character ends the message text instead.
			var endOfMessageCharacter = '\x1A';

			// For Unicode, "Hi" becomes "00480069", so after encoding the body holds only hex
			// digits.
			if (dataCodingScheme == DataCodingScheme.Unicode)
				message = UnicodeEncode(message);
			
			return string.Format("{0}{1}", message, endOfMessageCharacter);
		}

		public static string CreateGetPinStatusCommand()
		{
			return "AT+CPIN?\r\n";
		}

		public static string CreateSetPinCommand(string pin)
		{
			return string.Format("AT+CPIN=\"{0}\"\r\n", pin);
		}

		public static string CreateListMessagesCommand(string status = "ALL")
		{
			return string.Format("AT+CMGL=\"{0}\"\r\n", status);
		}
		public static string CreateDeleteMessageCommmand(long index)
		{
			return string.Format("AT+CMGD={0}\r\n", index);
		}

		private static string UnicodeEncode(string message)
		{
			// UCS2: two bytes a character, high byte first, as data coding scheme 8 expects.
			var ucs2Bytes = System.Text.Encoding.BigEndianUnicode.GetBytes(message);

			// BitConverter gives "00-48-00-69" with uppercase digits, and removing the dashes
			// leaves the plain hex string.
			var hexString = BitConverter.ToString(ucs2Bytes).Replace("-", string.Empty);

			return hexString;
		}

	}
}
