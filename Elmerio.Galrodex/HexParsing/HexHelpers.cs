/*
 * Function objects for an F# sequence pipeline that reads a hex string as bytes. The pair factory
 * tags each two-character window with its position, the filter keeps even positions so overlapping
 * windows become consecutive digit pairs, and the byte parser reads each pair as one byte.
 */
using System;
using System.Globalization;
using Microsoft.FSharp.Core;

namespace HexParsing
{
    internal static class HexHelpers
    {
        [Serializable]
        internal class HexByteParser : FSharpFunc<Tuple<int, char[]>, byte>
        {
            internal HexByteParser()
            {
            }

            public override byte Invoke(Tuple<int, char[]> tupledArg)
            {
                char[] chars = tupledArg.Item2;
                // AllowHexSpecifier takes bare digits in either case, so "4f" gives 79, while the
                // tuple's index is ignored.
                return byte.Parse(new string(chars), NumberStyles.AllowHexSpecifier);
            }
        }

        [Serializable]
        internal class EvenIndexFilter : FSharpFunc<Tuple<int, char[]>, bool>
        {
            internal EvenIndexFilter()
            {
            }

            public override bool Invoke(Tuple<int, char[]> tupledArg)
            {
                int index = tupledArg.Item1;
                return index % 2 == 0;
            }
        }

        [Serializable]
        internal class IndexedCharPairFactory : OptimizedClosures.FSharpFunc<int, char[], Tuple<int, char[]>>
        {
            internal IndexedCharPairFactory()
            {
            }

            public override Tuple<int, char[]> Invoke(int index, char[] chars)
            {
                return new Tuple<int, char[]>(index, chars);
            }
        }
    }
}
