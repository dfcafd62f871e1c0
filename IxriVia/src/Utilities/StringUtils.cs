/*
 * String helpers for paths and wildcard masks, plus writing a StringBuilder to a file.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxriVia.Utilities
{
    public static class StringUtils
    {
        public static string ForceBackslash(string fileName)
        {
            // Null or empty input gives an empty string, not a lone backslash.
            if (String.IsNullOrEmpty(fileName))
                return "";
            if (fileName[fileName.Length - 1] == '\\')
                return fileName;
            return fileName + '\\';
        }

        public static string WildcardMaskToRegularExpression(string mask)
        {
            string result = mask;
            // Walking from the end means each insertion only shifts characters that are already
            // handled.
            for (int i = result.Length - 1; i >= 0; i--)
            {
                // Regex metacharacters get a backslash, '*' becomes ".*" and '?' becomes ".{1}";
                // all other characters pass through unchanged.
                switch (result[i])
                {
                    case '$':
                    case '(':
                    case ')':
                    case '+':
                    case '.':
                    case '[':
                    case '\\':
                    case ']':
                    case '^':
                    case '{':
                    case '|':
                    case '}':
                        result = result.Insert(i, @"\");
                        break;
                    case '*':
                        result = result.Insert(i, ".");
                        break;
                    case '?':
                        // '?' is replaced rather than prefixed, because it stands for exactly one
                        // character.
                        result = result.Remove(i, 1).Insert(i, ".{1}");
                        break;
                }
            }
            // Anchors at the start unless the pattern opens with '*', and always at the end.
            // Example: "a*.txt" becomes "^a.*\.txt$"; an empty mask becomes "^$".
            if (!result.StartsWith(".*"))
                result = "^" + result;
            return result + "$";
        }
        
        /// <summary>
        /// Сохранение StringBuilder в файл
        /// </summary>
        /// <param name="text">Строка для сохранения</param>
        /// <param name="fileName">Имя файла</param>
        public static void SaveToFile(this StringBuilder text, string fileName)
        {
            // FileMode.Create truncates an existing file; the StreamWriter writes UTF-8, and
            // disposing it flushes and closes the stream.
            using (System.IO.StreamWriter sw =
                new System.IO.StreamWriter(new System.IO.FileStream(fileName, System.IO.FileMode.Create)))
            {
                sw.Write(text.ToString());
            }
        }
    }
}
