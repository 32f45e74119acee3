/*
 * Turns a version id into a running Java process by merging the version json with every json it
 * inherits from, turning that chain into a launch plan, and extracting the native libraries the
 * plan needs. Launch validates the options, takes the plan from GetPlan, checks natives through
 * NativesReady and PrepareVersion, fills the placeholder table, assembles the JVM and game
 * arguments and starts the process with its output mirrored to a log. GetPlan and LoadChain cache
 * their results in memory, and GetPlan also on disk. Both caches are checked against the
 * last-write ticks of the chain's json files, so editing any json forces a rebuild. The natives
 * directory carries a ready marker, a signature stamp and a manifest. NativesReady and
 * EnsureNatives compare these against the current jar set before they skip extraction.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalveLia.Services;

/// <summary>
/// Builds the JVM command from a Mojang-format version json (resolved along the inheritsFrom
/// chain, so Forge/Fabric manifests work exactly like vanilla), prepares
/// the natives directory (Forge/LWJGL natives live in library jars) and spawns the game.
/// </summary>
public static class GameLauncher
{
    /// <summary>
    /// Name of the file inside the natives directory that holds the NativeSignature of the jar set
    /// last extracted there. NativesReady and EnsureNatives both compare against it.
    /// </summary>
    private const string NativesStampName = ".bravelio-natives.stamp";

    /// <summary>Complete set of placeholders the Mojang launcher substitutes.</summary>
    private static readonly string[] PlaceholderKeys =
    {
        "auth_player_name", "version_name", "game_directory", "assets_root", "assets_index_name",
        "auth_uuid", "auth_access_token", "auth_session", "clientid", "auth_xuid", "user_type",
        "version_type", "natives_directory", "launcher_name", "launcher_version", "classpath",
        "classpath_separator", "library_directory", "resolution_width", "resolution_height",
    };

    /// <summary>
    /// Checks run in a fixed order before anything is spawned: version chosen and installed, then
    /// the plan, then natives, then the client jar, then the Java binary and its major version. Any
    /// failure throws InvalidOperationException with a user-facing message, and no process is
    /// started. The options object is changed in place by the clamping below.
    /// </summary>
    public static Process Launch(LaunchOptions o, out string commandLine)
    {
        if (string.IsNullOrWhiteSpace(o.VersionId))
            throw new InvalidOperationException("未选择游戏版本");
        if (!GameInstaller.IsInstalled(o.VersionId))
            throw new InvalidOperationException($"版本 {o.VersionId} 尚未安装，请先准备整合包");

        long totalMb = PlatformInfo.TotalPhysicalMb();
        // The heap ceiling leaves 1024 MB for the system but never goes below 512. With 16384 MB
        // of RAM a request of 20000 becomes 15360. With 1000 MB total the bound is Max(512, -24) =
        // 512, so every request becomes 512.
        o.MemoryMb = Math.Clamp(o.MemoryMb, 512, (int)Math.Max(512L, totalMb - 1024));
        o.Width = Math.Clamp(o.Width, 320, 7680);
        o.Height = Math.Clamp(o.Height, 240, 4320);

        // GetPlan may itself call PrepareVersion while it builds a fresh plan, so the natives
        // check below is often already satisfied.
        var plan = GetPlan(o.VersionId);

        var nativesDir = Path.Combine(DataPaths.Versions, o.VersionId, "natives");
        Directory.CreateDirectory(nativesDir);
        // A missing or stale natives directory is rebuilt here, before the classpath and library
        // path are handed to the JVM.
        if (!NativesReady(o.VersionId, nativesDir)) PrepareVersion(o.VersionId);

        if (!File.Exists(plan.ClientJar))
            throw new InvalidOperationException("客户端 jar 缺失，请重新安装版本");

        // Every entry of PlaceholderKeys has a value here. auth_session becomes "-" unless both a
        // UUID and a real token (not blank and not "0") are present. Without a UUID, the offline
        // UUID derived from the player name is used.
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = o.PlayerName,
            ["version_name"] = o.VersionId,
            ["game_directory"] = o.GameDir,
            ["assets_root"] = DataPaths.Assets,
            ["assets_index_name"] = plan.AssetIndex,
            ["auth_uuid"] = string.IsNullOrWhiteSpace(o.Uuid) ? OfflineUuid(o.PlayerName) : o.Uuid,
            ["auth_access_token"] = string.IsNullOrWhiteSpace(o.AccessToken) ? "0" : o.AccessToken,
            ["auth_session"] = string.IsNullOrWhiteSpace(o.Uuid) || string.IsNullOrWhiteSpace(o.AccessToken) || o.AccessToken == "0"
                ? "-"
                : "token:" + o.AccessToken + ":" + o.Uuid,
            ["clientid"] = string.IsNullOrWhiteSpace(o.ClientId) ? "0" : o.ClientId,
            ["auth_xuid"] = string.IsNullOrWhiteSpace(o.Xuid) ? "0" : o.Xuid,
            ["user_type"] = string.IsNullOrWhiteSpace(o.UserType) ? "msa" : o.UserType,
            ["version_type"] = plan.VersionType,
            ["natives_directory"] = nativesDir,
            ["launcher_name"] = "BravelioLauncher",
            ["launcher_version"] = PlatformInfo.AppVersion,
            ["classpath"] = plan.Classpath,
            ["classpath_separator"] = ":",
            ["library_directory"] = DataPaths.Libraries,
            ["resolution_width"] = o.Width.ToString(),
            ["resolution_height"] = o.Height.ToString(),
        };

        // --- JVM arguments: user flags, template args, mac essentials, main class ---
        var jvm = new List<string>
        {
            $"-Xmx{o.MemoryMb}M",
            $"-Xms{Math.Min(o.MemoryMb, 2048)}M",
            "-XX:+UseG1GC",
            "-XX:+ParallelRefProcEnabled",
            "-XX:MaxGCPauseMillis=200",
            "-XX:+UnlockExperimentalVMOptions",
            "-XX:G1NewSizePercent=30",
            "-XX:G1MaxNewSizePercent=40",
            "-XX:G1HeapRegionSize=8M",
            "-XX:G1ReservePercent=20",
            "-XX:G1MixedGCCountTarget=4",
            "-XX:InitiatingHeapOccupancyPercent=15",
            "-XX:SurvivorRatio=32",
            "-XX:MaxTenuringThreshold=1",
            "-Dfile.encoding=UTF-8",
            $"-Djava.library.path={nativesDir}",
            "-Dminecraft.launcher.brand=BravelioLauncher",
            $"-Dminecraft.launcher.version={PlatformInfo.AppVersion}",
            "-Dapple.awt.application.appearance=system",
        };
        // User flags come after the built-in defaults and before the template arguments, so the
        // JVM sees them in that order on the command line.
        if (!string.IsNullOrWhiteSpace(o.JvmArgs))
        {
            foreach (var arg in SplitArgs(o.JvmArgs)) jvm.Add(arg);
        }
        var jvmTemplates = plan.JvmTemplates;
        // Template entries are substituted with the same table as the game arguments. A
        // placeholder with no value in the table becomes an empty string inside the argument.
        foreach (var raw in jvmTemplates) jvm.Add(Substitute(raw, values));

        // startOnFirstThread is mandatory for GLFW on macOS; add it unless already present.
        if (!jvm.Any(a => a.Contains("startOnFirstThread", StringComparison.OrdinalIgnoreCase)))
            jvm.Add("-XstartOnFirstThread");

        // Templates that already carry a classpath placeholder or a -cp/-classpath flag supply the
        // classpath themselves. Only when none does is an explicit -cp added, which keeps the
        // classpath from appearing twice.
        if (!jvmTemplates.Any(a => a.Contains("${classpath") || a == "-cp" || a == "-classpath"))
        {
            jvm.Add("-cp");
            jvm.Add(plan.Classpath);
        }
        // The main class must be the last JVM argument. Everything appended to game afterwards is
        // passed to the program.
        jvm.Add(plan.MainClass);

        // --- game arguments: modern template arguments vs legacy minecraftArguments ---
        var game = plan.GameTemplates.Count > 0
            ? plan.GameTemplates.Select(a => Substitute(a, values)).ToList()
            : SplitArgs(plan.LegacyGameArgs ?? "").Select(a => Substitute(a, values)).ToList();
        // Size flags are appended after the template arguments, whichever of the modern or legacy
        // form produced them.
        if (o.Fullscreen) game.Add("--fullscreen");
        else
        {
            game.Add("--width");
            game.Add(o.Width.ToString());
            game.Add("--height");
            game.Add(o.Height.ToString());
        }
        // QuickPlay joining is added only when the plan's version allows it (1.20 or later, see
        // SupportsQuickPlay) and a server address is set.
        if (o.AutoConnect && !string.IsNullOrWhiteSpace(o.ServerAddress) && plan.QuickPlay)
        {
            game.Add("--quickPlayMultiplayer");
            game.Add(WithDefaultPort(o.ServerAddress));
        }

        var java = o.JavaPath;
        if (string.IsNullOrWhiteSpace(java) || !File.Exists(java))
            throw new InvalidOperationException("Java 运行时未就绪，请在设置里选择或自动下载 Java");

        var required = plan.RequiredJava;
        // A JavaMajor or RequiredJava of 0 means unknown and skips the check. Example: required 17
        // with Java 8 selected throws, while required 17 with JavaMajor 0 passes.
        if (required > 0 && o.JavaMajor > 0 && o.JavaMajor < required)
            throw new InvalidOperationException($"该版本需要 Java {required}，当前选择的是 Java {o.JavaMajor}");

        var allArgs = new List<string>(jvm);
        allArgs.AddRange(game);
        // The display string joins the arguments with spaces, quotes any argument that contains a
        // space, and masks the access token. The process itself receives the unmasked list through
        // ArgumentList.
        commandLine = RedactCommandLine(string.Join(" ", allArgs.Select(Quote)), o);

        var start = new ProcessStartInfo
        {
            FileName = java,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = o.GameDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each element as a separate argument, so spaces in paths need no
        // manual quoting.
        foreach (var a in allArgs) start.ArgumentList.Add(a);

        // JAVA_HOME points at the runtime home, the parent of the java binary's directory.
        var javaHome = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(java)!, ".."));
        start.Environment["JAVA_HOME"] = javaHome;

        Directory.CreateDirectory(DataPaths.Logs);
        var logPath = Path.Combine(DataPaths.Logs, "launcher.log");
        try
        {
            // WriteAllText replaces launcher.log on every launch, so the log only ever covers the
            // latest game run. The command written here is the redacted one.
            File.WriteAllText(logPath,
                $"[BravelioLauncher] {DateTime.Now:s} launch {o.VersionId}{Environment.NewLine}" +
                $"[cmd] {java} {commandLine}{Environment.NewLine}",
                new UTF8Encoding(false));
        }
        catch { /* logging must never block the launch */ }

        // EnableRaisingEvents lets callers subscribe to Exited. The read loops must begin only
        // after Start has succeeded, otherwise BeginOutputReadLine throws.
        var proc = new Process { StartInfo = start, EnableRaisingEvents = true };
        proc.OutputDataReceived += (_, e) => AppendLog(logPath, e.Data);
        proc.ErrorDataReceived += (_, e) => AppendLog(logPath, e.Data);
        if (!proc.Start()) throw new InvalidOperationException("游戏进程启动失败");
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    private static readonly object LogLock = new();

    /// <summary>
    /// Called once per line from the output and error handlers. A null line marks the end of a
    /// stream, and it is skipped together with empty lines.
    /// </summary>
    private static void AppendLog(string path, string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        try
        {
            // stdout and stderr arrive on separate threads; one writer at a time keeps both.
            lock (LogLock) File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Keyed by version id. A cached plan is reused only while IsValid still holds.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, VersionPlan> PlanCache
        = new();
    /// <summary>
    /// Serializes GetPlan so that two callers never build or write the same plan file at the same
    /// time.
    /// </summary>
    private static readonly object PlanLock = new();

    /// <summary>
    /// The on-disk plan sits next to the version json in the version's own directory.
    /// </summary>
    private static string PlanPath(string id) => Path.Combine(DataPaths.Versions, id, "bravelio-plan-mac.json");

    /// <summary>
    /// The resolved launch plan for a version: classpath, main class, argument templates, Java
    /// major and whether QuickPlay args are allowed. Cached in memory and on disk keyed off the
    /// version json mtimes so repeated launches skip the chain/library resolution entirely.
    /// </summary>
    public static VersionPlan GetPlan(string id)
    {
        // The id comes from a remote version.json and feeds Path.Combine — validate first.
        if (!DataPaths.IsSafeId(id)) throw new InvalidOperationException("版本标识包含非法字符，已拒绝读取版本计划");
        // Lookup order is memory, then disk, then a fresh BuildPlan. Each level is accepted only
        // when IsValid passes, so a changed json or a missing jar falls through to a rebuild.
        lock (PlanLock)
        {
            if (PlanCache.TryGetValue(id, out var cached) && cached.IsValid()) return cached;
            try
            {
                var path = PlanPath(id);
                if (File.Exists(path))
                {
                    // A corrupt or unreadable plan file raises an exception here. The catch below
                    // swallows it and the plan is rebuilt.
                    var disk = JsonSerializer.Deserialize<VersionPlan>(File.ReadAllText(path));
                    if (disk != null && disk.IsValid())
                    {
                        PlanCache[id] = disk;
                        return disk;
                    }
                }
            }
            catch { /* rebuild below */ }
            var plan = BuildPlan(id);
            PlanCache[id] = plan;
            // Failure to persist the plan is ignored. The in-memory entry still serves later calls
            // in the same process.
            try { File.WriteAllText(PlanPath(id), JsonSerializer.Serialize(plan, JsonOptions.Indented)); }
            catch { /* cache is best effort */ }
            return plan;
        }
    }

    private static VersionPlan BuildPlan(string id)
    {
        // For each scalar field, the first chain node with a non-empty value wins, so the derived
        // version overrides its parents. The fallback constants apply only when no node in the
        // chain supplies one.
        var chain = LoadChain(id); // [derived, ..., root]

        var plan = new VersionPlan
        {
            MainClass = chain.Select(n => J.Str(J.Node(n, "mainClass"), "")).FirstOrDefault(s => s.Length > 0)
                        ?? "net.minecraft.client.main.Main",
            AssetIndex = chain.Select(n => J.Str(J.Node(J.Node(n, "assetIndex"), "id"), "")).FirstOrDefault(s => s.Length > 0)
                         ?? "legacy",
            VersionType = chain.Select(n => J.Str(J.Node(n, "type"), "")).FirstOrDefault(s => s.Length > 0) ?? "release",
            RequiredJava = chain.Select(n => J.Int(J.Node(J.Node(n, "javaVersion"), "majorVersion"), 0)).FirstOrDefault(v => v > 0),
            QuickPlay = SupportsQuickPlay(chain),
            JvmTemplates = CollectArguments(chain, "jvm"),
            GameTemplates = CollectArguments(chain, "game"),
            LegacyGameArgs = chain.Select(n => J.Str(J.Node(n, "minecraftArguments"), "")).FirstOrDefault(s => s.Length > 0)
                             ?? "",
        };
        // ChainPaths and ChainTicks are filled in the same order, so index i of one matches index
        // i of the other. IsValid relies on that pairing.
        foreach (var node in chain) plan.ChainPaths.Add(VersionJsonPath(node));
        foreach (var p in plan.ChainPaths) plan.ChainTicks.Add(File.GetLastWriteTimeUtc(p).Ticks);

        // Libraries: union along the chain, deduplicated by resolved path.
        var libs = new List<(string Coord, string Path)>();
        // Libraries are visited derived-first, so when two nodes resolve to the same jar path the
        // entry from the more derived node is kept.
        foreach (var node in chain)
        foreach (var lib in J.Array(J.Node(node, "libraries")))
        {
            if (!GameInstaller.RulesAllow(J.Node(lib, "rules"))) continue;
            var path = J.Str(J.Node(J.Node(J.Node(lib, "downloads"), "artifact"), "path"), "");
            // Without an explicit downloads.artifact.path, the path is built from the coordinate
            // in "name". A library that yields neither is dropped.
            if (string.IsNullOrWhiteSpace(path)) path = PathFromName(J.Str(J.Node(lib, "name"), ""));
            if (string.IsNullOrWhiteSpace(path)) continue;

            var full = GameInstaller.SafeLibraryPath(path);
            if (full == null) continue;
            // The two foreign-natives checks drop jars meant for another architecture or platform,
            // so they never reach the classpath.
            if (GameInstaller.IsForeignArchNatives(full, PlatformInfo.IsArm64)) continue;
            if (GameInstaller.IsForeignPlatformNatives(full)) continue;
            // The dedup compares resolved full paths ordinally, not coordinates. Two coordinates
            // that resolve to one file give a single entry.
            if (libs.Any(x => x.Path.Equals(full, StringComparison.Ordinal))) continue;
            libs.Add((J.Str(J.Node(lib, "name"), ""), full));
        }

        // Client jar: the first chain node whose declared "jar" or own <id>.jar exists, or that
        // declares a client download; otherwise the vanilla provider's jar.
        string? clientJar = null;
        // The first node that either has its jar file on disk or declares a client download wins.
        // A declared download is accepted even when the file is absent, and the existence check
        // after the loop then throws.
        foreach (var node in chain)
        {
            var declared = J.Str(J.Node(node, "jar"), "");
            // A jar id that fails IsSafeId is discarded, and the node's own directory name is used
            // instead.
            if (!DataPaths.IsSafeId(declared)) declared = null!;
            var candidate = !string.IsNullOrWhiteSpace(declared)
                ? Path.Combine(DataPaths.Versions, declared, declared + ".jar")
                : Path.Combine(Path.GetDirectoryName(VersionJsonPath(node))!,
                    Path.GetFileName(Path.GetDirectoryName(VersionJsonPath(node)))! + ".jar");
            if (File.Exists(candidate)) { clientJar = candidate; break; }
            if (J.Node(J.Node(node, "downloads"), "client") != null) { clientJar = candidate; break; }
        }
        // When no node qualifies, the jar is taken from the first node without inheritsFrom, as
        // chosen by FindVanillaProvider.
        if (clientJar == null)
        {
            var vanilla = FindVanillaProvider(chain);
            if (!DataPaths.IsSafeId(vanilla))
                throw new InvalidOperationException("版本清单中的客户端标识非法，已拒绝启动");
            clientJar = Path.Combine(DataPaths.Versions, vanilla, vanilla + ".jar");
        }
        if (!File.Exists(clientJar)) throw new InvalidOperationException("客户端 jar 缺失，请重新安装版本");

        // Every missing library is counted, but only the file name of the first one is shown in
        // the message. A plan is never returned while any library is absent.
        var missingLibs = libs.Where(l => !File.Exists(l.Path)).Select(l => Path.GetFileName(l.Path)).ToList();
        if (missingLibs.Count > 0)
            throw new InvalidOperationException(
                $"缺少 {missingLibs.Count} 个依赖库（首个：{missingLibs[0]}），请重新安装该版本后启动");

        plan.ClientJar = clientJar;
        // Libraries come first, in chain order, and the client jar is always last. The ':'
        // separator matches the classpath_separator value that Launch supplies.
        plan.Classpath = string.Join(":", libs.Select(l => l.Path).Append(clientJar));

        // Building a plan also prepares natives, so a first GetPlan call extracts them as a side
        // effect.
        PrepareVersion(id);
        return plan;
    }

    private static string VersionJsonPath(JsonNode node)
    {
        var id = J.Str(J.Node(node, "id"), "");
        // An id that fails IsSafeId maps to a fixed placeholder path instead of a path built from
        // that id.
        if (!DataPaths.IsSafeId(id)) return Path.Combine(DataPaths.Versions, "__invalid__", "__invalid__.json");
        return Path.Combine(DataPaths.Versions, id, id + ".json");
    }

    /// <summary>The chain node that owns the client jar (no inheritsFrom — Mojang layout).</summary>
    private static string FindVanillaProvider(List<JsonNode> chain)
    {
        // Returns the id of the first node without inheritsFrom. The scan stops at the first
        // match.
        foreach (var node in chain)
            if (J.Node(node, "inheritsFrom") == null) return J.Str(J.Node(node, "id"), "");
        // Every node inherits, which happens when LoadChain stopped early, so the last loaded node
        // is used.
        return J.Str(J.Node(chain[^1], "id"), "");
    }

    /// <summary>
    /// Concatenates arguments.&lt;section&gt; of every node, derived node first. Each entry may be
    /// a plain string or an object whose rules must pass and whose value is a string or an array of
    /// strings. Blank strings are dropped.
    /// </summary>
    private static List<string> CollectArguments(List<JsonNode> chain, string section)
    {
        var list = new List<string>();
        foreach (var node in chain)
        foreach (var entry in J.Array(J.Node(J.Node(node, "arguments"), section)))
        {
            if (entry is JsonObject obj)
            {
                if (!GameInstaller.RulesAllow(J.Node(obj, "rules"))) continue;
                var value = J.Node(obj, "value");
                if (value is JsonArray arr)
                {
                    foreach (var v in arr) AddIfNotBlank(list, J.Str(v, ""));
                }
                else AddIfNotBlank(list, J.Str(value, ""));
            }
            else AddIfNotBlank(list, J.Str(entry, ""));
        }
        return list;
    }

    private static void AddIfNotBlank(List<string> list, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) list.Add(value);
    }

    /// <summary>
    /// Exact substitution of every known placeholder; unknown placeholders are removed,
    /// everything else passes through untouched.
    /// </summary>
    private static string Substitute(string input, Dictionary<string, string> values)
    {
        // A null or empty input is returned unchanged, so a null template stays null.
        if (string.IsNullOrEmpty(input)) return input;
        foreach (var key in PlaceholderKeys)
            input = input.Replace("${" + key + "}",
                values.TryGetValue(key, out var v) ? v : "", StringComparison.Ordinal);
        // After the known keys are replaced, any leftover ${...} token is removed entirely.
        // Example: "-Dx=${foo}" becomes "-Dx=".
        if (input.Contains("${"))
            input = Regex.Replace(input, @"\$\{[^}]+\}", "");
        return input;
    }

    /// <summary>
    /// Splits a command-line-style argument string on whitespace, honoring double quotes so
    /// quoted multi-word args (e.g. -Dx="a b") survive intact.
    /// </summary>
    public static List<string> SplitArgs(string line)
    {
        // Quote characters switch quoting on and off and are never kept. Example: -Dx="a b" -Xss1M
        // gives "-Dx=a b" and "-Xss1M". An empty or all-whitespace line gives an empty list.
        var list = new List<string>();
        var cur = new StringBuilder();
        bool inQ = false;
        foreach (var ch in line)
        {
            if (ch == '"') { inQ = !inQ; continue; }
            if (char.IsWhiteSpace(ch) && !inQ)
            {
                if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
            }
            else cur.Append(ch);
        }
        // Flushes the last token. An unterminated quote just extends that token to the end of the
        // line.
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    private static string RedactCommandLine(string line, LaunchOptions o)
    {
        // Every occurrence of a real token is replaced. A token of "0" is left alone, because it
        // stands for the placeholder value that Launch supplies when no token is set.
        if (!string.IsNullOrWhiteSpace(o.AccessToken) && o.AccessToken != "0")
            line = line.Replace(o.AccessToken, "***", StringComparison.Ordinal);
        return line;
    }

    /// <summary>Display quoting only — arguments are always passed via ProcessStartInfo.ArgumentList.</summary>
    private static string Quote(string arg)
    {
        return arg.Contains(' ') ? "\"" + arg + "\"" : arg;
    }

    /// <summary>Offline-mode UUIDv3 of "OfflinePlayer:name", matching the Mojang launcher.</summary>
    public static string OfflineUuid(string name)
    {
        // The MD5 of "OfflinePlayer:" plus the name is used as-is, so the same name always yields
        // the same UUID, and names that differ in case yield different ones.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        // Forces the high nibble of byte 6 to 3 (version 3) and the top two bits of byte 8 to
        // binary 10 (the RFC 4122 variant).
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        // The 32 hex characters are split 8-4-4-4-12 into the standard hyphenated form.
        return $"{hex[..8]}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex[20..]}";
    }

    private static string WithDefaultPort(string address)
    {
        // Any address that contains a colon is returned unchanged. Example: "example.org" becomes
        // "example.org:25565".
        return address.Contains(':') ? address : address + ":25565";
    }

    private static bool SupportsQuickPlay(List<JsonNode> chain)
    {
        // Uses the last chain id that starts with digits, a dot and digits, which is the one
        // nearest the root. Ids such as "loader-1.20" do not match, because the pattern is
        // anchored at the start.
        var vanillaId = chain.Select(n => J.Str(J.Node(n, "id"), "")).LastOrDefault(id => Regex.IsMatch(id, @"^\d+\.\d+"))
                     ?? "";
        var m = Regex.Match(vanillaId, @"^(\d+)\.(\d+)");
        if (!m.Success) return false;
        int major = int.Parse(m.Groups[1].Value), minor = int.Parse(m.Groups[2].Value);
        // Example: "1.20.1" gives 1.20, which is true. "1.19.4" gives false. "2.0" is true through
        // major > 1.
        return major > 1 || (major == 1 && minor >= 20);
    }

    public static int RequiredJavaMajor(string versionId)
    {
        // Any failure (unsafe id, missing json, missing libraries) is reported as 0, which Launch
        // treats as no requirement.
        try { return GetPlan(versionId).RequiredJava; }
        catch { return 0; }
    }

    /// <summary>Maven coordinate → repository path for libraries without explicit downloads.path.</summary>
    private static string PathFromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var parts = name.Split(':');
        // Coordinates need group:artifact:version. An optional fourth part becomes the classifier.
        // Example: "org.example:lib:1.2:natives" gives "org/example/lib/1.2/lib-1.2-natives.jar".
        if (parts.Length < 3) return "";
        var group = parts[0].Replace('.', '/');
        var artifact = parts[1];
        var version = parts[2];
        var classifier = parts.Length > 3 ? "-" + parts[3] : "";
        return $"{group}/{artifact}/{version}/{artifact}-{version}{classifier}.jar";
    }

    /// <summary>
    /// Cache record for LoadChain. Paths and Ticks are aligned by index and checked by ChainValid,
    /// and Nodes is the parsed chain that is returned.
    /// </summary>
    private sealed class ChainEntry
    {
        public List<string> Paths = new();
        public List<long> Ticks = new();
        public List<JsonNode> Nodes = new();
    }

    /// <summary>
    /// Separate from PlanCache, so NativesReady and PrepareVersion can reuse parsed json without
    /// building a plan.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ChainEntry> ChainCache
        = new();

    /// <summary>
    /// Resolves the version.json inheritance chain, ordered from the requested (derived) version
    /// to the root, cached by file mtime so the parse happens once per on-disk change.
    /// </summary>
    public static List<JsonNode> LoadChain(string id)
    {
        if (!DataPaths.IsSafeId(id)) throw new InvalidOperationException("版本标识包含非法字符");
        // The cached node list is returned itself, not a copy, so callers share the same JsonNode
        // instances.
        if (ChainCache.TryGetValue(id, out var cached) && ChainValid(cached)) return cached.Nodes;

        var chain = new List<JsonNode>();
        var paths = new List<string>();
        var current = id;
        // The walk stops after at most 10 files, on a missing, unparsable or non-object parent, or
        // on a node that names itself as parent. Nodes read before the stop are kept, so a broken
        // parent yields a shorter chain instead of an error.
        for (int depth = 0; depth < 10; depth++)
        {
            if (!DataPaths.IsSafeId(current)) break;
            var path = Path.Combine(DataPaths.Versions, current, current + ".json");
            if (!File.Exists(path)) break;
            JsonNode? node;
            try { node = JsonNode.Parse(File.ReadAllText(path)); }
            catch { break; }
            if (node is not JsonObject) break;
            chain.Add(node);
            paths.Add(path);

            var parent = J.Str(J.Node(node, "inheritsFrom"), "");
            if (string.IsNullOrWhiteSpace(parent) || parent == current) break;
            current = parent;
        }
        // Only a missing or unreadable json for the requested id itself is an error.
        if (chain.Count == 0)
            throw new InvalidOperationException("版本 " + id + " 的清单不存在，请重新安装");

        var entry = new ChainEntry { Nodes = chain, Paths = paths };
        // The ticks are read after parsing. A file rewritten in between gets the newer tick, and
        // the older parse is cached under it.
        foreach (var p in paths) entry.Ticks.Add(File.GetLastWriteTimeUtc(p).Ticks);
        ChainCache[id] = entry;
        return chain;
    }

    private static bool ChainValid(ChainEntry entry)
    {
        // A count mismatch or an empty entry counts as stale, the same rules IsValid applies to
        // plans.
        if (entry.Paths.Count == 0 || entry.Paths.Count != entry.Ticks.Count) return false;
        for (int i = 0; i < entry.Paths.Count; i++)
        {
            try
            {
                if (!File.Exists(entry.Paths[i])) return false;
                if (File.GetLastWriteTimeUtc(entry.Paths[i]).Ticks != entry.Ticks[i]) return false;
            }
            catch { return false; }
        }
        return true;
    }

    /// <summary>Deterministic content stamp per version (version.json mtime).</summary>
    private static long VersionStamp(string id)
    {
        // Only the requested version's own json counts. Edits to a parent json do not change this
        // stamp.
        try
        {
            return File.GetLastWriteTimeUtc(Path.Combine(DataPaths.Versions, id, id + ".json")).Ticks;
        }
        catch { return 0L; }
    }

    /// <summary>
    /// Readiness needs all three checks: the ready marker equals VersionStamp, the signature stamp
    /// equals the signature of the current native jars, and every manifest entry exists. A missing
    /// marker file throws inside the try and yields false.
    /// </summary>
    private static bool NativesReady(string id, string nativesDir)
    {
        if (!Directory.Exists(nativesDir)) return false;
        try
        {
            if (File.ReadAllText(Path.Combine(nativesDir, ".bravelio-ready")).Trim() != VersionStamp(id).ToString())
                return false;

            // Existence markers can claim readiness while the stamp disagrees — always validate the
            // exact same natives jar set/signature before declaring launch-ready.
            var stampFile = Path.Combine(nativesDir, NativesStampName);
            // This reloads the chain and rehashes the metadata of every native jar, so even the
            // ready path touches each jar's file info.
            if (File.Exists(stampFile) && File.ReadAllText(stampFile).Trim() == NativeSignature(CollectNativeJars(LoadChain(id))))
            {
                var manifest = Path.Combine(nativesDir, ".bravelio-natives.manifest");
                // Unlike the fast path in EnsureNatives, an existing manifest with no entries
                // passes here.
                if (!File.Exists(manifest)) return false;
                foreach (var rel in File.ReadAllLines(manifest))
                {
                    if (string.IsNullOrWhiteSpace(rel)) continue;
                    if (!File.Exists(Path.Combine(nativesDir, rel))) return false;
                }
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Written last, after extraction, so a failed extraction never leaves a marker that claims
    /// readiness. A write failure is ignored, and the next check simply rebuilds.
    /// </summary>
    private static void MarkPrepared(string id)
    {
        try
        {
            File.WriteAllText(Path.Combine(DataPaths.Versions, id, "natives", ".bravelio-ready"),
                VersionStamp(id).ToString());
        }
        catch { }
    }

    public static void PrepareVersion(string id)
    {
        var nativesDir = Path.Combine(DataPaths.Versions, id, "natives");
        // The early return makes repeated calls cheap. Launch and BuildPlan both call into this
        // path.
        if (NativesReady(id, nativesDir)) return;

        var chain = LoadChain(id);
        var jars = CollectNativeJars(chain);
        EnsureNatives(nativesDir, jars);
        MarkPrepared(id);
    }

    /// <summary>Native jars listed by the manifest chain (expanded natives or classifier libs).</summary>
    private static List<(string Path, string Subdir)> CollectNativeJars(List<JsonNode> chain)
    {
        var list = new List<(string Path, string Subdir)>();
        foreach (var node in chain)
        foreach (var lib in J.Array(J.Node(node, "libraries")))
        {
            if (!GameInstaller.RulesAllow(J.Node(lib, "rules"))) continue;
            var path = J.Str(J.Node(J.Node(J.Node(lib, "downloads"), "artifact"), "path"), "");
            if (string.IsNullOrWhiteSpace(path)) path = PathFromName(J.Str(J.Node(lib, "name"), ""));
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Only jars that IsMacNatives accepts, and that exist on disk, are collected. A
            // missing native jar is skipped here, while BuildPlan's missing-library check is the
            // one that reports it.
            if (!GameInstaller.IsMacNatives(path)) continue;
            var full = GameInstaller.SafeLibraryPath(path);
            if (full != null && File.Exists(full))
                list.Add((full, GameInstaller.NativeSubdir(path)));
        }
        // Duplicate paths keep their first occurrence, which comes from the most derived node.
        return list.GroupBy(x => x.Path).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Removes stale native libraries and extracts the native set of the given jars,
    /// guarded by a signature stamp and a per-file manifest.
    /// </summary>
    private static void EnsureNatives(string nativesDir, List<(string Path, string Subdir)> jars)
    {
        // The directory is emptied and refilled as one unit. The manifest lists each relative path
        // that was extracted, and the stamp records which jar set produced them.
        Directory.CreateDirectory(nativesDir);
        var stamp = Path.Combine(nativesDir, NativesStampName);
        var manifest = Path.Combine(nativesDir, ".bravelio-natives.manifest");
        var signature = NativeSignature(jars);

        // Fast path: exact stamp/manifest match, no extraction needed.
        try
        {
            // The fast path needs a stamp that matches the signature and a non-empty manifest
            // whose files all exist. Anything else falls through to a full rebuild.
            if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == signature && File.Exists(manifest))
            {
                var files = File.ReadAllLines(manifest);
                if (files.Length > 0 && files.All(rel => File.Exists(Path.Combine(nativesDir, rel))))
                    return;
            }
        }
        catch { /* rebuild below */ }

        try
        {
            // Top-level files, marker files included, and subdirectories are deleted first. A
            // delete that fails stops the cleanup at that point but does not stop the extraction
            // below.
            foreach (var f in Directory.EnumerateFiles(nativesDir)) File.Delete(f);
            foreach (var d in Directory.EnumerateDirectories(nativesDir)) Directory.Delete(d, true);
        }
        catch { /* a running instance may hold files; best effort */ }

        var extracted = new List<string>();
        foreach (var (path, subdir) in jars)
        {
            // A failed jar is logged to natives-error.log and the exception is rethrown. Because
            // the manifest and stamp are written only after the loop, the next call rebuilds.
            try { extracted.AddRange(GameInstaller.ExtractNatives(path, nativesDir, subdir)); }
            catch (Exception ex)
            {
                // Record the failed extraction before rethrowing.
                try { File.AppendAllText(Path.Combine(DataPaths.Logs, "natives-error.log"),
                    $"{DateTime.Now:s} {Path.GetFileName(path)} {ex.Message}{Environment.NewLine}"); }
                catch { }
                throw;
            }
        }
        // Paths are stored relative to nativesDir, without duplicates and in ordinal order, so the
        // manifest is the same for the same extraction result.
        var unique = extracted.Select(p => Path.GetRelativePath(nativesDir, Path.GetFullPath(p)))
                              .Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList();
        // The manifest is written before the stamp. If the stamp write fails, the signature check
        // fails next time and triggers a fresh extraction.
        File.WriteAllLines(manifest, unique);
        File.WriteAllText(stamp, signature);
    }

    private static string NativeSignature(List<(string Path, string Subdir)> jars)
    {
        var sb = new StringBuilder();
        // Sorting by path makes the signature independent of chain order. Each line records the
        // path, size, write ticks and subdirectory, so replacing or touching a jar changes the
        // result. A jar whose info cannot be read is simply left out.
        foreach (var (path, subdir) in jars.OrderBy(j => j.Path, StringComparer.Ordinal))
        {
            try
            {
                var fi = new FileInfo(path);
                sb.Append(path).Append('|').Append(fi.Length).Append('|')
                  .Append(File.GetLastWriteTimeUtc(path).Ticks).Append('|').Append(subdir).Append('\n');
            }
            catch { }
        }
        // Only the first 16 hex characters (64 bits) of the SHA-256 are kept, in lower case,
        // matching what is stored in the stamp file.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16].ToLowerInvariant();
    }

    /// <summary>Resolved launch data for one version, valid while its chain files are unchanged.</summary>
    public sealed class VersionPlan
    {
        /// <summary>
        /// 0 means the chain declares no Java requirement. Launch then skips the version check.
        /// </summary>
        public int RequiredJava { get; set; }
        public bool QuickPlay { get; set; }
        public List<string> ChainPaths { get; set; } = new();
        public List<long> ChainTicks { get; set; } = new();
        public string ClientJar { get; set; } = "";
        public string Classpath { get; set; } = "";
        public string MainClass { get; set; } = "net.minecraft.client.main.Main";
        public string AssetIndex { get; set; } = "legacy";
        public string VersionType { get; set; } = "release";
        public List<string> JvmTemplates { get; set; } = new();
        public List<string> GameTemplates { get; set; } = new();
        public string LegacyGameArgs { get; set; } = "";

        /// <summary>
        /// A plan is stale when any chain json is missing or has new write ticks, when the
        /// classpath or client jar is blank, when any classpath entry is missing or counts as
        /// foreign natives, or when the client jar is gone.
        /// </summary>
        public bool IsValid()
        {
            if (ChainPaths.Count == 0 || ChainPaths.Count != ChainTicks.Count) return false;
            for (int i = 0; i < ChainPaths.Count; i++)
            {
                try
                {
                    if (!File.Exists(ChainPaths[i])) return false;
                    if (File.GetLastWriteTimeUtc(ChainPaths[i]).Ticks != ChainTicks[i]) return false;
                }
                catch { return false; }
            }
            // A plan deserialized from an older or hand-edited file can carry blank strings, and
            // this line rejects such a plan.
            if (string.IsNullOrWhiteSpace(Classpath) || string.IsNullOrWhiteSpace(ClientJar)) return false;
            foreach (var entry in Classpath.Split(':', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!File.Exists(entry)) return false;
                // Applying the same foreign-natives checks as BuildPlan means a plan file holding
                // such an entry is rejected and rebuilt.
                if (GameInstaller.IsForeignPlatformNatives(entry)
                    || GameInstaller.IsForeignArchNatives(entry, PlatformInfo.IsArm64))
                    return false;
            }
            return File.Exists(ClientJar);
        }
    }
}
