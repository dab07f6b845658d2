/*
 * Turns text into a string of lowercase initials: each character is encoded with the GB2312
 * double-byte encoding from DBCSCodePage, and its two-byte value is matched against fixed numeric
 * ranges, each assigned one letter. GetFirstLetter trims its input to at most two characters and
 * passes it through GetCharSpellCode(string), which only forwards to ChineseCap. It then returns
 * the first resulting character in lowercase. The char overload of GetCharSpellCode does the same
 * range match for one character but returns '#' when a double-byte value falls outside every
 * range, whereas ChineseCap drops such characters. Both leave single-byte characters unchanged,
 * and no state is shared between calls.
 */
using System.Globalization;
using System.Text;
using DBCSCodePage;


namespace Elravex.Utils
{
    /// <summary>
    /// Class FirstLetterHelper.
    /// </summary>
    public class FirstLetterHelper
    {

        /// <summary>
        /// Gets the char spell code.
        /// </summary>
        /// <param name="words">The words.</param>
        /// <returns>System.String.</returns>
        public static string GetCharSpellCode(string words)
        {
            // Delegates entirely to ChineseCap, so single-byte characters are kept and unmatched
            // double-byte characters are dropped rather than turned into '#' as in the char
            // overload.
            return ChineseCap(words);
        }

        /// <summary>
        /// Gets the first letter.
        /// </summary>
        /// <param name="words">The words.</param>
        /// <returns>System.Char?.</returns>
        public static char? GetFirstLetter(string words)
        {
            // Null or empty input yields null instead of reaching ChineseCap, whose foreach
            // dereferences the string.
            if (string.IsNullOrEmpty(words))
            {
                return null;
            }
            // Only the first two characters are converted. The second acts as a fallback when the
            // first is double-byte but matches no range and so contributes nothing, e.g. an
            // unmatched first character followed by 'B' gives 'b'.
            string ret = words.Length <= 2 ? words : words.Substring(0, 2);
            string code = GetCharSpellCode(ret);
            // Both characters can drop out, leaving an empty code, which is reported as null.
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            // Lowercasing matters for single-byte characters, which ChineseCap copies as they are:
            // "Abc" gives 'a'. Matched letters are already lowercase.
            return char.ToLower(code[0]);
        }

        /// <summary>
        /// Chineses the cap.
        /// </summary>
        /// <param name="chineseStr">The chinese string.</param>
        /// <returns>System.String.</returns>
        public static string ChineseCap(string chineseStr)
        {
            // spell accumulates the output, while returnStr holds the letter for the current
            // character only.
            string spell = string.Empty;
            string returnStr = string.Empty;
            // Characters are handled one at a time, so the output has as many characters as the
            // input, minus any double-byte characters that matched no range.
            foreach (char word in chineseStr)
            {
                DBCSEncoding dBCS = DBCSEncoding.GetDBCSEncoding("gb2312");

                // The byte count separates the two kinds of character: two bytes go through the
                // range table, and any other length is appended unchanged.
                byte[] ByteVar = dBCS.GetBytes(word.ToString(CultureInfo.InvariantCulture));
                if (ByteVar.Length == 2)
                {
                    //通过MSDN你将会看到资料是按unicode显示，并非真正的区位码
                    int highByte = ByteVar[0];
                    int lowByte = ByteVar[1];
                    // Combines the two bytes big-endian into one number, e.g. bytes 176 and 161
                    // give 176 * 256 + 161 = 45217, which the first range maps to "a".
                    long TrueCode = highByte * 256 + lowByte;
                    // Reset for each character so that a value outside every range appends nothing
                    // instead of repeating the previous character's letter.
                    returnStr = string.Empty;
                    // The ranges are checked in ascending order and are contiguous from 45217 to
                    // 55289. No range yields i, u or v, so those letters never appear in the
                    // output.
                    if (TrueCode >= 45217 && TrueCode <= 45252)
                    {
                        returnStr = "a";
                    }
                    else if (TrueCode >= 45253 && TrueCode <= 45760)
                    {
                        returnStr = "b";
                    }
                    else if (TrueCode >= 45761 && TrueCode <= 46317)
                    {
                        returnStr = "c";
                    }
                    else if (TrueCode >= 46318 && TrueCode <= 46825)
                    {
                        returnStr = "d";
                    }
                    else if (TrueCode >= 46826 && TrueCode <= 47009)
                    {
                        returnStr = "e";
                    }
                    else if (TrueCode >= 47010 && TrueCode <= 47296)
                    {
                        returnStr = "f";
                    }
                    else if (TrueCode >= 47297 && TrueCode <= 47613)
                    {
                        returnStr = "g";
                    }
                    else if (TrueCode >= 47614 && TrueCode <= 48118)
                    {
                        returnStr = "h";
                    }
                    else if (TrueCode >= 48119 && TrueCode <= 49061)
                    {
                        returnStr = "j";
                    }
                    else if (TrueCode >= 49062 && TrueCode <= 49323)
                    {
                        returnStr = "k";
                    }
                    else if (TrueCode >= 49324 && TrueCode <= 49895)
                    {
                        returnStr = "l";
                    }
                    else if (TrueCode >= 49896 && TrueCode <= 50370)
                    {
                        returnStr = "m";
                    }
                    else if (TrueCode >= 50371 && TrueCode <= 50613)
                    {
                        returnStr = "n";
                    }
                    else if (TrueCode >= 50614 && TrueCode <= 50621)
                    {
                        returnStr = "o";
                    }
                    else if (TrueCode >= 50622 && TrueCode <= 50905)
                    {
                        returnStr = "p";
                    }
                    else if (TrueCode >= 50906 && TrueCode <= 51386)
                    {
                        returnStr = "q";
                    }
                    else if (TrueCode >= 51387 && TrueCode <= 51445)
                    {
                        returnStr = "r";
                    }
                    else if (TrueCode >= 51446 && TrueCode <= 52217)
                    {
                        returnStr = "s";
                    }
                    else if (TrueCode >= 52218 && TrueCode <= 52697)
                    {
                        returnStr = "t";
                    }
                    else if (TrueCode >= 52698 && TrueCode <= 52979)
                    {
                        returnStr = "w";
                    }
                    else if (TrueCode >= 52980 && TrueCode <= 53688)
                    {
                        returnStr = "x";
                    }
                    else if (TrueCode >= 53689 && TrueCode <= 54480)
                    {
                        returnStr = "y";
                    }
                    else if (TrueCode >= 54481 && TrueCode <= 55289)
                    {
                        returnStr = "z";
                    }
                    // Appending the possibly empty returnStr is what makes unmatched double-byte
                    // characters vanish from the result.
                    spell += returnStr;
                }
                else
                {
                    // Single-byte characters such as ASCII letters, digits and spaces pass through
                    // with their original case.
                    spell += word;
                }
            }
            return spell;
        }

        /// <summary>
        /// Gets the char spell code.
        /// </summary>
        /// <param name="word">The word.</param>
        /// <returns>System.String.</returns>
        public static char GetCharSpellCode(char word)
        {
            // Uses the same encoding and range table as ChineseCap, applied to a single character.
            DBCSEncoding dBCS = DBCSEncoding.GetDBCSEncoding("gb2312");
            var bytes = dBCS.GetBytes(word.ToString());
            // A single-byte character is returned as it is, not lowercased.
            if (bytes.Length == 1)
                return word;
            int highByte = bytes[0];
            int lowByte = bytes[1];
            long TrueCode;
            // Same big-endian combination as in ChineseCap. For example, 55289 is the upper bound
            // of the last range, so 55290 falls through to '#'.
            TrueCode = highByte * 256 + lowByte;
            if (TrueCode >= 45217 && TrueCode <= 45252) return 'a';
            if (TrueCode >= 45253 && TrueCode <= 45760) return 'b';
            if (TrueCode >= 45761 && TrueCode <= 46317) return 'c';
            if (TrueCode >= 46318 && TrueCode <= 46825) return 'd';
            if (TrueCode >= 46826 && TrueCode <= 47009) return 'e';
            if (TrueCode >= 47010 && TrueCode <= 47296) return 'f';
            if (TrueCode >= 47297 && TrueCode <= 47613) return 'g';
            if (TrueCode >= 47614 && TrueCode <= 48118) return 'h';
            if (TrueCode >= 48119 && TrueCode <= 49061) return 'j';
            if (TrueCode >= 49062 && TrueCode <= 49323) return 'k';
            if (TrueCode >= 49324 && TrueCode <= 49895) return 'l';
            if (TrueCode >= 49896 && TrueCode <= 50370) return 'm';
            if (TrueCode >= 50371 && TrueCode <= 50613) return 'n';
            if (TrueCode >= 50614 && TrueCode <= 50621) return 'o';
            if (TrueCode >= 50622 && TrueCode <= 50905) return 'p';
            if (TrueCode >= 50906 && TrueCode <= 51386) return 'q';
            if (TrueCode >= 51387 && TrueCode <= 51445) return 'r';
            if (TrueCode >= 51446 && TrueCode <= 52217) return 's';
            if (TrueCode >= 52218 && TrueCode <= 52697) return 't';
            if (TrueCode >= 52698 && TrueCode <= 52979) return 'w';
            if (TrueCode >= 52980 && TrueCode <= 53688) return 'x';
            if (TrueCode >= 53689 && TrueCode <= 54480) return 'y';
            if (TrueCode >= 54481 && TrueCode <= 55289) return 'z';

            // Any two-byte value outside 45217..55289 ends here. '#' marks it as unmatched, where
            // ChineseCap would instead drop the character.
            return '#';
        }
    }
}
