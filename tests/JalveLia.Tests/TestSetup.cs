using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using JalveLia.Services;
using JalveLia.ViewModels;
using JalveLia.Views;

[assembly: AvaloniaTestApplication(typeof(JalveLia.Tests.TestSetup))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: JalveLia.Tests.OwnUiContext]

namespace JalveLia.Tests;

public static class TestSetup
{
    /// <summary>A fresh data root for the whole run, set before DataPaths is first touched.</summary>
    public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "jalvelia-tests-" + Guid.NewGuid().ToString("N"));

    public static string RepoRoot { get; } = FindRepoRoot();

    [ModuleInitializer]
    internal static void PointDataRoot()
    {
        Environment.SetEnvironmentVariable("BRAVELIO_DATA_ROOT", DataRoot);
        PointAtNothing();
    }

    /// <summary>Nothing listens on the discard port, so no built-in address is ever asked.</summary>
    public static void PointAtNothing()
    {
        Environment.SetEnvironmentVariable("BRAVELIO_API_BASE", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("BRAVELIO_UPSTREAM_BASE", "http://127.0.0.1:9");
    }

    /// <summary>Skia draws the frames, so a test can read what a control drew.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Forgets what earlier tests left: saved settings, session, cached config, game files,
    /// downloaded Java and the launch log.
    /// </summary>
    public static void ResetState()
    {
        File.Delete(Path.Combine(DataPaths.LauncherRoot, "settings.json"));
        File.Delete(Path.Combine(DataPaths.Logs, "launcher.log"));
        AuthService.Shared.Logout();
        foreach (var file in Directory.EnumerateFiles(DataPaths.Config)) File.Delete(file);
        foreach (var dir in new[] { DataPaths.Instances, DataPaths.Versions, DataPaths.Libraries, DataPaths.Assets, DataPaths.Jre, DataPaths.Downloads })
        {
            foreach (var sub in Directory.EnumerateDirectories(dir)) Directory.Delete(sub, true);
            foreach (var file in Directory.EnumerateFiles(dir)) File.Delete(file);
        }
        Task.Run(() => JavaService.ScanAsync(force: true)).Wait();
    }

    /// <summary>Starts the program's main window as App does, and shows it.</summary>
    public static (MainWindow Window, MainViewModel Vm) Start()
    {
        var window = App.CreateMainWindow();
        window.Show();
        return (window, (MainViewModel)window.DataContext!);
    }

    /// <summary>Starts against the stand-in with its announcement off, once the pages have loaded.</summary>
    public static async Task<MainViewModel> StartQuietAsync(StandInServer server)
    {
        server.Edit("api/config.json", c => c["announcement"]!["enabled"] = false);
        var (_, vm) = Start();
        await WaitFor(() => vm.Home.StatusText == "在线" && vm.Changelog.Releases.Count > 0 && vm.SettingsPage.Modpacks.Count > 0, "the start");
        return vm;
    }

    /// <summary>Runs the UI thread until the condition holds, for at most 20 s.</summary>
    public static async Task WaitFor(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Waits for a dialog of the given type and returns it.</summary>
    public static async Task<T> DialogOf<T>(MainViewModel vm) where T : DialogViewModel
    {
        await WaitFor(() => vm.Dialog is T, typeof(T).Name);
        return (T)vm.Dialog!;
    }

    /// <summary>Signs in through 个人主页 → 登录 and the stand-in's verification page.</summary>
    public static async Task SignInAsync(StandInServer server, MainViewModel vm)
    {
        vm.Profile.LoginCommand.Execute(null);
        var dialog = await DialogOf<LoginDialogViewModel>(vm);
        server.OpenLink(dialog.UserCode);
        await WaitFor(() => vm.Profile.IsLoggedIn && vm.Dialog == null, "the sign-in");
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "data"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/data");
    }
}

/// <summary>
/// Runs each UI test on the context of its own dispatcher. The headless session can leave the
/// thread on the context of an earlier test's dispatcher, which is shut down; a test that started
/// there waited forever for the work its view models had posted to it.
/// </summary>
public sealed class OwnUiContextAttribute : Xunit.Sdk.BeforeAfterTestAttribute
{
    public override void Before(MethodInfo methodUnderTest)
    {
        if (SynchronizationContext.Current is AvaloniaSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext(DispatcherPriority.Normal));
    }
}
