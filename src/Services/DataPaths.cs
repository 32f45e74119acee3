/*
 * Resolves one data root when the type is first used. It comes from BRAVELIO_DATA_ROOT when that
 * variable is non-blank, and otherwise from a per-platform default. Every game and launcher folder
 * is then derived from that root as a read-only field. The static constructor also tries to create
 * each of those folders and ignores any failure, so touching any member for the first time can
 * create directories on disk. InstanceDir, InstanceFile and DownloadCache build paths from outside
 * names only after passing them through Sanitize.
 */
namespace JalveLia.Services;

/// <summary>
/// 平台数据目录（Windows / macOS / Linux）。
/// 数据根可用 BRAVELIO_DATA_ROOT 覆盖；macOS 默认落 Application Support。
/// </summary>
public static class DataPaths
{
    /// <summary>数据根：BRAVELIO_DATA_ROOT 或平台默认（Windows: %APPDATA%\BravelioLauncher）。</summary>
    public static readonly string Root;
    /// <summary>
    /// Game data sits under Root/minecraft and launcher-owned data under Root/launcher; each field
    /// below hangs off one of these two.
    /// </summary>
    public static readonly string GameRoot;
    public static readonly string LauncherRoot;

    public static readonly string Versions;
    public static readonly string Instances;
    public static readonly string Libraries;
    public static readonly string Assets;
    public static readonly string Mods;
    public static readonly string Saves;
    public static readonly string Resourcepacks;
    public static readonly string Shaderpacks;
    public static readonly string Screenshots;
    public static readonly string GameLogs;

    public static readonly string Logs;
    public static readonly string Downloads;
    public static readonly string Jre;
    public static readonly string Config;
    public static readonly string Cache;

    static DataPaths()
    {
        var env = Environment.GetEnvironmentVariable("BRAVELIO_DATA_ROOT");
        // A non-blank BRAVELIO_DATA_ROOT is used as given after trimming and is not made absolute
        // here.
        Root = string.IsNullOrWhiteSpace(env) ? DefaultRoot() : env.Trim();

        GameRoot = Path.Combine(Root, "minecraft");
        LauncherRoot = Path.Combine(Root, "launcher");
        Versions = Path.Combine(GameRoot, "versions");
        Instances = Path.Combine(GameRoot, "instances");
        Libraries = Path.Combine(GameRoot, "libraries");
        Assets = Path.Combine(GameRoot, "assets");
        Mods = Path.Combine(GameRoot, "mods");
        Saves = Path.Combine(GameRoot, "saves");
        Resourcepacks = Path.Combine(GameRoot, "resourcepacks");
        Shaderpacks = Path.Combine(GameRoot, "shaderpacks");
        Screenshots = Path.Combine(GameRoot, "screenshots");
        GameLogs = Path.Combine(GameRoot, "logs");
        Logs = Path.Combine(LauncherRoot, "logs");
        // Downloads lies inside Cache, at launcher/cache/downloads, so the two folders are nested
        // rather than separate.
        Downloads = Path.Combine(LauncherRoot, "cache", "downloads");
        Cache = Path.Combine(LauncherRoot, "cache");
        Jre = Path.Combine(LauncherRoot, "runtime");
        Config = Path.Combine(LauncherRoot, "config");

        // A folder that cannot be created is skipped silently, so later code cannot assume these
        // directories exist.
        foreach (var dir in new[] { GameRoot, Versions, Instances, Libraries, Assets, Mods, Saves,
                     Resourcepacks, Shaderpacks, Screenshots, GameLogs, LauncherRoot, Logs,
                     Downloads, Jre, Config, Cache })
        {
            try { Directory.CreateDirectory(dir); } catch { }
        }
    }

    /// <summary>
    /// macOS uses ~/Library/Application Support, Windows uses the roaming application-data folder,
    /// and any other system uses ~/.local/share, each ending in BravelioLauncher.
    /// </summary>
    private static string DefaultRoot()
    {
        if (PlatformInfo.IsMac)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "BravelioLauncher");
        }
        if (PlatformInfo.IsWindows)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BravelioLauncher");
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "BravelioLauncher");
    }

    public static string InstanceDir(string id) => Path.Combine(Instances, Sanitize(id));
    public static string InstanceFile(string id) => Path.Combine(InstanceDir(id), "instance.json");
    /// <summary>
    /// '/' is an invalid file-name character, so id "a/b" with version "1.0" gives
    /// Downloads/a_b-1.0.zip.
    /// </summary>
    public static string DownloadCache(string id, string version) =>
        Path.Combine(Downloads, Sanitize(id) + "-" + Sanitize(version) + ".zip");

    /// <summary>
    /// Accepts a trimmed id of 1 to 128 characters made only of letters, digits, '-', '.' and '_',
    /// except exactly "." and "..". Null or blank input is rejected, and char.IsLetterOrDigit also
    /// admits non-ASCII letters.
    /// </summary>
    public static bool IsSafeId(string? id)
    {
        var t = (id ?? "").Trim();
        if (t.Length is 0 or > 128 || t == "." || t == "..") return false;
        return t.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    public static string Sanitize(string? name)
    {
        // Invalid file-name characters act as separators and empty pieces are dropped. So "a//b"
        // becomes "a_b", and leading or trailing invalid characters vanish rather than turning
        // into underscores.
        var chars = (name ?? "").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries);
        var clean = string.Join("_", chars).Trim();
        // Null, or input made only of invalid characters, yields "_". "." and ".." become "_." and
        // "_..", so the result can never name the current or parent directory.
        if (clean.Length == 0) return "_";
        if (clean is "." or "..") return "_" + clean;
        return clean;
    }
}
