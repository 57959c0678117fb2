using CyleTix.Engine.Abstractions.Care;

namespace CyleTix.Engine.Abstractions.Linux;

/// <summary>
/// Where Linux keeps re-downloadable junk, per the XDG Base Directory spec.
///
/// Everything here is a *cache* — rebuilt automatically by the owning
/// application — so clearing it never deletes the data the user made, only
/// lets it be regenerated on next use.
/// </summary>
public static class LinuxJunk
{
    /// <summary>Thumbnails, the XDG application caches and the trash.</summary>
    /// <param name="home">The user's home directory.</param>
    /// <param name="tmp">
    /// The temporary directory to scan. The system temp directory is reported
    /// as /tmp.
    /// </param>
    public static IReadOnlyList<JunkCategory> Categories(string home, string tmp)
    {
        // An XDG_CACHE_HOME override only applies to the current user's own home.
        string? xdgCache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        // The test is exact ordinal string equality, so the same directory spelled differently
        // (for example with a trailing slash) falls back to home/.cache. An empty XDG_CACHE_HOME
        // counts as unset.
        string dotCache = !string.IsNullOrEmpty(xdgCache) && home == AppPaths.Home
            ? xdgCache
            : Path.Combine(home, ".cache");
        // Built from dotCache rather than home, so it always lies under the caches row's root and
        // its exclusion there matches; with XDG_CACHE_HOME=/x it is /x/thumbnails.
        string thumbnails = Path.Combine(dotCache, "thumbnails");
        // Computed once and used both as this row's paths and as exclusions from the caches row,
        // so a path added to the list leaves the caches row in the same call.
        // The ~/.cache entries move with dotCache, so with XDG_CACHE_HOME=/x they are /x/mozilla
        // and so on, and stay out of the caches row that is cleaned by default.
        string homeCache = Path.Combine(home, ".cache") + "/";
        string InCache(string p) => p.StartsWith(homeCache, StringComparison.Ordinal) ? Path.Combine(dotCache, p[homeCache.Length..]) : p;
        IReadOnlyList<string> browsers = BrowserCaches(home).Select(InCache).ToList();
        // Entries like ~/.ollama/models and ~/.npm/_cacache sit outside ~/.cache, so excluding
        // them from the caches row has an effect only for the cache ones.
        IReadOnlyList<string> ai = AiCaches(home).Select(InCache).ToList();

        // /tmp is a genuinely shared directory: other accounts live there
        // while CyleTix runs, so only the user's own files are touched.
        string tempPath = Directory.Exists("/tmp")
            && OperatingSystem.IsLinux()
            && tmp.TrimEnd('/') == Path.GetTempPath().TrimEnd('/')
                ? "/tmp" : tmp;

        // Thumbnails, browser and AI caches have rows of their own, so the
        // application-cache row excludes them.
        return new[]
        {
            new JunkCategory(
                "caches",
                "Application caches",
                "Files apps keep in ~/.cache to start faster. They are rebuilt "
                    + "automatically. Browser and AI caches are listed separately.",
                new[] { dotCache },
                DefaultSelected: true)
            { Excluded = new[] { thumbnails }.Concat(browsers).Concat(ai).ToList() },

            new JunkCategory(
                "thumbnails",
                "Thumbnail cache",
                "Picture previews made by the file manager (~/.cache/thumbnails).",
                new[] { thumbnails },
                DefaultSelected: true),

            new JunkCategory(
                "temp",
                "Old temporary files",
                "Your own files in /tmp that are older than 3 days. Other users' "
                    + "files are never touched.",
                new[] { tempPath },
                TimeSpan.FromDays(3),
                DefaultSelected: true)
            { OwnedByUserOnly = true },

            new JunkCategory(
                "browser",
                "Browser caches",
                "Firefox, Chrome, Chromium, Brave, Edge, Vivaldi and Opera "
                    + "download caches (not history, passwords or cookies). "
                    + "Close the browser first.",
                browsers),

            new JunkCategory(
                "trash",
                "Trash",
                "Items you already moved to the Trash (~/.local/share/Trash).",
                new[] { Path.Combine(home, ".local", "share", "Trash") }),

            new JunkCategory(
                "ai",
                "AI model & developer caches",
                "Hugging Face, Ollama and PyTorch models, pip and npm caches. "
                    + "Often many gigabytes.",
                ai)
            {
                Warning = "Not selected by default: these are re-downloadable, but "
                    + "models can be very large and slow to download again. Ollama "
                    + "models must be pulled again."
            },
        };
    }

    /// <summary>Browser download caches.</summary>
    public static IReadOnlyList<string> BrowserCaches(string home) => new[]
    {
        Path.Combine(home, ".cache", "mozilla"),
        Path.Combine(home, ".cache", "google-chrome"),
        Path.Combine(home, ".cache", "chromium"),
        Path.Combine(home, ".cache", "BraveSoftware"),
        Path.Combine(home, ".cache", "microsoft-edge"),
        Path.Combine(home, ".cache", "vivaldi"),
        Path.Combine(home, ".cache", "opera"),
    };

    /// <summary>AI model and developer package caches.</summary>
    public static IReadOnlyList<string> AiCaches(string home) => new[]
    {
        Path.Combine(home, ".cache", "huggingface"),
        Path.Combine(home, ".ollama", "models"),
        Path.Combine(home, ".cache", "torch"),
        Path.Combine(home, ".cache", "pip"),
        Path.Combine(home, ".npm", "_cacache"),
    };
}
