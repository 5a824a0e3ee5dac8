/*
 * Turns Excel workbooks and delimited text files into a cached SQLite database with one table per
 * sheet, then reports on it as Markdown text. Database keys the cache file on a hash of the path,
 * size and write time. On a miss it runs Load under the BuildGate lock: ReadExcel or ReadCsv
 * supply raw rows, Build infers column names and types, and Write fills a temporary database that
 * is then moved into place. Profile and Query each call Database first, open the result read-only,
 * and render rows through Table and Fmt.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace JalnoRo.Core.Data;

public static class TableTools
{
    /// <summary>
    /// ResolvePath compares these against the lowercased extension. Load reads .csv, .tsv and .txt
    /// as delimited text and sends every other extension to the Excel reader.
    /// </summary>
    public static readonly string[] Extensions = [".xlsx", ".xlsm", ".xls", ".xlsb", ".csv", ".tsv", ".txt"];

    // InvariantCulture noktayı ondalık ayraç, virgülü binlik ayraç saydığı için
    // "1.250,50" gibi TR biçimini tek başına bozuyordu.
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Used only in ParseCell when the separator is ';'. It reads dot as the thousands separator
    /// and comma as the decimal separator, so "1.250,50" becomes 1250.5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    static TableTools()
    {
        // Without this provider, Encoding.GetEncoding with a code page number, as in ReadCsv's
        // fallback, throws on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string CacheRoot => Path.Combine(AppPaths.DataDir, "cache", "table");

    /// <summary>
    /// Trims whitespace and surrounding double quotes, then resolves relative paths against
    /// AppPaths.WorkDir. For example, "  \"data/x.CSV\"" becomes WorkDir/data/x.CSV and passes,
    /// because the extension is lowercased before the check. Empty, missing or unsupported paths
    /// throw.
    /// </summary>
    public static string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("Dosya yolu gerekli.");
        path = path.Trim().Trim('"');
        var full = Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppPaths.WorkDir, path));
        if (!File.Exists(full))
            throw new InvalidOperationException("Dosya bulunamadı: " + path);
        if (!Extensions.Contains(Path.GetExtension(full).ToLowerInvariant()))
            throw new InvalidOperationException("Desteklenen türler: Excel (xlsx, xlsm, xls, xlsb) ve CSV / TSV.");
        return full;
    }

    // --- Veritabanı: dosyanın tüm sayfaları SQLite'a, sayfa başına bir tablo ---
    // Önbellek anahtarı: yol + boyut + değiştirme zamanı.
    private static readonly object BuildGate = new();

    /// <summary>
    /// Whole-word and case-insensitive, so a name like created_at does not match CREATE. Query
    /// applies it only after blanking string literals.
    /// </summary>
    private static readonly Regex Forbidden = new(@"\b(ATTACH|DETACH|PRAGMA|VACUUM|load_extension|INSERT|UPDATE|DELETE|DROP|ALTER|CREATE)\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Lowercased full path, byte length and write-time ticks are hashed, and the first 20 hex
    /// characters name the cache file. Editing the source changes its size or time, which yields a
    /// new key. The old file is then left for Cleanup.
    /// </summary>
    public static string Database(string file)
    {
        var fi = new FileInfo(file);
        var fp = Encoding.UTF8.GetBytes(fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks);
        var key = Convert.ToHexString(SHA256.HashData(fp))[..20].ToLowerInvariant();
        Directory.CreateDirectory(CacheRoot);
        var db = Path.Combine(CacheRoot, key + ".sqlite");
        if (File.Exists(db))
        {
            // Touching the cache file on each hit makes Cleanup's age test measure time since last
            // use, not since the build.
            File.SetLastWriteTimeUtc(db, DateTime.UtcNow); // LRU
            return db;
        }
        lock (BuildGate)
        {
            // A second caller that waited on the lock while another thread built the same file
            // returns here without rebuilding.
            if (File.Exists(db)) return db;
            Cleanup();
            var sheets = Load(file);
            // Building into a .tmp file and moving it afterwards means the .sqlite name only ever
            // points at a complete database. A .tmp left by an earlier failed build is removed
            // first.
            var tmp = db + ".tmp";
            if (File.Exists(tmp)) File.Delete(tmp);
            // Pooling is off so that disposing the connection releases the file before File.Move
            // needs it.
            var b = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = tmp, Pooling = false };
            using (var cn = new Microsoft.Data.Sqlite.SqliteConnection(b.ToString()))
            {
                cn.Open();
                // All sheets go in one transaction. If any Write throws, the commit is skipped, no
                // move happens and the exception reaches the caller.
                using var tx = cn.BeginTransaction();
                foreach (var s in sheets) Write(cn, tx, s);
                tx.Commit();
            }
            File.Move(tmp, db, true);
            return db;
        }
    }

    /// <summary>
    /// Deletes cache databases whose write time is more than 14 days old. Files that cannot be
    /// deleted, and a failed directory listing, are silently skipped, so cleanup never blocks a
    /// build.
    /// </summary>
    private static void Cleanup()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(CacheRoot, "*.sqlite"))
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalDays > 14)
                    try { File.Delete(f); } catch { /* kullanımda */ }
        }
        catch { }
    }

    /// <summary>
    /// Quotes a SQLite identifier by doubling inner quotes. For example, a"b becomes "a""b", so
    /// sheet and column names with spaces or quotes stay valid.
    /// </summary>
    private static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Columns typed REAL become REAL, and both DATE and TEXT become TEXT, because date values
    /// already hold ISO strings by now. Each row reuses the positional parameters $p0…$pN. The
    /// binding type is set per value: double binds as Real, anything else as Text, and null as
    /// DBNull.
    /// </summary>
    private static void Write(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, Sheet s)
    {
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "CREATE TABLE " + Q(s.Name) + " (" +
                string.Join(", ", s.Columns.Select((col, i) => Q(col) + " " + (s.Types[i] == "REAL" ? "REAL" : "TEXT"))) + ")";
            cmd.ExecuteNonQuery();
        }
        if (s.Rows.Count == 0) return;
        using var ins = c.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = "INSERT INTO " + Q(s.Name) + " VALUES (" + string.Join(", ", s.Columns.Select((_, i) => "$p" + i)) + ")";
        var ps = s.Columns.Select((_, i) => ins.Parameters.Add("$p" + i, Microsoft.Data.Sqlite.SqliteType.Text)).ToArray();
        foreach (var row in s.Rows)
        {
            for (int i = 0; i < ps.Length; i++)
            {
                var v = i < row.Length ? row[i] : null;
                ps[i].SqliteType = v is double ? Microsoft.Data.Sqlite.SqliteType.Real : Microsoft.Data.Sqlite.SqliteType.Text;
                ps[i].Value = v ?? DBNull.Value;
            }
            ins.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Build returns null for sheets without data, and those are skipped. Names are deduplicated
    /// case-insensitively to match SQLite's table-name rules. For example, sheets "Veri", "veri"
    /// and "Veri" become "Veri", "veri_2" and "Veri_3".
    /// </summary>
    private static List<Sheet> Load(string file)
    {
        var ext = Path.GetExtension(file).ToLowerInvariant();
        var raw = ext is ".csv" or ".tsv" or ".txt"
            ? new List<(string Name, List<object?[]> Rows)> { (Path.GetFileNameWithoutExtension(file), ReadCsv(file)) }
            : ReadExcel(file);
        var sheets = new List<Sheet>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, rows) in raw)
        {
            var s = Build(name, rows);
            if (s == null) continue;
            // Sayfa adı SQL tablo adıdır; yinelenen ada _2, _3 diye son ek eklenir.
            var final = string.IsNullOrWhiteSpace(s.Name) ? "Sayfa" : s.Name.Trim();
            var baseName = final;
            var n = 2;
            while (!usedNames.Add(final)) final = $"{baseName}_{n++}";
            s.Name = final;
            sheets.Add(s);
        }
        if (sheets.Count == 0) throw new InvalidOperationException("Dosyada veri bulunamadı.");
        return sheets;
    }

    /// <summary>
    /// FileShare.ReadWrite lets a workbook still open in another program be read. Each result set
    /// is one sheet, with every row kept, including the header and blank rows, for Build to sort
    /// out.
    /// </summary>
    private static List<(string Name, List<object?[]> Rows)> ReadExcel(string file)
    {
        var result = new List<(string, List<object?[]>)>();
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
        do
        {
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var vals = new object?[reader.FieldCount];
                for (int i = 0; i < vals.Length; i++) vals[i] = reader.GetValue(i);
                rows.Add(vals);
            }
            result.Add((reader.Name ?? "Sayfa", rows));
        } while (reader.NextResult());
        return result;
    }

    /// <summary>
    /// Strict UTF-8 decoding throws on invalid bytes, which triggers the code-page fallback. The
    /// separator is not taken from the extension: a .tsv goes through the same guess.
    /// </summary>
    private static List<object?[]> ReadCsv(string file)
    {
        var bytes = File.ReadAllBytes(file);
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(1254).GetString(bytes); }
        text = text.TrimStart('\uFEFF');
        // Ayraç ilk satırda en çok geçen: ';' (TR CSV), ',', tab, '|'
        var first = text.Split('\n', 2)[0];
        // OrderByDescending is stable, so ties keep array order. A first line with no separator at
        // all therefore picks ';'.
        char sep = new[] { ';', ',', '\t', '|' }.OrderByDescending(d => first.Count(ch => ch == d)).First();
        var rows = new List<object?[]>();
        var field = new StringBuilder();
        var row = new List<object?>();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (inQuotes)
            {
                // Inside quotes, a doubled quote yields one literal quote, and separators and line
                // breaks are kept in the field. A quote outside quotes re-enters quoted mode even
                // mid-field.
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (ch == '"') inQuotes = false;
                else field.Append(ch);
                continue;
            }
            if (ch == '"') { inQuotes = true; continue; }
            if (ch == sep) { row.Add(field.ToString()); field.Clear(); continue; }
            if (ch is '\n' or '\r')
            {
                // CRLF counts as one break and a lone CR as a break of its own. Empty lines yield
                // a one-cell empty row that Build later drops.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row.ToArray()); row.Clear();
                continue;
            }
            field.Append(ch);
        }
        // Flushes the last record when the text does not end with a line break.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row.ToArray()); }
        bool trDecimal = sep == ';'; // ';' ayraçlı CSV'ler genellikle TR: 1.250,50
        foreach (var r in rows)
            for (int i = 0; i < r.Length; i++)
                if (r[i] is string sv)
                    r[i] = ParseCell(sv, trDecimal);
        return rows;
    }

    /// <summary>
    /// Blank cells become null. In TR mode, NumberStyles.Number with tr-TR reads "1.250,50" as
    /// 1250.5. Otherwise the invariant culture with thousands allowed reads "1,250.50" as 1250.5.
    /// Text that matches nothing is returned trimmed.
    /// </summary>
    private static object? ParseCell(string s, bool trDecimal)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        // Dates are tried before numbers, because Turkish number rules would read "13.05.2024" as
        // 13052024. A value such as "2024" matches no date format and still becomes a number.
        string[] fmts = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "dd/MM/yyyy"];
        if (DateTime.TryParseExact(s, fmts, Inv, System.Globalization.DateTimeStyles.None, out var dt)) return dt;
        if (trDecimal ? double.TryParse(s, System.Globalization.NumberStyles.Number, Tr, out var d)
                      : double.TryParse(s, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, Inv, out d))
            return d;
        return s;
    }

    /// <summary>
    /// Whitespace-only strings count as empty, as do null and DBNull.
    /// </summary>
    private static bool Empty(object? v) => v == null || v is DBNull || (v is string s && s.Trim().Length == 0);

    /// <summary>
    /// Types holds "REAL", "DATE" or "TEXT", one per column. After Build, every array in Rows has
    /// exactly Columns.Count cells.
    /// </summary>
    private sealed class Sheet
    {
        public string Name = "";
        public List<string> Columns = [];
        public List<object?[]> Rows = [];
        public string[] Types = [];
    }

    /// <summary>
    /// The first row with any value is the header, and earlier rows are ignored. Width is the
    /// furthest non-empty cell in any later row, so trailing empty columns drop out. For example, a
    /// 3-cell header with data in column 5 gives width 5, and columns 4 and 5 are named "Sütun4"
    /// and "Sütun5".
    /// </summary>
    private static Sheet? Build(string name, List<object?[]> rows)
    {
        var first = rows.FindIndex(r => r.Any(v => !Empty(v)));
        if (first < 0) return null;
        int width = rows.Skip(first).Select(r => Array.FindLastIndex(r, v => !Empty(v)) + 1).DefaultIfEmpty(0).Max();
        if (width == 0) return null;
        var header = rows[first];
        var s = new Sheet { Name = name };
        // Yinelenen sütun adları birinin üzerine sessizce yazılmasın: _2, _3... son ek
        var usedCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < width; i++)
        {
            // Header cells are converted with the invariant culture and line breaks become spaces.
            // A blank header cell gets the name "Sütun" plus its 1-based position.
            var label = i < header.Length && !Empty(header[i]) ? Convert.ToString(header[i], Inv)!.Trim().Replace("\n", " ") : "Sütun" + (i + 1);
            var final = label;
            var n = 2;
            while (!usedCols.Add(final)) final = $"{label}_{n++}";
            s.Columns.Add(final);
        }
        foreach (var r in rows.Skip(first + 1))
        {
            if (!r.Any(v => !Empty(v))) continue;
            var vals = new object?[width];
            for (int i = 0; i < width && i < r.Length; i++) vals[i] = Empty(r[i]) ? null : r[i];
            s.Rows.Add(vals);
        }
        // Sütun tipi: kaynaktaki gerçek değerlere göre (sayı / tarih / metin)
        s.Types = new string[width];
        for (int i = 0; i < width; i++)
        {
            // Numeric-looking strings count as numbers, and bools count as text. A column needs
            // 95% of its filled cells of one kind. For example, 96 numbers and 4 texts out of 100
            // gives REAL, while 94 and 6 gives TEXT.
            int num = 0, date = 0, txt = 0;
            foreach (var r in s.Rows)
            {
                if (r[i] is null) continue;
                if (r[i] is double or float or int or long or decimal or short or byte) num++;
                else if (r[i] is DateTime or DateTimeOffset) date++;
                else if (r[i] is string ss && double.TryParse(ss.Trim(), System.Globalization.NumberStyles.Float, Inv, out _)) num++;
                else txt++;
            }
            int filled = num + date + txt;
            s.Types[i] = filled == 0 ? "TEXT" : num >= filled * 0.95 ? "REAL" : date >= filled * 0.95 ? "DATE" : "TEXT";
        }
        // Değerleri sütun tipine getir (tarih → ISO; TEXT sütundaki sayı/tarih da metne çevrilir)
        foreach (var r in s.Rows)
            for (int i = 0; i < width; i++)
            {
                if (r[i] is null) continue;
                // A double stays a double whatever the column type, so Write binds it as Real even
                // in a TEXT column. Strings in a REAL column are parsed invariantly, and any that
                // fail stay text. Midnight dates drop their time part.
                r[i] = r[i] switch
                {
                    DateTime d => (d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", Inv) : d.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
                    DateTimeOffset o => (object?)o.ToString("yyyy-MM-dd HH:mm:ss", Inv),
                    bool b => b ? "DOĞRU" : "YANLIŞ",
                    double dv => dv,
                    float or int or long or decimal or short or byte => Convert.ToDouble(r[i], Inv),
                    string ss when s.Types[i] == "REAL" && double.TryParse(ss.Trim(), System.Globalization.NumberStyles.Float, Inv, out var dd) => (object?)dd,
                    _ => Convert.ToString(r[i], Inv)
                };
            }
        return s;
    }

    /// <summary>
    /// Formats cells for the Markdown pipe tables. Doubles are rounded to 6 places without trailing
    /// zeros, so 2.50000001 becomes "2.5". Pipes are escaped and line breaks flattened so that one
    /// value cannot split a row.
    /// </summary>
    private static string Fmt(object? v) => v switch
    {
        null or DBNull => "",
        double d => Math.Round(d, 6).ToString("0.######", Inv),
        long l => l.ToString(Inv),
        _ => Convert.ToString(v, Inv)!.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ")
    };

    /// <summary>
    /// Read-only mode means no statement run through this connection can change the cache, whatever
    /// the keyword filter lets through.
    /// </summary>
    private static Microsoft.Data.Sqlite.SqliteConnection OpenRead(string db)
    {
        var c = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = db, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    private static object? Scalar(Microsoft.Data.Sqlite.SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    private static List<string> Tables(Microsoft.Data.Sqlite.SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        // Rowid order follows creation order, which is the sheet order Load produced.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY rowid";
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    private static List<(string Name, string Type)> Cols(Microsoft.Data.Sqlite.SqliteConnection c, string table)
    {
        using var cmd = c.CreateCommand();
        // Columns 1 and 2 of table_info are the column name and its declared type, which is always
        // REAL or TEXT here.
        cmd.CommandText = "PRAGMA table_info(" + Q(table) + ")";
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string)>();
        while (r.Read()) list.Add((r.GetString(1), r.GetString(2)));
        return list;
    }

    /// <summary>
    /// Every table is listed with its row and column counts. Detail follows for the sheet matched
    /// by a trimmed, case-insensitive name, or for the first six tables when sheet is null. An
    /// unknown name adds a note and gives no detail.
    /// </summary>
    public static string Profile(string file, string? sheet)
    {
        var db = Database(file);
        using var c = OpenRead(db);
        var all = Tables(c);
        var sb = new StringBuilder();
        sb.AppendLine($"Dosya: {Path.GetFileName(file)} · {all.Count} sayfa (her sayfa bir SQL tablosu; table_query ile sorgula).");
        foreach (var t in all)
            sb.AppendLine($"- {Q(t)}: {Convert.ToInt64(Scalar(c, "SELECT COUNT(*) FROM " + Q(t)))} satır, {Cols(c, t).Count} sütun");
        var target = sheet != null ? all.Where(t => string.Equals(t, sheet.Trim(), StringComparison.OrdinalIgnoreCase)).ToList() : all.Take(6).ToList();
        if (sheet != null && target.Count == 0) sb.AppendLine($"\n\"{sheet}\" adlı sayfa yok.");
        foreach (var t in target)
        {
            long rows = Convert.ToInt64(Scalar(c, "SELECT COUNT(*) FROM " + Q(t)));
            var cols = Cols(c, t);
            sb.AppendLine().AppendLine($"## {Q(t)} — {rows} satır");
            // Tüm sütunları aynı satırlar yanlış giriş de olabilir gerçek tekrar da;
            // yalnız görünür kılınır, otomatik düşürülmez.
            if (cols.Count > 0 && rows > 0)
            {
                var spanSql = string.Join(", ", cols.Select(x => Q(x.Name)));
                // Counts extra copies only: a row that appears 3 times adds 2.
                var dup = Convert.ToInt64(Scalar(c, $"SELECT COALESCE(SUM(k - 1), 0) FROM (SELECT COUNT(*) k FROM {Q(t)} GROUP BY {spanSql} HAVING k > 1)"));
                sb.AppendLine($"Tüm sütunları birebir aynı satır: {dup}" + (dup > 0 ? " (yanlış giriş de olabilir gerçek tekrar satış da; kullanıcı istemedikçe hesaptan çıkarma, yalnız not et)" : ""));
            }
            sb.AppendLine("| Sütun | Tip | Dolu | Boş | Farklı | Özet |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var (name, type) in cols)
            {
                var q = Q(name);
                long filled = Convert.ToInt64(Scalar(c, "SELECT COUNT(" + q + ") FROM " + Q(t)));
                long distinct = Convert.ToInt64(Scalar(c, "SELECT COUNT(DISTINCT " + q + ") FROM " + Q(t)));
                string kind, info;
                if (type == "REAL")
                {
                    kind = "sayı";
                    using var cmd = c.CreateCommand();
                    // SUM(x < 0) counts negatives, because the comparison yields 1 or 0. When
                    // every cell is null, the sum is NULL, which the IsDBNull check turns into 0.
                    cmd.CommandText = $"SELECT MIN({q}), MAX({q}), SUM({q}), AVG({q}), SUM({q} < 0) FROM {Q(t)}";
                    using var r = cmd.ExecuteReader();
                    r.Read();
                    info = $"min {Fmt(r.GetValue(0))}, maks {Fmt(r.GetValue(1))}, toplam {Fmt(r.GetValue(2))}, ort. {Fmt(r.GetValue(3))}"
                        + (Convert.ToInt64(r.IsDBNull(4) ? 0L : r.GetValue(4)) > 0 ? $", negatif {r.GetValue(4)} satır" : "");
                }
                else if (Convert.ToInt64(Scalar(c, $"SELECT COUNT(*) FROM {Q(t)} WHERE {q} GLOB '[12][0-9][0-9][0-9]-[01][0-9]-[0-3][0-9]*'")) >= filled * 0.95 && filled > 0)
                {
                    kind = "tarih (YYYY-AA-GG metin)";
                    info = "en eski " + Fmt(Scalar(c, "SELECT MIN(" + q + ") FROM " + Q(t))) + ", en yeni " + Fmt(Scalar(c, "SELECT MAX(" + q + ") FROM " + Q(t)));
                }
                else
                {
                    kind = "metin";
                    // With at most 30 distinct values, every value is listed with its count.
                    // Otherwise only the five most frequent are listed.
                    int top = distinct <= 30 ? 30 : 5;
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = $"SELECT {q}, COUNT(*) k FROM {Q(t)} WHERE {q} IS NOT NULL GROUP BY {q} ORDER BY k DESC LIMIT {top}";
                    using var r = cmd.ExecuteReader();
                    var parts = new List<string>();
                    while (r.Read()) parts.Add($"{Fmt(r.GetValue(0))} ({r.GetInt64(1)})");
                    info = (distinct <= 30 ? "değerler: " : "en sık: ") + string.Join(", ", parts);
                }
                sb.AppendLine($"| {Fmt(name)} | {kind} | {filled} | {rows - filled} | {distinct} | {info} |");
            }
            using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT * FROM " + Q(t) + " LIMIT 5"; sb.AppendLine().AppendLine("İlk 5 satır:").Append(Table(cmd, 5, out _)); }
        }
        if (sheet == null && all.Count > target.Count) sb.AppendLine("\nDiğer sayfaların ayrıntısı için sheet parametresiyle tekrar çağır.");
        return sb.ToString().TrimEnd();
    }

    public static string Query(string file, string sql, int maxRows)
    {
        // Blanking quoted literals, with '' escapes included, keeps keywords inside text from
        // being rejected. For example, WHERE note = 'DELETE me' is checked as WHERE note = '' and
        // passes.
        if (string.IsNullOrWhiteSpace(sql)) throw new InvalidOperationException("SQL sorgusu gerekli.");
        // Salt okunur bağlantıya ek olarak: metin sabitleri dışında yazma/yönetim anahtar kelimeleri reddedilir.
        var stripped = Regex.Replace(sql, "'([^']|'')*'", "''");
        if (Forbidden.IsMatch(stripped))
            throw new InvalidOperationException("Yalnız okuma sorguları (SELECT / WITH) çalıştırılabilir.");
        var db = Database(file);
        using var c = OpenRead(db);
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 120;
        try
        {
            // At most 2000 rows are rendered, and a value of zero or less becomes 1. The reported
            // total still counts every row the query returned.
            var limit = Math.Clamp(maxRows, 1, 2000);
            var text = Table(cmd, limit, out long total);
            return (total == 0 ? "Sonuç: 0 satır." : $"Sonuç: {total} satır" + (total > limit ? $" (ilk {limit} gösteriliyor; daralt veya LIMIT/OFFSET kullan)" : "") + "\n" + text).TrimEnd();
        }
        catch (Microsoft.Data.Sqlite.SqliteException e)
        {
            // When a table or column name is wrong, the error lists every table with its quoted
            // columns so the query can be corrected.
            var hint = e.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase)
                ? " Tablolar: " + string.Join(", ", Tables(c).Select(t => Q(t) + " (" + string.Join(", ", Cols(c, t).Select(x => Q(x.Name))) + ")")) : "";
            throw new InvalidOperationException("SQL hatası: " + e.Message + hint);
        }
    }

    /// <summary>
    /// Reads the whole result to count total but renders only the first max rows. Large results are
    /// therefore still fully iterated.
    /// </summary>
    private static string Table(Microsoft.Data.Sqlite.SqliteCommand cmd, int max, out long total)
    {
        using var r = cmd.ExecuteReader();
        var sb = new StringBuilder();
        var cols = Enumerable.Range(0, r.FieldCount).Select(i => Fmt(r.GetName(i))).ToList();
        sb.AppendLine("| " + string.Join(" | ", cols) + " |");
        sb.AppendLine("|" + string.Concat(cols.Select(_ => "---|")));
        total = 0;
        while (r.Read())
        {
            total++;
            if (total <= max) sb.AppendLine("| " + string.Join(" | ", Enumerable.Range(0, r.FieldCount).Select(i => Fmt(r.IsDBNull(i) ? null : r.GetValue(i)))) + " |");
        }
        return sb.ToString();
    }
}
