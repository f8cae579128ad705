/*
 * Static string helpers: case conversion of dash or underscore separated names, hex and Base64
 * conversion, parsing duration text into milliseconds, random strings and name checks.
 * ParseDuration relies on DurationUnitValue for each unit, and IsInvaildNameLen weights characters
 * through GetUnicodeCharCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Alvotia.EasySocket.Common
{
    public static class StringUtils
    {
        public static string Camelize(this string str)
        {
            // Splits on dashes and underscores and capitalizes every segment after the first:
            // user-name_id becomes userNameId. Segments after the first must be non-empty, since
            // Capitalize throws on an empty string.
            var parts = str.Split(new[] { '-', '_' });
            List<string> words = new List<string>();
            words.Add(parts[0]);
            for (int i = 1; i < parts.Length; i++)
            {
                words.Add(Capitalize(parts[i]));
            }
            return string.Join("", words.ToArray());
        }

        public static string Capitalize(this string str)
        {
            return str.Substring(0, 1).ToUpper() + str.Substring(1);
        }

        public static string FullCapitalize(this string str)
        {
            // Like Camelize but the first segment is capitalized too: user-name becomes UserName.
            return string.Join("", str.Split(new[] { '-', '_' }).Select(s => Capitalize(s)).ToArray());
        }

        public static bool IsBlank(string str)
        {
            // Whitespace-only text is not blank here; only null and empty are.
            if (string.IsNullOrEmpty(str))
            {
                return true;
            }
            return false;
        }

        public static bool Equals(string str1, string str2)
        {
            return str1 == null ? str2 == null : str1.Equals(str2);
        }

        public static string SubstringBetween(string str, string open, string close)
        {
            if (str == null || open == null || close == null)
                return null;
            int start = str.IndexOf(open, StringComparison.Ordinal);
            if (start == -1)
                return null;
            // The close marker is searched only after the end of the first open marker; a[b]c with
            // [ and ] gives b, and a missing marker gives null.
            int end = str.IndexOf(close, start + open.Length, StringComparison.Ordinal);
            if (end != -1)
                return str.Substring(start + open.Length, end - start - open.Length);
            return null;
        }

        public static byte[] StrToHexByte(string hexString)
        {
            // Spaces are removed first, so 0A FF and 0AFF both give the bytes 0x0A and 0xFF.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }

        public static string Base64StringDecode(string sourceStr)
        {
            var bytes = Convert.FromBase64String(sourceStr);
            return Encoding.UTF8.GetString(bytes);
        }

        public static string ByteToHexStr(byte[] bytes)
        {
            if (bytes != null)
            {
                // Writes two uppercase digits per byte, so 0x0A and 0xFF give 0AFF; null gives an
                // empty string.
                StringBuilder returnStr = new StringBuilder(bytes.Length);
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr.Append(bytes[i].ToString("X2"));
                }
                return returnStr.ToString();
            }
            return "";
        }

        public static long ParseDuration(this string duration)
        {
            duration = duration.Trim();
            if (!duration.Any())
            {
                return 0;
            }

            // Walks the text switching between number runs and unit runs: each number is saved in
            // d, and when the next number starts the preceding unit is applied to it.
            long result = 0;
            int current = 0;
            int size = duration.Length;
            bool isDigit = true;
            long d = 0;
            string u = null;
            for (int i = 0; i < size; i++)
            {
                char c = duration[i];
                if (char.IsDigit(c))
                {
                    if (!isDigit)
                    {
                        u = duration.Substring(current, i - current);
                        result += DurationUnitValue(u) * d;
                        u = null;
                        current = i;
                    }
                    isDigit = true;
                }
                else if (char.IsLetter(c))
                {
                    if (isDigit)
                    {
                        d = long.Parse(duration.Substring(current, i - current));
                        current = i;
                    }
                    isDigit = false;
                }
            }
            // After the loop the last pair is closed: a trailing number counts with no unit
            // (milliseconds), a trailing unit finishes the saved number. 1h30m traces to 1*3600000
            // + 30*60000 = 5400000.
            if (isDigit)
            {
                d = long.Parse(duration.Substring(current, size - current));
            }
            else
            {
                u = duration.Substring(current, size - current);
            }
            result += DurationUnitValue(u) * d;
            return result;
        }

        public static long DurationUnitValue(string unit)
        {
            // Case-insensitive; a missing unit means milliseconds, and anything outside ms, s, m,
            // h and d throws ArgumentException.
            unit = unit == null ? "" : unit.ToLower();
            switch (unit)
            {
                case "":
                {
                    return 1L;
                }
                case "ms":
                {
                    return 1L;
                }
                case "s":
                {
                    return 1000L;
                }
                case "m":
                {
                    return 60000L;
                }
                case "h":
                {
                    return 3600000L;
                }
                case "d":
                {
                    return 86400000L;

                }
            }
            throw new ArgumentException("unknown duration unit " + unit);
        }

        public static void WriteUtf8String(this Stream s, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        private static string charset = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string RandomString(int size = 32)
        {
            var result = new StringBuilder();
            char ch;
            int slen = charset.Length;
            for (int i = 0; i < size; i++)
            {
                // Each character is drawn independently from 62 letters and digits; size 0 returns
                // an empty string.
                ch = charset[Util.Random.Next(slen)];
                result.Append(ch);
            }
            return result.ToString();
        }

        public static string ValidNameFormat(string name)
        {
            // Whitespace runs, including tabs and newlines, collapse to one space before the
            // control-character check, so tabs between words pass as single spaces.
            name = Regex.Replace(name, "\\s+", " ").Trim(' ');
            if (name.Length == 0)
            {
                return null;
            }

            foreach (char i in name)
            {
                int index = i;
                // Any remaining character below 32, or equal to 127 or 255, rejects the whole name
                // with null.
                if (index < 32)//过滤0到31间的不可打印字符
                    return null;
                if (index == 127)
                    return null;
                if (index == 255)
                    return null;
            }

            return name;
        }

        public static bool IsVaildString(string str)
        {
            // The whole string must consist of characters from the listed Unicode ranges, word
            // characters or the middle dot; an empty string fails since at least one is required.
            Regex regex = new Regex("^[\u4E00-\u9FA5\u3040-\u31FF\uac00-\ud7ff\\w·]+$");
            return regex.IsMatch(str);
        }

        public static int GetUnicodeCharCount(string str)
        {
            int count = 0;
            Regex regex = new Regex("^[\u4E00-\u9FA5\u0800-\u4e00\uac00-\ud7ff]{0,}$");
            for (int i = 0; i < str.Length; i++)
            {
                if (regex.IsMatch(str[i].ToString()))
                {
                    count++;
                }
            }
            return count;
        }

        public static bool IsInvaildNameLen(string str, int maxNameByteLen, int maxNameChineseCharLen)
        {
            int chinese = GetUnicodeCharCount(str);
            int enC = str.Length - chinese;
            // Counted characters weigh 2 and all others 1: two Latin letters plus two counted
            // characters give 6.
            var len = enC + 2 * chinese;
            // True means invalid: the name passes only with a positive weighted length within
            // maxNameByteLen and no more counted characters than maxNameChineseCharLen.
            if (len > 0 && len <= maxNameByteLen && chinese <= maxNameChineseCharLen)
                return false;
            return true;
        }

        public static bool IsNumeric(string value)
        {
            // Accepts an optional sign, digits and at most one dot; no exponent, spaces or group
            // separators.
            return Regex.IsMatch(value, @"^[+-]?\d*[.]?\d*$");
        }
    }
}
