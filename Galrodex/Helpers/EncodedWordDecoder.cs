/*
 * Decodes RFC 2047 encoded words of the form =?charset?B|Q?value?= found in a header string,
 * copying any plain text around them through unchanged. Decode loops over the input: it finds the
 * first encoded word, appends the text before it, decodes the word with the named charset, then
 * cuts the input just past the match and searches again. Whitespace that sits only between two
 * adjacent encoded words is dropped. Everything after the last match is appended verbatim.
 */
using NLog;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Elmerio.Galrodex.Helpers
{
    public class EncodedWordDecoder
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null argument throws ArgumentException. An empty string skips the loop and returns "".
        /// </summary>
        public static string Decode(string encodedString)
        {
            if(encodedString == null)
            {
                throw new ArgumentException("encodedString");
            }

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Decoding string: '{0}'", encodedString);
            }

            var encodedWordRegExp = new Regex("=\\?(?<charset>.*?)\\?(?<encoding>[qQbB])\\?(?<value>.*?)\\?=");

            string result = "";
            // Used only as a flag, -1 until the first word is decoded, so whitespace before the
            // first encoded word is kept.
            var lastMatchIndex = -1;            
            while(encodedString.Length > 0)
            {
                var m = encodedWordRegExp.Match(encodedString);
                if (m.Success)
                {
                    var prefix = encodedString.Substring(0, m.Index);
                    if (lastMatchIndex != -1)
                    {
                        // So we ignore linear space between two words:
                        var lwspRegExp = new Regex(@"(\r?\n|\r)*[ \t]+");
                        var lwspMatch = lwspRegExp.Match(prefix);
                        // The prefix is dropped only when it is nothing but optional line breaks
                        // followed by spaces or tabs. For example "=?a?Q?x?= =?a?Q?y?=" gives
                        // "xy", while a prefix such as " and " is kept whole.
                        if(lwspMatch.Success && lwspMatch.Value == prefix)
                        {
                            prefix = "";
                        }
                    }
                    result += prefix;

                    var charset = m.Groups["charset"].Value;
                    var encoding = m.Groups["encoding"].Value.ToUpper();
                    var value = m.Groups["value"].Value;
                    if (logger.IsTraceEnabled)
                    {
                        logger.Trace("Charset: {0}", charset);
                        logger.Trace("Encoding: {0}", encoding);
                    }

                    if (encoding.Equals("B"))
                    {
                        // An invalid base64 value throws FormatException, and an unknown charset
                        // name throws from GetEncoding. Neither is caught here, so both reach the
                        // caller.
                        var bytes = Convert.FromBase64String(value);                            
                        result += Encoding.GetEncoding(charset).GetString(bytes);
                    }
                    else if (encoding.Equals("Q"))
                    {
                        // Underscore means space in Q encoding; only this word's own underscores
                        // are replaced, before "=5F" is decoded to an underscore.
                        var decodedValue = new Regex("(\\=([0-9A-F][0-9A-F]))+", RegexOptions.IgnoreCase)
                            .Replace(value.Replace('_', ' '), (mt) =>
                        {
                            // A run of =XX bytes is decoded at once, so multi-byte characters such
                            // as UTF-8 sequences come out whole.
                            var bytes = mt.Groups[2].Captures.Cast<Capture>().Select(c => Convert.ToByte(c.Value, 16)).ToArray();
                            // For example with charset utf-8, the run "=C3=A9" yields bytes C3 A9,
                            // which decode to "é".
                            return Encoding.GetEncoding(charset).GetString(bytes);
                        });
                        result += decodedValue;
                    }
                    else
                    {
                        result += encodedString;
                        break;
                    }

                    // The remaining text is searched again from its start, so m.Index is always
                    // relative to what is left, not to the original string.
                    encodedString = encodedString
                        .Substring(m.Index + m.Length);
                    lastMatchIndex = m.Index;
                }
                else
                {
                    // No encoded word is left, so the tail is kept as is.
                    result += encodedString;
                    break;
                }
            }

            if (logger.IsTraceEnabled)
            {
                logger.Trace("Decoded string: '{0}'", result);
            }
            return result;
        }
    }
}
