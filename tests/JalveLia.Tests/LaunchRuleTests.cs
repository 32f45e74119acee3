/*
 * Tests for the rules that installing and launching depend on. Pure helpers are fed small strings,
 * such as argument splitting, UUIDs, library rules, natives filters, handshake addresses and Java
 * version parsing. The install and handshake tests run against a StandInServer whose data files
 * they edit first, or against tiny zips and version folders written under TestSetup's data
 * folders. Modpack tests check that entries stay inside the target folder, that a dead download
 * address falls through to the next one, that player files survive a reinstall, and that a failed
 * extraction leaves nothing recorded as installed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using JalveLia.Models;
using JalveLia.Services;
using JalveLia.ViewModels;
using Xunit;

namespace JalveLia.Tests;

/// <summary>Rules the install and launch jobs rest on.</summary>
public class LaunchRuleTests
{
    [Fact]
    public void SplitArgs_HonoursQuotes()
    {
        // Quotes are dropped but their content stays joined to its word, so -Dx="a b" becomes
        // -Dx=a b. Runs of spaces separate arguments, and the empty pair "" yields no argument,
        // which leaves two items.
        Assert.Equal(new[] { "-Dx=a b", "-Xmx1G" }, GameLauncher.SplitArgs("  -Dx=\"a b\"   -Xmx1G \"\" "));
        // An unclosed quote runs to the end of the string.
        Assert.Equal(new[] { "-Dy=c d e" }, GameLauncher.SplitArgs("-Dy=\"c d e"));
    }

    [Fact]
    public void OfflineUuid_IsAStableVersion3Uuid()
    {
        var uuid = GameLauncher.OfflineUuid("Steve");
        // Name-based, so the same name always gives the same UUID, and a different case gives a
        // different one.
        Assert.Equal(uuid, GameLauncher.OfflineUuid("Steve"));
        Assert.NotEqual(uuid, GameLauncher.OfflineUuid("steve"));
        // The regex requires version nibble 3 and an RFC 4122 variant nibble of 8, 9, a or b.
        Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-3[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", uuid);
    }

    /// <summary>A tiny installed version on disk whose game arguments hold two templates.</summary>
    private static string Version(string id)
    {
        var dir = Path.Combine(DataPaths.Versions, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, id + ".jar"), "jar");
        // The game arguments hold one template with a value (the player name) and one,
        // ${quickPlayPath}, that this launch leaves empty.
        File.WriteAllText(Path.Combine(dir, id + ".json"), new JsonObject
        {
            ["id"] = id,
            ["arguments"] = new JsonObject { ["game"] = new JsonArray("--name", "${auth_player_name}", "--path", "${quickPlayPath}") },
        }.ToJsonString());
        return id;
    }

    [Theory]
    [InlineData("1.20.1", true)]
    [InlineData("1.19.4", false)]
    public void Launch_SubstitutesTemplates_QuickPlayByVersion(string id, bool quickPlay)
    {
        var options = new LaunchOptions
        {
            VersionId = Version(id), GameDir = DataPaths.GameRoot, JavaPath = Path.Combine(TestSetup.RepoRoot, "stubs", "java"),
            PlayerName = "Steve", AccessToken = "secret-token", Uuid = "u1", JvmArgs = "-Xmx1G",
            AutoConnect = true, ServerAddress = "play.example",
        };
        using var game = GameLauncher.Launch(options, out var command);
        game.WaitForExit();
        // ${quickPlayPath} becomes empty, which leaves two spaces before --width, the argument the
        // launcher adds after the version's own.
        Assert.Contains("--name Steve --path  --width", command);
        // The user's flags come after the defaults, so the JVM takes them.
        Assert.True(command.IndexOf("-XX:+UseG1GC") < command.IndexOf("-Xmx1G"));
        // The returned command text must not carry the access token.
        Assert.DoesNotContain("secret-token", command);
        // Only 1.20.1 gets quick play, with the default port 25565 added to the bare address, so
        // the version cut falls between these two ids.
        Assert.Equal(quickPlay, command.EndsWith("--quickPlayMultiplayer play.example:25565"));
    }

    [Fact]
    public void RulesAllow_LastMatchingRuleDecides()
    {
        var here = PlatformInfo.OsName;
        // No rules means the library is allowed.
        Assert.True(GameInstaller.RulesAllow(null));
        // An allow followed by a disallow for this OS gives false, because the last matching rule
        // wins.
        Assert.False(GameInstaller.RulesAllow(JsonNode.Parse("""[{"action":"allow"},{"action":"disallow","os":{"name":"HERE"}}]""".Replace("HERE", here))));
        // A disallow for another OS doesn't match, so the earlier allow stands.
        Assert.True(GameInstaller.RulesAllow(JsonNode.Parse("""[{"action":"allow"},{"action":"disallow","os":{"name":"other"}}]""")));
        // A rule that needs the demo-user feature doesn't match a normal player, so no rule allows
        // the library.
        Assert.False(GameInstaller.RulesAllow(JsonNode.Parse("""[{"action":"allow","features":{"is_demo_user":true}}]""")));
    }

    [Theory]
    [InlineData("org/lwjgl/lwjgl-3.3.3-natives-macos-arm64.jar", true, false)]
    [InlineData("org/lwjgl/lwjgl-3.3.3-natives-macos-arm64.jar", false, true)]
    [InlineData("org/lwjgl/lwjgl-3.3.3-natives-macos.jar", true, true)]
    [InlineData("org/lwjgl/lwjgl-3.3.3.jar", true, false)]
    public void NativesOfTheOtherArch_AreForeign(string path, bool arm64, bool foreign)
        => Assert.Equal(foreign, GameInstaller.IsForeignArchNatives(path, arm64));

    [Fact]
    public void NativesOfOtherSystems_AreForeign()
    {
        // Natives for linux and windows are foreign and macos natives are kept.
        Assert.True(GameInstaller.IsForeignPlatformNatives("a/b-natives-linux.jar"));
        Assert.True(GameInstaller.IsForeignPlatformNatives("a/b-natives-windows.jar"));
        Assert.False(GameInstaller.IsForeignPlatformNatives("a/b-natives-macos.jar"));
        Assert.Equal("lwjgl", GameInstaller.NativeSubdir("org/lwjgl/jna-natives.jar"));
    }

    [Theory]
    [InlineData("https://hs.example/api", "", "https://hs.example/api/handshake")]
    [InlineData("", "127.0.0.1:25565", "http://127.0.0.1:38212/handshake")]
    [InlineData("", "localhost", "http://localhost:38212/handshake")]
    public void Handshake_ResolvesItsAddress(string explicitUrl, string server, string expected)
        => Assert.Equal(expected, LauncherHandshake.ResolveUrl(new LauncherConfig { LauncherHandshakeUrl = explicitUrl, ServerAddress = server }));

    [Fact]
    public async Task Handshake_RefusesPlainHttpOffLoopback_AndReadsABan()
    {
        // With no explicit URL, a host that isn't loopback can't use plain http, so resolving
        // throws.
        Assert.Throws<InvalidOperationException>(() => LauncherHandshake.ResolveUrl(new LauncherConfig { ServerAddress = "mc.example" }));
        var session = new AuthSession { McAccessToken = "t", Name = "n", Uuid = "u" };
        // The session URL is plain http to a host that isn't loopback, so sending is refused even
        // though the handshake URL is HTTPS.
        var open = new LauncherConfig { LauncherSessionUrl = "http://hs.example/session", LauncherHandshakeUrl = "https://hs.example" };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherHandshake.SendAsync(open, session, default));
        Assert.StartsWith("正版校验地址不是 HTTPS", ex.Message);

        using var server = new StandInServer();
        server.Edit("api/bans.json", b => b.AsArray().Add(new JsonObject { ["name"] = "QuasaTia", ["reason"] = "外挂" }));
        var signedIn = await AuthService.Shared.DeviceLoginAsync(p => server.OpenLink(p.UserCode), default);
        var cfg = new LauncherConfig { LauncherSessionUrl = server.Url + "/session", LauncherHandshakeUrl = server.Url + "/handshake" };
        // The session trades the Minecraft token for a ticket, and the handshake answers 403 with
        // the ban, which surfaces as BanRejectedException.
        var ban = await Assert.ThrowsAsync<LauncherHandshake.BanRejectedException>(() => LauncherHandshake.SendAsync(cfg, signedIn, default));
        Assert.Equal("外挂", ban.Ban.Reason);
        // The shared auth session would otherwise carry over into later tests.
        AuthService.Shared.Logout();
    }

    private static string Zip(string path, params string[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            // Every entry holds "x", except an index whose single file escapes the folder and
            // points at a loopback address that the tests rely on nothing answering.
            writer.Write(entry == "modrinth.index.json" ? """{"files":[{"path":"../outside.jar","downloads":["http://127.0.0.1:9/x"]}]}""" : "x");
        }
        return path;
    }

    [Fact]
    public async Task Mrpack_SkipsPathsThatLeaveTheFolder()
    {
        // A fresh folder per run, so leftovers from earlier runs can't satisfy or break the final
        // listing.
        var root = Path.Combine(TestSetup.DataRoot, "mrpack-" + Guid.NewGuid().ToString("N"));
        var archive = Zip(Path.Combine(root, "p.mrpack"), "modrinth.index.json", "overrides/../escaped.txt", "overrides/config/ok.txt");
        var staging = Path.Combine(root, "staging");
        var index = JsonNode.Parse("""{"files":[{"path":"../outside.jar","downloads":["http://127.0.0.1:9/x"]}]}""")!;
        await new MrpackInstaller(new ApiClient()).InstallAsync(archive, index, staging, null, 0, 100, default);
        Assert.True(File.Exists(Path.Combine(staging, "config", "ok.txt")));
        // overrides/../escaped.txt would land at root/escaped.txt and ../outside.jar at
        // root/outside.jar, so seeing only the archive and staging proves both were skipped.
        Assert.Equal(new[] { "p.mrpack", "staging" }, Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ClientZipPack_StaysInItsFolder()
    {
        using var server = new StandInServer();
        // Two entries climb out of the minecraft folder, and the checks below look for them where
        // each would land outside the instance.
        Zip(Path.Combine(server.DataDir, "files", "client.zip"), "minecraft/mods/a.jar", "../escaped.txt", "minecraft/../../escaped2.txt");
        var pack = new ModpackInfo { Id = "zipped", Name = "Z", McVersion = "26.3", Version = "1", DownloadUrl = "/files/client.zip" };
        var version = await new ModpackService().InstallAsync(pack, null, default);
        Assert.Equal("26.3", version);
        var instance = DataPaths.InstanceDir("zipped");
        Assert.True(File.Exists(Path.Combine(instance, "mods", "a.jar")));
        Assert.False(File.Exists(Path.Combine(DataPaths.Instances, "escaped.txt")));
        Assert.False(File.Exists(Path.Combine(DataPaths.GameRoot, "escaped2.txt")));
        // A zip with a minecraft folder is recorded with the format "client".
        Assert.Equal("client", ModpackService.GetInstalled("zipped")!.Format);
    }

    [Fact]
    public async Task Mrpack_TriesTheNextAddressWhenTheFirstIsDead()
    {
        using var server = new StandInServer();
        var root = Path.Combine(TestSetup.DataRoot, "mrpack-" + Guid.NewGuid().ToString("N"));
        var archive = Zip(Path.Combine(root, "p.mrpack"), "overrides/config/ok.txt");
        var index = new JsonObject
        {
            ["files"] = new JsonArray(new JsonObject
            {
                ["path"] = "mods/bloom.jar",
                ["downloads"] = new JsonArray("http://127.0.0.1:9/bloom.jar", server.Url + "/files/gen/mods/bloom-1.0.0.jar"),
            }),
        };
        await new MrpackInstaller(new ApiClient()).InstallAsync(archive, index, Path.Combine(root, "staging"), null, 0, 100, default);
        Assert.True(File.Exists(Path.Combine(root, "staging", "mods", "bloom.jar")));
    }

    [Fact]
    public async Task Reinstall_KeepsThePlayersFilesBesideThePacksOwn()
    {
        using var server = new StandInServer();
        Zip(Path.Combine(server.DataDir, "files", "merge.zip"), "minecraft/mods/a.jar", "minecraft/resourcepacks/fanhua.zip");
        var pack = new ModpackInfo { Id = "merged", Name = "M", McVersion = "26.3", Version = "1", DownloadUrl = "/files/merge.zip" };
        await new ModpackService().InstallAsync(pack, null, default);
        var instance = DataPaths.InstanceDir("merged");
        // A folder pack of the player's own beside the file pack that the pack ships too.
        Directory.CreateDirectory(Path.Combine(instance, "resourcepacks", "mine"));
        File.WriteAllText(Path.Combine(instance, "resourcepacks", "mine", "pack.mcmeta"), "{}");

        await new ModpackService().InstallAsync(pack, null, default);
        Assert.True(File.Exists(Path.Combine(instance, "resourcepacks", "mine", "pack.mcmeta")));
        // No leftover .backup-merged-* folders shows that the reinstall removed its backup.
        Assert.Empty(Directory.EnumerateDirectories(DataPaths.Instances, ".backup-merged-*"));
    }

    [Fact]
    public async Task ClientZipPack_AnEntryThatFailsToExtractFailsTheInstall()
    {
        using var server = new StandInServer();
        var path = Zip(Path.Combine(server.DataDir, "files", "bzip.zip"), "minecraft/mods/a.jar");
        // Compression method 12 (BZip2) in the central directory, which .NET cannot unpack.
        var bytes = File.ReadAllBytes(path);
        // Finds the first central directory header; its compression method field sits 10 bytes
        // past the signature, after the version-made-by, version-needed and flags fields.
        var central = bytes.AsSpan().IndexOf("PK\u0001\u0002"u8);
        // Only the central directory entry changes, so the failure comes from unpacking rather
        // than from opening the archive.
        bytes[central + 10] = 12;
        File.WriteAllBytes(path, bytes);
        var pack = new ModpackInfo { Id = "bzip", Name = "B", McVersion = "26.3", Version = "1", DownloadUrl = "/files/bzip.zip" };
        var ex = await Assert.ThrowsAsync<IOException>(() => new ModpackService().InstallAsync(pack, null, default));
        Assert.StartsWith("整合包文件解包失败：minecraft/mods/a.jar", ex.Message);
        // A failed extraction must leave no installed record behind.
        Assert.Null(ModpackService.GetInstalled("bzip"));
    }

    [Fact]
    public async Task Install_FetchesAnAssetObjectThatTwoNamesShareOnce()
    {
        // Clears earlier installs, so the assets are really downloaded.
        TestSetup.ResetState();
        using var server = new StandInServer();
        var index = Path.Combine(server.DataDir, "files", "gen", "assets", "indexes", "26.3.json");
        // zh_tw is given the same entry as zh_cn, so two names share one hash.
        server.Edit("files/gen/assets/indexes/26.3.json", i => i["objects"]!["minecraft/lang/zh_tw.json"] = i["objects"]!["minecraft/lang/zh_cn.json"]!.DeepClone());
        server.Edit("files/gen/versions/26.3/26.3.json", v =>
        {
            // The version's recorded sha1 and size are updated to match the edited index file.
            v["assetIndex"]!["sha1"] = Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(index))).ToLowerInvariant();
            v["assetIndex"]!["size"] = new FileInfo(index).Length;
        });
        var hash = (string)JsonNode.Parse(File.ReadAllText(index))!["objects"]!["minecraft/lang/zh_cn.json"]!["hash"]!;
        await new GameInstaller().InstallVanillaAsync("26.3", null, default);
        // Object paths end in the hash, so exactly one logged GET ending in it means the shared
        // object was fetched once.
        Assert.Single(File.ReadLines(Path.Combine(server.DataDir, "requests.log")), l => l.StartsWith("GET ") && l.EndsWith(hash));
        Assert.False(File.Exists(Path.Combine(DataPaths.Logs, "assets-error.log")));
    }

    [AvaloniaFact]
    public async Task JavaDialog_ConfirmTakesTheSelectedRuntime_NotATooOldOne()
    {
        var dialog = new JavaDialogViewModel(21);
        var closed = -1;
        dialog.CloseRequested += r => closed = r;
        await TestSetup.WaitFor(() => !dialog.Busy, "the scan");

        dialog.Selected = new JavaRuntime("/opt/jdk-17/bin/java", "17.0.9", 17, "PATH");
        dialog.ConfirmCommand.Execute(null);
        // Java 17 is below the required 21, so the dialog stays open (closed remains -1) and
        // Status explains why.
        Assert.Equal((-1, "所选 Java 版本过低（Java 17），需要 Java 21 或更高。"), (closed, dialog.Status));

        dialog.Selected = new JavaRuntime("/opt/jdk-21/bin/java", "21.0.5", 21, "PATH");
        dialog.ConfirmCommand.Execute(null);
        // A new enough runtime closes the dialog with result 1 and exposes its path and major
        // version.
        Assert.Equal((1, "/opt/jdk-21/bin/java", 21), (closed, dialog.ResultJavaPath, dialog.ResultMajor));
    }

    [Theory]
    [InlineData("1.8.0_392", 8)]
    [InlineData("17.0.9", 17)]
    [InlineData("21", 21)]
    [InlineData("openjdk", 0)]
    public void ParseMajor(string version, int major) => Assert.Equal(major, JavaService.ParseMajor(version));
}
