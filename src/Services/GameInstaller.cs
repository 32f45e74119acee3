/*
 * Installs game versions into the local data folders. It fetches version metadata from the mirror
 * or the official manifest, then downloads the client jar, the libraries whose rules match this
 * machine, the macOS natives (extracted into the version's natives folder) and the asset objects,
 * and it can add a Fabric profile on top. EnsureVersionAsync sets the order: the vanilla install
 * always runs first, then the optional Fabric profile, whose libraries go through the same
 * InstallLibrariesAsync path. Every file passes through DownloadAsync, which tries a list of
 * sources in turn, writes to a ".part" file and checks SHA-1 before moving the file into place.
 * IsValidAsync lets files that are already correct be skipped, so a reinstall fetches only missing
 * or corrupt files. The static UseMirror flag is shared by all instances.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
namespace JalveLia.Services;

/// <summary>官方(Mojang) + BMCLAPI 镜像的 Minecraft 安装器：版本元数据/客户端/库/资源索引/natives，可装配 Fabric。</summary>
public sealed class GameInstaller
{
    /// <summary>
    /// These are expression-bodied properties, so ApiClient.Upstream is called again on every read
    /// and its result is never cached here.
    /// </summary>
    private static string Bmcl => ApiClient.Upstream("https://bmclapi2.bangbang93.com");
    private static string FabricMeta => ApiClient.Upstream("https://meta.fabricmc.net");
    private static string OfficialManifest => ApiClient.Upstream("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json");
    private static string OfficialAssets => ApiClient.Upstream("https://resources.download.minecraft.net");
    /// <summary>
    /// Used only for small JSON metadata requests, with a 25-second timeout; file downloads go
    /// through _download instead.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private readonly ApiClient _download = new();
    /// <summary>
    /// Static and mutable, so changing it affects every installer instance and every source list
    /// built after the change. When true, the mirror URL is tried first, except for library
    /// artifacts, where the declared url still comes first.
    /// </summary>
    public static bool UseMirror { get; set; } = true;

    public static List<string> InstalledVersions()
    {
        // Only names that pass IsSafeId and IsInstalled are kept. Any IO error while enumerating,
        // such as a missing Versions folder, is swallowed, and whatever was collected so far is
        // returned.
        var list = new List<string>();
        try
        {
            foreach (var d in Directory.EnumerateDirectories(DataPaths.Versions))
            {
                var id = Path.GetFileName(d);
                if (!DataPaths.IsSafeId(id)) continue;
                if (IsInstalled(id)) list.Add(id);
            }
        }
        catch { }
        // The sort is case-insensitive, so "A1" and "a2" sort together.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    public static bool IsInstalled(string id)
    {
        // A version needs its JSON file. A zero-length jar does not count as present.
        if (!DataPaths.IsSafeId(id)) return false;
        var dir = Path.Combine(DataPaths.Versions, id);
        var json = Path.Combine(dir, id + ".json");
        if (!File.Exists(json)) return false;
        var jar = Path.Combine(dir, id + ".jar");
        if (File.Exists(jar) && new FileInfo(jar).Length > 0) return true;
        // Fabric 版本不含 jar，但 inheritsFrom 指向的原版 jar 存在即视为可用
        try
        {
            // Only one level of inheritsFrom is followed. A parent that itself inherits is not
            // resolved, and unreadable or invalid JSON ends in the catch and returns false.
            var inherits = JsonNode.Parse(File.ReadAllText(json))?["inheritsFrom"]?.ToString();
            if (string.IsNullOrWhiteSpace(inherits) || !DataPaths.IsSafeId(inherits)) return false;
            var innerJar = Path.Combine(DataPaths.Versions, inherits, inherits + ".jar");
            return File.Exists(innerJar) && new FileInfo(innerJar).Length > 0;
        }
        catch { return false; }
    }

    public async Task<List<string>> GetReleaseVersionsAsync(CancellationToken ct = default)
    {
        // An empty string stands in for the mirror when UseMirror is off, and GetJsonAsync skips
        // it. Release ids are returned in manifest order.
        var manifest = await GetJsonAsync(new[]
        {
            UseMirror ? Bmcl + "/mc/game/version_manifest_v2.json" : "",
            OfficialManifest
        }, ct);
        var list = new List<string>();
        foreach (var v in J.Array(J.Node(manifest, "versions")))
            if (J.Str(J.Node(v, "type"), "") == "release")
            {
                var id = J.Str(J.Node(v, "id"), "");
                if (DataPaths.IsSafeId(id)) list.Add(id);
            }
        return list;
    }

    public async Task<string> GetLatestFabricLoaderAsync(string mcVersion, CancellationToken ct = default)
    {
        mcVersion = RequireSafeId(mcVersion);
        // mcVersion has already passed RequireSafeId but is still URL-escaped before it goes into
        // the path.
        var loaders = await GetJsonAsync(new[] { FabricMeta + "/v2/versions/loader/" + Uri.EscapeDataString(mcVersion) }, ct);
        // The first entry whose loader is marked stable wins, in the order the meta service lists
        // them. If none is stable, the first entry's version is used. A blank result is rejected
        // by EnsureVersionAsync.
        foreach (var l in J.Array(loaders))
            if (J.Bool(J.Node(J.Node(l, "loader"), "stable"), false))
                return J.Str(J.Node(J.Node(l, "loader"), "version"), "");
        return J.Str(J.Node(J.Node(J.Array(loaders).FirstOrDefault(), "loader"), "version"), "");
    }

    /// <summary>确保 mcVersion（及 Fabric 装配）已安装；返回实际可启动的版本 id。</summary>
    public async Task<string> EnsureVersionAsync(string mcVersion, string loader, string loaderVersion,
        IProgress<GameInstallProgress>? progress, CancellationToken ct)
    {
        // The blank check comes before RequireSafeId so that an empty version gets its own
        // message.
        if (string.IsNullOrWhiteSpace(mcVersion)) throw new InvalidOperationException("版本号为空");
        mcVersion = RequireSafeId(mcVersion);
        // Vanilla is installed even when Fabric is requested, because IsInstalled accepts a Fabric
        // version only when the jar of the version it inherits from exists.
        await InstallVanillaAsync(mcVersion, progress, ct);
        // The loader name is compared case-insensitively. A blank loader or "vanilla" returns the
        // vanilla id unchanged.
        if (string.IsNullOrWhiteSpace(loader) || loader.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
            return mcVersion;
        if (!loader.Equals("fabric", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("暂不支持 " + loader + " 加载器；繁花梦客户端目前只装配原版与 Fabric");
        if (string.IsNullOrWhiteSpace(loaderVersion))
        {
            progress?.Report(new GameInstallProgress("fabric", 55, "解析 Fabric 加载器版本…", 0, 0));
            loaderVersion = await GetLatestFabricLoaderAsync(mcVersion, ct);
            if (string.IsNullOrWhiteSpace(loaderVersion)) throw new InvalidOperationException(mcVersion + " 暂无可用 Fabric 加载器");
        }
        // The returned id is the Fabric profile's id, not mcVersion. The launcher must start this
        // id.
        return await InstallFabricAsync(mcVersion, loaderVersion, progress, ct);
    }

    /// <summary>安装原版 vanilla 版本（client.jar、客户端依赖库、natives、资源索引）。</summary>
    public async Task InstallVanillaAsync(string id, IProgress<GameInstallProgress>? progress, CancellationToken ct)
    {
        id = RequireSafeId(id);
        var dir = Path.Combine(DataPaths.Versions, id);
        Directory.CreateDirectory(dir);
        // The natives folder is created up front because InstallLibrariesAsync extracts native
        // libraries into versions/<id>/natives.
        Directory.CreateDirectory(Path.Combine(dir, "natives"));

        // Progress bands for a vanilla install: metadata 2, client 8–30, libraries 30–55, asset
        // index 88, asset objects 90–99, done 100.
        progress?.Report(new GameInstallProgress("meta", 2, "读取 " + id + " 版本信息…", 0, 0));
        var versionJson = await GetVersionJsonAsync(id, ct)
            ?? throw new InvalidOperationException("无法获取 " + id + " 的版本信息（网络或版本号不存在）");
        // The JSON is written before any download. IsInstalled still reports false until a
        // non-empty jar also exists.
        await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), versionJson.ToJsonString(), ct);

        // client.jar
        var clientJar = Path.Combine(dir, id + ".jar");
        var clientInfo = J.Node(J.Node(versionJson, "downloads"), "client");
        var clientSha1 = J.Str(J.Node(clientInfo, "sha1"), "");
        var clientSize = J.Long(J.Node(clientInfo, "size"), -1L);
        // An existing jar is kept only when its size and SHA-1 match the metadata. Otherwise it is
        // deleted so DownloadAsync starts clean.
        if (!await IsValidAsync(clientJar, clientSha1, clientSize, ct))
        {
            TryDelete(clientJar);
            progress?.Report(new GameInstallProgress("client", 8, "下载客户端 " + id + ".jar…", 0, 0));
            var clientSources = new List<string>();
            if (UseMirror) clientSources.Add(Bmcl + "/version/" + id + "/client");
            clientSources.Add(J.Str(J.Node(clientInfo, "url"), ""));
            // The download fraction is scaled into 22 points above 8 and capped at 30. For
            // example, 10 MB of 20 MB gives 8 + 11 = 19. When the total is unknown, the bar stays
            // at 8.
            await DownloadAsync(clientSources, clientJar, ct,
                p => progress?.Report(new GameInstallProgress("client",
                    Math.Min(30, 8 + (p.Total > 0 ? p.Bytes * 22.0 / p.Total : 0)),
                    "下载客户端 " + JavaService.FormatSize(p.Bytes) + " / " + JavaService.FormatSize(p.Total), p.Bytes, p.Total)),
                clientSha1, clientSize);
        }
        else
            progress?.Report(new GameInstallProgress("client", 30, "客户端已校验，检查依赖库…", 0, 0));

        // The version id is passed as the natives owner, so extracted natives land in this
        // version's folder.
        await InstallLibrariesAsync(versionJson, progress, 30, 55, ct, id);

        // assets
        var missing = 0;
        var assetIndexId = "";
        var assets = J.Node(versionJson, "assetIndex");
        if (assets is not null)
        {
            try
            {
                assetIndexId = J.Str(J.Node(assets, "id"), "");
                // The index id becomes a file name under assets/indexes, so it must pass IsSafeId
                // first.
                if (!string.IsNullOrWhiteSpace(assetIndexId) && DataPaths.IsSafeId(assetIndexId))
                {
                    var indexPath = Path.Combine(DataPaths.Assets, "indexes", assetIndexId + ".json");
                    var indexSha1 = J.Str(J.Node(assets, "sha1"), "");
                    var indexSize = J.Long(J.Node(assets, "size"), -1L);
                    if (!await IsValidAsync(indexPath, indexSha1, indexSize, ct))
                    {
                        TryDelete(indexPath);
                        progress?.Report(new GameInstallProgress("assets", 88, "下载资源索引…", 0, 0));
                        var indexSources = new List<string>();
                        if (UseMirror) indexSources.Add(Bmcl + "/assets/" + assetIndexId);
                        indexSources.Add(J.Str(J.Node(assets, "url"), ""));
                        await DownloadAsync(indexSources, indexPath, ct, null, indexSha1, indexSize);
                    }
                    // Asset failures return a count instead of throwing, unlike library failures,
                    // which abort the install.
                    missing = await DownloadAssetsAsync(indexPath, progress, 90, 99, ct);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any failure other than cancellation is downgraded to a warning and logged. The
                // install still reports done.
                missing = 1;
                progress?.Report(new GameInstallProgress("assets", 99, "资源索引下载失败，已跳过资源文件", 0, 0));
                Log("assets-error.log", "index=" + ex.Message);
            }
        }
        progress?.Report(new GameInstallProgress("done", 100,
            missing > 0 ? $"{id} 安装完成，{missing} 个资源文件缺失（可重新安装补齐）" : id + " 安装完成", 0, 0));
    }

    /// <summary>下载索引内全部资源文件，24 并发。</summary>
    private async Task<int> DownloadAssetsAsync(string indexPath, IProgress<GameInstallProgress>? progress,
        double from, double to, CancellationToken ct)
    {
        // Setting BRAVELIO_SKIP_ASSETS to "1" skips asset files entirely and reports none missing.
        if (Environment.GetEnvironmentVariable("BRAVELIO_SKIP_ASSETS") == "1") return 0;
        // A missing index file or a missing "objects" map yields zero missing. Nothing is
        // downloaded.
        if (!File.Exists(indexPath)) return 0;
        var text = await File.ReadAllTextAsync(indexPath, ct);
        var map = J.Node(JsonNode.Parse(text), "objects") as JsonObject;
        if (map is null) return 0;
        // Each unique hash is listed once, with negative sizes clamped to 0. totalBytes is the sum
        // of the unique objects' sizes.
        var targets = new List<(string Hash, long Size)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var kv in map)
        {
            var hash = J.Str(J.Node(kv.Value, "hash"), "");
            var size = J.Long(J.Node(kv.Value, "size"), 0L);
            // Entries without a valid hash are skipped and are not counted as missing. Names that
            // share a hash share one object file, so it is fetched once.
            if (!IsSha1(hash) || !seen.Add(hash)) continue;
            targets.Add((hash, Math.Max(0L, size)));
            totalBytes += Math.Max(0L, size);
        }
        if (targets.Count == 0) return 0;
        long done = 0;
        var pending = new List<(string Hash, long Size)>();
        // This quick pre-pass checks only existence and length, with no hashing, to avoid reading
        // thousands of files. If the expected size is unknown (0), any non-empty file is accepted.
        // Bytes of files already present are credited to done, so progress starts at their share.
        foreach (var target in targets)
        {
            var path = AssetObjectPath(target.Hash);
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                if (info.Length > 0 && (target.Size <= 0 || info.Length == target.Size))
                {
                    done += target.Size;
                    continue;
                }
            }
            pending.Add(target);
        }
        // When nothing is pending, the method reports the end of its band at once and returns zero
        // missing.
        if (pending.Count == 0)
        {
            progress?.Report(new GameInstallProgress("assets", to, $"资源已齐（{targets.Count} 个文件）", done, totalBytes));
            return 0;
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Starting at -1000 ms lets the first throttled Report fire immediately, because now -
        // (-1000) is at least 400.
        long lastReport = -1000;
        // 资源服务器对大量小连接偶发 5xx/拒绝；控制在 24 并发。
        using var gate = new SemaphoreSlim(24, 24);
        var failures = new ConcurrentQueue<string>();
        int completed = 0;
        // Reports at most once every 400 ms unless forced, mapping done/totalBytes into the
        // from..to band. For example, with from 90, to 99 and 50 MB of 200 MB done, it reports 90
        // + 9 × 0.25 = 92.25. A zero total reports `to`.
        void Report(bool force = false)
        {
            var now = clock.ElapsedMilliseconds;
            if (!force && now - lastReport < 400) return;
            lastReport = now;
            var p = totalBytes > 0 ? from + (to - from) * Math.Min(1, (double)done / totalBytes) : to;
            progress?.Report(new GameInstallProgress("assets", p,
                $"下载资源 {completed}/{pending.Count} · {JavaService.FormatSize(done)} / {JavaService.FormatSize(totalBytes)}", done, totalBytes));
        }
        async Task DownloadOne((string Hash, long Size) item)
        {
            // Every pending object waits on the semaphore. The full SHA-1 check runs here, because
            // the pre-pass only compared lengths.
            await gate.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var path = AssetObjectPath(item.Hash);
                // Object files are stored under a sub-folder named after the first two hex
                // characters of the hash. Both mirror and official URLs use the same layout.
                var sub = item.Hash[..2];
                if (await IsValidAsync(path, item.Hash, item.Size, ct)) return;
                TryDelete(path);
                var sources = new List<string>();
                if (UseMirror) sources.Add(Bmcl + "/assets/objects/" + sub + "/" + item.Hash);
                sources.Add(OfficialAssets + "/" + sub + "/" + item.Hash);
                await DownloadAsync(sources, path, ct, null, item.Hash, item.Size);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed object is recorded instead of thrown, so one bad file does not stop the
                // other downloads.
                failures.Enqueue(item.Hash + "：" + ex.Message);
            }
            finally
            {
                // The finally block runs on success, skip and failure alike. It advances completed
                // and done by the item's size even for failures, so progress still reaches the end
                // of the band. Interlocked is used because items finish concurrently.
                Interlocked.Increment(ref completed);
                Interlocked.Add(ref done, item.Size);
                Report();
                gate.Release();
            }
        }
        // Every pending item is started at once, and the semaphore keeps actual transfers to 24 at
        // a time.
        await Task.WhenAll(pending.Select(DownloadOne));
        Report(true);
        if (!failures.IsEmpty)
        {
            // Only the first five messages are logged, but the return value is the full failure
            // count.
            var first = string.Join("；", failures.Take(5));
            Log("assets-error.log", $"failed={failures.Count} {first}");
        }
        return failures.Count;
    }

    /// <summary>
    /// Callers pass hashes already checked by IsSha1, so the two-character slice cannot go out of
    /// range.
    /// </summary>
    private static string AssetObjectPath(string hash)
        => Path.Combine(DataPaths.Assets, "objects", hash[..2], hash);

    /// <summary>装配 Fabric 客户端版本：拉取 profile 写入 versions/&lt;id&gt;/&lt;id&gt;.json，并补齐依赖库。</summary>
    public async Task<string> InstallFabricAsync(string mcVersion, string loaderVersion, IProgress<GameInstallProgress>? progress, CancellationToken ct)
    {
        mcVersion = RequireSafeId(mcVersion);
        // Unlike the vanilla path, there is a single source here, the Fabric meta service, with no
        // mirror fallback.
        if (string.IsNullOrWhiteSpace(loaderVersion)) throw new InvalidOperationException("Fabric 加载器版本为空");
        progress?.Report(new GameInstallProgress("fabric", 60, "获取 Fabric 装配信息…", 0, 0));
        var profile = await GetJsonAsync(new[] { $"{FabricMeta}/v2/versions/loader/{Uri.EscapeDataString(mcVersion)}/{Uri.EscapeDataString(loaderVersion)}/profile/json" }, ct)
            ?? throw new InvalidOperationException("无法获取 Fabric 装配信息");
        var id = J.Str(J.Node(profile, "id"), "");
        // With no id in the profile, the name is built as "fabric-loader-<loader>-<mc>".
        // RequireSafeId then rejects loader strings with unsafe characters.
        if (string.IsNullOrWhiteSpace(id)) id = "fabric-loader-" + loaderVersion + "-" + mcVersion;
        id = RequireSafeId(id);
        var dir = Path.Combine(DataPaths.Versions, id);
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), profile.ToJsonString(), ct);
        // The profile's libraries use the 65–95 band. Natives are attributed to the Fabric id's
        // own folder.
        await InstallLibrariesAsync(profile, progress, 65, 95, ct, id);
        progress?.Report(new GameInstallProgress("done", 100, id + " 装配完成", 0, 0));
        return id;
    }

    /// <summary>下载版本 JSON 中适用的依赖库与本机 natives。</summary>
    private async Task InstallLibrariesAsync(JsonNode versionJson, IProgress<GameInstallProgress>? progress,
        double from, double to, CancellationToken ct, string? nativesOwner = null)
    {
        // (目标路径, 官方 url, Maven 镜像基址, sha1, size)
        var targets = new List<(string Path, string Url, string Base, string Sha1, long Size)>();
        // Each native jar is paired with the folder it will be extracted into.
        var natives = new List<(string Path, string Url, string Dir, string Sha1, long Size)>();

        // For each library: apply OS rules, find its relative path, skip natives for other systems
        // or architectures, and confine the path to the Libraries root.
        foreach (var lib in J.Array(J.Node(versionJson, "libraries")))
        {
            if (!RulesAllow(J.Node(lib, "rules"))) continue;
            var artifact = J.Node(J.Node(lib, "downloads"), "artifact");
            var relPath = J.Str(J.Node(artifact, "path"), "");
            // Libraries without a downloads.artifact path fall back to the Maven coordinate in
            // their name.
            if (string.IsNullOrWhiteSpace(relPath)) relPath = PathFromName(J.Str(J.Node(lib, "name"), ""));
            if (string.IsNullOrWhiteSpace(relPath)) continue;
            // 跳过他系/他架构 natives（macOS 无需下载 Windows/Linux jar）
            if (IsForeignPlatformNatives(relPath) || IsForeignArchNatives(relPath)) continue;
            // Returns null for rooted paths or paths that climb out of the Libraries root with
            // "..". Such entries are dropped.
            var target = SafeLibraryPath(relPath);
            if (target is null) continue;
            var url = J.Str(J.Node(artifact, "url"), "");
            var mavenBase = J.Str(J.Node(lib, "url"), ""); // Fabric 库声明自己的 maven 基址
            targets.Add((target, url, mavenBase, J.Str(J.Node(artifact, "sha1"), ""), J.Long(J.Node(artifact, "size"), -1L)));
            // 本机架构的 macOS natives jar 解压到版本 natives 目录
            if (IsMacNatives(relPath))
            {
                // A macOS natives jar is queued twice: once as a library download and once for
                // extraction.
                var macDir = Path.Combine(DataPaths.Versions, nativesOwner ?? "", "natives");
                natives.Add((target, url, macDir, J.Str(J.Node(artifact, "sha1"), ""), J.Long(J.Node(artifact, "size"), -1L)));
            }
            // 旧版 natives（LWJGL2 等）按系统挂在 natives 节点下
            var nativeClassifier = J.Str(J.Node(J.Node(lib, "natives"), PlatformInfo.OsName), "");
            if (!string.IsNullOrWhiteSpace(nativeClassifier))
            {
                // The ${arch} placeholder becomes "arm64" on Arm64 and "64" otherwise.
                nativeClassifier = nativeClassifier.Replace("${arch}", PlatformInfo.IsArm64 ? "arm64" : "64");
                var nat = J.Node(J.Node(J.Node(lib, "downloads"), "classifiers") as JsonObject, nativeClassifier);
                var natPath = J.Str(J.Node(nat, "path"), "");
                var natUrl = J.Str(J.Node(nat, "url"), "");
                if (!string.IsNullOrWhiteSpace(natPath) && !string.IsNullOrWhiteSpace(natUrl)
                    && !IsForeignArchNatives(natPath) && !IsForeignPlatformNatives(natPath))
                {
                    var natTarget = SafeLibraryPath(natPath);
                    if (natTarget is not null)
                    {
                        var natDir = Path.Combine(DataPaths.Versions, nativesOwner ?? "", "natives");
                        natives.Add((natTarget, natUrl, natDir, J.Str(J.Node(nat, "sha1"), ""), J.Long(J.Node(nat, "size"), -1L)));
                    }
                }
            }
        }

        // Duplicate paths keep their first entry. Natives are deduplicated by jar and folder
        // together, so a jar listed by both the modern and the legacy scheme is extracted once.
        // The total used for progress covers both lists.
        targets = targets.GroupBy(t => t.Path, StringComparer.Ordinal).Select(g => g.First()).ToList();
        natives = natives.GroupBy(t => (t.Path, t.Dir)).Select(g => g.First()).ToList();
        int done = 0;
        int total = targets.Count + natives.Count;
        var failures = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // 16 路并发下载依赖库。
        using var gate = new SemaphoreSlim(16, 16);

        // The counter advances when a task gets the semaphore, before its file is checked. n
        // therefore counts started items. For example, with total 40, band 30–55 and n 8, progress
        // is 30 + 25 × 8 / 40 = 35.
        await Task.WhenAll(targets.Select(async target =>
        {
            var (path, url, baseUrl, sha1, size) = target;
            await gate.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var n = Interlocked.Increment(ref done);
                var p = from + (to - from) * n / Math.Max(1, total);
                progress?.Report(new GameInstallProgress("libs", p, $"依赖库 {n}/{total} · {Path.GetFileName(path)}", n, total));
                if (await IsValidAsync(path, sha1, size, ct)) return;
                TryDelete(path);
                // The repository-relative path is rebuilt by stripping the Libraries prefix and
                // normalizing to forward slashes for URLs.
                var rel = path.Replace(DataPaths.Libraries, "").TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
                var baseMaven = string.IsNullOrWhiteSpace(baseUrl) ? "" : baseUrl.TrimEnd('/') + "/" + rel;
                // Sources are tried in this order: the declared URL, the mirror's Maven path, then
                // the library's own Maven base. Blank entries are skipped by DownloadAsync.
                var sources = new List<string> { url };
                if (UseMirror) sources.Add(Bmcl + "/maven/" + rel);
                sources.Add(baseMaven);
                try { await DownloadAsync(sources, path, ct, null, sha1, size); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Failures are keyed by path so the natives pass can overwrite or clear them.
                    failures[path] = Path.GetFileName(path) + "：" + ex.Message;
                }
            }
            catch (OperationCanceledException) { throw; }
            finally { gate.Release(); }
        }));

        // Natives run one at a time, only after every library download has finished. A jar that
        // was also in the library list is already valid by now, so it is not fetched again.
        foreach (var (path, url, dir, sha1, size) in natives)
        {
            ct.ThrowIfCancellationRequested();
            var n = Interlocked.Increment(ref done);
            var p = from + (to - from) * n / Math.Max(1, total);
            progress?.Report(new GameInstallProgress("natives", p, "解压 natives…", n, total));
            try
            {
                if (!await IsValidAsync(path, sha1, size, ct))
                {
                    TryDelete(path);
                    var rel = path.Replace(DataPaths.Libraries, "").TrimStart(Path.DirectorySeparatorChar, '/').Replace('\\', '/');
                    var nativeSources = new List<string> { url };
                    if (UseMirror) nativeSources.Add(Bmcl + "/maven/" + rel);
                    await DownloadAsync(nativeSources, path, ct, null, sha1, size);
                }
                // Extraction runs even when the jar was already valid, overwriting the files that
                // were extracted before.
                ExtractNatives(path, dir, NativeSubdir(path));
                // Clears any failure recorded for the same jar during the library pass, since this
                // pass has now fetched and extracted it.
                failures.TryRemove(path, out _);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failures[path] = "natives " + Path.GetFileName(path) + "：" + ex.Message;
            }
        }
        // Any remaining failure aborts with the first five messages. Files that did succeed stay
        // on disk and are skipped on retry by IsValidAsync.
        if (!failures.IsEmpty)
        {
            var first = string.Join("；", failures.Values.Take(5));
            throw new IOException($"依赖库未安装完整，{failures.Count} 个文件失败：{first}。请重试安装或检查网络。");
        }
    }

    /// <summary>
    /// 按库名确定 natives 子目录（LWJGL 等使用 java.library.path 子目录加载）。
    /// </summary>
    public static string NativeSubdir(string? path)
    {
        // The first match wins. For example, a path containing both "lwjgl" and "jna" maps to
        // "lwjgl", and anything unmatched maps to "java".
        var p = (path ?? "").Replace('\\', '/').ToLowerInvariant();
        if (p.Contains("lwjgl")) return "lwjgl";
        if (p.Contains("jtracy")) return "java";
        if (p.Contains("jna")) return "jna";
        if (p.Contains("netty")) return "netty";
        return "java";
    }

    /// <summary>
    /// Each file is written using only its file name, so nested entries land directly in destDir
    /// and its sub-folder. Only .dylib, .jnilib and .so files are taken. Per-file errors are
    /// collected, and the method throws only after every entry has been tried.
    /// </summary>
    public static List<string> ExtractNatives(string jarPath, string destDir, string subDir = "")
    {
        if (!File.Exists(jarPath)) throw new IOException("依赖库缺失：" + Path.GetFileName(jarPath));
        Directory.CreateDirectory(destDir);
        if (!string.IsNullOrWhiteSpace(subDir))
            Directory.CreateDirectory(Path.Combine(destDir, subDir));
        var extracted = new List<string>();
        var failed = new List<string>();
        using var zip = ZipFile.OpenRead(jarPath);
        // 动态库同时放到 natives 根目录和子目录。
        foreach (var entry in zip.Entries)
        {
            var name = Path.GetFileName(entry.Name);
            // Entries with an empty file name are directories and are skipped.
            if (string.IsNullOrEmpty(name)) continue;
            if (!name.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(".jnilib", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var root = Path.Combine(destDir, name);
                entry.ExtractToFile(root, overwrite: true);
                extracted.Add(root);
                if (!string.IsNullOrWhiteSpace(subDir))
                {
                    var sub = Path.Combine(destDir, subDir, name);
                    entry.ExtractToFile(sub, overwrite: true);
                    extracted.Add(sub);
                }
            }
            catch (Exception ex)
            {
                failed.Add(name + "：" + ex.Message);
            }
        }
        if (failed.Count > 0)
            throw new IOException($"natives 解压失败 {failed.Count} 个文件：{string.Join("；", failed.Take(5))}");
        return extracted;
    }

    /// <summary>判断路径是否为「别的 CPU 架构」的 macOS natives。arm64=true 时 x64 natives 不应下载。</summary>
    public bool IsForeignArchNatives(string path) => IsForeignArchNatives(path, PlatformInfo.IsArm64);

    /// <summary>静态、可测试版本。</summary>
    public static bool IsForeignArchNatives(string path, bool arm64)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Replace('\\', '/').ToLowerInvariant();
        if (!p.Contains("natives-macos", StringComparison.Ordinal)) return false;
        if (p.Contains("natives-macos-arm64", StringComparison.Ordinal))
            return !arm64;
        // 旧 natives-macos 是 Intel；Apple Silicon 上应下载 arm64
        return arm64;
    }

    /// <summary>库路径是否为非本机平台的 natives（这版只做 macOS，他系一律跳过）。</summary>
    public static bool IsForeignPlatformNatives(string path)
    {
        // Only the Windows and Linux natives markers are matched. Every other path counts as this
        // platform's.
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Replace('\\', '/').ToLowerInvariant();
        return p.Contains("natives-windows", StringComparison.Ordinal)
            || p.Contains("natives-linux", StringComparison.Ordinal);
    }

    /// <summary>当前机器应使用的 macOS native 库（筛掉别架构的）。</summary>
    public static bool IsMacNatives(string path)
    {
        // True only for macOS natives built for this machine's architecture.
        if (string.IsNullOrWhiteSpace(path)) return false;
        var p = path.Replace('\\', '/').ToLowerInvariant();
        if (!p.Contains("natives-macos", StringComparison.Ordinal)) return false;
        return !IsForeignArchNatives(path, PlatformInfo.IsArm64);
    }

    /// <summary>按官方库规则判断是否适用本机（含 features 的规则会跳过）。</summary>
    public static bool RulesAllow(JsonNode? rules)
    {
        // A missing or empty rule list allows the library. Otherwise allow starts false and the
        // last applicable rule decides. Rules with features never apply. For example, [allow,
        // disallow with os.name X] gives false when OsName is X and true otherwise.
        if (rules is not JsonArray arr || arr.Count == 0) return true;
        var allow = false;
        foreach (var r in arr)
        {
            if (r is not JsonObject ro) continue;
            var action = J.Str(J.Node(ro, "action"), "");
            var osName = J.Str(J.Node(J.Node(ro, "os"), "name"), "");
            var osArch = J.Str(J.Node(J.Node(ro, "os"), "arch"), "");
            var hasFeatures = J.Node(ro, "features") is not null;
            if (!string.IsNullOrEmpty(osName) && osName != PlatformInfo.OsName) continue;
            if (!string.IsNullOrEmpty(osArch) && !ArchMatches(osArch)) continue;
            if (hasFeatures) continue;
            allow = action != "disallow";
        }
        return allow;
    }

    private static bool ArchMatches(string arch)
    {
        // Accepts the common aliases: arm64 or aarch64 on Arm64, and x86_64, x64 or amd64
        // otherwise.
        var a = arch.ToLowerInvariant();
        return PlatformInfo.IsArm64
            ? a is "arm64" or "aarch64"
            : a is "x86_64" or "x64" or "amd64";
    }

    // ---- 下载与校验 ----

    /// <summary>优先使用 BMCLAPI 镜像的版本 JSON，失败后从版本清单查找。</summary>
    private async Task<JsonNode?> GetVersionJsonAsync(string id, CancellationToken ct)
    {
        // Any mirror failure is swallowed and the code falls back to the manifest. The id must
        // match exactly (ordinal). An id not in the manifest returns null, which
        // InstallVanillaAsync turns into an error.
        id = RequireSafeId(id);
        try
        {
            if (UseMirror)
            {
                var mirr = await GetJsonAsync(new[] { Bmcl + "/version/" + id + "/json" }, ct);
                if (mirr is not null) return mirr;
            }
        }
        catch { }
        var manifest = await GetJsonAsync(new[]
        {
            UseMirror ? Bmcl + "/mc/game/version_manifest_v2.json" : "",
            OfficialManifest
        }, ct);
        foreach (var v in J.Array(J.Node(manifest, "versions")))
            if (J.Str(J.Node(v, "id"), "") == id)
                return await GetJsonAsync(new[] { J.Str(J.Node(v, "url"), "") }, ct);
        return null;
    }

    private async Task<JsonNode?> GetJsonAsync(IEnumerable<string> urls, CancellationToken ct)
    {
        // URLs are tried in order, and the first non-blank response that parses is returned. HTTP
        // and parse errors move on to the next URL. If every URL fails, the result is null.
        foreach (var url in urls)
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                var text = await _http.GetStringAsync(url, ct);
                if (!string.IsNullOrWhiteSpace(text)) return JsonNode.Parse(text);
            }
            // The caller's cancellation ends the fetch; a timeout still moves on to the next URL.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
        return null;
    }

    /// <summary>依次尝试多个源；提供 sha1 时校验完整性；写出到 .part 后替换。</summary>
    private async Task DownloadAsync(IEnumerable<string> urls, string dest, CancellationToken ct,
        Action<(long Bytes, long Total)>? onProgress, string sha1 = "", long knownSize = -1)
    {
        // SHA-1 is enforced only when the given value is exactly 40 hex characters. Otherwise any
        // completed download is accepted.
        string? expected = IsSha1(sha1) ? sha1.ToLowerInvariant() : null;
        var errors = new List<string>();
        foreach (var url in urls)
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            try
            {
                // The file is downloaded to "<dest>.part", so dest itself is never left
                // half-written.
                var part = dest + ".part";
                var progress = onProgress is null ? null : new Progress<(long Bytes, long Total)>(p => onProgress((p.Bytes, p.Total)));
                await _download.DownloadFileAsync(url, part, progress, ct, knownSize);
                if (expected is not null)
                {
                    var actual = await Sha1Async(part, ct);
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(part);
                        throw new IOException("下载文件 SHA1 校验失败");
                    }
                }
                // The final progress callback reports the file's length as both bytes and total,
                // so the bar completes even when the server gave no size.
                var len = new FileInfo(part).Length;
                onProgress?.Invoke((len, len));
                // The old file is deleted first, then the verified part is moved into place.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
                return;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { errors.Add(url + " → " + ex.Message); }
        }
        // The combined message lists each tried URL with its error.
        throw new IOException("下载失败：" + string.Join("；", errors));
    }

    /// <summary>
    /// A file is valid when it exists and is non-empty, matches the size if a positive size is
    /// known, and matches the SHA-1 if a well-formed one is given. With size -1 and no hash, any
    /// non-empty file passes.
    /// </summary>
    private static async Task<bool> IsValidAsync(string path, string sha1, long size, CancellationToken ct)
    {
        if (!File.Exists(path)) return false;
        var info = new FileInfo(path);
        if (info.Length <= 0) return false;
        if (size > 0 && info.Length != size) return false;
        if (!IsSha1(sha1)) return true;
        return string.Equals(await Sha1Async(path, ct), sha1.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> Sha1Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA1.HashDataAsync(stream, ct);
        // Lowercase hex, matching the lowercased expected values used by the callers.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Exactly 40 characters, all hex digits in either case.
    /// </summary>
    private static bool IsSha1(string? value) =>
        value is { Length: 40 } && value.All(Uri.IsHexDigit);

    private static string RequireSafeId(string? id)
    {
        // The id is trimmed before validation, and callers continue with the trimmed value.
        var text = (id ?? "").Trim();
        if (!DataPaths.IsSafeId(text)) throw new InvalidOperationException("版本标识包含非法字符，已拒绝安装");
        return text;
    }

    internal static string? SafeLibraryPath(string relative)
    {
        // Returns an absolute path only when it lies strictly inside the Libraries root. A path
        // equal to the root fails, because a trailing separator is required, and the comparison is
        // ordinal.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) return null;
        var root = Path.GetFullPath(DataPaths.Libraries).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private static string PathFromName(string name)
    {
        // Example: "a.b:lib:1.0:extra" becomes "a/b/lib/1.0/lib-1.0-extra.jar". Fewer than three
        // parts gives an empty path, parts after the fourth are ignored, and the extension is
        // always .jar.
        if (string.IsNullOrWhiteSpace(name)) return "";
        // group:artifact:version[:classifier]
        var parts = name.Split(':');
        if (parts.Length < 3) return "";
        var group = parts[0].Replace('.', '/');
        var artifact = parts[1];
        var version = parts[2];
        var classifier = parts.Length > 3 ? "-" + parts[3] : "";
        return $"{group}/{artifact}/{version}/{artifact}-{version}{classifier}.jar";
    }

    /// <summary>
    /// A best-effort delete. A locked or missing file is silently left alone.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Appends one timestamped line under the logs folder, ignoring any write error.
    /// </summary>
    private static void Log(string file, string text)
    {
        try
        {
            Directory.CreateDirectory(DataPaths.Logs);
            File.AppendAllText(Path.Combine(DataPaths.Logs, file), $"{DateTime.Now:s} {text}{Environment.NewLine}");
        }
        catch { }
    }
}
