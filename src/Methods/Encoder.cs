/*
 * Encode walks the text once and builds the pattern and the checksum together. Each character
 * becomes a symbol value, AppendSymbol expands that value's width string from SymbolWidths into
 * modules, and the running checksum, seeded with the start symbol, is reduced modulo 103 to choose
 * the check symbol that goes before the stop symbol.
 */
using System;
using System.Text;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Encodes text as a Code 128 barcode in code set B. The result is the module pattern,
    /// one character a module: '1' for a bar, '0' for a space, from the start code through
    /// the checksum to the stop pattern.
    /// </summary>
    public class Encoder
    {
        private const int StartB = 104;
        private const int Stop = 106;

        // Bar and space widths of the Code 128 symbols 0 to 106.
        private static readonly string[] SymbolWidths =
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

        public string Encode(string text)
        {
            StringBuilder pattern = new StringBuilder();
            AppendSymbol(pattern, StartB);

            // The start symbol enters the checksum with weight 1. For "AB" the sum is 104 + 1*33 +
            // 2*34 = 205, and 205 % 103 gives check symbol 102.
            int checksum = StartB;
            for (int position = 0; position < text.Length; position++)
            {
                // Subtracting 32 maps a space to 0 and 'A' (65) to 33; characters below the space
                // or above code 127 land outside 0 to 95 and are rejected.
                int value = text[position] - 32;
                if (value < 0 || value > 95)
                {
                    throw new ArgumentException("Code set B cannot encode the character '" + text[position] + "'.");
                }

                AppendSymbol(pattern, value);
                checksum += (position + 1) * value;
            }

            // An empty text still yields the start symbol, check symbol 104 % 103 = 1 and the stop
            // symbol.
            AppendSymbol(pattern, checksum % 103);
            AppendSymbol(pattern, Stop);
            return pattern.ToString();
        }

        private static void AppendSymbol(StringBuilder pattern, int symbol)
        {
            string widths = SymbolWidths[symbol];
            for (int i = 0; i < widths.Length; i++)
            {
                // Even indexes are bars and odd ones are spaces, and each digit minus '0' is the
                // run length in modules, so a width string "213" would add "110111".
                pattern.Append(i % 2 == 0 ? '1' : '0', widths[i] - '0');
            }
        }
    }
}
