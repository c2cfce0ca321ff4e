/*
 * Byte values written into the coding scheme field of AT+CSMP; Unicode also hex-encodes message
 * bodies.
 */
namespace Elmerio.Galrodex.Sms
{
	public enum DataCodingScheme : byte
	{
		Ascii = 0x00,
		Unicode = 0x08
	}
}
