using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValraVik.Core;

public static class FarmText
{
    /// <summary>
    /// The order must match the CSV column order after "key". Index 0 is also the fallback language
    /// and the source text.
    /// </summary>
    public static readonly string[] Languages =
        { "es-419", "es-ES", "en", "ja", "ru", "zh-CN" };
    public static string LanguageShortCode(string code) => code switch
    {
        "es-419" => "ES-LA",
        "es-ES" => "ES-ES",
        "en" => "EN",
        "ja" => "JA",
        "ru" => "RU",
        "zh-CN" => "中文",
        _ => code
    };
    public static readonly string[] LanguageNames =
        { "Español (Latinoamérica)", "Español (España)", "English", "日本語", "Русский", "简体中文" };
    private static int language;
    private static Dictionary<string, string[]> rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Bumped on every load or language change, so cached text can be compared against it and
    /// rebuilt.
    /// </summary>
    public static int Revision { get; private set; }
    public static string CurrentLanguage
    {
        get => Languages[language];
        set
        {
            // An unknown code selects index 0. Setting the current language again leaves Revision
            // alone.
            int next = Array.IndexOf(Languages, value);
            if (next < 0) next = 0;
            if (next == language) return;
            language = next;
            Revision++;
        }
    }
    public static Action<string> LogMissing;
    private static readonly HashSet<string> missing = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> itemKeys =
        new(StringComparer.Ordinal);
    public static IEnumerable<KeyValuePair<string, string[]>> Rows => rows;
    public static bool Has(string key) => rows.ContainsKey(key);
    public static string Source(string key) => rows.TryGetValue(key, out var r) ? r[0] : key;
    public static void Load(string csv)
    {
        var parsed = Parse(csv);
        var loaded = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // The header must be "key" followed by exactly the language codes in order. A leading
        // byte-order mark on the first cell is ignored.
        if (parsed.Count == 0 || parsed[0].Length != Languages.Length + 1
            || parsed[0][0].TrimStart('\uFEFF') != "key")
            throw new FormatException("Invalid UI CSV header.");
        for (int i = 0; i < Languages.Length; i++)
            if (parsed[0][i + 1] != Languages[i]) throw new FormatException("Invalid UI CSV languages.");
        for (int i = 1; i < parsed.Count; i++)
        {
            var row = parsed[i];
            // Parse turns a blank line into a single empty field, which is skipped here.
            if (row.Length == 1 && row[0].Length == 0) continue;
            if (row.Length != Languages.Length + 1 || row[0].Length == 0
                || loaded.ContainsKey(row[0]))
                throw new FormatException("Invalid/duplicate UI CSV row " + i);
            var translations = new string[Languages.Length];
            Array.Copy(row, 1, translations, 0, Languages.Length);
            loaded.Add(row[0], translations);
        }
        // The table is swapped in only after every row has parsed, so a failed load keeps the old
        // table. Both caches are cleared because they depend on the previous rows.
        rows = loaded; missing.Clear(); itemKeys.Clear(); Revision++;
    }
    public static string Get(string key)
    {
        if (rows.TryGetValue(key, out var row))
            return string.IsNullOrWhiteSpace(row[language]) ? row[0] : row[language];
        // Each missing key is logged once until the next Load.
        if (missing.Add(key)) LogMissing?.Invoke(key);
        return key;
    }
    /// <summary>
    /// The invariant culture keeps numbers formatted the same in every language.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key), args);
    public static string SystemLanguage(string name) => name switch
    {
        "Spanish" => "es-419",
        "Japanese" => "ja",
        "Russian" => "ru",
        "ChineseSimplified" or "Chinese" => "zh-CN",
        _ => "en"
    };
    /// <summary>
    /// Unlike SystemLanguage, this returns null for an unknown name instead of "en".
    /// </summary>
    public static string SteamLanguage(string name) => name switch
    {
        "latam" => "es-419",
        "spanish" => "es-ES",
        "japanese" => "ja",
        "russian" => "ru",
        "schinese" => "zh-CN",
        "english" => "en",
        _ => null
    };
    public static string Item(string id) => Get(ItemKey(id));
    /// <summary>
    /// Tries item., then crop., then res. If none exists, "res.&lt;id&gt;" is cached, so Get
    /// reports that key as missing.
    /// </summary>
    private static string ItemKey(string id)
    {
        if (!itemKeys.TryGetValue(id, out string key))
        {
            key = "item." + id;
            if (!Has(key)) key = "crop." + id;
            if (!Has(key)) key = "res." + id;
            itemKeys.Add(id, key);
        }
        return key;
    }
    // Minimal RFC-4180 parser: a quoted field may contain commas and newlines;
    // doubled quotes are one literal quote.
    public static List<string[]> Parse(string csv)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var text = new System.Text.StringBuilder();
        bool quoted = false;
        // Quotes toggle anywhere in a field, so a"b"c parses as abc. CRLF ends a row once, and a
        // final row without a newline is still returned.
        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];
            if (c == '"')
            {
                if (quoted && i + 1 < csv.Length && csv[i + 1] == '"') { text.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (!quoted && (c == ',' || c == '\r' || c == '\n'))
            {
                row.Add(text.ToString());
                text.Clear();
                if (c == ',') continue;
                rows.Add(row.ToArray());
                row.Clear();
                if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
            }
            else text.Append(c);
        }
        if (quoted) throw new FormatException("Unclosed UI CSV quote.");
        if (text.Length > 0 || row.Count > 0) { row.Add(text.ToString()); rows.Add(row.ToArray()); }
        return rows;
    }
}
