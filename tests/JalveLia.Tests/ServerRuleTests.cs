/*
 * Checks ApiClient's parsing of config, status and ban data from a StandInServer. It also covers
 * the home page's latency bands, route override and world kind labels, and EndpointSelector's
 * auto-address rule. DownloadFileAsync is tested for segmented, resumed and size-checked
 * downloads. Most tests build a plain ApiClient that reaches the running server without being
 * given its address, while the failure test points one at a closed port. The home tests skip the
 * network by passing a LauncherConfig and ServerStatus straight to ApplyMock.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using JalveLia.Models;
using JalveLia.Services;
using JalveLia.ViewModels;
using Xunit;

namespace JalveLia.Tests;

/// <summary>Rules the start-up and home jobs rest on: parsing, latency, world kinds, routes, downloads.</summary>
public class ServerRuleTests
{
    [Fact]
    public async Task Config_FallbacksAndDroppedEntries()
    {
        using var server = new StandInServer();
        // An empty launcher handshake URL falls back to handshakeUrl. A ban notice with only an
        // intro keeps the default title and appeal URL. The incomplete mac package is dropped, and
        // so is the pack with no id, leaving one pack whose loader reads fabric.
        server.Edit("api/config.json", c =>
        {
            c["launcherHandshakeUrl"] = "";
            c["handshakeUrl"] = "https://hs.example/handshake";
            c["banNotice"] = new JsonObject { ["intro"] = "x" };
            c["macPackages"] = new JsonObject { ["arm64"] = new JsonObject { ["latestVersion"] = "9" } };
            c["modpacks"]!["list"]!.AsArray().Add(new JsonObject { ["name"] = "无标识" });
        });
        var cfg = await new ApiClient().GetConfigAsync();
        Assert.Equal("https://hs.example/handshake", cfg.LauncherHandshakeUrl);
        Assert.Equal(new BanNoticeInfo().Title, cfg.BanNotice.Title);
        Assert.Equal("https://appeal.gameserver.example", cfg.BanNotice.AppealUrl);
        Assert.Empty(cfg.MacPackages);
        Assert.Single(cfg.Modpacks.List);
        Assert.Equal("fabric", cfg.Modpacks.List[0].Loader);
    }

    [Fact]
    public async Task Config_FetchFailureThrows()
    {
        // Port 9 on loopback gives no config; the failure surfaces as HttpRequestException rather
        // than a fallback config.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => new ApiClient("http://127.0.0.1:9").GetConfigAsync());
    }

    [Fact]
    public async Task Status_WorldsFromStatusFirst_LatencyFromRoundTrip()
    {
        using var server = new StandInServer();
        // With latencyMs removed, the latency still comes back, taken from the round trip. A world
        // whose players is a string keeps its name with null players, a world with no name is
        // dropped, and PlayersMax 40 is still read.
        server.Edit("api/status.json", s =>
        {
            s.AsObject().Remove("latencyMs");
            s["worlds"] = new JsonArray(new JsonObject { ["name"] = "lobby", ["players"] = "3" }, new JsonObject { ["day"] = 2 });
        });
        var status = await new ApiClient().GetStatusAsync();
        var world = Assert.Single(status.Worlds);
        Assert.Equal(("lobby", null), (world.Name, world.Players));
        Assert.NotNull(status.LatencyMs);
        Assert.Equal(40, status.PlayersMax);
    }

    [Fact]
    public async Task Ban_OnlyWithAUsableEntry()
    {
        using var server = new StandInServer();
        var api = new ApiClient();
        // An empty name with no uuid gives null, and a known name with no ban entry gives Banned
        // false. The ban is then found by the uuid without dashes, and an entry with neither name
        // nor uuid parses to null.
        Assert.Null(await api.GetBanStatusAsync("", null));
        Assert.False((await api.GetBanStatusAsync("QuasaTia", null))!.Banned);
        server.Edit("api/bans.json", b => b.AsArray().Add(new JsonObject { ["name"] = "QuasaTia", ["uuid"] = "7c1f0e2d-9a4b-4f6c-8d3e-5a1b2c3d4e5f", ["reason"] = "外挂", ["permanent"] = true }));
        var ban = await api.GetBanStatusAsync(null, "7c1f0e2d9a4b4f6c8d3e5a1b2c3d4e5f");
        Assert.True(ban!.Banned);
        Assert.Equal(("外挂", true), (ban.Ban!.Reason, ban.Ban.Permanent));
        Assert.Null(ApiClient.ParseBan(new JsonObject { ["reason"] = "无名" }));
    }

    [AvaloniaTheory]
    [InlineData(119.6, "120 ms", "线路优秀", "#1D9A6C")]
    [InlineData(120.0, "120 ms", "线路良好", "#C7791A")]
    [InlineData(400.0, "400 ms", "线路一般", "#D84A4A")]
    [InlineData(null, "—", "服务器接口", "#8A919E")]
    public void Home_LatencyBands(double? ms, string text, string band, string colour)
    {
        var home = new MainViewModel(new LauncherSettings()).Home;
        home.ApplyMock(new LauncherConfig(), new ServerStatus { LatencyMs = ms });
        Assert.Equal((text, band), (home.LatencyText, home.LatencySub));
        Assert.Equal(colour, home.LatencyBrush.ToString()!.Replace("#ff", "#").ToUpperInvariant());
    }

    [AvaloniaFact]
    public void Home_UnavailableRouteHidesTheApiLatency()
    {
        var home = new MainViewModel(new LauncherSettings()).Home;
        // An empty Choice marks every route down, and that overrides the status latency of 30 ms.
        home.SetRoute(new EndpointSelector.Choice());
        home.ApplyMock(new LauncherConfig(), new ServerStatus { LatencyMs = 30 });
        Assert.Equal(("—", "线路不可用"), (home.LatencyText, home.LatencySub));
    }

    [AvaloniaFact]
    public void Home_WorldKinds()
    {
        var home = new MainViewModel(new LauncherSettings()).Home;
        home.ApplyMock(new LauncherConfig(), new ServerStatus
        {
            Worlds =
            {
                new WorldStatus { Name = "a", EnvironmentKey = "normal", Environment = "Overworld" },
                new WorldStatus { Name = "b", Environment = "the_end" },
                new WorldStatus { Name = "c", Environment = "天空岛", EnvironmentKey = "CUSTOM" },
                new WorldStatus { Name = "d" },
            }
        });
        // EnvironmentKey normal gives the overworld label and Environment the_end the end label.
        // An unrecognised key shows the Environment text as given, and a world with neither shows
        // a dash.
        Assert.Equal(new[] { "主世界", "末地", "天空岛", "—" }, home.Worlds.Select(w => w.Kind));
    }

    /// <summary>
    /// Empty and auto in any case or spacing count as auto, as does the exact game-server address
    /// on port 25565; another port or host does not.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData(" AUTO ", true)]
    [InlineData("game-server.example:25565", true)]
    [InlineData("game-server.example:25566", false)]
    [InlineData("mc.fanhua.example", false)]
    public void EndpointSelector_IsAuto(string address, bool auto) => Assert.Equal(auto, EndpointSelector.IsAuto(address));

    [Fact]
    public async Task Download_SegmentedResumedAndSizeChecked()
    {
        using var server = new StandInServer();
        // big is 5 MiB plus 7 bytes, and small is its first 200 000 bytes.
        var big = new byte[5 * 1024 * 1024 + 7];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(Path.Combine(server.DataDir, "files", "big.bin"), big);
        var small = big[..200_000];
        File.WriteAllBytes(Path.Combine(server.DataDir, "files", "small.bin"), small);
        var api = new ApiClient();
        var dir = Path.Combine(TestSetup.DataRoot, "dl-" + Guid.NewGuid().ToString("N"));

        var segmented = Path.Combine(dir, "big.bin");
        await api.DownloadFileAsync(server.Url + "/files/big.bin", segmented, null, default);
        Assert.Equal(big, File.ReadAllBytes(segmented));

        // A leftover segment longer than its range makes the merge the wrong size; the single
        // connection then fetches the file whole.
        var merged = Path.Combine(dir, "big2.bin");
        File.WriteAllBytes(merged + ".seg0", new byte[4 * 1024 * 1024]);
        await api.DownloadFileAsync(server.Url + "/files/big.bin", merged, null, default);
        Assert.Equal(big, File.ReadAllBytes(merged));

        // A shorter local file is resumed: its own first bytes stay.
        var resumed = Path.Combine(dir, "small.bin");
        File.WriteAllBytes(resumed, new byte[1000]);
        await api.DownloadFileAsync(server.Url + "/files/small.bin", resumed, null, default);
        // The 1000 local zero bytes are kept and only the rest comes from the server, so the
        // download resumed at offset 1000.
        Assert.Equal(new byte[1000].Concat(small[1000..]), File.ReadAllBytes(resumed));

        // A missing file fails every attempt; maxAttempts 2 bounds the retries before the
        // HttpRequestException reaches the caller.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() =>
            api.DownloadFileAsync(server.Url + "/files/missing.bin", Path.Combine(dir, "m.bin"), null, default, maxAttempts: 2));
    }
}
