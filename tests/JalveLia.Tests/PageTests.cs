/*
 * Checks each sidebar page of MainViewModel against a StandInServer started through
 * StartQuietAsync. It covers the home page's server, world, playtime, pack and route texts, the
 * changelog, and both on-demand update checks. It also covers the about page's diagnostics and the
 * settings page's instant saving, reset, Java scan and cache tools. Server data is changed with
 * server.Edit and pulled again through RefreshAsync or a forced GetConfigAsync before the pages
 * are checked.
 */
using Avalonia.Headless.XUnit;
using JalveLia.Models;
using JalveLia.Services;
using JalveLia.ViewModels;
using Xunit;
using static JalveLia.Tests.TestSetup;

namespace JalveLia.Tests;

/// <summary>The sidebar pages against the server stand-in, as the program joins them.</summary>
public class PageTests
{
    /// <summary>
    /// xUnit constructs the class once per test method, so ResetState runs before every test here.
    /// </summary>
    public PageTests() => ResetState();

    /// <summary>Starts the program against a stand-in whose announcement is already off.</summary>
    [AvaloniaFact]
    public async Task Home_ShowsStatusWorldsAndPack()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        var home = vm.Home;
        Assert.Equal(("繁花梦", "mc.fanhua.example", "26.3"), (home.ServerName, home.AddressText, home.VersionChip));
        Assert.Equal(("7", "/ 40 在线"), (home.OnlineText, home.OnlineSub));
        Assert.Equal(new[] { "主世界", "下界", "末地" }, home.Worlds.Select(w => w.Kind));
        // The playtime text changes once an account name is set below, so it follows the player
        // rather than the server.
        Assert.Equal("15 天 0 小时", home.PlaytimeText);
        Assert.Equal(("繁花梦整合包", "未安装"), (home.PackName, home.PackStatus));
        // Offline here, so the route choice reports both routes down.
        Assert.Equal(("—", "线路不可用"), (home.LatencyText, home.LatencySub));

        vm.Settings.AccountName = "QuasaTia";
        // Raises the online count on the server; RefreshAsync must show it without a restart.
        server.Edit("api/status.json", s => s["players"]!["online"] = 9);
        await home.RefreshAsync();
        Assert.Equal(("9", "4 天 4 小时"), (home.OnlineText, home.PlaytimeText));
        Assert.False(home.AnnouncementVisible);
    }

    [AvaloniaFact]
    public async Task Changelog_AndUpdateCheckOnDemand()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        var current = vm.Changelog.Releases[0];
        Assert.Equal(("1.4.0", true, "新增"), (current.Version, current.IsCurrent, current.Items[0].TypeText));

        // With the app at 1.4.0 the about page's check reports up to date through a toast only.
        vm.About.CheckUpdateCommand.Execute(null);
        await WaitFor(() => vm.ToastText == "已经是最新版本", "the up-to-date toast");

        // Raising the mac latestVersion and re-fetching the config makes the settings page's check
        // open a dialog naming v1.5.0, with the release notes as its body.
        server.Edit("api/config.json", c => c["mac"]!["latestVersion"] = "1.5.0");
        await vm.GetConfigAsync(force: true);
        vm.SettingsPage.CheckUpdateCommand.Execute(null);
        var dialog = await DialogOf<MessageDialogViewModel>(vm);
        Assert.Equal("发现新版本 v1.5.0", dialog.Title);
        Assert.Equal("四端统一：同一套账号、线路与封禁策略。", dialog.Body);
    }

    [AvaloniaFact]
    public async Task About_DiagnosticsShowVersionAndPaths()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        // Diagnostics carry the app version, the data root and the signed-out account text.
        var text = vm.About.DiagnosticsText;
        Assert.Contains("1.4.0", text);
        Assert.Contains("数据目录: " + DataPaths.Root, text);
        Assert.Contains("账户: 未登录", text);
    }

    [AvaloniaFact]
    public async Task Settings_SaveAtOnce_ResetAndTools()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        var page = vm.SettingsPage;
        // Each setter saves at once: 6100 MB is stored as 6144, resolution index 3 is 1920 × 1080,
        // theme index 2 is dark and source index 1 is official.
        page.MemoryValue = 6100;
        page.SelectedResolution = 3;
        page.ThemeIndex = 2;
        page.SourceIndex = 1;
        var saved = SettingsStore.Load();
        Assert.Equal((6144, "1920 × 1080", "dark", "official"), (saved.MemoryMb, saved.Resolution, saved.Theme, saved.DownloadSource));

        var reset = page.ResetCommand;
        // Reset asks first; closing the confirmation with 1 lets it run, and the download source
        // returning to mirror marks it done.
        reset.Execute(null);
        (await DialogOf<MessageDialogViewModel>(vm)).Close(1);
        await WaitFor(() => SettingsStore.Load().DownloadSource == "mirror", "the reset");
        saved = SettingsStore.Load();
        Assert.Equal(("1280 × 720", "system", PlatformInfo.RecommendedMemoryMb()), (saved.Resolution, saved.Theme, saved.MemoryMb));

        // The launcher's own runtime folder is scanned too.
        var home = Path.Combine(DataPaths.Jre, "jdk-test", "bin");
        Directory.CreateDirectory(home);
        // Copies the java file from the repo's stubs folder into a jdk folder under DataPaths.Jre,
        // then scans with force.
        File.Copy(Path.Combine(RepoRoot, "stubs", "java"), Path.Combine(home, "java"), true);
        await JavaService.ScanAsync(force: true);
        // A rescan on the open page keeps a picked Java that the scan does not list.
        vm.SelectPageCommand.Execute("3");
        vm.Settings.JavaPath = "/opt/picked/bin/java";
        page.ScanJavaCommand.Execute(null);
        await WaitFor(() => page.JavaOptions.Any(o => o.StartsWith("Java 21")), "the scanned Java 21");
        Assert.Equal("/opt/picked/bin/java", vm.Settings.JavaPath);

        // A 2048-byte file in the downloads folder reads as 2.0 KB once the download section is
        // opened; clearing sets the size text to its unknown value and leaves the pack
        // uninstalled.
        File.WriteAllBytes(Path.Combine(DataPaths.Downloads, "old.zip"), new byte[2048]);
        page.SetSection("download");
        await WaitFor(() => page.CacheSize == "2.0 KB", "the cache size");
        page.ClearCacheCommand.Execute(null);
        await WaitFor(() => page.CacheSize == "未知", "the cleared cache");
        Assert.Equal(("繁花梦整合包", "未安装"), (page.Modpacks[0].Name, page.Modpacks[0].Status));
    }
}
