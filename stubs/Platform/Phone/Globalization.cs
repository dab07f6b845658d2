// Stand-in for the phone's Microsoft.Phone.Globalization: the alphabet groups of a jump list.
// Here every culture groups as Latin script: "#" for digits and symbols, one group per letter
// a-z (accents set aside), and a last group for any other script.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.Phone.Globalization
{
    public class SortedLocaleGrouping
    {
        const string Other = "\U0001F310";

        public SortedLocaleGrouping(CultureInfo culture)
        {
            GroupDisplayNames = new[] { "#" }.Concat(Enumerable.Range('a', 26).Select(c => ((char)c).ToString())).Concat(new[] { Other }).ToList();
        }

        public IList<string> GroupDisplayNames { get; private set; }

        /// <summary>
        /// Whether names are grouped by how they sound; not for Latin script.
        /// </summary>
        public bool SupportsPhonetics
        {
            get { return false; }
        }

        public int GetGroupIndex(string name)
        {
            if (string.IsNullOrEmpty(name))
                return 0;
            char first = char.ToLowerInvariant(name.Normalize(NormalizationForm.FormD)[0]);
            if (first >= 'a' && first <= 'z')
                return first - 'a' + 1;
            return char.IsLetter(first) ? GroupDisplayNames.Count - 1 : 0;
        }
    }
}
