/*
 * Installs a modpack archive into a staging folder in two phases. First it downloads every file
 * listed in the index's "files" array, up to 16 at a time, checking each against its hash. Then it
 * extracts the archive's overrides/ entries over the result. Both phases drop any relative path
 * that contains ".." or resolves outside the staging folder. Download failures are collected and
 * raised together only after all downloads finish, and in that case overrides are not applied.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JalveLia.Models;

namespace JalveLia.Services;

/// <summary>
/// 安装 .mrpack：并发拉取 files 清单（带哈希校验）→ 铺 overrides。
/// </summary>
public sealed class MrpackInstaller
{
    private readonly ApiClient _api;

    public MrpackInstaller(ApiClient api) => _api = api;

    public async Task InstallAsync(string archive, JsonNode index, string staging,
        IProgress<GameInstallProgress>? progress, double from, double to, CancellationToken ct)
    {
        // The trailing separator is removed so the prefix checks below can append exactly one. As
        // a result, only paths inside the staging folder match, never the folder itself.
        var stagingFull = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar);
        var entries = new List<(string Path, List<string> Urls, string Sha1, string Sha512, long Size, bool ClientSkip)>();
        foreach (var f in J.Array(J.Node(index, "files")))
        {
            var path = J.Str(J.Node(f, "path")).Replace('\\', '/').TrimStart('/');
            // Backslashes are normalised and leading slashes stripped, so "/mods\x.jar" becomes
            // "mods/x.jar". Entries that fail these checks are skipped silently rather than
            // failing the install.
            if (path.Length == 0 || path.Contains("..")) continue;
            var fullPath = Path.GetFullPath(Path.Combine(stagingFull, path));
            if (!fullPath.StartsWith(stagingFull + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;

            // Only an env.client value of "unsupported", in any letter case, marks a file as
            // skipped; a missing or different value keeps it.
            var clientEnv = J.Str(J.Node(J.Node(f, "env"), "client"));
            var urls = J.Array(J.Node(f, "downloads")).Select(u => J.Str(u)).Where(u => u.Length > 0).ToList();
            var hashes = J.Node(f, "hashes");
            entries.Add((path, urls, J.Str(J.Node(hashes, "sha1")), J.Str(J.Node(hashes, "sha512")),
                J.Long(J.Node(f, "fileSize")), clientEnv.Equals("unsupported", StringComparison.OrdinalIgnoreCase)));
        }

        var todo = entries.Where(e => !e.ClientSkip).ToList();
        var total = todo.Count;
        var done = 0;
        var failed = new ConcurrentQueue<string>();
        // The semaphore caps concurrent downloads at 16; every file still gets its task at once
        // and waits at the gate.
        using var gate = new SemaphoreSlim(16, 16);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var lastReport = -1000L;
        progress?.Report(new GameInstallProgress("pack", from, $"下载模组文件 0/{total}…", 0, total));

        await Task.WhenAll(todo.Select(async file =>
        {
            await gate.WaitAsync(ct);
            try
            {
                var dest = Path.Combine(staging, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // The counter is taken before the download finishes, so n counts files started,
                // and that is the number the progress text shows.
                var n = Interlocked.Increment(ref done);
                // There are up to three attempts (0, 1, 2), 500 ms apart, and each passes
                // maxAttempts: 4 to the client. Each attempt takes the next listed address in
                // turn, so a dead first address leaves the others to try. A hash mismatch counts
                // as a failed attempt. Cancellation is rethrown at once rather than retried.
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        await _api.DownloadFileAsync(file.Urls[attempt % file.Urls.Count], dest, null, ct, maxAttempts: 4);
                        if (!await VerifyAsync(dest, file.Sha512, file.Sha1, ct))
                            throw new IOException("哈希校验失败");
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // After the third failed attempt, the path and message are recorded and
                        // this file ends without throwing, so the other downloads carry on.
                        if (attempt >= 2) { failed.Enqueue(file.Path + "：" + ex.Message); break; }
                        await Task.Delay(500, ct);
                    }
                }

                var now = clock.ElapsedMilliseconds;
                // Reports are throttled to one per 300 ms, and lastReport starts at -1000 so the
                // first file through always reports. Example: from 10, to 60, total 200 and n 50
                // give 10 + 50 × 0.25 = 22.5. Math.Max guards a total of 0, and Math.Min keeps pct
                // at or below to.
                if (now - lastReport >= 300)
                {
                    lastReport = now;
                    var pct = from + (to - from) * Math.Min(1.0, (double)n / Math.Max(1, total));
                    progress?.Report(new GameInstallProgress("pack", pct, $"下载模组文件 {n}/{total}…", n, total));
                }
            }
            finally { gate.Release(); }
        }).ToList());

        // The message carries the failure count and at most the first three queued messages.
        if (!failed.IsEmpty)
            throw new IOException($"有 {failed.Count} 个模组文件下载失败（{string.Join("；", failed.Take(3))}）");

        // to - 1 marks the overrides phase just below the final progress value.
        progress?.Report(new GameInstallProgress("pack", to - 1, "铺 overrides…", total, total));
        using var zip = ZipFile.OpenRead(archive);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var name = entry.FullName.Replace('\\', '/');
            // The prefix match ignores case, so "Overrides/" also counts. Directory entries and
            // empty names are skipped, because folders are created from the file paths themselves.
            if (!name.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase)) continue;
            var rel = name["overrides/".Length..];
            if (rel.Length == 0 || rel.EndsWith('/') || rel.Contains("..")) continue;
            var target = Path.GetFullPath(Path.Combine(stagingFull, rel));
            if (!target.StartsWith(stagingFull + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite on, an override replaces a downloaded file at the same path. An entry
            // that fails to extract fails the install.
            try { entry.ExtractToFile(target, overwrite: true); }
            catch (Exception ex) { throw new IOException("铺 overrides 失败：" + rel + "（" + ex.Message + "）", ex); }
        }

        progress?.Report(new GameInstallProgress("pack", to, "整合包文件就绪", total, total));
    }

    /// <summary>sha512 优先，否则 sha1。</summary>
    private static async Task<bool> VerifyAsync(string path, string sha512, string sha1, CancellationToken ct)
    {
        // sha512 must be 128 characters and sha1 40 to be used, and the comparison ignores case.
        // If neither hash has a usable length, the file passes on existence alone.
        if (!File.Exists(path)) return false;
        if (sha512.Length == 128)
        {
            await using var fs = File.OpenRead(path);
            var hash = Convert.ToHexString(await SHA512.HashDataAsync(fs, ct)).ToLowerInvariant();
            return string.Equals(hash, sha512, StringComparison.OrdinalIgnoreCase);
        }
        if (sha1.Length == 40)
        {
            await using var fs = File.OpenRead(path);
            var hash = Convert.ToHexString(await SHA1.HashDataAsync(fs, ct)).ToLowerInvariant();
            return string.Equals(hash, sha1, StringComparison.OrdinalIgnoreCase);
        }
        return true;
    }
}
