namespace JalnoRo.Core.Screen;

/// <summary>Pure, testable screen-interaction policy: formatting, key
/// parsing/classification, text cleaning and the password-safe key policy.
/// No UIAutomation/OS dependency — the host supplies element data.</summary>
public static class ScreenText
{
    /// <summary>
    /// Prefix prepended to window titles shown to the agent.
    /// </summary>
    public const string TitlePrefix = "🖥 ";
    /// <summary>
    /// Character caps applied by Clean to element names and values in FormatLine.
    /// </summary>
    public const int MaxName = 100, MaxValue = 200;

    /// <summary>Virtual-key codes for the keys policies reference.</summary>
    private const ushort VkCtrl = 0x11, VkShift = 0x10, VkAlt = 0x12, VkWin = 0x5B;
    /// <summary>
    /// These constants mirror the literals used in the key-classification methods below, which
    /// compare raw numbers instead.
    /// </summary>
    private const ushort VkEnter = 0x0D, VkDelete = 0x2E, VkTab = 0x09, VkEsc = 0x1B;
    private const ushort VkSpace = 0x20, VkF10 = 0x79;

    /// <summary>
    /// Case-insensitive, so "CTRL", "Ctrl" and "ctrl" all map to the same virtual key.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, ushort> Modifiers =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["ctrl"] = 0x11, ["control"] = 0x11, ["ctl"] = 0x11, ["shift"] = 0x10,
            ["alt"] = 0x12, ["win"] = 0x5B, ["windows"] = 0x5B, ["meta"] = 0x5B,
        };

    private static readonly System.Collections.Generic.Dictionary<string, ushort> Named =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["enter"] = 0x0D, ["return"] = 0x0D, ["tab"] = 0x09, ["esc"] = 0x1B, ["escape"] = 0x1B,
            ["space"] = 0x20, ["backspace"] = 0x08, ["bksp"] = 0x08, ["delete"] = 0x2E, ["del"] = 0x2E,
            ["insert"] = 0x2D, ["ins"] = 0x2D, ["home"] = 0x24, ["end"] = 0x23,
            ["pageup"] = 0x21, ["pgup"] = 0x21, ["pagedown"] = 0x22, ["pgdn"] = 0x22,
            ["up"] = 0x26, ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27,
            ["apps"] = 0x5D, ["menu"] = 0x5D,
        };

    /// <summary>One observation line for an element: id, type, quoted name,
    /// the value (never for password fields) and state flags.</summary>
    public static string FormatLine(int id, string type, string name, string value,
        bool readOnly, bool password, bool disabled)
    {
        var sb = new System.Text.StringBuilder();
        // Example: id 7, type Edit, name "User" gives e7 Edit "User".
        sb.Append('e').Append(id).Append(' ').Append(type).Append(" \"").Append(Clean(name, MaxName)).Append('"');
        // Password values are never emitted, even when non-empty.
        if (!password && !string.IsNullOrEmpty(value))
            sb.Append(" = \"").Append(Clean(value, MaxValue)).Append('"');
        if (readOnly) sb.Append(" [salt okunur]");
        if (password) sb.Append(" [şifre]");
        if (disabled) sb.Append(" [devre dışı]");
        return sb.ToString();
    }

    /// <summary>Replaces double quotes, collapses whitespace and truncates to
    /// <paramref name="max"/> characters.</summary>
    public static string Clean(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Double quotes become single quotes so the quoted field cannot be closed early by the
        // name or value itself.
        var t = System.Text.RegularExpressions.Regex.Replace(s.Replace('"', '\''), @"\s+", " ").Trim();
        // Truncation appends an ellipsis, so the result may be max+1 characters long.
        return t.Length <= max ? t : t[..max] + "…";
    }

    /// <summary>Parses the <c>key</c> parameter: one chord or a space-separated
    /// sequence. Each chord is <c>+</c>-joined: zero or more modifiers followed
    /// by one key (named, <c>F1–F24</c> or a single letter/digit). Returns null
    /// and a Turkish <paramref name="error"/> on malformed input.</summary>
    public static System.Collections.Generic.IReadOnlyList<KeyChord>? ParseKeys(string keys, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(keys)) { error = "Tuş verilmedi."; return null; }
        // Spaces around '+' are removed first so "ctrl + c" stays one chord instead of splitting
        // into three tokens.
        var norm = System.Text.RegularExpressions.Regex.Replace(keys.Trim(), @"\s*\+\s*", "+");
        var result = new System.Collections.Generic.List<KeyChord>();
        // Space, comma and semicolon all separate chords; "ctrl+c, enter" yields two chords.
        foreach (var token in norm.Split(new[] { ' ', ',', ';' },
                     System.StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = token.Split('+', System.StringSplitOptions.RemoveEmptyEntries);
            // A token made only of '+' has no parts and is skipped rather than rejected.
            if (parts.Length == 0) continue;
            var mods = new System.Collections.Generic.List<ushort>();
            for (var i = 0; i < parts.Length - 1; i++)
            {
                // Every part but the last must be a modifier; one unknown name rejects the whole
                // input.
                if (!Modifiers.TryGetValue(parts[i], out var mv)) { error = "Bilinmeyen değiştirici tuş: " + parts[i]; return null; }
                // Repeated modifiers collapse, so "ctrl+ctrl+a" equals "ctrl+a".
                if (!mods.Contains(mv)) mods.Add(mv);
            }
            var keyPart = parts[^1];
            if (!TryKey(keyPart, out var key)) { error = "Bilinmeyen tuş: " + keyPart; return null; }
            result.Add(new KeyChord(mods, key));
        }
        // Reached when every token was skipped, for example input "+ +".
        if (result.Count == 0) { error = "Tuş verilmedi."; return null; }
        return result;
    }

    private static bool TryKey(string k, out ushort vk)
    {
        // A modifier alone may be the final key, so "alt" parses as a chord whose key is Alt.
        if (Modifiers.TryGetValue(k, out vk) || Named.TryGetValue(k, out vk)) return true;
        // Letters map to their uppercase code; 'a' and 'A' both give 0x41.
        if (k.Length == 1 && (char.IsAsciiLetterOrDigit(k[0])))
        { vk = char.ToUpperInvariant(k[0]); return true; }
        // F keys: F1 is 0x70 and F24 is 0x87; F0 and F25 fail and fall through to the unknown-key
        // error.
        if (k.Length is >= 2 and <= 3 && (k[0] == 'F' || k[0] == 'f')
            && int.TryParse(k.AsSpan(1), out var f) && f is >= 1 and <= 24)
        { vk = (ushort)(0x70 + f - 1); return true; }
        vk = 0; return false;
    }

    /// <summary>A chord that commits/submits text (Enter, Delete, Ctrl+S).</summary>
    public static bool IsCommitChord(KeyChord c) =>
        c.Key is 0x0D or 0x2E            // Enter, Delete
            || (c.Key == 0x53 && c.Modifiers.Contains((ushort)0x11)); // Ctrl+S

    /// <summary>
    /// True if any chord in the sequence commits, not only the last.
    /// </summary>
    public static bool IsCommitChords(System.Collections.Generic.IEnumerable<KeyChord> chords) =>
        System.Linq.Enumerable.Any(chords, IsCommitChord);

    /// <summary>A real Alt chord — Alt as a modifier, or F10, which Windows
    /// treats as the physical Alt press that toggles the menu bar. Menu bars
    /// are alt-activated: their key hints won't appear unless Alt is held.</summary>
    public static bool IsAltChord(KeyChord c) =>
        c.Key == 0x12 || c.Key == 0x79 || c.Modifiers.Contains((ushort)0x12);

    /// <summary>Keys a press chord may end with: Enter, Space or an Alt
    /// chord.</summary>
    public static bool IsPressChord(KeyChord c) => c.Key is 0x0D or 0x20 || IsAltChord(c);

    /// <summary>Keys that move keyboard focus to another control: arrows, Tab
    /// and Enter.</summary>
    public static bool IsFocusMovingChord(KeyChord c) =>
        c.Key is (>= 0x25 and <= 0x28) or 0x09 or 0x0D; // arrows, Tab, Enter

    /// <summary>Renders a UI-derived string safe to place inside the bracketed
    /// observation contract: strips control chars and the <c>"…" [flag]</c>
    /// delimiters (which would corrupt the field format).</summary>
    public static string SanitizeLabel(string s, int max = 120)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Control, format and line/paragraph separator characters become spaces before whitespace
        // is collapsed.
        var t = System.Text.RegularExpressions.Regex.Replace(s, @"[\p{Cc}\p{Cf}\p{Zl}\p{Zp}]+", " ");
        // Brackets turn into parentheses so UI text cannot fake a [flag] marker.
        t = t.Replace('"', '\'').Replace('[', '(').Replace(']', ')');
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }

    /// <summary>The password-safe key policy: a named navigation key
    /// with NO modifier (plain Esc, Tab or arrow — the only non-printing keys
    /// that leave a password box's value untouched), or shift+Tab. Character
    /// keys, Home/End, paste (Ctrl+V) and select-all (Ctrl+A) are refused in
    /// password fields.</summary>
    public static bool IsPasswordSafeKey(KeyChord c)
    {
        // With no modifier only the four arrows, Tab and Esc pass.
        if (c.Modifiers.Count == 0)
            return c.Key is 0x25 or 0x26 or 0x27 or 0x28 or 0x09 or 0x1B;
        // Exactly Shift alone; Ctrl+Shift+Tab is refused.
        return c.Key == 0x09 && c.Modifiers.Count == 1 && c.Modifiers[0] == 0x10; // shift+Tab
    }

    private static readonly System.Collections.Generic.HashSet<string> NoCharTypes = new(System.StringComparer.Ordinal)
    {
        // Ordinal invariant: the host passes fixed English UIA ControlType names.
        "Button", "SplitButton", "MenuItem", "Menu", "MenuBar", "CheckBox",
        "RadioButton", "Hyperlink", "TabItem",
    };

    private static readonly System.Collections.Generic.HashSet<string> EditableTypes = new(System.StringComparer.Ordinal)
    {
        // Ordinal invariant: the host passes fixed English UIA ControlType names.
        "Edit", "Document", "ComboBox",
    };

    /// <summary>The single shared policy for accepting text/char keys.
    /// <c>type=null</c> means the element's type could not be obtained —
    /// rejected when <paramref name="inDialog"/>.</summary>
    public static bool AcceptsCharacters(string? type, bool inDialog)
    {
        // An unknown type is allowed outside dialogs but refused inside them.
        if (string.IsNullOrEmpty(type)) return !inDialog;
        if (NoCharTypes.Contains(type)) return false;
        // Inside a dialog only Edit, Document and ComboBox accept characters.
        return !inDialog || EditableTypes.Contains(type);
    }

    public static bool HasAltChord(System.Collections.Generic.IEnumerable<KeyChord> chords) =>
        System.Linq.Enumerable.Any(chords, IsAltChord);

    /// <summary>Character-insertion chord: a modifier-free letter/digit, or
    /// Shift+letter/digit (Shift alone produces printable characters).
    /// Ctrl/Alt are clipboard or command shortcuts, never typing.</summary>
    public static bool IsCharChord(KeyChord c)
    {
        // An empty modifier list also satisfies All, so the Count check is for clarity only.
        bool plain = c.Modifiers.Count == 0
            || System.Linq.Enumerable.All(c.Modifiers, m => m == 0x10 /*shift*/);
        // Digits 0x30–0x39 and letters 0x41–0x5A only; punctuation and named keys are never
        // character chords.
        return plain && c.Key is (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A);
    }

    private static readonly System.Collections.Generic.Dictionary<ushort, string> CanonicalNames = new()
    {
        [0x11] = "Ctrl",
        [0x10] = "Shift",
        [0x12] = "Alt",
        [0x5B] = "Win",
        [0x0D] = "Enter",
        [0x09] = "Tab",
        [0x1B] = "Esc",
        [0x20] = "Space",
        [0x08] = "Backspace",
        [0x2E] = "Delete",
        [0x2D] = "Insert",
        [0x24] = "Home",
        [0x23] = "End",
        [0x21] = "PageUp",
        [0x22] = "PageDown",
        [0x26] = "Up",
        [0x28] = "Down",
        [0x25] = "Left",
        [0x27] = "Right",
        [0x5D] = "Apps",
    };

    /// <summary>
    /// Inverse of ParseKeys with canonical names, e.g. "control + s" becomes "Ctrl+S".
    /// </summary>
    public static string CanonicalKeys(
        System.Collections.Generic.IEnumerable<KeyChord> chords) =>
        string.Join(' ', System.Linq.Enumerable.Select(chords, c =>
            string.Join('+', System.Linq.Enumerable.Append(
                System.Linq.Enumerable.Select(c.Modifiers, KeyName), KeyName(c.Key)))));

    /// <summary>
    /// F keys render from their offset: 0x7B gives F12. Other codes fall back to their character,
    /// which matches letters and digits.
    /// </summary>
    private static string KeyName(ushort vk) =>
        CanonicalNames.TryGetValue(vk, out var name) ? name
            : (vk is >= 0x70 and <= 0x87 ? "F" + (vk - 0x6F) : ((char)vk).ToString());

    private static readonly System.Collections.Generic.HashSet<string> ActionTypes =
        new(System.StringComparer.Ordinal)
        {
            // Ordinal invariant: the host passes fixed English UIA ControlType names.
            "Button", "SplitButton", "MenuItem", "Hyperlink", "CheckBox",
            "RadioButton", "ListItem", "TabItem", "TreeItem", "DataItem",
        };

    /// <summary>Observation priority: elements an agent can meaningfully act
    /// on — a native action pattern, or a known action control type.</summary>
    public static bool IsActionable(string type, bool hasInvoke, bool hasToggle,
        bool hasSelectionItem) =>
        ActionTypes.Contains(type) || hasInvoke || hasToggle || hasSelectionItem;

    /// <summary>Virtual keys that carry the KEYEVENTF_EXTENDEDKEY flag when
    /// sent as scancodes.</summary>
    public static bool IsExtendedKey(ushort vk) =>
        vk is (>= 0x21 and <= 0x28)     // PageUp..Down
            or (>= 0x2D and <= 0x2E)    // Insert, Delete
            or (>= 0x5B and <= 0x5D);   // Win, Apps
}
