/*
 * Turns text written wholly as four-digit hex groups into ASCII text and returns other text
 * unchanged. ParseText tests the regex from the constructor and calls fromHex only on a match,
 * which pairs the digits through the HexHelpers functions and decodes the bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel.Composition;
using Elmerio.Galrodex.Sms.Interfaces;
using HexParsing;

namespace Elmerio.Galrodex.Sms
{
    [Serializable]
    [Export(typeof(Elmerio.Galrodex.Sms.Interfaces.ISmsTextParser))]
    public class SmsTextParser : ISmsTextParser
    {
        internal Regex regex;

        public SmsTextParser()
        {
            // An empty string, or one whose length is not a multiple of four, fails this pattern
            // and is returned unchanged.
            regex = new Regex("^([0-9A-Fa-f]{4})+$");
        }

        public string ParseText(string text)
        {
            return regex.IsMatch(text) ? fromHex(text) : text;
        }

        internal string fromHex(string s)
        {
            HexHelpers.HexByteParser parseByte = new HexHelpers.HexByteParser();
            HexHelpers.EvenIndexFilter evenIndex = new HexHelpers.EvenIndexFilter();
            HexHelpers.IndexedCharPairFactory pairWithIndex = new HexHelpers.IndexedCharPairFactory();
            byte[] bytes;
            // For "0041", Windowed gives "00", "04", "41" at indexes 0 to 2; even indexes keep
            // "00" and "41", giving bytes 0x00 and 0x41.
            bytes = Microsoft.FSharp.Collections.ArrayModule.OfSeq<byte>(Microsoft.FSharp.Collections.SeqModule.Map<Tuple<int, char[]>, byte>(parseByte, Microsoft.FSharp.Collections.SeqModule.Filter<Tuple<int, char[]>>(evenIndex, Microsoft.FSharp.Collections.SeqModule.MapIndexed<char[], Tuple<int, char[]>>(pairWithIndex, Microsoft.FSharp.Collections.SeqModule.Windowed<char>(2, s)))));
            // The zero padding bytes are dropped once the digits are paired, so a zero digit that
            // ends one byte stays with it. Bytes above 0x7F decode as '?'.
            return Encoding.ASCII.GetString(bytes.Where(x => x != 0).ToArray());
        }
    }
}
