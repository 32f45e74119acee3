using System.Text.Json.Nodes;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;

namespace JalveLia.Tests;

/// <summary>
/// The stand-in from stubs/ on a free loopback port with its own copy of the sample data. The
/// launcher's server and outside services point at it while it runs.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly WebApplication _app;
    public string Url { get; }
    public string DataDir { get; }

    public StandInServer()
    {
        DataDir = Path.Combine(TestSetup.DataRoot, "standin-" + Guid.NewGuid().ToString("N"));
        CopyDirectory(Path.Combine(TestSetup.RepoRoot, "stubs", "data"), DataDir);
        // Started and stopped off the UI thread, whose context the host's awaits would otherwise wait for.
        _app = Task.Run(() => StandIn.Server.Start("http://127.0.0.1:0", DataDir)).GetAwaiter().GetResult();
        Url = _app.Urls.First();
        Environment.SetEnvironmentVariable("BRAVELIO_API_BASE", Url);
        Environment.SetEnvironmentVariable("BRAVELIO_UPSTREAM_BASE", Url);
    }

    /// <summary>Changes one JSON data file in place.</summary>
    public void Edit(string relative, Action<JsonNode> change)
    {
        var path = Path.Combine(DataDir, relative);
        var node = JsonNode.Parse(File.ReadAllText(path))!;
        change(node);
        File.WriteAllText(path, node.ToJsonString());
    }

    /// <summary>Opens the verification address with the code, as a person does in the browser.</summary>
    public void OpenLink(string code, string query = "")
    {
        using var http = new HttpClient();
        http.GetAsync($"{Url}/link?code={code}{query}").GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        Task.Run(() => _app.StopAsync()).GetAwaiter().GetResult();
        TestSetup.PointAtNothing();
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
    }
}
