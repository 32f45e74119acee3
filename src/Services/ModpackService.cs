/*
 * Installs a modpack into a per-pack instance directory. InstallAsync reuses a cached archive when
 * its size and SHA1 match, or downloads it again. It then picks mrpack, client or zip by the
 * archive's entries, unpacks it into a fresh staging directory, and has GameInstaller ensure the
 * game and loader version. CommitAsync moves any old instance to a backup directory, renames
 * staging into place and copies player data back. It then writes the JSON record that GetInstalled
 * and IsReady read. Staging is deleted on every failure in InstallAsync, while the cached archive
 * is kept for the next attempt.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalveLia.Models;

namespace JalveLia.Services;

/// <summary>
/// 整合包安装=在 instance/&lt;id&gt;/ 下"落地"一份完整的 .minecraft（mods / config 等），
/// 并安装对应的原版核心与加载器版本。
///
/// 整合包文件格式：
///   mrpack —— Modrinth 整合包格式，根目录含 modrinth.index.json。
///   client —— 含 minecraft/ 或 versions/ 目录的客户端包。
///   zip    —— 根目录即 .minecraft 的内容。
///
/// 安全：解包时拒绝含 ".." 或越界的条目（防 zip-slip）。
/// 重装时保留玩家的存档、截图、资源包、光影包与 options.txt / servers.dat。
/// </summary>
public sealed class ModpackService
{
    /// <summary>
    /// _api performs downloads and supplies the base URL for relative links; _installer ensures the
    /// game and loader version.
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly GameInstaller _installer = new();

    /// <summary>整合包已安装信息（存于 DataPaths.InstanceFile）。</summary>
    public static InstalledInstance? GetInstalled(string id)
    {
        // An unsafe id is rejected before any path is built; a missing, unreadable or malformed
        // record gives null and counts as not installed.
        if (!DataPaths.IsSafeId(id)) return null;
        try
        {
            var p = DataPaths.InstanceFile(id);
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<InstalledInstance>(File.ReadAllText(p));
        }
        catch { return null; }
    }

    /// <summary>instance 已安装、版本匹配、mods 目录存在。</summary>
    public static bool IsReady(string id, ModpackInfo pack)
    {
        var inst = GetInstalled(id);
        // Ready needs three things: a record version equivalent to the offered pack, its game
        // version installed, and a mods directory. If any is missing, the caller has to reinstall.
        if (inst == null || !VersionCompare.Equivalent(inst.Version, pack.Version)) return false;
        if (!GameInstaller.IsInstalled(inst.VersionId)) return false;
        return Directory.Exists(Path.Combine(DataPaths.InstanceDir(id), "mods"));
    }

    /// <summary>下载整合包 + 安装加载器 + 解包到 instance/&lt;id&gt;/，返回用于启动的 versionId。</summary>
    public async Task<string> InstallAsync(ModpackInfo pack, IProgress<GameInstallProgress>? progress, CancellationToken ct)
    {
        if (!DataPaths.IsSafeId(pack.Id)) throw new InvalidOperationException("整合包标识非法");
        if (string.IsNullOrWhiteSpace(pack.DownloadUrl)) throw new InvalidOperationException("整合包下载地址为空");

        var instanceDir = DataPaths.InstanceDir(pack.Id);
        // A new GUID in each name keeps this run's staging and backup apart from leftovers of
        // earlier runs.
        var staging = Path.Combine(DataPaths.Instances, $".staging-{pack.Id}-{Guid.NewGuid():N}");
        var backup = Path.Combine(DataPaths.Instances, $".backup-{pack.Id}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(DataPaths.Instances);

        try
        {
            // ---------- ① 下载或复用整合包 ----------
            var archive = DataPaths.DownloadCache(pack.Id, pack.Version);
            // A size of 0 or less means unknown and becomes -1, which turns off the length check
            // below.
            var size = pack.SizeBytes > 0 ? pack.SizeBytes : -1;
            // The cache is reused only if the file exists, its length matches any known size, and
            // its SHA1 matches when a 40-character hash is given. Hashes of any other length skip
            // the hash check.
            var need = !File.Exists(archive)
                       || (size > 0 && new FileInfo(archive).Length != size);
            if (!need && pack.Sha1.Length == 40
                && !string.Equals(await Sha1Async(archive, ct), pack.Sha1, StringComparison.OrdinalIgnoreCase))
                need = true;
            if (need)
            {
                TryDelete(archive);
                progress?.Report(new GameInstallProgress("pack", 2, "下载整合包…", 0, 0));
                var archiveDl = ResolveUrl(pack.DownloadUrl);
                // Byte progress maps onto 0–40 of the overall scale; for example 30 MB of 60 MB
                // reports 20.
                var archiveProgress = progress == null ? null : new Progress<(long d, long t)>(p =>
                    progress.Report(new GameInstallProgress("pack",
                        p.t > 0 ? Math.Min(40, p.d * 40.0 / p.t) : 0,
                        "下载整合包 " + JavaService.FormatSize(p.d) + " / " + JavaService.FormatSize(p.t),
                        p.d, p.t)));
                await _api.DownloadFileAsync(archiveDl, archive, archiveProgress, ct, size, 8);
                // A mismatch after download deletes the file, so the next attempt downloads again
                // instead of trusting a bad cache.
                if (pack.Sha1.Length == 40 &&
                    !string.Equals(await Sha1Async(archive, ct), pack.Sha1, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(archive);
                    throw new IOException("整合包 SHA1 校验失败，文件可能损坏，请重试");
                }
            }

            // ---------- ② 解包到暂存区 ----------
            progress?.Report(new GameInstallProgress("pack", 42, "解包整合包…", 0, 0));
            var format = DetectFormat(archive);
            string versionId;
            if (format == "mrpack")
            {
                var index = await ReadMrpackIndexAsync(archive, ct);

                // 使用清单里的加载器版本
                var lv = index?["dependencies"]?["fabric-loader"]?.GetValue<string>();
                // A fabric-loader entry in the index overrides the pack's loader and version; the
                // pack object is changed, so EnsureVersionAsync and the record written later both
                // use the index values.
                if (!string.IsNullOrWhiteSpace(lv))
                {
                    pack.Loader = "fabric";
                    pack.LoaderVersion = lv.Trim();
                }

                // 展开 mod 与配置
                var mr = new MrpackInstaller(_api);
                // The mrpack installer reports its progress within the 45–92 range of the overall
                // scale.
                await mr.InstallAsync(archive, index, staging, progress, 45, 92, ct);

                // 安装 Fabric 加载器
                progress?.Report(new GameInstallProgress("pack", 93, "安装 Fabric 加载器…", 0, 0));
                versionId = await _installer.EnsureVersionAsync(pack.McVersion, pack.Loader, pack.LoaderVersion, progress, ct);
            }
            else
            {
                // 客户端包：根目录已含 .minecraft 的全部内容，直接落到 staging
                ExtractClientZip(archive, staging, ct);
                progress?.Report(new GameInstallProgress("pack", 90, "装配游戏版本…", 0, 0));
                versionId = await _installer.EnsureVersionAsync(pack.McVersion, pack.Loader, pack.LoaderVersion, progress, ct);
            }

            // ---------- ③ 把暂存区装进 instance/<id>/（遇已有则先挪到备份区，再接存档/设置）----------
            return await CommitAsync(pack, staging, backup, instanceDir, versionId, format, progress, ct);
        }
        catch (OperationCanceledException)
        {
            // Only staging is removed; the cached archive stays so a retry can reuse it once it
            // passes the size and hash checks.
            TryDeleteDir(staging);
            throw;
        }
        catch
        {
            TryDeleteDir(staging);
            throw;
        }
    }

    /// <summary>把已解包的暂存区落地，覆盖 / 保留玩家数据。</summary>
    async Task<string> CommitAsync(ModpackInfo pack, string staging, string backup, string instanceDir,
        string versionId, string format, IProgress<GameInstallProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new GameInstallProgress("pack", 95, "保留存档与设置…", 0, 0));

        // 1) 把旧 instance/<id>/ 挪到备份区（保存存档、screenshots、options.txt 等）
        if (Directory.Exists(instanceDir))
        {
            // A leftover backup with the same name is deleted first, because Directory.Move fails
            // when its target already exists.
            if (Directory.Exists(backup))
                Directory.Delete(backup, true);
            // From here until step 3 the old instance exists only under the backup path.
            Directory.Move(instanceDir, backup);
        }

        // 2) 暂存区直接 rename 成 instance/<id>/
        try { Directory.Move(staging, instanceDir); }
        catch
        {
            // The old instance goes back into place, so a failed rename loses nothing.
            if (Directory.Exists(backup) && !Directory.Exists(instanceDir)) Directory.Move(backup, instanceDir);
            throw;
        }

        // 3) 把备份区里的存档与设置接回新 instance/<id>/（重装时玩家的内容不丢）
        if (Directory.Exists(backup))
        {
            var restored = true;
            // Player folders are merged without overwrite, so files shipped by the new pack win
            // and only missing files are added back.
            foreach (var rel in new[] { "saves", "screenshots", "resourcepacks", "shaderpacks" })
            {
                var src = Path.Combine(backup, rel);
                if (!Directory.Exists(src)) continue;
                var dst = Path.Combine(instanceDir, rel);
                try { CopyDirectory(src, dst, overwrite: false); } catch { restored = false; }
            }
            foreach (var f in new[] { "options.txt", "servers.dat" })
            {
                var src = Path.Combine(backup, f);
                if (!File.Exists(src)) continue;
                // options.txt and servers.dat are overwritten, so the player's settings replace
                // any the pack ships.
                try { File.Copy(src, Path.Combine(instanceDir, f), overwrite: true); } catch { restored = false; }
            }
            // The backup is deleted only after a full restore; after a failed one it stays, so no
            // save is lost. A failed delete is ignored.
            if (restored) try { Directory.Delete(backup, true); } catch { }
        }

        // 4) 写清单
        var inst = new InstalledInstance
        {
            Id = pack.Id,
            Name = pack.Name,
            McVersion = pack.McVersion,
            Loader = pack.Loader,
            LoaderVersion = pack.LoaderVersion,
            Version = pack.Version,
            Format = format,
            VersionId = versionId,
            InstalledAt = DateTime.Now.ToString("o"),
        };
        Directory.CreateDirectory(instanceDir);
        // The record is written last; its Version and VersionId are what IsReady compares against
        // the offered pack.
        await File.WriteAllTextAsync(DataPaths.InstanceFile(pack.Id),
            JsonSerializer.Serialize(inst, JsonOptions.Indented), ct);

        progress?.Report(new GameInstallProgress("pack", 100, pack.Name + " 已安装", 0, 0));
        return versionId;
    }

    /// <summary>
    /// Absolute http(s) links pass through unchanged; a relative one is joined to the API base URL
    /// with exactly one slash, so "packs/a.zip" gives BaseUrl + "/packs/a.zip".
    /// </summary>
    string ResolveUrl(string url)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return url;
        return _api.BaseUrl + (url.StartsWith('/') ? url : "/" + url);
    }

    // ---------------------------------------------------------
    // 整合包文件格式判定
    // ---------------------------------------------------------
    static string DetectFormat(string archive)
    {
        // Checks run in order: a root modrinth.index.json means mrpack; then any minecraft/ or
        // versions/ path means client; anything else is zip. Client and zip are extracted the same
        // way.
        using var zip = ZipFile.OpenRead(archive);
        // Modrinth 整合包（.mrpack）：根目录有 modrinth.index.json
        if (zip.Entries.Any(e => e.FullName.Replace('\\', '/').TrimStart('/') == "modrinth.index.json"))
            return "mrpack";

        // 所有条目路径
        var tops = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        // 含 minecraft/ 或 versions/ 目录，视为客户端包
        if (tops.Any(n => n.StartsWith("minecraft/", StringComparison.OrdinalIgnoreCase) || n == "minecraft/"))
            return "client";
        if (tops.Any(n => n.StartsWith("versions/", StringComparison.OrdinalIgnoreCase)))
            return "client";

        return "zip";
    }

    /// <summary>读取 Modrinth 整合包的 modrinth.index.json。</summary>
    static async Task<JsonNode> ReadMrpackIndexAsync(string archive, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        // The index must sit at the archive root after backslashes become slashes and leading
        // slashes are trimmed.
        var entry = zip.Entries.FirstOrDefault(e =>
            e.FullName.Replace('\\', '/').TrimStart('/') == "modrinth.index.json")
            ?? throw new InvalidOperationException("整合包缺少 modrinth.index.json");
        await using var s = entry.Open();
        using var r = new StreamReader(s);
        var json = await r.ReadToEndAsync(ct);
        return JsonNode.Parse(json) ?? throw new InvalidOperationException("modrinth.index.json 解析失败");
    }

    // ---------------------------------------------------------
    // 客户端包解包（根目录即 .minecraft 的全部内容）
    // ---------------------------------------------------------
    static void ExtractClientZip(string archive, string target, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        // The trailing separator is trimmed so the prefix test below can append exactly one.
        var root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var e in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var rel = e.FullName.Replace('\\', '/');
            // Directory entries are skipped because each file's parent folder is created as it is
            // extracted.
            if (string.IsNullOrWhiteSpace(rel) || rel.EndsWith('/')) continue;
            // Any path containing "..", even "a..b", is skipped. Paths that resolve outside the
            // root are also skipped silently rather than failing the install.
            if (rel.Contains("..")) continue;
            var dest = Path.GetFullPath(Path.Combine(root, rel));
            if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // A file that fails to extract fails the install, so it is never recorded as complete.
            try { e.ExtractToFile(dest, true); }
            catch (Exception ex) { throw new IOException("整合包文件解包失败：" + rel + "（" + ex.Message + "）", ex); }
        }
        // 若整合包把真正的内容包在 minecraft/ 子目录里：把它的内容提上来
        var nested = Path.Combine(target, "minecraft");
        if (Directory.Exists(nested) && !File.Exists(Path.Combine(target, "versions", "index.json")))
        {
            foreach (var d in Directory.EnumerateDirectories(nested))
            {
                var dest = Path.Combine(target, Path.GetFileName(d));
                if (!Directory.Exists(dest)) Directory.Move(d, dest); else CopyDirectory(d, dest, overwrite: true);
            }
            foreach (var f in Directory.EnumerateFiles(nested))
            {
                var dest = Path.Combine(target, Path.GetFileName(f));
                if (!File.Exists(dest)) File.Move(f, dest);
            }
            TryDeleteDir(nested);
        }
    }

    // ---------------------------------------------------------
    // 通用：文件系统工具
    // ---------------------------------------------------------
    static void CopyDirectory(string source, string target, bool overwrite)
    {
        Directory.CreateDirectory(target);
        // Creates every subfolder first, including empty ones, then copies the files.
        foreach (var d in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, d);
            Directory.CreateDirectory(Path.Combine(target, rel));
        }
        foreach (var f in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, f);
            var dest = Path.Combine(target, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Without overwrite, a file already at the target is kept and the copy goes on.
            if (overwrite || !File.Exists(dest)) File.Copy(f, dest, overwrite);
        }
    }

    /// <summary>
    /// Lowercase hex output; callers compare it case-insensitively with the pack's hash.
    /// </summary>
    static async Task<string> Sha1Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA1.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Best-effort cleanup: errors are swallowed, so a locked folder can remain without failing the
    /// caller.
    /// </summary>
    public static void TryDeleteDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }
    public static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
