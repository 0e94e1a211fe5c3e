using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorvoZa.Platforms.WinGDK {

    /// <summary>
    /// Collects filter clauses that are joined with "and", plus at most one root-level "or" group
    /// placed in front of them.
    /// </summary>
    public class XSessionQueryBuilder {

        private readonly XSessionQuery _query = new XSessionQuery();

        private readonly List<string> _andParts = new List<string>();

        private string _orPart;
        private bool _hasOr;

        public XSessionQueryBuilder OrderBy(string attribute) {
            _query.OrderByAttribute = attribute;
            return this;
        }

        public XSessionQueryBuilder OrderAscending() {
            _query.OrderAscending = true;
            return this;
        }

        public XSessionQueryBuilder OrderDescending() {
            _query.OrderAscending = false;
            return this;
        }

        public XSessionQueryBuilder WithTemplate(string template) {
            if (!string.IsNullOrWhiteSpace(template)) {
                _andParts.Add($"session/templateName eq '{Escape(template)}'");
            }
            return this;
        }

        public XSessionQueryBuilder WithQuery(string query) {
            if (!string.IsNullOrWhiteSpace(query)) {
                // Raw text is added as is, without escaping, so the caller must supply valid
                // filter syntax.
                _andParts.Add(query);
            }
            return this;
        }

        public XSessionQueryBuilder WithKeyword(string keyword) {
            if (!string.IsNullOrWhiteSpace(keyword)) {
                // Both sides are lowercased, so keyword matching ignores case; "Raid" becomes
                // 'raid'.
                _andParts.Add($"session/keywords/any(d:tolower(d) eq '{Escape(keyword).ToLowerInvariant()}')");
            }
            return this;
        }

        public XSessionQueryBuilder WithKeywords(IEnumerable<string> keywords) {
            if (keywords == null) return this;

            foreach (string keyword in keywords.Where(x => !string.IsNullOrWhiteSpace(x))) {
                WithKeyword(keyword);
            }
            return this;
        }

        public XSessionQueryBuilder WithTag(string tag) {
            if (!string.IsNullOrWhiteSpace(tag)) {
                _andParts.Add($"tags/any(d:tolower(d) eq '{Escape(tag).ToLowerInvariant()}')");
            }
            return this;
        }

        public XSessionQueryBuilder WithString(string attribute, string value) {
            if (string.IsNullOrWhiteSpace(attribute) || string.IsNullOrWhiteSpace(value)) {
                return this;
            }

            // The attribute name is inserted without escaping; only the value is quoted and
            // escaped.
            _andParts.Add($"tolower(strings/{attribute}) eq '{Escape(value).ToLowerInvariant()}'");
            return this;
        }

        public XSessionQueryBuilder WithNumber(string attribute, double value, string op = "eq") {
            if (string.IsNullOrWhiteSpace(attribute)) {
                return this;
            }

            // Invariant culture keeps the decimal point a period, so 1.5 is never written as "1,5"
            // on a comma-decimal system.
            _andParts.Add($"numbers/{attribute} {op} {value.ToString(CultureInfo.InvariantCulture)}");
            return this;
        }

        public XSessionQueryBuilder WithNumber(string attribute, int value, string op = "eq") {
            return WithNumber(attribute, (double)value, op);
        }

        public XSessionQueryBuilder WithDateTime(string attribute, DateTime value, string op = "eq") {
            if (string.IsNullOrWhiteSpace(attribute)) {
                return this;
            }

            // Values that are Local or Unspecified are converted with ToUniversalTime, which
            // treats Unspecified as local time.
            DateTime utcValue = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            // The round-trip "o" format writes an ISO 8601 timestamp ending in Z for UTC values.
            _andParts.Add($"session/{attribute} {op} '{utcValue.ToString("o", CultureInfo.InvariantCulture)}'");
            return this;
        }

        /// <summary>
        /// Creates an OData filter query for the "socialGroup" system attribute. 
        /// This property stores the name that is passed to the XblMultiplayerCreateSessionByHandle function when a session reference is created. 
        /// When a local user joins a session using the social group property, the platform automatically grants that user permission to join the sessions unless they're already reserved for someone. 
        /// The socialGroup is typically a copy of the movingGroupId obtained from the Xbox Live Social Groups service. 
        /// Social groups allow a title to dynamically create subsets of players based on criteria such as whether they are playing the title, matchmaking, on a particular map, in the same friends list, in the same clan or club, or any other useful criteria. 
        /// You can then use social groups to target specific users when creating sessions.
        /// </summary>
        /// <param name="socialGroup">The social group to search in.</param>
        public XSessionQueryBuilder WithSocialGroupQuery(string socialGroup) {
            if (!string.IsNullOrWhiteSpace(socialGroup)) {
                _andParts.Add($"socialGroup eq '{Escape(socialGroup)}'");
            }
            return this;
        }

        /// <summary>
        /// (Only supported for QueryHandle, not YieldQuery or YieldGlobalQuery)
        /// Creates an OData filter query for the "templateName" system attribute. 
        /// This property stores the name of a template that defines the behavior of a session. 
        /// This parameter sets a filter on the query to return only those sessions that use this template.
        /// </summary>
        /// <param name="template">The template name to search for.</param>
        public XSessionQueryBuilder WithTemplateParameter(string template) {
            _query.Template = template;
            return this;
        }

        /// <summary>
        /// (Only supported for YieldQuery and YieldGlobalQuery, not QueryHandle)
        /// Retrieves a list of user session references tagged with the specified social group.
        /// </summary>
        /// <param name="socialGroup">The social group to search in.</param>
        public XSessionQueryBuilder WithSocialGroupParameter(string socialGroup) {
            _query.SocialGroup = socialGroup;
            return this;
        }

        public XSessionQueryBuilder WithOr(string leftExpression, string rightExpression) {
            if (_hasOr) {
                throw new InvalidOperationException("Only one root-level OR is supported.");
            }

            // A blank side is ignored without marking the OR as used, so WithOr can still be
            // called again.
            if (string.IsNullOrWhiteSpace(leftExpression) || string.IsNullOrWhiteSpace(rightExpression)) {
                return this;
            }

            // Parentheses keep the OR grouped when it is followed by "and" clauses, so "a or b and
            // c" cannot bind wrongly.
            _orPart = $"({leftExpression} or {rightExpression})";
            _hasOr = true;
            return this;
        }

        public XSessionQueryBuilder WithMaxEntries(uint maxEntries) {
            _query.MaxEntries = maxEntries;
            return this;
        }

        public string GetQuery() {
            // With no clauses, null is returned instead of an empty string, meaning no filter.
            if (_andParts.Count == 0 && !_hasOr) {
                return null;
            }

            if (_hasOr && _andParts.Count > 0) {
                // Example: OR (a or b) with parts x and y gives "(a or b) and x and y".
                return $"{_orPart} and {string.Join(" and ", _andParts)}";
            }

            if (_hasOr) {
                return _orPart;
            }

            return string.Join(" and ", _andParts);
        }

        public XSessionQuery Build() {
            // Build hands back the same query object each time, so calling a builder method
            // afterwards and building again changes earlier results too.
            _query.SearchTerm = GetQuery();
            return _query;
        }

        private static string Escape(string value) {
            // Doubling single quotes is the OData escape inside string literals; O'Brien becomes
            // O''Brien. Null stays null.
            return value?.Replace("'", "''");
        }

    }

}
