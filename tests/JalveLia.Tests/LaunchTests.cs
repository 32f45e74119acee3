/*
 * Drives MainViewModel from sign-in through to a started game against a StandInServer. A launch
 * shows the Java dialog, downloads a runtime, installs the pack and writes the game command to the
 * launcher log. A banned account gets a notice and no log at all. Installs are started from the
 * settings page's first modpack entry, covering cancel, a reinstall that keeps saves and options,
 * and a hash failure after a forced config refresh. Each test builds its own server and view model
 * through the TestSetup helpers, and the constructor calls ResetState first.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using JalveLia.Services;
using JalveLia.ViewModels;
using Xunit;
using static JalveLia.Tests.TestSetup;

namespace JalveLia.Tests;

/// <summary>Pack install and game launch through MainViewModel's pages, against the stand-ins.</summary>
public class LaunchTests
{
    /// <summary>
    /// Log the launch writes the game command and the started game's output into; the tests read
    /// it, and after a refused launch expect it not to exist.
    /// </summary>
    private static readonly string LauncherLog = Path.Combine(DataPaths.Logs, "launcher.log");

    /// <summary>
    /// xUnit builds a new instance for every test method, so ResetState runs before each one.
    /// </summary>
    public LaunchTests() => ResetState();

    /// <summary>
    /// Starts an install from the first listed modpack, waits for the progress dialog and then for
    /// every dialog to close; callers needing the finished state still wait on the pack status
    /// afterwards.
    /// </summary>
    private static async Task InstallAsync(MainViewModel vm)
    {
        vm.SettingsPage.Modpacks[0].Command!.Execute(null);
        await DialogOf<ProgressDialogViewModel>(vm);
        await WaitFor(() => vm.Dialog == null, "the install");
    }

    [AvaloniaFact]
    public async Task Launch_DownloadsJava_InstallsThePack_StartsTheGame()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        await SignInAsync(server, vm);
        // The launch is not awaited; it stops at the Java dialog, and that dialog's download
        // command lets it go on into the runtime download, the install and the game start.
        vm.Home.LaunchCommand.Execute(null);
        var java = await DialogOf<JavaDialogViewModel>(vm);
        java.DownloadCommand.Execute(null);
        // The home page's pack status follows from the status refresh that the launch starts and does not await.
        await WaitFor(() => !vm.Home.IsLaunching && File.Exists(LauncherLog) && File.ReadAllText(LauncherLog).Contains("[stand-in java]")
            && vm.Home.PackStatus == "已安装", "the game");

        var log = File.ReadAllLines(LauncherLog);
        // Exactly one command line is logged: it must begin with the java binary inside the JDK
        // folder named for AdoptiumArch, carry a masked access token and end with the resolution
        // and the quick-play server.
        var command = log.Single(l => l.StartsWith("[cmd] "));
        Assert.StartsWith("[cmd] " + Path.Combine(DataPaths.Jre, "jdk-21-" + PlatformInfo.AdoptiumArch, "bin", "java"), command);
        Assert.Contains("--username QuasaTia", command);
        Assert.Contains("--accessToken *** ", command);
        Assert.EndsWith("--width 1280 --height 720 --quickPlayMultiplayer mc.fanhua.example:25565", command);
        Assert.Contains(log, l => l.StartsWith("[stand-in java] started in " + DataPaths.InstanceDir("fanhua") + " with"));
        // The downloaded runtime's major version is saved, and the profile's last-launch text
        // turns to its most recent form.
        Assert.Equal(21, SettingsStore.Load().JavaMajor);
        Assert.Equal("刚刚", vm.Profile.LastLaunchText);
    }

    [AvaloniaFact]
    public async Task Launch_BannedPlayerSeesTheNotice()
    {
        using var server = new StandInServer();
        // Adds a permanent ban for the signed-in name before start-up, so the ban check made at
        // launch refuses.
        server.Edit("api/bans.json", b => b.AsArray().Add(new JsonObject
        {
            ["name"] = "QuasaTia", ["reason"] = "使用透视", ["expires"] = "", ["permanent"] = true,
        }));
        var vm = await StartQuietAsync(server);
        await SignInAsync(server, vm);
        vm.Home.LaunchCommand.Execute(null);
        var notice = await DialogOf<MessageDialogViewModel>(vm);
        Assert.Equal("你已被繁花梦服务器封禁", notice.Title);
        Assert.EndsWith("原因：使用透视\n永久封禁", notice.Body);
        Assert.Equal("提交申诉", notice.LinkText);
        // Closing the notice with result 1 lets the refused launch finish; the absent launcher log
        // shows the game was never started.
        notice.Close(1);
        await WaitFor(() => !vm.Home.IsLaunching, "the refused launch");
        Assert.False(File.Exists(LauncherLog));
    }

    [AvaloniaFact]
    public async Task Install_CancelReinstallAndBadHash()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        var page = vm.SettingsPage;

        // Cancels right after starting, and the cast shows the progress dialog is already set when
        // the command returns; the cancel must leave no instance folder behind.
        page.Modpacks[0].Command!.Execute(null);
        ((ProgressDialogViewModel)vm.Dialog!).CancelCommand.Execute(null);
        await WaitFor(() => vm.ToastText == "已取消安装", "the cancel");
        Assert.False(Directory.Exists(DataPaths.InstanceDir("fanhua")));

        await InstallAsync(vm);
        await WaitFor(() => page.Modpacks[0].Status == "已安装", "the installed state");
        var instance = DataPaths.InstanceDir("fanhua");
        Assert.True(File.Exists(Path.Combine(instance, "mods", "bloom-1.0.0.jar")));
        Assert.Equal("lang:zh_cn", File.ReadLines(Path.Combine(instance, "options.txt")).First());

        // A save is added and options.txt changed before reinstalling, to check that a reinstall
        // keeps player data while pack files such as the config are present.
        Directory.CreateDirectory(Path.Combine(instance, "saves", "花园"));
        File.WriteAllText(Path.Combine(instance, "saves", "花园", "level.dat"), "level");
        File.WriteAllText(Path.Combine(instance, "options.txt"), "lang:en_us");
        await InstallAsync(vm);
        Assert.Equal("level", File.ReadAllText(Path.Combine(instance, "saves", "花园", "level.dat")));
        Assert.Equal("lang:en_us", File.ReadAllText(Path.Combine(instance, "options.txt")));
        Assert.True(File.Exists(Path.Combine(instance, "config", "bloom.properties")));

        // Changes the first pack's SHA1 and raises its version; the forced config fetch and the
        // pack refresh make it show as updatable, and installing then ends in the hash-failure
        // message dialog.
        server.Edit("api/config.json", c =>
        {
            c["modpacks"]!["list"]![0]!["sha1"] = new string('0', 40);
            c["modpacks"]!["list"]![0]!["version"] = "1.0.1";
        });
        await vm.GetConfigAsync(force: true);
        page.RefreshPacksCommand.Execute(null);
        await WaitFor(() => page.Modpacks[0].Status == "有更新", "the update state");
        page.Modpacks[0].Command!.Execute(null);
        await WaitFor(() => vm.Dialog is MessageDialogViewModel, "the error");
        Assert.Equal("整合包 SHA1 校验失败，文件可能损坏，请重试", ((MessageDialogViewModel)vm.Dialog!).Body);
    }

    [AvaloniaFact]
    public async Task OfficialSource_AsksNoMirror()
    {
        using var server = new StandInServer();
        var vm = await StartQuietAsync(server);
        // Picks the official source (index 1), then sets the static mirror flag back, so the
        // restarted program has to take the source from the saved settings.
        vm.SettingsPage.SourceIndex = 1;
        GameInstaller.UseMirror = true; // as in a new process, before the saved source is read
        var (_, restarted) = Start();
        await WaitFor(() => restarted.SettingsPage.Modpacks.Count == 1, "the restart");
        // Clears the server's request log so only the install's own requests are checked below.
        File.Delete(Path.Combine(server.DataDir, "requests.log"));
        await InstallAsync(restarted);

        // The client jar is fetched from the server's files path, with no version, maven or asset
        // request, and the pack still counts as ready.
        var asked = File.ReadAllLines(Path.Combine(server.DataDir, "requests.log"));
        Assert.Contains("GET /files/gen/client/26.3.jar", asked);
        Assert.DoesNotContain(asked, l => l.Contains(" /version/") || l.Contains(" /maven/") || l.Contains(" /assets/"));
        Assert.True(ModpackService.IsReady("fanhua", (await restarted.GetConfigAsync()).Modpacks.List[0]));
    }
}
