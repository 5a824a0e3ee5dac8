using System.Text.RegularExpressions;

namespace JalnoRo.Core;

/// <summary>Keeps the engine vendor's names out of text shown to users.</summary>
public static class Brand
{
    static readonly Regex Names = new(@"\bClaude Code\b|\bClaude\b|\bAnthropic\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Scrub(string text) => Names.Replace(text, "jalnoRo");
}
