/*
 * Maps a string to a grouping key: its first letter for ASCII letters, "#" for digits and ASCII
 * punctuation, and a globe symbol for anything else or for null or empty input.
 */
using System;
using System.Linq;

namespace Elravex.Utils.Extensions
{
    public static class StringExtension
    {
        public static string GetFirstLetter(this string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "🌐";
            }

            // These ASCII punctuation characters are grouped under "#", the same as digits.
            char[] c_symbols =
            {
                '!', '\'', '"', '#', '$', '%', '&', '\'', '(', ')', '*', '+', ',', '-','.','/',':',';','<','=','>','?','@','[','\\',']','^','_','`','{','|','}','~'
            };
            var val = source.Trim();

            // The trimmed text goes to FirstLetterHelper, which gives a nullable character; null
            // falls back to the globe.
            var firstLetter = FirstLetterHelper.GetFirstLetter(val);

            var result = firstLetter.ToString();

            if (firstLetter == null)
            {
                return "🌐";
            }

            // Case is kept, so a first letter 'Q' returns "Q"; letters outside a to z, such as
            // 'é', reach the final branch.
            if (char.ToLower(firstLetter.Value) >= 'a' && char.ToLower(firstLetter.Value) <= 'z')
            {
                return result;
            }
            else if(char.ToLower(firstLetter.Value) >= '0' && char.ToLower(firstLetter.Value) <= '9' || firstLetter == '#')
            {
                return "#";
            }
            else if (c_symbols.Contains(firstLetter.Value))
            {
                return "#";
            }
            else 
            {
                return "🌐";
            }
        }
    }
}
