/*
 * Converts text so that it contains only characters from the fixed GSM_CHARACTERS set. Known
 * look-alike characters are first substituted through REPLACEMENT_CHARACTERS. Every character
 * still outside the set is then replaced with '*'.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Elmerio.Galrodex.Helpers
{
    public static class GSMCharacterEncoder
    {
        #region Fields

        public const string GSM_CHARACTERS = " @£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ!\"#¤%&'()*=,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        /// <summary>
        /// The pairs are applied in list order, each over the whole string. This runs before the
        /// membership check, so é, è and à become plain letters even though they are in
        /// GSM_CHARACTERS. The list is public, static and mutable, so changes to it affect every
        /// caller.
        /// </summary>
        public static List<KeyValuePair<string, string>> REPLACEMENT_CHARACTERS = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("²", "2"),
            new KeyValuePair<string, string>("³", "3"),
            new KeyValuePair<string, string>("[", "("),
            new KeyValuePair<string, string>("]", ")"),
            new KeyValuePair<string, string>("{", "("),
            new KeyValuePair<string, string>("}", ")"),
            new KeyValuePair<string, string>("é", "e"),
            new KeyValuePair<string, string>("á", "a"),
            new KeyValuePair<string, string>("è", "e"),
            new KeyValuePair<string, string>("à", "a"),
            new KeyValuePair<string, string>("ç", "c"),
            new KeyValuePair<string, string>("ê", "e"),
            new KeyValuePair<string, string>("ï", "i"),
            new KeyValuePair<string, string>("ë", "e")
        };

        #endregion       

        #region Methods

        public static string ToGsmCharacters(this string text)
        {
            // Replace 'bad' characters where we know the replacement bad's as well:
            REPLACEMENT_CHARACTERS.ForEach(r => 
            {
                // Replace returns a new string, so text is reassigned. For example "[5]²" becomes
                // "(5)2".
                text = text.Replace(r.Key, r.Value);
            });

            // Any remaining unknown 'bad' characters are replaced with '*':
            var encodedText = new StringBuilder();
            foreach(char c in text)
            {
                // A character is checked one at a time against the set. For example "€5" gives
                // "*5", while \n and \r pass through because they are in the set.
                encodedText.Append(GSM_CHARACTERS.Contains(c) ? c : '*');
            }

            return encodedText.ToString();
        }

        #endregion
    }
}
