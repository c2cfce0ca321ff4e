/*
 * Declares a single method that maps one text string to another string.
 */
namespace Elmerio.Galrodex.Sms.Interfaces
{
	public interface ISmsTextParser
	{
		string ParseText(string text);
	}
}
