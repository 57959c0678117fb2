using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Avalonia.Markup.Xaml;

namespace CyleTix.Desktop.Localization;

/// <summary>
/// Localisation store. Strings live in embedded JSON resources under Localization/lang/.
///
/// Layout:
///   lang/{code}.json              base table for a language
///   lang/mac_{code}.json          macOS extras/overrides
///   lang/linux_{code}.json        Linux extras/overrides
///   lang/linux_overrides_en.json  Linux-only overrides, applied on Linux before any locale
///
/// Merge order per language: {code}.json → mac_{code}.json → linux_{code}.json.
/// </summary>
public static class L
{
    public sealed record Lang(string Code, string Native);

    public static string Current { get; private set; } = "en";

    public static readonly Lang[] Supported =
    {
        new("en", "English"),
        new("hi", "हिन्दी (Hindi)"),
    };

    static Dictionary<string, string> _en = Load("en");
    static readonly Dictionary<string, string> _linux =
        OperatingSystem.IsLinux() ? LoadFile("linux_overrides_en.json")
                                  : new Dictionary<string, string>(StringComparer.Ordinal);
    static Dictionary<string, string> _active = _en;

    public static void SetLanguage(string code)
    {
        code = Array.Exists(Supported, l => l.Code == code) ? code : "en";
        Current = code;
        // English reuses the cached table, while any other language is re-read from resources on
        // each call.
        _active = code == "en" ? _en : Load(code);
    }

    /// <summary>Linux overrides → active locale → English precedence; falls back to the given text or the key.</summary>
    public static string T(string key, string? fallback = null)
    {
        // Linux overrides beat the active locale too, so a key found there shows its Linux wording
        // even in Hindi. Empty values fall through to the next table.
        if (_linux.Count > 0 && _linux.TryGetValue(key, out var o) && !string.IsNullOrEmpty(o))
            return o;
        if (_active.TryGetValue(key, out var s) && !string.IsNullOrEmpty(s)) return s;
        if (_en.TryGetValue(key, out var e) && !string.IsNullOrEmpty(e)) return e;
        return fallback ?? key;
    }

    public static string F(string key, string fallback, params object[] args)
    {
        var fmt = T(key, fallback);
        // A translated format string that string.Format rejects gives way to the fallback text.
        try { return string.Format(fmt, args); }
        catch (FormatException) { return string.Format(fallback, args); }
    }

    /// <summary>
    /// Loads lang/{code}.json, then lang/mac_{code}.json on macOS or lang/linux_{code}.json on
    /// Linux, later files overriding earlier ones.
    /// </summary>
    static Dictionary<string, string> Load(string code)
    {
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only this OS's override file is merged, and a missing one adds nothing.
        foreach (var file in new[] { $"{code}.json", OperatingSystem.IsMacOS() ? $"mac_{code}.json" : null,
                                     OperatingSystem.IsLinux() ? $"linux_{code}.json" : null }.OfType<string>())
            foreach (var kv in LoadFile(file))
                merged[kv.Key] = kv.Value;
        return merged;
    }

    static Dictionary<string, string> LoadFile(string name)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing resource or malformed JSON yields an empty table, so lookups fall back to
        // English.
        try
        {
            using var s = typeof(L).Assembly.GetManifestResourceStream("CyleTix.Desktop.Localization.lang." + name);
            if (s is null) return d;
            var doc = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
            if (doc is not null)
                foreach (var kv in doc)
                    d[kv.Key] = kv.Value;
        }
        catch (JsonException) { /* keep English fallback */ }
        return d;
    }

    public static IReadOnlyDictionary<string, string> Table(string code) =>
        code == "en" ? _en : Load(code);
}

/// <summary>`{loc:T key}` markup extension — resolves at XAML-parse time.</summary>
public sealed class T : MarkupExtension
{
    public string Key { get; set; } = "";

    public T()
    {
    }

    public T(string key)
    {
        Key = key;
    }

    /// <summary>
    /// This resolves once when the markup loads, so a later SetLanguage does not change it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
