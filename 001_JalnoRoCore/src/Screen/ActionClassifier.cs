using System.Globalization;
using System.Text.RegularExpressions;

namespace JalnoRo.Core.Screen;

/// <summary>
/// Decides whether a screen action needs the user's approval. Pure logic - stays in the portable core so the rules
/// are single-sourced between the hosts.
/// </summary>
public static class ActionClassifier
{
    private static readonly CultureInfo Tr = new("tr-TR");

    // Verbs of COMMITTING a change, as standalone words ("sil" must not match "silent", "pay" must not match
    // "display").
    private static readonly Regex CommitWords = new(@"(?<![\p{L}\p{N}])(kaydet\p{L}*|gönder|sil|onayla|öde|aktar|yayınla|kapat|save|send|delete|submit|pay|confirm|publish|close)(?![\p{L}\p{N}])", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Common dialog answer captions: gated in dialogs even when the control type is only Text.
    private static readonly Regex DialogAnswer = new(@"^\s*(tamam|evet|hayır|ok|yes|no)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Decline / abort captions: dialog buttons with these names are not gated.
    private static readonly Regex CancelWords = new(@"^\s*(iptal|vazgeç|cancel)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> ButtonTypes = new(StringComparer.Ordinal) { "Button", "SplitButton" };

    /// <summary>The name without accelerator ampersands, lowered both in Turkish and invariant culture.</summary>
    private static IEnumerable<string> Lowered(string name)
    {
        // Typographic apostrophes are normalized to ASCII before matching.
        string n = name.Replace("&", "").Replace('’', '\'');
        yield return n.ToLower(Tr);
        yield return n.ToLowerInvariant();
    }

    public static bool IsCommitName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        return Lowered(name).Any(CommitWords.IsMatch);
    }

    public static bool IsCancelName(string name)
        => !string.IsNullOrWhiteSpace(name)
            && Lowered(name).Any(CancelWords.IsMatch);

    /// <summary>True when activating the target would commit a change: committing element names, dialog answers and
    /// button controls in dialogs.</summary>
    public static bool IsCommitTarget(string? name, string? controlType, string? windowClass, bool isDialog)
    {
        if (IsCommitName(name))
        {
            return true;
        }
        // Window class #32770 is treated as a dialog even when the caller did not flag it.
        bool dialog = isDialog || string.Equals(windowClass, "#32770", StringComparison.Ordinal);
        if (!dialog)
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(name) && Lowered(name).Any(DialogAnswer.IsMatch))
        {
            return true;                                  // Text-typed dialog Tamam/OK answers the dialog too
        }
        // Button controls are gated UNLESS they are a decline/abort caption.
        return (controlType is not null && ButtonTypes.Contains(controlType)) && !IsCancelName(name!);
    }

    /// <summary>A committing keystroke: committing or Alt chords through the key parser, else a raw enter/delete,
    /// ctrl+s or alt chord.</summary>
    public static bool IsCommitKey(string? keys)
    {
        if (string.IsNullOrWhiteSpace(keys))
        {
            return false;
        }
        // A spec the key parser accepts is judged by its chords only; the raw-text fallback below
        // runs only when parsing fails.
        var chords = ScreenText.ParseKeys(keys, out _);
        if (chords is not null)
        {
            return ScreenText.IsCommitChords(chords) || ScreenText.HasAltChord(chords);
        }
        // Spaces around + are removed first so "ctrl + s" is one chord, then chords split on
        // space, comma or semicolon.
        keys = Regex.Replace(keys, @"\s*\+\s*", "+");
        foreach (string chord in keys.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = chord.ToLowerInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }
            // Only the last part is the key, so "enter+ctrl" is not a commit while "ctrl+enter"
            // is.
            switch (parts[^1])
            {
                case "enter" or "return" or "delete" or "del": return true;
                case "s" when parts.Any(p => p is "ctrl" or "control" or "ctl"): return true;
            }
            if (parts.Contains("alt"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether a screen action needs the user's approval: the declared flag, a committing keystroke,
    /// multi-line text, a committing element name or a committing dialog target.</summary>
    public static bool NeedsApproval(string tool, string? elementName, string? controlType, string? windowClass, bool isDialog, string? keys, string? text, bool declared)
    {
        // Checks run cheapest-first; any single true result requires approval.
        if (declared)
        {
            return true;
        }
        if (!string.IsNullOrEmpty(keys) && IsCommitKey(keys))
        {
            return true;
        }
        // Text containing a line break can submit a form or send a message, so it always needs
        // approval.
        if (!string.IsNullOrEmpty(text) && (text.Contains('\n') || text.Contains('\r')))
        {
            return true;
        }
        if (IsCommitName(elementName))
        {
            return true;
        }
        // A screen_key call without any press chord never gates on the focused element or window.
        if (tool == "screen_key")
        {
            var chords = ScreenText.ParseKeys(keys, out _);
            // A screen_key call with unparseable keys also returns false here.
            if (chords is null || !chords.Any(ScreenText.IsPressChord))
            {
                return false;
            }
        }
        return IsCommitTarget(elementName, controlType, windowClass, isDialog);
    }
}
