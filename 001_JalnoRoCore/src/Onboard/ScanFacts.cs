using System;
using System.Collections.Generic;

namespace JalnoRo.Core.Onboard;

/// <summary>Tarayıcının topladığı bulgular. Yalnız kurululuk/tip ve başlık düzeyinde veri (ham SQL yok).</summary>
public sealed class ScanFacts
{
    public List<string> Programs { get; set; } = new();
    public List<string> Paths { get; set; } = new();
    public List<string> Services { get; set; } = new();
    public List<string> Processes { get; set; } = new();
    public List<DbServer> DbServers { get; set; } = new();
    /// <summary>
    /// Domain keys ignore case, so differently cased spellings of a host share one entry.
    /// </summary>
    public Dictionary<string, DomainStat> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
