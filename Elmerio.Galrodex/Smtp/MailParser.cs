using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elmerio.Galrodex.Smtp
{
    /// <summary>
    /// Methods to parse incoming mail
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class MailParser
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Return list of all headers in mail
        /// </summary>
        /// <returns>Tuples of found headers from mail</returns>
        public static IEnumerable<Tuple<string, string>> GetHeaders(string mail)
        {
            string regexCandidates = MailParser.replaceHeaderNewLines(MailParser.normalizeLineFeeds(mail));
            // Leading blank lines are skipped, then lines are taken up to the first blank line;
            // lines that do not match the header pattern are dropped rather than ending the header
            // block.
            return Enumerable.Select<Match, Tuple<string, string>>(Enumerable.Select<string, Match>(Enumerable.Where<string>(Enumerable.TakeWhile<string>(Enumerable.SkipWhile<string>(
              regexCandidates.Split(new string[] { "\n" }, StringSplitOptions.None), l => string.Equals(l, "")),
              l => !string.Equals(l, "")),
              l => MailParser.IsRegexMatch(l, MailParser.headerRegex)),
              l => MailParser.FirstRegexMatch(l, MailParser.headerRegex)),
              m => new Tuple<string, string>
              (MailParser.GroupValue(m, 1),
              MailParser.restoreHeaderNewLines(MailParser.GroupValue(m, 2))));
        }

        /// <summary>
        /// Return body from mail
        /// </summary>
        /// <returns>body from mail</returns>
        public static string GetBody(string mail)
        {
            string regexCandidates = MailParser.replaceHeaderNewLines(MailParser.normalizeLineFeeds(mail));
            // Skips leading blanks, the header block, then every blank line after it, so blank
            // lines at the start of the body are lost; each line gets "\n" back, so the result
            // always ends with one.
            return string.Join<string>("", Enumerable.Select<string, string>(Enumerable.SkipWhile<string>(Enumerable.SkipWhile<string>(
                Enumerable.SkipWhile<string>(regexCandidates.Split(new string[] { "\n" }, StringSplitOptions.None),
                l => string.Equals(l, "")), l => !string.Equals(l, "")),
                l => string.Equals(l, "")),
                l => MailParser.restoreHeaderNewLines(l) + "\n"));
        }

        #region Utilities

        /// <summary>
        /// Check if Regex is found
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        internal static bool IsRegexMatch(string input, string pattern)
        {
            return Regex.IsMatch(input, pattern, RegexOptions.Multiline | RegexOptions.Singleline);
        }

        /// <summary>
        /// Returns first Regex based match from string
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        internal static Match FirstRegexMatch(string input, string pattern)
        {
            return Regex.Match(input, pattern, RegexOptions.Multiline | RegexOptions.Singleline);
        }

        /// <summary>
        /// Returns match from given match list in object matching given index.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        internal static string GroupValue(Match match, int index)
        {
            return match.Groups[index].Value;
        }
        /// <summary>
        /// Normalize LF into linux style single LF
        /// </summary>
        internal static string normalizeLineFeeds(string text)
        {
            // Only CRLF pairs are changed; lone CR characters stay in the text.
            return text.Replace("\r\n", "\n");
        }

        /// <summary>
        /// Replace new line in mail header with string that is readable back
        /// </summary>
        internal static string replaceHeaderNewLines(string text)
        {
            // Folded header continuations (a line break followed by a space or tab) become markers
            // so each folded header stays on one split line; the markers must not already occur in
            // the mail, or restoring will invent line breaks.
            return text.Replace("\n ", "(||)").Replace("\n\t", "($$)");
        }

        /// <summary>
        /// Restore mail header's new lines to original state
        /// </summary>
        internal static string restoreHeaderNewLines(string text)
        {
            return text.Replace("(||)", "\n ").Replace("($$)", "\n\t");
        }

        /// <summary>
        /// Group 1 is the name up to the first colon, which must be followed by exactly one
        /// whitespace character; group 2 is the rest, which with Singleline can span restored
        /// markers.
        /// </summary>
        internal static string headerRegex = "^(\\S+):{1}\\s{1}(.*)";
        #endregion
    }
}
