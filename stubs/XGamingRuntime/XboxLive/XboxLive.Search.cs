// Stand-in for Xbox Live: not the real service. Session search handles (a session's tags, string and number
// attributes, found by a filter text in the OData-like form the package's query builder writes), and the
// player's activity and recent players.
namespace Unity.XGamingRuntime
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Search handles live in one process-wide list under Gate, and each is also entered in
    /// SessionHandleIds so its id leads back to the session; creating a handle for a session drops
    /// that session's earlier handles. A query parses the filter text once into nested delegates
    /// that fetch values by path through Attribute, then sorts the matches by the order attribute.
    /// Recent player updates wait per user in PendingRecentPlayers until a flush merges them into
    /// RecentPlayers, keeping one entry per xuid.
    /// </summary>
    public sealed class XblMultiplayerSessionTag
    {
        public XblMultiplayerSessionTag(string value) { Value = value; }
        public string Value { get; }
    }

    public sealed class XblMultiplayerSessionStringAttribute
    {
        public XblMultiplayerSessionStringAttribute(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public sealed class XblMultiplayerSessionNumberAttribute
    {
        public XblMultiplayerSessionNumberAttribute(string name, double value) { Name = name; Value = value; }
        public string Name { get; }
        public double Value { get; }
    }

    /// <summary>A search handle as the directory keeps it.</summary>
    internal sealed class XblSearchEntry
    {
        internal string Id;
        internal XblMultiplayerSessionReference Reference;
        internal ulong Owner;
        internal string[] Tags;
        internal Dictionary<string, string> Strings;
        internal Dictionary<string, double> Numbers;
        internal DateTime Created = DateTime.UtcNow;
    }

    /// <summary>A copy of a session's search handle.</summary>
    public sealed class XblMultiplayerSearchHandle
    {
        internal XblMultiplayerSearchHandle(XblSearchEntry entry) { Entry = entry; }
        internal XblSearchEntry Entry { get; }
        internal bool Closed;
    }

    public enum XblMultiplayerActivityEncounterType { Default, Teammate, Opponent }

    public sealed class XblMultiplayerActivityRecentPlayerUpdate
    {
        public ulong Xuid { get; set; }
        public XblMultiplayerActivityEncounterType EncounterType { get; set; }
    }

    public static partial class SDK
    {
        public static partial class XBL
        {
            internal static readonly List<XblSearchEntry> SearchHandles = new List<XblSearchEntry>();
            internal static readonly Dictionary<ulong, XblMultiplayerSessionReference> Activities = new Dictionary<ulong, XblMultiplayerSessionReference>();
            internal static readonly Dictionary<ulong, List<XblMultiplayerActivityRecentPlayerUpdate>> PendingRecentPlayers =
                new Dictionary<ulong, List<XblMultiplayerActivityRecentPlayerUpdate>>();
            internal static readonly Dictionary<ulong, List<XblMultiplayerActivityRecentPlayerUpdate>> RecentPlayers =
                new Dictionary<ulong, List<XblMultiplayerActivityRecentPlayerUpdate>>();

            /// <summary>Makes (or replaces) the session's search handle; its id also finds the session by handle.</summary>
            public static void XblMultiplayerCreateSearchHandleAsync(XblContextHandle context, XblMultiplayerSessionReference sessionRef,
                XblMultiplayerSessionTag[] tags, XblMultiplayerSessionNumberAttribute[] numberAttributes,
                XblMultiplayerSessionStringAttribute[] stringAttributes, Action<int, XblMultiplayerSearchHandle> completion)
            {
                XblMultiplayerSearchHandle result = null;
                int hr = context == null || sessionRef == null ? HR.E_INVALIDARG : CreateSearchHandle(context.Xuid, sessionRef,
                    tags?.Select(t => t.Value), numberAttributes?.ToDictionary(n => n.Name, n => n.Value),
                    stringAttributes?.ToDictionary(s => s.Name, s => s.Value), out result);
                Done(() => completion(hr, result));
            }

            internal static int CreateSearchHandle(ulong xuid, XblMultiplayerSessionReference reference, IEnumerable<string> tags,
                Dictionary<string, double> numbers, Dictionary<string, string> strings, out XblMultiplayerSearchHandle handle)
            {
                handle = null;
                lock (Gate)
                {
                    var session = FindSession(reference);
                    if (session == null) return HR.HTTP_E_STATUS_NOT_FOUND;
                    if (!session.HasMember(xuid)) return HR.HTTP_E_STATUS_FORBIDDEN;
                    var key = session.Reference.Key;
                    foreach (var old in SearchHandles.Where(h => h.Reference.Key == key).ToArray())
                    {
                        SearchHandles.Remove(old);
                        SessionHandleIds.Remove(old.Id);
                    }

                    var entry = new XblSearchEntry
                    {
                        Id = Guid.NewGuid().ToString(),
                        Reference = session.Reference.Copy(),
                        Owner = xuid,
                        Tags = tags?.ToArray() ?? new string[0],
                        Numbers = new Dictionary<string, double>(numbers ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase),
                        Strings = new Dictionary<string, string>(strings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
                    };
                    SearchHandles.Add(entry);
                    SessionHandleIds[entry.Id] = entry.Reference;
                    handle = new XblMultiplayerSearchHandle(entry);
                }
                return HR.S_OK;
            }

            public static void XblMultiplayerDeleteSearchHandleAsync(XblContextHandle context, string handleId, Action<int> completion)
            {
                int hr = HR.E_INVALIDARG;
                if (context != null && !string.IsNullOrEmpty(handleId))
                {
                    lock (Gate)
                    {
                        var entry = SearchHandles.FirstOrDefault(h => string.Equals(h.Id, handleId, StringComparison.OrdinalIgnoreCase));
                        hr = entry == null ? HR.HTTP_E_STATUS_NOT_FOUND : HR.S_OK;
                        if (entry != null)
                        {
                            SearchHandles.Remove(entry);
                            SessionHandleIds.Remove(entry.Id);
                        }
                    }
                }
                Done(() => completion(hr));
            }

            /// <summary>
            /// The search handles of the SCID and template whose session still exists and which pass the filter
            /// (null: all), ordered by an attribute ("createdTime", "numbers/x", "strings/x", "session/..."). The
            /// stand-in has no friend lists: with a social group, the handles of any other known user are found.
            /// </summary>
            public static void XblMultiplayerGetSearchHandlesAsync(XblContextHandle context, string scid, string sessionTemplateName,
                string orderByAttribute, bool orderAscending, string searchFilter, string socialGroup,
                Action<int, XblMultiplayerSearchHandle[]> completion)
            {
                if (context == null || string.IsNullOrEmpty(scid))
                {
                    Done(() => completion(HR.E_INVALIDARG, null));
                    return;
                }

                Func<Func<string, object>, bool> filter;
                try
                {
                    // Any syntax error, including an unknown function, completes with Bad Request
                    // before the lock is taken.
                    filter = string.IsNullOrWhiteSpace(searchFilter) ? (_ => true) : XblSearchFilter.Parse(searchFilter);
                }
                catch (FormatException)
                {
                    Done(() => completion(HR.HTTP_E_STATUS_BAD_REQUEST, null));
                    return;
                }

                XblMultiplayerSearchHandle[] found;
                lock (Gate)
                {
                    var matches = SearchHandles
                        .Where(h => string.Equals(h.Reference.Scid, scid, StringComparison.OrdinalIgnoreCase))
                        .Where(h => string.IsNullOrEmpty(sessionTemplateName) ||
                                    string.Equals(h.Reference.SessionTemplateName, sessionTemplateName, StringComparison.OrdinalIgnoreCase))
                        .Select(h => (Entry: h, Session: FindSession(h.Reference)))
                        .Where(h => h.Session != null)
                        .Where(h => string.IsNullOrEmpty(socialGroup) || h.Entry.Owner != context.Xuid && XboxHost.FindUser(h.Entry.Owner) != null)
                        .Where(h => filter(path => Attribute(h.Entry, h.Session, path)))
                        .ToList();
                    var order = string.IsNullOrWhiteSpace(orderByAttribute) ? "createdTime" : orderByAttribute.Trim();
                    matches.Sort((a, b) =>
                    {
                        var c = XblSearchFilter.Compare(Attribute(a.Entry, a.Session, order), Attribute(b.Entry, b.Session, order)) ?? 0;
                        return orderAscending ? c : -c;
                    });
                    found = matches.Select(m => new XblMultiplayerSearchHandle(m.Entry)).ToArray();
                }
                Done(() => completion(HR.S_OK, found));
            }

            /// <summary>A search handle's attribute by its filter path.</summary>
            private static object Attribute(XblSearchEntry entry, XblSessionState session, string path)
            {
                var p = path.ToLowerInvariant();
                if (p == "tags") return entry.Tags;
                if (p == "createdtime") return entry.Created;
                // The prefix is matched in lower case but the name keeps its case; the
                // dictionaries ignore case anyway.
                if (p.StartsWith("strings/")) return entry.Strings.TryGetValue(path.Substring(8), out var s) ? s : null;
                if (p.StartsWith("numbers/")) return entry.Numbers.TryGetValue(path.Substring(8), out var n) ? (object)n : null;
                switch (p)
                {
                    case "session/templatename": return session.Reference.SessionTemplateName;
                    case "session/sessionname": return session.Reference.SessionName;
                    case "session/scid": return session.Reference.Scid;
                    case "session/keywords": return session.Keywords.ToArray();
                    case "session/createdtime": return session.Created;
                    case "session/closed": return session.Closed;
                    // Counts are returned as double so they compare with filter numbers, which are
                    // always parsed as double.
                    case "session/membercount": return (double)session.Members.Count;
                    case "session/maxmembers": return (double)session.MaxMembers;
                    default: return null; // e.g. socialGroup: the stand-in's search handles carry none
                }
            }

            public static int XblMultiplayerSearchHandleGetId(XblMultiplayerSearchHandle handle, out string id)
            {
                id = null;
                if (handle == null || handle.Closed) return HR.E_INVALIDARG;
                id = handle.Entry.Id;
                return HR.S_OK;
            }

            public static void XblMultiplayerSearchHandleCloseHandle(XblMultiplayerSearchHandle handle)
            {
                if (handle != null) handle.Closed = true;
            }

            /// <summary>Sets the session as the user's activity (the user must be a member).</summary>
            public static void XblMultiplayerSetActivityAsync(XblContextHandle context, XblMultiplayerSessionReference sessionReference, Action<int> completion)
            {
                int hr = HR.E_INVALIDARG;
                if (context != null && sessionReference != null)
                {
                    lock (Gate)
                    {
                        var session = FindSession(sessionReference);
                        hr = session == null ? HR.HTTP_E_STATUS_NOT_FOUND
                            : !session.HasMember(context.Xuid) ? HR.HTTP_E_STATUS_FORBIDDEN : HR.S_OK;
                        if (hr == HR.S_OK) Activities[context.Xuid] = session.Reference.Copy();
                    }
                }
                Done(() => completion(hr));
            }

            public static void XblMultiplayerClearActivityAsync(XblContextHandle context, string scid, Action<int> completion)
            {
                int hr = context == null || string.IsNullOrEmpty(scid) ? HR.E_INVALIDARG : !Online ? HR.E_NETWORK_UNREACHABLE : HR.S_OK;
                if (hr == HR.S_OK)
                    lock (Gate)
                        if (Activities.TryGetValue(context.Xuid, out var r) && string.Equals(r.Scid, scid, StringComparison.OrdinalIgnoreCase))
                            Activities.Remove(context.Xuid);
                Done(() => completion(hr));
            }

            /// <summary>Queues recent player updates of the user; XblMultiplayerActivityFlushRecentPlayersAsync sends them.</summary>
            public static int XblMultiplayerActivityUpdateRecentPlayers(XblContextHandle context, XblMultiplayerActivityRecentPlayerUpdate[] updates)
            {
                if (context == null || updates == null) return HR.E_INVALIDARG;
                lock (Gate)
                {
                    if (!PendingRecentPlayers.TryGetValue(context.Xuid, out var pending)) PendingRecentPlayers[context.Xuid] = pending = new List<XblMultiplayerActivityRecentPlayerUpdate>();
                    foreach (var u in updates)
                    {
                        pending.RemoveAll(p => p.Xuid == u.Xuid);
                        pending.Add(new XblMultiplayerActivityRecentPlayerUpdate { Xuid = u.Xuid, EncounterType = u.EncounterType });
                    }
                }
                return HR.S_OK;
            }

            public static void XblMultiplayerActivityFlushRecentPlayersAsync(XblContextHandle context, Action<int> completion)
            {
                int hr = context == null ? HR.E_INVALIDARG : HR.S_OK;
                if (context != null)
                {
                    lock (Gate)
                    {
                        if (PendingRecentPlayers.TryGetValue(context.Xuid, out var pending))
                        {
                            if (!RecentPlayers.TryGetValue(context.Xuid, out var recent)) RecentPlayers[context.Xuid] = recent = new List<XblMultiplayerActivityRecentPlayerUpdate>();
                            foreach (var u in pending)
                            {
                                recent.RemoveAll(r => r.Xuid == u.Xuid);
                                recent.Add(u);
                            }
                            PendingRecentPlayers.Remove(context.Xuid);
                        }
                    }
                }
                Done(() => completion(hr));
            }
        }
    }

    /// <summary>
    /// Evaluates a search filter: comparisons (eq ne gt ge lt le) of attribute paths, quoted texts ('' is a
    /// quote), numbers, true/false/null and the functions tolower, toupper, contains, startswith, endswith;
    /// path/any(d: ...) and path/all(d: ...) over a list; joined with and, or, not and parentheses.
    /// </summary>
    internal sealed class XblSearchFilter
    {
        private delegate object Node(Func<string, object> resolve);

        private readonly List<string> _tokens;
        private int _pos;

        private XblSearchFilter(List<string> tokens) { _tokens = tokens; }

        /// <summary>Parses a filter; the result tells whether an item (its attributes by path) passes.</summary>
        internal static Func<Func<string, object>, bool> Parse(string text)
        {
            var parser = new XblSearchFilter(Tokenize(text));
            var node = parser.Or();
            if (parser._pos != parser._tokens.Count) throw new FormatException($"Unexpected '{parser._tokens[parser._pos]}' in the filter.");
            // Only a node that yields true passes; a bare path or text yields false, so a filter
            // of just tags fails even when tags exist.
            return resolve => node(resolve) is bool b && b;
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if ("(),:".IndexOf(c) >= 0) { tokens.Add(c.ToString()); i++; continue; }
                if (c == '\'')
                {
                    var sb = new System.Text.StringBuilder("'");
                    for (i++; ; i++)
                    {
                        if (i >= text.Length) throw new FormatException("Unclosed text in the filter.");
                        // Two quotes inside a text stand for one, so 'it''s' becomes the token
                        // 'it's; the leading quote is what marks a token as text.
                        if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'') { sb.Append('\''); i++; }
                        else if (text[i] == '\'') { i++; break; }
                        else sb.Append(text[i]);
                    }
                    tokens.Add(sb.ToString());
                    continue;
                }
                int start = i;
                if (char.IsDigit(c) || c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1]))
                {
                    for (i++; i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == 'e' || text[i] == 'E'); i++) { }
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    // Paths may hold / and ., so numbers/x or session/memberCount is one token, as
                    // is tags/any before its parenthesis.
                    for (i++; i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '/' || text[i] == '.'); i++) { }
                }
                else throw new FormatException($"Unexpected '{c}' in the filter.");
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }

        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : null;

        private bool Accept(string token)
        {
            // Keywords match without regard to case but never a quoted text, so 'and' in quotes
            // stays a value.
            if (Peek == null || Peek.StartsWith("'") || !string.Equals(Peek, token, StringComparison.OrdinalIgnoreCase)) return false;
            _pos++;
            return true;
        }

        private void Expect(string token)
        {
            if (!Accept(token)) throw new FormatException($"Expected '{token}' in the filter.");
        }

        private Node Or()
        {
            var left = And();
            while (Accept("or"))
            {
                var l = left;
                var r = And();
                left = v => l(v) is true || r(v) is true;
            }
            return left;
        }

        private Node And()
        {
            var left = Unary();
            while (Accept("and"))
            {
                var l = left;
                var r = Unary();
                left = v => l(v) is true && r(v) is true;
            }
            return left;
        }

        private Node Unary()
        {
            if (Accept("not"))
            {
                var inner = Unary();
                return v => !(inner(v) is true);
            }
            var left = Value();
            // Only one comparison is taken per operand pair: in a eq b eq c the second eq is left
            // unread, and Parse then rejects it.
            foreach (var op in new[] { "eq", "ne", "gt", "ge", "lt", "le" })
            {
                if (!Accept(op)) continue;
                var right = Value();
                return v =>
                {
                    // Compare gives null for a null against a value or for values of different
                    // kinds; a null compared with 0 is false except for !=, so numbers/x eq 'a' is
                    // false while numbers/x ne 'a' is true.
                    var c = Compare(left(v), right(v));
                    switch (op)
                    {
                        case "eq": return c == 0;
                        case "ne": return c != 0;
                        case "gt": return c > 0;
                        case "ge": return c >= 0;
                        case "lt": return c < 0;
                        default: return c <= 0;
                    }
                };
            }
            return left;
        }

        private Node Value()
        {
            var token = Peek ?? throw new FormatException("The filter ends too early.");
            _pos++;
            if (token == "(")
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            if (token.StartsWith("'"))
            {
                var text = token.Substring(1);
                return _ => text;
            }
            if (char.IsDigit(token[0]) || token[0] == '-')
            {
                var number = double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
                return _ => number;
            }
            switch (token.ToLowerInvariant())
            {
                case "true": return _ => true;
                case "false": return _ => false;
                case "null": return _ => null;
            }

            if (Accept("("))
            {
                var lower = token.ToLowerInvariant();
                // The path drops its last four characters, so tags/any( reads the list from the
                // tags path.
                if (lower.EndsWith("/any") || lower.EndsWith("/all")) return Lambda(token.Substring(0, token.Length - 4), lower.EndsWith("/any"));
                var args = new List<Node>();
                if (!Accept(")"))
                {
                    do args.Add(Or()); while (Accept(","));
                    Expect(")");
                }
                return Function(lower, args);
            }

            var path = token;
            return v => v(path);
        }

        private Node Lambda(string listPath, bool any)
        {
            var variable = Peek;
            _pos++;
            Expect(":");
            var body = Or();
            Expect(")");
            return v =>
            {
                // A missing list or a single text gives false for both any and all, even where all
                // over no items would otherwise be true.
                if (!(v(listPath) is IEnumerable list) || v(listPath) is string) return false;
                // Inside the body the lambda variable resolves to the current item and every other
                // path still goes to the handle, e.g. tags/any(d: d eq 'red') tests each tag.
                Func<object, bool> test = item => body(p => p == variable ? item : v(p)) is true;
                var items = list.Cast<object>();
                return any ? items.Any(test) : items.All(test);
            };
        }

        private static Node Function(string name, List<Node> args)
        {
            string Text(Func<string, object> v, int i) => i < args.Count ? args[i](v) as string : null;
            switch (name)
            {
                case "tolower": return v => Text(v, 0)?.ToLowerInvariant();
                case "toupper": return v => Text(v, 0)?.ToUpperInvariant();
                // A missing or null second argument becomes a NUL character, so contains with one
                // argument matches only texts that hold a NUL.
                case "contains": return v => Text(v, 0)?.Contains(Text(v, 1) ?? "\0") ?? false;
                case "startswith": return v => Text(v, 0)?.StartsWith(Text(v, 1) ?? "\0", StringComparison.Ordinal) ?? false;
                case "endswith": return v => Text(v, 0)?.EndsWith(Text(v, 1) ?? "\0", StringComparison.Ordinal) ?? false;
                default: throw new FormatException($"Unknown function '{name}' in the filter.");
            }
        }

        /// <summary>Orders two values of the same kind (texts, numbers, times, true/false); null when they don't compare.</summary>
        internal static int? Compare(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null ? 0 : (int?)null;
            // A time against a text parses the text as universal time, so createdTime gt with a
            // quoted time compares as times; text that does not parse yields null.
            if (a is DateTime || b is DateTime)
            {
                var x = AsTime(a);
                var y = AsTime(b);
                return x.HasValue && y.HasValue ? x.Value.CompareTo(y.Value) : (int?)null;
            }
            if (a is double da && b is double db) return da.CompareTo(db);
            if (a is bool ba && b is bool bb) return ba.CompareTo(bb);
            if (a is string sa && b is string sb) return string.CompareOrdinal(sa, sb);
            return null;
        }

        private static DateTime? AsTime(object value) =>
            value is DateTime t ? t.ToUniversalTime()
            : value is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var p) ? p
            : (DateTime?)null;
    }
}
