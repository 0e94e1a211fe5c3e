/*
 * Resolves a free-text column label to one of the locale entries in Data by trying four matchers
 * from strictest to loosest: exact term, term used as a pattern, long IETF tag, then short IETF
 * tag. The first hit returns true with that entry. If nothing matches, the failure is reported and
 * the method returns false with match set to default. Logging goes through XConsole, unless the
 * caller flags itself as an external tool; that forces success logs off and sends the failure line
 * to the console instead.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using LorvoZa.Platforms.WinGDK.Public;

namespace LorvoZa.Platforms.WinGDK
{
    public interface ISystemLocales : IAsset
    {
        ISystemLocale Default { get; }
        ISystemLocale[] Data { get; }
        
        public bool TryGetLocaleMappingByString(string value, out ISystemLocale match, bool silent = false,
            bool isExternalTool = true)
        {
            // Terms arrays can differ in length, so the longest one sets how many term positions
            // the exact and pattern passes walk. Max throws on an empty Data, so at least one
            // entry is required.
            var localeMappingMaxTerms = Data.Max(x => x.Terms.Length);

            // External tools never get success logs, whatever silent was passed as.
            if (isExternalTool)
                silent = true;

            if (FindExactLocaleMatch(value, out match, localeMappingMaxTerms, silent))
                return true;

            if (FindRegexLocaleMatch(value, ref match, localeMappingMaxTerms, silent))
                return true;

            if (FindLongIETFLocaleMatch(value, ref match, silent))
                return true;

            // The short IETF pass takes no silent flag, so it writes its warning on every hit.
            if (FindShortIETFLocaleMatch(value, ref match))
                return true;

            // On failure, external tools write to the console and in-process callers log an error;
            // either way the call returns false.
            if (isExternalTool)
            {
                Console.WriteLine($"Unable to find a locale mapping for the column: {value}");
            }
            else
            {
                XConsole.LogError<ISystemLocales>($"Unable to find a locale mapping for the column: {value}");
            }

            // This leaves match at default on every false return, since the ref passes assign it
            // only on success.
            match = default;
            return false;
        }

        /// <summary>
        /// Splits value on single spaces and returns the first entry, in Data order, whose
        /// ShortIETFTag ends some token at a word boundary. For example, with tag de, both "Text
        /// de" and "Text en-de" match, but "Text deu" does not.
        /// </summary>
        private bool FindShortIETFLocaleMatch(string value, ref ISystemLocale match)
        {
            foreach (var localeMappingEntry in this.Data)
            {
                if (value.Split(' ')
                        .FirstOrDefault(x =>
                            new Regex($@"(?:^|\b){localeMappingEntry.ShortIETFTag}(?:\b|$)$",
                                    RegexOptions.CultureInvariant)
                                .IsMatch(x)) != null)
                {
                    XConsole.LogWarning<ISystemLocales>(
                        $"Resolved '{value}' -> '{localeMappingEntry.ShortIETFTag}' ({localeMappingEntry.Terms[0]}) :: Method 'Short IETF' :: Please validate! This method is unsafe..");

                    match = localeMappingEntry;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a value shaped as language, then underscore or hyphen, then region (2 to 4 and 2
        /// to 5 word characters). Both parts must equal, ignoring case, those of the entry's
        /// LongIETFTag or of its LongIETFTagAlternative. For example, an entry with pt-BR and
        /// alternative pt-PT matches "pt_pt" through the alternative, while "pt-AO" fails the
        /// region check.
        /// </summary>
        private bool FindLongIETFLocaleMatch(string value, ref ISystemLocale match, bool silent)
        {
            var ietfTagPattern = new Regex(@"^(\w{2,4})[_-](\w{2,5})$");
            foreach (var data in this.Data)
            {
                var ietfTag = ietfTagPattern.Match(data.LongIETFTag);
                var ietfTagAlternative =
                    string.IsNullOrEmpty(data.LongIETFTagAlternative)
                        ? default
                        : ietfTagPattern.Match(data.LongIETFTagAlternative);

                // An entry is skipped entirely if its tag, or its non-empty alternative, does not
                // fit the pattern. An empty alternative leaves ietfTagAlternative null, so only
                // the main tag counts.
                if (!ietfTag.Success || (ietfTagAlternative != null && !ietfTagAlternative.Success))
                    continue;

                // This parse does not depend on the entry; if it fails, every entry is skipped and
                // the method returns false.
                var current = ietfTagPattern.Match(value);

                if (!current.Success)
                    continue;

                // This language-only test drops entries early; the stricter same-tag check below
                // decides the match.
                if (!(string.Equals(ietfTag.Groups[1].Value, current.Groups[1].Value,
                          StringComparison.CurrentCultureIgnoreCase) ||
                      ietfTagAlternative?.Success == true &&
                      string.Equals(ietfTagAlternative.Groups[1].Value, current.Groups[1].Value,
                          StringComparison.CurrentCultureIgnoreCase)))
                    continue;

                // The region part must come from the same tag as the language.
                if (!(string.Equals(ietfTag.Groups[1].Value, current.Groups[1].Value,
                          StringComparison.CurrentCultureIgnoreCase) &&
                      string.Equals(ietfTag.Groups[2].Value, current.Groups[2].Value,
                          StringComparison.CurrentCultureIgnoreCase) ||
                      ietfTagAlternative?.Success == true &&
                      string.Equals(ietfTagAlternative.Groups[1].Value, current.Groups[1].Value,
                          StringComparison.CurrentCultureIgnoreCase) &&
                      string.Equals(ietfTagAlternative.Groups[2].Value, current.Groups[2].Value,
                          StringComparison.CurrentCultureIgnoreCase)))
                    continue;

                if (!silent)
                {
                    XConsole.Log<ISystemLocales>(
                        $"Resolved '{value}' -> '{data.LongIETFTag}' ({data.Terms[0]}) :: Method 'Long IETF'");
                }

                match = data;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks term positions in the same order as the exact pass, but uses each term as an
        /// unanchored, case-sensitive pattern, so a term found anywhere inside value matches.
        /// </summary>
        private bool FindRegexLocaleMatch(string value, ref ISystemLocale match, int localeMappingMaxTerms, bool silent)
        {
            for (var index = 0; index < localeMappingMaxTerms; index++)
            {
                foreach (var localeMappingEntry in this.Data)
                {
                    var compareValue = index < localeMappingEntry.Terms.Length
                        ? localeMappingEntry.Terms[index]
                        : null;

                    if (compareValue == null)
                        continue;

                    // Dots and parentheses are escaped so they match literally, and each space
                    // becomes an optional run of spaces. For example, "Chinese (Simplified)"
                    // becomes Chinese( +)?\(Simplified\), which matches "Chinese(Simplified)" and
                    // "Col Chinese  (Simplified)" but not "chinese (simplified)".
                    var fixedRegex = compareValue.Replace(".", @"\.")
                        .Replace("(", @"\(")
                        .Replace(")", @"\)")
                        .Replace(" ", "( +)?");
                    if (!new Regex(fixedRegex, RegexOptions.CultureInvariant).IsMatch(value))
                        continue;

                    if (!silent)
                    {
                        XConsole.Log<ISystemLocales>(
                            $"Resolved '{value}' -> '{fixedRegex}' ({localeMappingEntry.Terms[0]}) :: Method 'Regex'");
                    }

                    match = localeMappingEntry;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches position by position: every entry's first term is compared before any second
        /// term, so one entry's Terms[0] outranks another entry's later terms. Both sides are
        /// trimmed and case is ignored, so " german " equals "German".
        /// </summary>
        private bool FindExactLocaleMatch(string value, out ISystemLocale match, int localeMappingMaxTerms, bool silent)
        {
            for (var index = 0; index < localeMappingMaxTerms; index++)
            {
                foreach (var localeMappingEntry in this.Data)
                {
                    // Entries with fewer terms than index, and null terms, are passed over at this
                    // position.
                    var compareValue = index < localeMappingEntry.Terms.Length
                        ? localeMappingEntry.Terms[index]
                        : null;

                    if (compareValue != null && value.Trim().Equals(compareValue.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!silent)
                        {
                            XConsole.Log<ISystemLocales>(
                                $"Resolved '{value}' -> '{compareValue}' ({localeMappingEntry.Terms[0]}) :: Method 'Exact Match'");
                        }

                        match = localeMappingEntry;
                        return true;
                    }
                }
            }

            match = default;
            return false;
        }
    }
}
