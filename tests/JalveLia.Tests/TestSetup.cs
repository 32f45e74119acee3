using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(JalveLia.Tests.TestSetup))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalveLia.Tests;

public static class TestSetup
{
    /// <summary>A fresh data root for the whole run, set before DataPaths is first touched.</summary>
    public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "jalvelia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointDataRoot()
    {
        Environment.SetEnvironmentVariable("BRAVELIO_DATA_ROOT", DataRoot);
        // Nothing listens on the discard port, so the built-in server address is never asked.
        Environment.SetEnvironmentVariable("BRAVELIO_API_BASE", "http://127.0.0.1:9");
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
