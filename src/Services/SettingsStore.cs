/*
 * Reads and writes launcher settings as JSON in launcher/settings.json under the data root. Load
 * never throws: a missing, unreadable or invalid file yields defaults, and every loaded object
 * passes through Normalize to fill blank fields. Save writes a temporary file and then moves it
 * over the real one, returning false on failure.
 */
using JalveLia.Models;

namespace JalveLia.Services;

public static class SettingsStore
{
    private static readonly string FilePath = Path.Combine(DataPaths.LauncherRoot, "settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = System.Text.Json.JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath));
                if (s != null) return Normalize(s);
            }
        }
        catch { }
        return Normalize(new LauncherSettings());
    }

    private static LauncherSettings Normalize(LauncherSettings s)
    {
        // Any MemoryMb under 512, including zero from a missing field, becomes 4096.
        if (s.MemoryMb < 512) s.MemoryMb = 4096;
        if (string.IsNullOrWhiteSpace(s.Resolution)) s.Resolution = "1280 × 720";
        if (string.IsNullOrWhiteSpace(s.McVersion)) s.McVersion = "26.3";
        // This runs after McVersion is filled, so a blank GameVersion copies the final McVersion.
        if (string.IsNullOrWhiteSpace(s.GameVersion)) s.GameVersion = s.McVersion;
        if (string.IsNullOrWhiteSpace(s.InstanceId)) s.InstanceId = "default";
        if (string.IsNullOrWhiteSpace(s.Theme)) s.Theme = "light";
        if (string.IsNullOrWhiteSpace(s.DownloadSource)) s.DownloadSource = "mirror";
        return s;
    }

    /// <summary>保存设置；磁盘写失败时返回 false（内存里的当前会话值仍由调用方保留）。</summary>
    public static bool Save(LauncherSettings settings)
    {
        try
        {
            Directory.CreateDirectory(DataPaths.LauncherRoot);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(settings, JsonOptions.Indented));
            // If writing the temporary file fails, the existing settings file is left intact.
            File.Move(tmp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                // Errors append a timestamped line to settings-error.log; a failure to write that
                // log is ignored.
                Directory.CreateDirectory(DataPaths.Logs);
                File.AppendAllText(Path.Combine(DataPaths.Logs, "settings-error.log"),
                    $"{DateTime.Now:s} {ex.Message}{Environment.NewLine}");
            }
            catch { }
            return false;
        }
    }
}
