using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRo.Core.Onboard;

/// <summary>
/// Verbatim secret masking for tool/turn output. Each value is expanded into a fixed set of
/// escaped variants (raw, JSON-serialized, Python-style escaped), variants shorter than MinLength are
/// dropped, and matches are replaced left to right with overlapping hits merged into one "•••".
/// </summary>
public sealed class SecretScrubber
{
    /// <summary>
    /// Replacement text for every merged hit, so the masked output never reveals a secret's length
    /// or how many secrets were adjacent.
    /// </summary>
    public const string Mask = "•••";
    public const int MinLength = 4;

    // Plaintext-typed keys: these never count as sensitive.
    private static readonly HashSet<string> PlainKeys = new(StringComparer.OrdinalIgnoreCase)
    { "HOST", "URL", "USERNAME", "DATABASE", "PORT", "NOTE", "EXTRA" };

    public static readonly SecretScrubber None = new(Array.Empty<string>());

    /// <summary>
    /// Exact {PASSWORD, API_KEY} or substring PASS/SECRET/TOKEN or suffix KEY, on the upper-cased
    /// key, minus the plaintext keys.
    /// </summary>
    public static bool IsSensitiveKey(string key)
    {
        // Plain keys win over the substring rules, so "USERNAME" is never sensitive; any key
        // ending in KEY, such as "HOSTKEY", is.
        if (PlainKeys.Contains(key)) return false;
        string u = key.ToUpperInvariant();
        return u == "PASSWORD" || u == "API_KEY" ||
               u.Contains("PASS") || u.Contains("SECRET") || u.Contains("TOKEN") || u.EndsWith("KEY", StringComparison.Ordinal);
    }

    /// <summary>
    /// Longest first, so a maximal pattern is tried before its substrings; merging in Hits makes
    /// the final ranges independent of this order anyway.
    /// </summary>
    private readonly string[] _patterns; // length-desc, ordinal
    private readonly int _maxLen;        // pattern[0].Length, 0 when empty (StreamScrubber tail window)

    public SecretScrubber(IEnumerable<string> values)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (string v in values)                                  // empty/whitespace/<4 -> no variants
        {
            // Values shorter than MinLength are skipped before expansion because masking very
            // short strings would hide ordinary text.
            if (string.IsNullOrWhiteSpace(v) || v.Length < MinLength) continue;
            foreach (string x in Variants(v))
                if (x.Length >= MinLength) set.Add(x);                 // second post-union filter
        }
        _patterns = set.OrderByDescending(x => x.Length).ToArray();
        _maxLen = _patterns.Length == 0 ? 0 : _patterns[0].Length;
    }

    public bool IsEmpty => _patterns.Length == 0;

    /// <summary>One scrubber per turn over the sensitive-keyed values of every item this turn's
    /// tools declared, plus any values that are secret whatever their names (a card's own).</summary>
    public static SecretScrubber ForTurn(IEnumerable<IntegrationSecret?> items, IEnumerable<string>? alwaysSecret = null)
        => new((alwaysSecret ?? []).Concat(items.SelectMany(i => i?.Values.Where(kv => IsSensitiveKey(kv.Key)).Select(kv => kv.Value) ?? [])));

    /// <summary>Summary-only scrubber: every value itself plus its host when it is an absolute
    /// URL.</summary>
    public static SecretScrubber ForItem(IntegrationSecret? item)
    {
        if (item is null) return None;
        var values = new List<string>();
        foreach (var kv in item.Values)
        {
            values.Add(kv.Value);
            // The host is masked as well so a summary cannot reveal which server an item points to
            // even where the full URL is not quoted.
            if (Uri.TryCreate(kv.Value?.Trim(), UriKind.Absolute, out Uri? u) && !string.IsNullOrEmpty(u.Host))
                values.Add(u.Host);
        }
        return new SecretScrubber(values);
    }

    /// <summary>Publish-time scrub: verbatim per-value mask, then oneline+clip.</summary>
    public static string SafeSummary(string? summary, IntegrationSecret item)
        => Json.Clip(Json.OneLine(ForItem(item).Scrub(summary)), 300);

    /// <summary>Single-pass, left-to-right replace of the merged hits. Empty dictionary -> s
    /// unchanged.</summary>
    public string Scrub(string? s)
    {
        // Returns the same instance when nothing matched, which ScrubInPlace relies on to detect
        // unchanged leaves.
        if (string.IsNullOrEmpty(s) || IsEmpty) return s ?? "";
        var r = Hits(s);
        if (r.Count == 0) return s;
        var sb = new StringBuilder(s.Length);
        int last = 0;
        foreach (var (lo, hi) in r) { sb.Append(s, last, lo - last).Append(Mask); last = hi; }
        sb.Append(s, last, s.Length - last);
        return sb.ToString();
    }

    /// <summary>Scrubs every string leaf of n in place; leaves that come out unchanged are not
    /// reassigned.</summary>
    public void ScrubInPlace(JsonNode? n)
    {
        if (IsEmpty || n is null) return;
        if (n is JsonObject obj)
        {
            // The key list is copied first because assigning obj[k] while enumerating the object
            // would invalidate the enumerator.
            foreach (string k in obj.Select(kv => kv.Key).ToList())   // snapshot before reassigning
            {
                JsonNode? c = obj[k];
                if (c is JsonValue v && v.TryGetValue<string>(out string? str))
                {
                    string sc = Scrub(str);
                    // The string equality check skips reassignment when nothing was masked,
                    // keeping the existing node in the tree.
                    if (!ReferenceEquals(sc, str) && sc != str) obj[k] = sc;
                }
                else ScrubInPlace(c);
            }
        }
        else if (n is JsonArray arr)
        {
            for (int i = 0; i < arr.Count; i++)
            {
                JsonNode? c = arr[i];
                if (c is JsonValue v && v.TryGetValue<string>(out string? str))
                {
                    string sc = Scrub(str);
                    if (sc != str) arr[i] = sc;
                }
                else ScrubInPlace(c);
            }
        }
    }

    public StreamScrubber NewStream() => new(this);

    /// <summary>Stateful chunk scrubber for whole-text stream chunks. A secret may span chunks: the
    /// retained window is max(pattern len)-1.</summary>
    public sealed class StreamScrubber
    {
        private readonly SecretScrubber _s;
        private string _pending = "";
        internal StreamScrubber(SecretScrubber s) => _s = s;

        public string Feed(string? t)
        {
            if (_s.IsEmpty) return t ?? "";
            _pending += t;
            // Keep the last maxLen-1 characters back: a secret that starts there could still be
            // completed by the next chunk. With maxLen 10 and 25 pending characters, 16 are
            // candidates for emission.
            int emit = _pending.Length - (_s._maxLen - 1);
            if (emit <= 0) return "";
            // Move the cut left to the start of any match that spans it.
            foreach (var (lo, hi) in _s.Hits(_pending))
                if (lo < emit && hi > emit) { emit = lo; break; }
            // Happens when the spanning match starts at 0; nothing is emitted until more text or
            // Flush arrives.
            if (emit <= 0) return "";
            string head = _pending[..emit];
            _pending = _pending[emit..];
            return _s.Scrub(head);
        }

        /// <summary>
        /// Emits the held-back tail at stream end; a partial secret left here is output as is,
        /// since only full matches are masked.
        /// </summary>
        public string Flush() { string r = _s.Scrub(_pending); _pending = ""; return r; }
    }

    // Every occurrence of every pattern, sorted, with overlapping or touching ranges merged
    // (leftmost start / farthest end).
    private List<(int Lo, int Hi)> Hits(string s)
    {
        var hits = new List<(int Lo, int Hi)>();
        foreach (string pat in _patterns)
        {
            int idx = 0;
            // The bound check stops the search once the pattern cannot fit; idx++ rather than idx
            // += length finds overlapping occurrences such as "aa" twice in "aaa".
            while (idx <= s.Length - pat.Length && (idx = s.IndexOf(pat, idx, StringComparison.Ordinal)) >= 0)
            {
                hits.Add((idx, idx + pat.Length));
                idx++;
            }
        }
        if (hits.Count == 0) return new List<(int, int)>();
        hits.Sort();
        var merged = new List<(int Lo, int Hi)>();
        (int Lo, int Hi) cur = hits[0];
        foreach (var m in hits.Skip(1))
        {
            // Touching ranges (m.Lo == cur.Hi) merge too, so two adjacent secrets become a single
            // mask. For hits (2,6) and (6,9) the result is (2,9).
            if (m.Lo <= cur.Hi) { if (m.Hi > cur.Hi) cur.Hi = m.Hi; }
            else { merged.Add(cur); cur = m; }
        }
        merged.Add(cur);
        return merged;
    }

    private static IEnumerable<string> Variants(string v)
    {
        yield return v;                                                                 // raw
        // Each variant matches the same secret as it appears inside JSON or Python-serialized
        // text, where quotes, backslashes and control characters are escaped.
        yield return Unquote(JsonSerializer.Serialize(v));                              // .NET default escaping
        yield return Unquote(JsonSerializer.Serialize(v, Json.Options));                // .NET escaping with the app's JSON options
        yield return PythonEscape(v, asciiOnly: true);                                  // json.dumps style, lower-case \uxxxx
        yield return PythonEscape(v, asciiOnly: true, upperHex: true);                  // json.dumps style, upper-case \uXXXX
        yield return PythonEscape(v, asciiOnly: false);                                 // json.dumps(ensure_ascii=False) style — non-ASCII raw
    }

    // Strip the surrounding JSON quotes.
    private static string Unquote(string json) => json.Length >= 2 ? json[1..^1] : json;

    // json.dumps escape semantics: `"` -> \", `\` -> \\, \b \f \n \r \t, other ctrl -> \u00XX
    // ('x4' lower / 'X4' upper). asciiOnly -> chars > U+007E as \uXXXX per UTF-16 unit;
    // otherwise non-ASCII passes through raw.
    private static string PythonEscape(string v, bool asciiOnly, bool upperHex = false)
    {
        var sb = new StringBuilder(v.Length + 8);
        foreach (char c in v)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < ' ' || (asciiOnly && c > '~')) sb.Append("\\u").Append(((int)c).ToString(upperHex ? "X4" : "x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
