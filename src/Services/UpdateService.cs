using JalveLia.Models;
using JalveLia.ViewModels;

namespace JalveLia.Services;

/// <summary>
/// The launcher's own updates: the version gate, the check against the server's latest version and
/// the update dialog.
/// </summary>
public sealed class UpdateService
{
    public const string ReleasesUrl = "https://github.com/QuasaTia08-Mc/BravelioLauncher/releases";

    public sealed record GateResult(bool Blocked, string Required, string DownloadUrl);

    public sealed record CheckResult(bool HasUpdate, string Latest, bool Forced, string Notes, long SizeBytes, string DownloadUrl);

    /// <summary>
    /// Blocks when this version is lower than the higher of the config's minimum and the enabled
    /// macOS entry's minimum. A blank minimum blocks nothing.
    /// </summary>
    public GateResult EvaluateGate(LauncherConfig cfg)
    {
        var mac = cfg.Mac is { Enabled: true } m ? m : null;
        var required = cfg.MinLauncherVersion;
        if (mac != null && VersionCompare.Compare(mac.MinVersion, required) > 0) required = mac.MinVersion;
        var blocked = !string.IsNullOrWhiteSpace(required) && VersionCompare.IsLower(PlatformInfo.AppVersion, required);
        return new GateResult(blocked, required, DownloadUrl(cfg, mac ?? cfg.Update));
    }

    /// <summary>The latest version comes from the enabled macOS entry, else from the general one.</summary>
    public CheckResult Check(LauncherConfig cfg)
    {
        var entry = cfg.Mac is { Enabled: true } mac && !string.IsNullOrWhiteSpace(mac.LatestVersion) ? mac
            : cfg.Update is { Enabled: true } update ? update : null;
        var latest = entry?.LatestVersion ?? "";
        var newer = !string.IsNullOrWhiteSpace(latest) && VersionCompare.Compare(latest, PlatformInfo.AppVersion) > 0;
        var size = Package(cfg)?.SizeBytes is > 0 and var s ? s : entry?.SizeBytes ?? 0;
        return new CheckResult(newer, latest, newer && entry!.ForceUpdate, entry?.ReleaseNotes ?? "", size, DownloadUrl(cfg, entry));
    }

    public async Task ShowManualUpdateAsync(CheckResult result)
    {
        var dialog = new MessageDialogViewModel
        {
            Title = "发现新版本 v" + result.Latest,
            Subtitle = $"当前版本 {PlatformInfo.AppVersion} · 安装包 {Fmt.Size(result.SizeBytes)}",
            Body = string.IsNullOrWhiteSpace(result.Notes) ? "新版本已发布，请下载新的 macOS 安装包。" : result.Notes,
            Badge = result.Forced ? "必须更新" : null,
            Glyph = "↑",
            PrimaryText = "前往下载",
            SecondaryText = "稍后",
            ScrollBody = result.Notes.Length > 260,
        };
        if (await Ui.ShowAsync(dialog) == 1) PlatformInfo.OpenUrl(result.DownloadUrl);
    }

    /// <summary>
    /// The macOS package for this architecture, else the entry's address, else the releases page.
    /// </summary>
    private static string DownloadUrl(LauncherConfig cfg, UpdateInfo? entry)
    {
        var package = Package(cfg);
        if (package != null) return package.DownloadUrl;
        return string.IsNullOrWhiteSpace(entry?.DownloadUrl) ? ReleasesUrl : entry.DownloadUrl;
    }

    private static UpdateInfo? Package(LauncherConfig cfg)
        => cfg.MacPackages.GetValueOrDefault(PlatformInfo.ArchLabel) ?? cfg.MacPackages.GetValueOrDefault(PlatformInfo.ArchRule);
}
