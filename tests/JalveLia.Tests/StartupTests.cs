using Avalonia.Headless.XUnit;
using JalveLia.Services;
using JalveLia.ViewModels;
using Xunit;
using static JalveLia.Tests.TestSetup;

namespace JalveLia.Tests;

/// <summary>MainViewModel.InitializeAsync against the server stand-in, started as App starts it.</summary>
public class StartupTests
{
    private static readonly string CachePath = Path.Combine(DataPaths.Config, "config-cache.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts without settings, session or
    /// cached config.
    /// </summary>
    public StartupTests() => ResetState();

    [AvaloniaFact]
    public async Task Config_IsCachedAndUsedOffline()
    {
        using (var server = new StandInServer())
        {
            var (_, vm) = Start();
            (await DialogOf<MessageDialogViewModel>(vm)).Close(0);
            await WaitFor(() => File.Exists(CachePath) && vm.Home.ServerName == "繁花梦", "the config");
        }
        // The server has been disposed here, so this start can only use the cached config.
        var (_, offline) = Start();
        // The changelog loads after the home page, further on in the start that App does not await.
        await WaitFor(() => offline.Home.StatusText == "离线" && offline.Changelog.Releases.Count == 3, "the offline start");
        Assert.Equal("繁花梦", offline.Home.ServerName);

        File.Delete(CachePath);
        var (_, bare) = Start();
        await WaitFor(() => bare.Home.StatusText == "离线", "the start without cache");
        // With neither server nor cache, the start shows this name instead of the served one.
        Assert.Equal("telberix", bare.Home.ServerName);
    }

    [AvaloniaFact]
    public async Task MinimumAboveTheApp_BlocksLaunch()
    {
        using var server = new StandInServer();
        server.Edit("api/config.json", c =>
        {
            c["minLauncherVersion"] = "1.4.1";
            // With the announcement off, the gate is the only dialog to wait for.
            c["announcement"]!["enabled"] = false;
        });
        var (_, vm) = Start();
        var gate = await DialogOf<MessageDialogViewModel>(vm);
        Assert.Equal("需要更新启动器", gate.Title);
        Assert.True(vm.IsLaunchBlocked);
        gate.Close(0);
        await WaitFor(() => vm.Dialog == null, "the gate to close");

        // The check is started before its dialog is closed, and it resolves to false only after
        // Close.
        var launch = vm.EnsureCanLaunchAsync();
        (await DialogOf<MessageDialogViewModel>(vm)).Close(0);
        Assert.False(await launch);
    }

    [AvaloniaFact]
    public async Task Announcement_ShowsOncePerContent()
    {
        using var server = new StandInServer();
        var (_, first) = Start();
        var dialog = await DialogOf<MessageDialogViewModel>(first);
        Assert.Equal("冬季活动开启", dialog.Title);
        dialog.Close(1);
        await WaitFor(() => File.Exists(Path.Combine(DataPaths.Config, "announcement-state.json")), "the confirmation");

        var (_, second) = Start();
        await WaitFor(() => second.Home.ServerName == "繁花梦" && second.Changelog.Releases.Count == 3, "the second start");
        // The pause gives a late dialog time to appear before asserting that none did.
        await Task.Delay(300);
        Assert.Null(second.Dialog);

        // A changed body counts as new content, so the third start shows it again.
        server.Edit("api/config.json", c => c["announcement"]!["body"] = "活动延长一周。");
        var (_, third) = Start();
        Assert.Equal("活动延长一周。", (await DialogOf<MessageDialogViewModel>(third)).Body);
    }

    [AvaloniaFact]
    public async Task NewerVersion_ShowsBanner_AndForcedOneTheDialog()
    {
        using var server = new StandInServer();
        server.Edit("api/config.json", c => c["mac"]!["latestVersion"] = "1.5.0");
        var (_, vm) = Start();
        (await DialogOf<MessageDialogViewModel>(vm)).Close(1);
        // The toast is posted to the UI thread after the banner is set.
        await WaitFor(() => vm.IsUpdateVisible && vm.ToastText == "发现新版本 v1.5.0", "the banner and its toast");
        await Task.Delay(300);
        Assert.Null(vm.Dialog);

        // With forceUpdate set, the same version comes as a dialog instead of a banner.
        server.Edit("api/config.json", c => c["mac"]!["forceUpdate"] = true);
        var (_, forced) = Start();
        var update = await DialogOf<MessageDialogViewModel>(forced);
        Assert.Equal("发现新版本 v1.5.0", update.Title);
        Assert.Equal("必须更新", update.Badge);
    }
}
