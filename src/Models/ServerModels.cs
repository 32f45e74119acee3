namespace JalveLia.Models;

/// The server's /api/config, also cached to config/config-cache.json.
public class LauncherConfig
{
    public string ServerName { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public string Address { get; set; } = "";
    public string MinLauncherVersion { get; set; } = "";
    public string News { get; set; } = "";
    public string LauncherSessionUrl { get; set; } = "";
    public string LauncherHandshakeUrl { get; set; } = "";
    public AnnouncementInfo Announcement { get; set; } = new();
    public BanNoticeInfo BanNotice { get; set; } = new();
    public UpdateInfo? Update { get; set; }
    public UpdateInfo? Mac { get; set; }
    public Dictionary<string, UpdateInfo> MacPackages { get; set; } = new();
    public ModpackManifest Modpacks { get; set; } = new();
    public List<ChangelogRelease> Changelog { get; set; } = new();
    public Dictionary<string, string> DownloadUrls { get; set; } = new();
}

public class AnnouncementInfo
{
    public bool Enabled { get; set; }
    public string Title { get; set; } = "";
    public string Level { get; set; } = "info";
    public string Body { get; set; } = "";
    public string LinkText { get; set; } = "";
    public string LinkUrl { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A disabled announcement counts as having no body, so nothing shows it.
    /// </summary>
    public bool HasBody => Enabled && !string.IsNullOrWhiteSpace(Body);
    public bool HasLink => !string.IsNullOrWhiteSpace(LinkUrl);
}

public class UpdateInfo
{
    public bool Enabled { get; set; } = true;
    public string LatestVersion { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public bool ForceUpdate { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Signature { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string PublishedAt { get; set; } = "";
    public long SizeBytes { get; set; }
}

public class ModpackManifest
{
    public string Default { get; set; } = "";
    public List<ModpackInfo> List { get; set; } = new();
}

public class ModpackInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string McVersion { get; set; } = "";
    public string Loader { get; set; } = "vanilla";
    public string LoaderVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public bool Recommended { get; set; }
    public string UpdatedAt { get; set; } = "";
}

public class ChangelogRelease
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Current { get; set; }
    public List<ChangelogItem> Items { get; set; } = new();
}

public class ChangelogItem
{
    public string Type { get; set; } = "";
    public string Text { get; set; } = "";
}

public class BanNoticeInfo
{
    public bool Enabled { get; set; } = true;
    public string Title { get; set; } = "你已被服务器封禁";
    public string Intro { get; set; } = "";
    public string AppealUrl { get; set; } = "https://appeal.gameserver.example";
    public string AppealText { get; set; } = "申请解封";
    public string UpdatedAt { get; set; } = "";
}

public class BanEntryInfo
{
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Source { get; set; } = "";
    public string Created { get; set; } = "";
    public string Expires { get; set; } = "";
    public bool? Permanent { get; set; }
}

public class BanStatus
{
    public bool Fresh { get; set; }
    public string LastSyncAt { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Banned { get; set; }
    public BanEntryInfo? Ban { get; set; }
    public BanNoticeInfo Notice { get; set; } = new();
}

/// The server's /api/status, with worlds from /api/worlds when it lists none.
public class ServerStatus
{
    public bool Online { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; } = 25565;
    public string Version { get; set; } = "";
    public string Source { get; set; } = "";
    public double? LatencyMs { get; set; }
    public string Announcement { get; set; } = "";
    public AnnouncementInfo? AnnouncementInfo { get; set; }
    public int PlayersOnline { get; set; }
    public int PlayersMax { get; set; }
    public double? TpsOneMinute { get; set; }
    public long PlaytimeTotalSeconds { get; set; }
    public List<WorldStatus> Worlds { get; set; } = new();
}

public class WorldStatus
{
    public string Name { get; set; } = "";
    public string Environment { get; set; } = "";
    public string EnvironmentKey { get; set; } = "";
    public int? Players { get; set; }
    public int? Day { get; set; }
    public string? Time { get; set; }
    public string? Weather { get; set; }
    public string? Difficulty { get; set; }
}
