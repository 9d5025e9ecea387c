using System;
using System.Collections.Generic;

namespace SelbeVel
{
    /// <summary>
    /// Suggests the entries of a list of names that match the typed text, ignoring case. Names
    /// that start with the text come first, then names that hold it further in, each in list
    /// order. The list is read at each query, so names added to it later are offered too.
    /// </summary>
    public class SimpleStaticDataProvider : IAutoCompleteDataProvider, IAutoAppendDataProvider
    {
        private readonly List<string> _source;

        public SimpleStaticDataProvider(List<string> source)
        {
            _source = source ?? new List<string>();
        }

        /// <summary>
        /// An empty or null pattern matches every name. Null and empty names are never offered,
        /// and a name is offered once even if the list holds it twice.
        /// </summary>
        public IEnumerable<string> GetItems(string textPattern)
        {
            string pattern = textPattern == null ? "" : textPattern.Trim();
            List<string> starting = new List<string>();
            List<string> containing = new List<string>();
            HashSet<string> seen = new HashSet<string>();

            // A copy is walked, because the owner may add names to the list while the popup is
            // open.
            foreach (string item in _source.ToArray())
            {
                if (string.IsNullOrEmpty(item) || !seen.Add(item))
                    continue;

                if (pattern.Length == 0 || item.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                    starting.Add(item);
                else if (item.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                    containing.Add(item);
            }

            starting.AddRange(containing);
            return starting;
        }

        /// <summary>
        /// The rest of the first match after the typed text, e.g. "ch" for "Ba" and "Bach"; null
        /// when the match does not start with the typed text.
        /// </summary>
        public string GetAppendText(string textPattern, string firstMatch)
        {
            if (string.IsNullOrEmpty(textPattern) || firstMatch == null ||
                firstMatch.Length <= textPattern.Length ||
                !firstMatch.StartsWith(textPattern, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return firstMatch.Substring(textPattern.Length);
        }
    }
}
