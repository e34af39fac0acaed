// Stand-in for BarcodeLib (Brad Barnhill's barcode library; no registry serves it): the CODE128 encoder.
// Written from the Code 128 symbology (ISO/IEC 15417): a start code, the data in code sets A, B and C,
// a modulo-103 check symbol and the stop pattern. It builds on src/BarcodeLib (IBarcode, BarcodeCommon).
using System;
using System.Collections.Generic;
using System.Text;

namespace BarcodeLib
{
    /// <summary>
    /// Encodes text as Code 128. Encoded_Value holds one character per module: '1' for a bar module,
    /// '0' for a space module.
    /// </summary>
    internal class Code128 : BarcodeCommon, IBarcode
    {
        /// <summary>
        /// Widths (bar, space, bar, space, bar, space) of the symbols 0 to 105; 106 is the stop
        /// pattern with its terminating bar.
        /// </summary>
        private static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        private const int CodeC = 99;
        private const int CodeB = 100;
        private const int CodeA = 101;
        private const int StartA = 103;
        private const int StartB = 104;
        private const int StartC = 105;
        private const int Stop = 106;

        private enum CodeSet { A, B, C }

        private string _encoded;

        public Code128(string input)
        {
            Raw_Data = input;
        }

        public string Encoded_Value
        {
            get
            {
                if (_encoded == null)
                    _encoded = Encode();
                return _encoded;
            }
        }

        /// <summary>
        /// The symbol values from the start code to the check symbol (the stop is not included).
        /// </summary>
        internal List<int> Symbols { get; private set; }

        private string Encode()
        {
            if (string.IsNullOrEmpty(Raw_Data))
                Error("EC128-1: Input data not allowed to be blank.");
            foreach (char c in Raw_Data)
            {
                if (c > 127)
                    Error("EC128-2: Only the characters of ASCII (0 to 127) can be encoded.");
            }

            var symbols = new List<int>();
            string data = Raw_Data;
            int pos = 0;
            CodeSet set;
            if (DigitRun(data, 0) >= 4 || (data.Length == 2 && DigitRun(data, 0) == 2))
            {
                set = CodeSet.C;
                symbols.Add(StartC);
            }
            else
            {
                set = NeedsA(data, 0) ? CodeSet.A : CodeSet.B;
                symbols.Add(set == CodeSet.A ? StartA : StartB);
            }

            while (pos < data.Length)
            {
                if (set == CodeSet.C)
                {
                    if (DigitRun(data, pos) >= 2)
                    {
                        symbols.Add((data[pos] - '0') * 10 + (data[pos + 1] - '0'));
                        pos += 2;
                        continue;
                    }
                    // A non-digit or a lone last digit: leave code set C.
                    set = NeedsA(data, pos) ? CodeSet.A : CodeSet.B;
                    symbols.Add(set == CodeSet.A ? CodeA : CodeB);
                    continue;
                }

                int run = DigitRun(data, pos);
                if (run >= 4)
                {
                    // An odd run keeps its first digit in the current code set so the rest pairs up.
                    if (run % 2 == 1)
                    {
                        symbols.Add(ValueIn(set, data[pos]));
                        pos++;
                    }
                    set = CodeSet.C;
                    symbols.Add(CodeC);
                    continue;
                }

                char c = data[pos];
                if (set == CodeSet.B && c < 32)
                {
                    set = CodeSet.A;
                    symbols.Add(CodeA);
                }
                else if (set == CodeSet.A && c >= 96)
                {
                    set = CodeSet.B;
                    symbols.Add(CodeB);
                }
                symbols.Add(ValueIn(set, c));
                pos++;
            }

            // Check symbol: the start value plus each symbol value times its position, modulo 103.
            int sum = symbols[0];
            for (int i = 1; i < symbols.Count; i++)
                sum += i * symbols[i];
            symbols.Add(sum % 103);
            Symbols = symbols;

            var modules = new StringBuilder();
            foreach (int s in symbols)
                AppendPattern(modules, Patterns[s]);
            AppendPattern(modules, Patterns[Stop]);
            return modules.ToString();
        }

        private static void AppendPattern(StringBuilder modules, string widths)
        {
            for (int i = 0; i < widths.Length; i++)
                modules.Append(i % 2 == 0 ? '1' : '0', widths[i] - '0');
        }

        private static int DigitRun(string data, int pos)
        {
            int n = 0;
            while (pos + n < data.Length && data[pos + n] >= '0' && data[pos + n] <= '9')
                n++;
            return n;
        }

        /// <summary>
        /// Code set A is chosen when a control character comes before any lower-case character.
        /// </summary>
        private static bool NeedsA(string data, int pos)
        {
            for (int i = pos; i < data.Length; i++)
            {
                if (data[i] < 32) return true;
                if (data[i] >= 96) return false;
            }
            return false;
        }

        private static int ValueIn(CodeSet set, char c)
        {
            if (set == CodeSet.A)
                return c < 32 ? c + 64 : c - 32;
            return c - 32;
        }
    }
}
