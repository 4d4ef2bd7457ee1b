using System;
using System.Collections.Generic;
using System.Globalization;


namespace templates
{
    /// <summary>
    /// String helpers for trimming, number parsing and hex.
    /// </summary>
    public static class XString
    {
        /// <summary>
        /// Выбрать равное кол-во символов справа
        /// </summary>
        public static string Right(this string str, int count)
        {
            // A null string gives length 0 and is returned as is.
            int l = str?.Length ?? 0;
            if (l <= count)
                return str;
            return str.Substring(l - count);
        }

        /// <summary>
        /// Взять список слева
        /// </summary>
        public static string Left(this string str, int count, string ellipsis = "")
        {
            int l = str?.Length ?? 0;
            if (l <= count)
                return str;
            // The ellipsis is added after count characters, so the result is longer than count.
            return str.Substring(0, Math.Min(l, count)) + ellipsis;
        }

        /// <summary>
        /// Взять формат со скатым центром ("123...789")
        /// </summary>
        /// <param name="str"></param>
        /// <param name="count">Длину с учетом разделителя</param>
        /// <param name="ellipsis"></param>
        /// <returns></returns>
        public static string Edges(this string str, int count, string ellipsis = "...")
        {
            int l = str?.Length ?? 0;
            if (l <= count)
                return str;
            int l2 = ellipsis.Length;
            // At least one leading character is kept. Example: "123456789" with count 7 and "..."
            // gives k 2, so "12...89".
            int k = Math.Max((count - l2) / 2, 1);
            return str.Substring(0, k) + ellipsis + str.Substring(l + k + l2 - count);
        }


        /// <summary>
        /// Преобразование из строки в decimal c учетом местной настройки
        /// </summary>        
        public static decimal? ToDecimal(this string number)
        {
            return number.ToDecimal(uiSep);
        }

        /// <summary>
        /// Captured once at startup from the current culture, the one TryParse reads with; later
        /// culture changes are not seen.
        /// </summary>
        public static string uiSep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; //в зависимости от настроек виндовс

        /// <summary>
        /// Преобразование из строки в decimal c учетом заданного разделителя
        /// </summary>        
        public static decimal? ToDecimal(this string number, string uiSep)
        {
            if (string.IsNullOrWhiteSpace(number))
                return null;

            bool ok = false;
            // The E check is case-sensitive; exponent strings parse as double and are then cast,
            // which may lose precision.
            if (number.IndexOf("E") > -1) //CASE: в строке содержится E - в составе экспоненты
            {
                double db;
                // Both '.' and ',' become the chosen separator, because TryParse reads with the
                // current culture.
                if (uiSep == ",")
                    ok = double.TryParse(number.Replace('.', ','), out db);
                else
                    ok = double.TryParse(number.Replace(',', '.'), out db);

                if (ok && Math.Abs(db) < (double)decimal.MaxValue)
                    return (decimal)db;
            }
            else //CASE: в строке не содержится E - в составе экспоненты
            {
                decimal db;
                if (uiSep == ",")
                    ok = decimal.TryParse(number.Replace('.', ','), out db);
                else
                    ok = decimal.TryParse(number.Replace(',', '.'), out db);

                if (ok)
                    return db;
            }

            return null;
        }

        /// <summary>
        /// Преобразование из строки в float c учетом заданного разделителя
        /// </summary>        
        public static float? ToFloat(this string number, string uiSep)
        {
            if (string.IsNullOrWhiteSpace(number))
                return null;

            bool ok = false;
            float ff;
            if (uiSep == ",")
                ok = float.TryParse(number.Replace('.', ','), out ff);
            else
                ok = float.TryParse(number.Replace(',', '.'), out ff);

            if (ok)
                return ff;

            return null;
        }

        /// <summary>
        /// Преобразование из строки в float c учетом местной настройки
        /// </summary>        
        public static float? ToFloat(this string number)
        {
            return number.ToFloat(uiSep);
        }

        #region HEX_Convertations

        /// <summary>
        /// Конвертации hex значения в int64
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static long HexToInt64(this string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return 0;

            // Convert accepts an optional 0x prefix; a blank string gives 0 instead of throwing.
            return Convert.ToInt64(hex, 16);
        }
        public static UInt64 HexToUInt64(this string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return 0;

            return Convert.ToUInt64(hex, 16);
        }
        public static int HexToInt32(this string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return 0;

            return Convert.ToInt32(hex, 16);
        }


        /// <summary>
        /// Удалить префикс в формате "0х"
        /// </summary>
        public static string Cut0x(this string str)
        {
            //см. Add0x(this string) - обратная функция
            if (string.IsNullOrWhiteSpace(str))
                return str;
            // Lower-casing keeps the output comparable with Add0x; the prefix may be 0x or 0X.
            if (str?.StartsWith("0x", StringComparison.OrdinalIgnoreCase) == true)
                return str.Substring(2).ToLower();
            return str.ToLower();
        }


        /// <summary>
        /// Добавить префикс в формате "0х"
        /// </summary>
        public static string Add0x(this string str)
        {
            //см. Cut0x(this string) - обратная функция
            if (string.IsNullOrWhiteSpace(str))
                return str;
            if (!str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return "0x" + str.ToLower();
            return str.ToLower();
        }



        static readonly Dictionary<char, byte> hexmap = new Dictionary<char, byte>
        {
           {'a',0xa},
           {'b',0xb},
           {'c',0xc},
           {'d',0xd},
           {'e',0xe},
           {'f',0xf},
           {'A',0xa},
           {'B',0xb},
           {'C',0xc},
           {'D',0xd},
           {'E',0xe},
           {'F',0xf},
           {'0',0x0},
           {'1',0x1},
           {'2',0x2},
           {'3',0x3},
           {'4',0x4},
           {'5',0x5},
           {'6',0x6},
           {'7',0x7},
           {'8',0x8},
           {'9',0x9},
       };

        /// <summary>
        /// Конвертация hex-строку в байт(ы)
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexBytes(this string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                throw new ArgumentException("Hex cannot be null/empty/whitespace");
            }
            // The length check counts a 0x prefix too, which is even, so the digits must also be
            // even in number.
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Hex must have an even number of characters");
            }

            var prefix = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if (prefix && hex.Length == 2)
            {
                throw new ArgumentException("There are no characters in the hex string");
            }
            var start = prefix ? 2 : 0;
            var value = new byte[(hex.Length - start) / 2];
            int b = 0;

            try
            {
                for (int i = start; i < hex.Length; i += 2)
                {
                    char c1 = hex[i];
                    char c2 = hex[i + 1];

                    // The high nibble comes first. Example: "1f" gives 0x1F = 31.
                    value[b] = (byte)((hexmap[c1] << 4) | (hexmap[c2]));
                    ++b;
                }

                return value;
            }
            catch (KeyNotFoundException)
            {
                throw new FormatException("Hex string has non-hex character");
            }
        }

        /// <summary>
        /// Таблица для преобразования array of bytes в string HEX format
        /// </summary>    
        private static uint[] CreateLookup32()
        {
            var result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2");
                // Both upper-case chars are packed into one uint, the low 16 bits for the first
                // and the high bits for the second, so each byte needs a single lookup.
                result[i] = (s[0]) + ((uint)s[1] << 16);
            }
            return result;
        }

        private static readonly uint[] _lookup32 = CreateLookup32();

        /// <summary>
        /// Output is upper-case with no 0x prefix; a null array throws.
        /// </summary>
        public static string HexString(this byte[] bytes)
        {
            var chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                var val = _lookup32[bytes[i]];
                chars[2 * i] = (char)val;
                chars[2 * i + 1] = (char)(val >> 16);
            }
            return new string(chars);
        }

        public static string HexString(this Span<byte> bytes)
        {
            var chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                var val = _lookup32[bytes[i]];
                chars[2 * i] = (char)val;
                chars[2 * i + 1] = (char)(val >> 16);
            }
            return new string(chars);
        }
        #endregion HEX_Convertations
    }//XString


}
