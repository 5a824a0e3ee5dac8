using System.Drawing;

namespace JalnoRo.Core.Screen;

/// <summary>
/// Hotkey spec parser + same-hotkey comparison on top of the ScreenText.ParseKeys tokenizer. Pure logic.
/// </summary>
public static class HotkeyParser
{
    /// <summary>
    /// Bit values match the Win32 RegisterHotKey modifier flags.
    /// </summary>
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008;

    private const ushort VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLeftWin = 0x5B, VkF1 = 0x70, VkF24 = 0x87;

    /// <summary>(modifier mask, non-modifier vk) for a single chord that is either modified or a bare F1-F24 key;
    /// null for any other spec.</summary>
    public static (uint Mods, uint Vk)? Parse(string? s)
    {
        var chords = ScreenText.ParseKeys(s, out _);
        if (chords is null || chords.Count != 1)
        {
            return null;
        }
        var c = chords[0];
        uint mods = ModsOf(c);
        // An unmodified chord is only accepted for F1-F24 (0x70-0x87), e.g. "F8" passes but bare
        // "A" is rejected.
        if (mods == 0 && c.Key is < VkF1 or > VkF24)
        {
            return null;
        }
        // A modifier key alone, such as "Ctrl", is rejected as the main key.
        return c.Key is VkShift or VkControl or VkMenu or VkLeftWin ? null : (mods, c.Key);
    }

    /// <summary>True when <paramref name="c"/> is the chord of one of the spec strings.</summary>
    public static bool IsReserved(KeyChord c, params string?[] hotkeys)
    {
        uint mods = ModsOf(c);
        foreach (string? h in hotkeys)
        {
            if (Parse(h) is { } p && p.Mods == mods && p.Vk == c.Key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when <paramref name="a"/> and <paramref name="b"/> are the exact same parsed hotkey.</summary>
    public static bool SameHotkey(string? a, string? b)
        => Parse(a) is { } x && Parse(b) is { } y && x.Mods == y.Mods && x.Vk == y.Vk;

    private static uint ModsOf(KeyChord c)
    {
        uint m = 0;
        foreach (var mod in c.Modifiers)
        {
            // Only left Win maps to ModWin; other modifier codes add nothing to the mask.
            m |= mod switch { VkControl => ModControl, VkShift => ModShift, VkMenu => ModAlt, VkLeftWin => ModWin, _ => 0u };
        }
        return m;
    }
}

/// <summary>
/// Persisted overlay settings: tray toggle, the two hotkeys, start with Windows, the one-time consent latch and the
/// per-process edge app lists and offsets.
/// </summary>
public sealed class OverlaySettings
{
    public bool Enabled { get; set; } = true;
    public string Hotkey { get; set; } = "Ctrl+Space";
    /// <summary>Second hotkey - bare F-keys are accepted.</summary>
    public string Hotkey2 { get; set; } = "F8";
    public bool StartWithWindows { get; set; } = true;
    public bool ConsentShown { get; set; }
    public List<string> EdgeApps { get; set; } = [];
    public List<string> EdgeAsked { get; set; } = [];
    public Dictionary<string, double> EdgeOffset { get; set; } = new();
}

/// <summary>Places a panel beside a target rectangle inside the work area: right of it, else left of it, else
/// against the work area's right edge; vertically aligned to the target's top and kept on screen.</summary>
public static class PanelPlacement
{
    private const int Gap = 8;

    public static Rectangle Place(Rectangle target, Rectangle workArea, Size panel)
    {
        int x;
        // Right side first, then left, each needing room for the panel plus the 8-pixel gap.
        if (target.Right + Gap + panel.Width <= workArea.Right)
        {
            x = target.Right + Gap;
        }
        else if (target.Left - Gap - panel.Width >= workArea.Left)
        {
            x = target.Left - Gap - panel.Width;
        }
        else
        {
            x = workArea.Right - panel.Width;
        }
        // If the panel is wider than the work area, the left edge wins and the panel overflows on
        // the right.
        x = Math.Max(workArea.Left, x);
        int y = target.Top;
        // Bottom clamp runs before top clamp, so a panel taller than the work area is aligned to
        // its top.
        if (y + panel.Height > workArea.Bottom)
        {
            y = workArea.Bottom - panel.Height;
        }
        if (y < workArea.Top)
        {
            y = workArea.Top;
        }
        return new Rectangle(x, y, panel.Width, panel.Height);
    }
}
