namespace JalveLia.Models;

/// settings.json. SettingsStore.Normalize fills memory, resolution, versions, instance, theme and
/// download source; the rest keep these defaults.
public class LauncherSettings
{
    public string AccountName { get; set; } = "";
    public string AccountUuid { get; set; } = "";
    public int MemoryMb { get; set; }
    public string Resolution { get; set; } = "";
    public bool Fullscreen { get; set; }
    public bool AutoConnect { get; set; } = true;
    public string JvmArgs { get; set; } = "";
    public bool OptimizeMemoryBeforeLaunch { get; set; }
    public string JavaPath { get; set; } = "";
    public int JavaMajor { get; set; }
    public string McVersion { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public string Loader { get; set; } = "vanilla";
    public string InstanceId { get; set; } = "";
    public string Theme { get; set; } = "";
    public bool ReduceMotion { get; set; }
    public bool AlwaysOnTop { get; set; }
    public string DownloadSource { get; set; } = "";
    public string LastLaunchAt { get; set; } = "";
}

/// instance.json of an installed modpack.
public class InstalledInstance
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string McVersion { get; set; } = "";
    public string Loader { get; set; } = "";
    public string LoaderVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string Format { get; set; } = "";
    public string VersionId { get; set; } = "";
    public string InstalledAt { get; set; } = "";
}

/// One Java found by JavaService.ScanAsync.
public class JavaRuntime(string path, string version, int major, string source)
{
    public string Path { get; set; } = path;
    public string Version { get; set; } = version;
    public int Major { get; set; } = major;
    public string Source { get; set; } = source;
    public string Display => $"Java {Major} · {Version} · {Source} · {Path}";
}
