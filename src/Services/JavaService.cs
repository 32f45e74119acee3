/*
 * Finds, checks and installs Java runtimes on macOS. ScanAsync collects candidate java binaries
 * from the bundled JRE folder, the standard JDK folders, Homebrew, java_home and which. It runs
 * each one through VersionAsync and ParseMajor and keeps the sorted result in a shared cache
 * guarded by Gate. FindSuitableAsync picks from that cache. When nothing fits, EnsureAsync
 * downloads a JDK archive, checks its size and SHA-256, extracts it with tar or the .NET tar
 * reader, and moves the JDK into the data folder. It then clears the cache so the next scan sees
 * the new runtime.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JalveLia.Models;

namespace JalveLia.Services;

/// <summary>
/// Java 探测 / 版本解析 / 下载：
/// RealPath 归一化路径、ProcessStartInfo.ArgumentList、下载失败换候选地址。
/// </summary>
public static class JavaService
{
    /// <summary>
    /// Holds the last scan result for all callers. It is read and replaced only while Gate is held,
    /// and EnsureAsync clears it after an install.
    /// </summary>
    private static readonly List<JavaRuntime> Cache = new();
    private static readonly object Gate = new();

    /// <summary>扫描可用的 Java 运行时。</summary>
    public static async Task<List<JavaRuntime>> ScanAsync(bool force = false, CancellationToken ct = default)
    {
        lock (Gate)
        {
            // Returns a copy so callers can't change the cached list; force skips the cache and
            // rescans.
            if (!force && Cache.Count > 0) return Cache.ToList();
        }
        var candidates = new List<(string Path, string Source)>();
        // Keeps a candidate only if the file exists and the exact path string isn't already
        // listed. Different links to one binary are still both kept here; ScanAsync merges them
        // later by resolved path.
        void Add(string? path, string source)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            if (candidates.Any(c => string.Equals(c.Path, path, StringComparison.Ordinal))) return;
            candidates.Add((path, source));
        }
        // 内置 JRE.
        try
        {
            if (Directory.Exists(DataPaths.Jre))
                foreach (var f in Directory.EnumerateFiles(DataPaths.Jre, "java", SearchOption.AllDirectories))
                {
                    // Separators are normalised so the suffix test works either way. Only files
                    // inside a bin folder count, so other files named java are skipped.
                    var n = f.Replace('\\', '/');
                    if (n.EndsWith("/bin/java", StringComparison.Ordinal)) Add(f, "内置");
                }
        }
        catch { }
        // macOS 常见 JDK 目录.
        string[] roots =
        {
            "/Library/Java/JavaVirtualMachines",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Java", "JavaVirtualMachines"),
        };
        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                // Each JDK bundle is expected to keep its binary at Contents/Home/bin/java;
                // bundles without it are dropped by Add.
                foreach (var dir in Directory.EnumerateDirectories(root))
                    Add(Path.Combine(dir, "Contents", "Home", "bin", "java"), "系统 JDK");
            }
            catch { }
        }
        // Homebrew.
        foreach (var opt in new[] { "/opt/homebrew/opt", "/usr/local/opt" })
        {
            try
            {
                if (!Directory.Exists(opt)) continue;
                foreach (var dir in Directory.EnumerateDirectories(opt, "openjdk*"))
                {
                    // Two layouts are tried for each openjdk* folder, the plain bin/java and the
                    // JDK bundle under libexec; Add keeps whichever exists.
                    Add(Path.Combine(dir, "bin", "java"), "Homebrew");
                    Add(Path.Combine(dir, "libexec", "openjdk.jdk", "Contents", "Home", "bin", "java"), "Homebrew");
                }
            }
            catch { }
        }
        try
        {
            // java_home prints the home of the default JDK; if the tool is missing or fails, the
            // exception is swallowed and this source is skipped.
            var home = (await RunCaptureAsync("/usr/libexec/java_home", "", ct)).Trim();
            Add(Path.Combine(home, "bin", "java"), "java_home");
        }
        catch { }
        try
        {
            // which prints the first java on PATH; RealPath later maps a link to its real binary
            // so it can merge with other sources.
            var resolved = (await RunCaptureAsync("/usr/bin/which", "java", ct)).Trim();
            Add(resolved, "PATH");
        }
        catch { }
        var result = new List<JavaRuntime>();
        foreach (var (path, source) in candidates)
        {
            // Cancellation is checked between candidates because each version probe starts a
            // process.
            ct.ThrowIfCancellationRequested();
            var version = await VersionAsync(path, ct);
            int major = ParseMajor(version);
            // Candidates whose version can't be read or parsed (major 0) are dropped.
            if (major <= 0) continue;
            result.Add(new JavaRuntime(RealPath(path), version, major, source));
        }
        // Duplicates by resolved path keep the first entry, so the source follows probe order:
        // bundled, system JDK, Homebrew, java_home, PATH. The list is then sorted by major
        // ascending, then by path.
        result = result.GroupBy(r => r.Path, StringComparer.Ordinal).Select(g => g.First())
            .OrderBy(r => r.Major).ThenBy(r => r.Path, StringComparer.Ordinal).ToList();
        // The cache is replaced as a whole under the lock, so readers see either the old list or
        // the new one.
        lock (Gate)
        {
            Cache.Clear();
            Cache.AddRange(result);
        }
        return result;
    }

    /// <summary>返回不低于 required 的最低版本 Java。</summary>
    public static async Task<JavaRuntime?> FindSuitableAsync(int required, CancellationToken ct = default)
    {
        // A non-positive requirement defaults to 21.
        if (required <= 0) required = 21;
        var all = await ScanAsync(false, ct);
        // Picks the lowest major that still meets the requirement. For example, with 17, 21 and 23
        // installed and 20 required, the 21 runtime is returned.
        return all.Where(r => r.Major >= required).OrderBy(r => r.Major).FirstOrDefault();
    }

    public static async Task<int> MajorVersionAsync(string javaPath, CancellationToken ct = default)
    {
        // A blank or missing path returns 0 without starting a process, the same result as an
        // unparseable version.
        if (string.IsNullOrWhiteSpace(javaPath) || !File.Exists(javaPath)) return 0;
        return ParseMajor(await VersionAsync(javaPath, ct));
    }

    /// <summary>调 `java -version`，从 stderr（常见）或 stdout 中提取版本号。</summary>
    public static async Task<string> VersionAsync(string javaPath, CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo(javaPath)
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
            };
            // ArgumentList passes -version as a single argument with no shell quoting.
            psi.ArgumentList.Add("-version");
            using var proc = Process.Start(psi);
            if (proc == null) return "";
            // Both streams are read at once, before the wait, so a full pipe buffer can't keep the
            // process from exiting.
            var errTask = proc.StandardError.ReadToEndAsync(ct);
            var outTask = proc.StandardOutput.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The wait is capped at 8 seconds on top of the caller's token; on timeout the whole
            // process tree is killed.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            try { await proc.WaitForExitAsync(timeout.Token); }
            catch { try { proc.Kill(true); } catch { } }
            var text = await errTask + await outTask;
            // Takes the quoted token after "version", e.g. openjdk version "21.0.2" yields 21.0.2.
            // Without a match it returns the first output line as is.
            var match = Regex.Match(text, "version \"(?<v>[^\"]+)\"");
            return match.Success ? match.Groups["v"].Value : (text.Split('\n').FirstOrDefault()?.Trim() ?? "");
        }
        catch { return ""; }
    }

    public static int ParseMajor(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return 0;
        // Reads the leading number and an optional second one. Old 1.x versions report x as the
        // major, e.g. "1.8.0_392" gives 8, while "21.0.2" gives 21 and "9" gives 9. Text that
        // doesn't start with a digit gives 0.
        var m = Regex.Match(version, @"^(?<a>\d+)(?:\.(?<b>\d+))?");
        if (!m.Success) return 0;
        int a = int.Parse(m.Groups["a"].Value);
        if (a == 1 && m.Groups["b"].Success && int.TryParse(m.Groups["b"].Value, out int b)) return b;
        return a;
    }

    /// <summary>
    /// 确保有可用 Java：没有就从 Adoptium 下载对应架构 JDK 到 DataPaths.Jre。
    /// 下载过程整体算进 Java 阶段进度（0-95），解压/切换 5%。
    /// </summary>
    public static async Task<string> EnsureAsync(int required, IProgress<LaunchProgressInfo>? progress, CancellationToken ct)
    {
        // Uses the same default of 21 as FindSuitableAsync, and this value is reused in the URL,
        // the archive name and the install folder.
        int req = required > 0 ? required : 21;
        var current = await FindSuitableAsync(req, ct);
        // An already suitable runtime returns at once; no folders are created and no network is
        // used.
        if (current != null) return current.Path;
        progress?.Report(new LaunchProgressInfo("java", 0, $"准备下载 Java {req}…"));
        Directory.CreateDirectory(DataPaths.Jre);
        Directory.CreateDirectory(DataPaths.Downloads);
        // Requests the latest JDK build of the required major for this architecture; the address
        // goes through ApiClient.Upstream first.
        var url = ApiClient.Upstream($"https://api.adoptium.net/v3/assets/latest/{req}/hotspot?architecture={PlatformInfo.AdoptiumArch}&image_type=jdk&os=mac&vendor=eclipse");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"BravelioLauncher/{PlatformInfo.AppVersion}");
        // 1) 取包信息.
        var text = await http.GetStringAsync(url, ct);
        // The reply is an array, and only the first entry's binary.package is read. J gives empty
        // strings and zero for missing fields, so only a missing name or link stops the install.
        var array = JsonNode.Parse(text);
        var node = J.Array(array).FirstOrDefault();
        var package = J.Node(J.Node(node, "binary"), "package");
        var name = J.Str(J.Node(package, "name"));
        var link = J.Str(J.Node(package, "link"));
        var checksum = J.Str(J.Node(package, "checksum")).Trim();
        var size = J.Long(J.Node(package, "size"));
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(link))
            throw new InvalidOperationException("没有拿到 Java 下载地址，请检查网络后重试");
        // The archive name depends only on major and architecture, so an archive left by an
        // earlier run is reused if it passes the checks below.
        var archive = Path.Combine(DataPaths.Downloads, $"jdk-{req}-{PlatformInfo.AdoptiumArch}.tar.gz");
        // A leftover archive counts as good if the expected size is unknown or matches. If a
        // checksum is given, its SHA-256 must also match (compared case-insensitively), or the
        // file is deleted and downloaded again.
        bool ok = File.Exists(archive) && (size <= 0 || new FileInfo(archive).Length == size);
        if (ok && checksum.Length > 0 && !string.Equals(await Sha256Async(archive, ct), checksum, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(archive);
            ok = false;
        }
        if (!ok)
        {
            // The API link is tried first; GitHub links also get a proxied copy as a fallback.
            var candidates = new List<string> { link };
            if (link.Contains("github.com", StringComparison.OrdinalIgnoreCase))
                candidates.Add("https://gh-proxy.com/" + link);
            var client = new ApiClient();
            Exception? last = null;
            foreach (var cand in candidates)
            {
                try
                {
                    // Maps download progress onto 0–95 of the java stage, e.g. 150 MB of 300 MB
                    // reports 47.5. An unknown total reports 0.
                    var p = progress == null ? null : new Progress<(long Done, long Total)>(t =>
                        progress.Report(new LaunchProgressInfo("java",
                            t.Total > 0 ? Math.Min(95, t.Done * 95.0 / t.Total) : 0,
                            $"下载 Java {FormatSize(t.Done)} / {FormatSize(t.Total)}")));
                    await client.DownloadFileAsync(cand, archive, p, ct, size, 8);
                    // Success clears any earlier error, so last is null when a later candidate
                    // works.
                    last = null;
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    // Removes the partial file before the next candidate so it can't pass as a
                    // complete archive.
                    TryDelete(archive);
                }
            }
            // Reached only when every candidate failed; the message carries the last error.
            if (last != null) throw new InvalidOperationException("Java 下载失败：" + last.Message, last);
            // Fresh downloads are checked against the checksum as well; with no checksum the file
            // is kept unchecked.
            if (checksum.Length > 0 && !string.Equals(await Sha256Async(archive, ct), checksum, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(archive);
                throw new InvalidOperationException("Java 安装包 SHA256 校验失败，请重试");
            }
        }
        progress?.Report(new LaunchProgressInfo("java", 96, "解压 Java 运行环境…"));
        var dest = Path.Combine(DataPaths.Jre, $"jdk-{req}-{PlatformInfo.AdoptiumArch}");
        // Extracts into a unique hidden temp folder so a half-extracted tree never sits at dest;
        // the finally block removes it on success or failure.
        var temp = Path.Combine(DataPaths.Jre, ".extract-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Any earlier install at dest is removed first, since Directory.Move fails when the
            // target exists.
            if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
            Directory.CreateDirectory(temp);
            await ExtractTarGzAsync(archive, temp, ct);
            // Finds the JDK root by locating bin/java anywhere in the tree, so both flat layouts
            // and Contents/Home layouts work. The root is two levels above the binary, e.g.
            // .../Contents/Home/bin/java gives .../Contents/Home.
            var javaFile = Directory.EnumerateFiles(temp, "java", SearchOption.AllDirectories)
                .FirstOrDefault(p => p.Replace('\\', '/').EndsWith("/bin/java", StringComparison.Ordinal));
            if (javaFile == null) throw new InvalidOperationException("Java 压缩包结构异常，未找到 bin/java");
            var jdkRoot = Path.GetDirectoryName(Path.GetDirectoryName(javaFile))!;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Moves only the JDK root out of temp; any wrapper folders are removed along with
            // temp.
            Directory.Move(jdkRoot, dest);
            var javaPath = Path.Combine(dest, "bin", "java");
            if (!File.Exists(javaPath)) throw new InvalidOperationException("Java 安装后未找到 bin/java");
            // The archive is deleted only after bin/java is confirmed at dest.
            TryDelete(archive);
            progress?.Report(new LaunchProgressInfo("java", 100, $"Java {req} 已就绪"));
            // Clears the cache so the next scan picks up the new JDK.
            lock (Gate) Cache.Clear();
            return javaPath;
        }
        finally
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true); } catch { }
        }
    }

    private static async Task<string> ExtractTarGzAsync(string archive, string targetDir, CancellationToken ct)
    {
        // macOS 自带 /usr/bin/tar 能直接解 .tar.gz，最稳；失败再用 .NET Tar.
        var tar = PlatformInfo.IsMac ? "/usr/bin/tar" : "tar";
        try
        {
            var psi = new ProcessStartInfo(tar)
            {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
            };
            // -xzf with -C unpacks the gzip tar straight into targetDir; ArgumentList keeps paths
            // with spaces intact.
            psi.ArgumentList.Add("-xzf");
            psi.ArgumentList.Add(archive);
            psi.ArgumentList.Add("-C");
            psi.ArgumentList.Add(targetDir);
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                // A cancel stops tar too, so it never writes into a folder being cleaned up.
                try { await proc.WaitForExitAsync(ct); }
                catch (OperationCanceledException) { try { proc.Kill(true); } catch { } throw; }
                // Only a zero exit counts as success. A non-zero exit, a failed start or a null
                // process falls through to the .NET reader, which overwrites whatever tar already
                // wrote.
                if (proc.ExitCode == 0) return targetDir;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        // 回退：.NET Tar.
        await using var file = File.OpenRead(archive);
        await using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var reader = new System.Formats.Tar.TarReader(gzip);
        string full = Path.GetFullPath(targetDir);
        System.Formats.Tar.TarEntry? entry;
        while ((entry = reader.GetNextEntry()) != null)
        {
            ct.ThrowIfCancellationRequested();
            // Names are made relative. Any name containing ".." or resolving to a path that
            // doesn't start with targetDir is skipped.
            var name = entry.Name.Replace('\\', '/').TrimStart('/');
            if (name.Length == 0 || name.Contains("..")) continue;
            var dest = Path.GetFullPath(Path.Combine(full, name));
            if (!dest.StartsWith(full, StringComparison.Ordinal)) continue;
            // Only directories and regular files are extracted; links and other entry types are
            // ignored.
            switch (entry.EntryType)
            {
                case System.Formats.Tar.TarEntryType.Directory:
                    Directory.CreateDirectory(dest);
                    break;
                case System.Formats.Tar.TarEntryType.RegularFile:
                case System.Formats.Tar.TarEntryType.V7RegularFile:
                    // Parent folders are created because an archive may list a file before, or
                    // without, its directory entry.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, overwrite: true);
                    break;
            }
        }
        return targetDir;
    }

    public static string FormatSize(long bytes)
    {
        // Zero or negative sizes show as unknown, which covers an unknown download total. For
        // example, 1536 gives 1.5 KB and 5242880 gives 5.0 MB.
        if (bytes <= 0) return "未知";
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        if (bytes < 1024 * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.00") + " GB";
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // Returns lowercase hex; the checksum comparisons ignore case anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        // Deletion errors are ignored so cleanup never replaces the error being reported.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static string RealPath(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Follows links to the final target so different links to one binary merge in
            // ScanAsync. A non-link gives null and falls back to the absolute path; any error
            // keeps the input.
            return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName
                   ?? Path.GetFullPath(path);
        }
        catch { return path; }
    }

    private static async Task<string> RunCaptureAsync(string file, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardError = true, CreateNoWindow = true,
        };
        // Supports a single argument only; an empty string adds none.
        if (!string.IsNullOrEmpty(args)) psi.ArgumentList.Add(args);
        using var proc = Process.Start(psi);
        if (proc == null) return "";
        // Stdout is read to the end before the exit wait.
        var output = await proc.StandardOutput.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        return output;
    }
}
