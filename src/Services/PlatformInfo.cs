/*
 * Detects the operating system and process architecture once and maps them to the strings that
 * various APIs and version rules expect. It also wraps a few OS actions: reading total memory,
 * opening links or folders, and reading the tail of log files. Process launches differ per
 * platform and swallow their errors, so callers get no signal when opening fails. TotalPhysicalMb
 * caches its first result, and RecommendedMemoryMb builds on it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalveLia.Services;

/// <summary>平台判定 + 少量系统能力。</summary>
public static class PlatformInfo
{
    public static bool IsMac { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public static bool IsWindows { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    /// <summary>
    /// Every architecture other than Arm64 maps to the x86_64 and x64 values below.
    /// </summary>
    public static bool IsArm64 { get; } = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

    /// <summary>Yggdrasil/兼容 JSON 用的 OS 名。</summary>
    public static string OsName => IsMac ? "osx" : IsWindows ? "windows" : "linux";

    /// <summary>版本 JSON rule 里的 arch 值。</summary>
    public static string ArchRule => IsArm64 ? "arm64" : "x86_64";

    /// <summary>展示用的架构标签。</summary>
    public static string ArchLabel => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>Adoptium API 的 architecture 取值。</summary>
    public static string AdoptiumArch => IsArm64 ? "aarch64" : "x64";

    public static string AppVersion => "1.4.0";

    /// <summary>构建指纹。</summary>
    public static string BuildLabel => AppVersion + " · macOS " + ArchLabel;

    /// <summary>UI 字体回退链。</summary>
    public static string UiFont => IsMac ? "SF Pro Text, PingFang SC, Helvetica Neue"
        : IsWindows ? "Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI"
        : "Noto Sans CJK SC, Noto Sans, DejaVu Sans";

    /// <summary>
    /// Filled by the first TotalPhysicalMb call and reused afterwards.
    /// </summary>
    private static long? _physicalMb;

    /// <summary>物理内存总量（MB）。各平台取不到时退回 GC 上限。</summary>
    public static long TotalPhysicalMb()
    {
        if (_physicalMb is { } cached) return cached;
        long mb = 0;
        try
        {
            if (IsMac)
            {
                // sysctl prints bytes, so 17179869184 bytes gives 16384 MB.
                if (long.TryParse(RunCapture("/usr/sbin/sysctl", "-n hw.memsize").Trim(), out var bytes) && bytes > 0)
                    mb = bytes / 1024 / 1024;
            }
            else if (IsWindows)
            {
                mb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024; // 占位兜底
            }
            else
            {
                // /proc/meminfo reports MemTotal in kB, read through a bash pipeline and divided
                // by 1024.
                var kb = RunCapture("bash", "-c \"grep MemTotal /proc/meminfo | awk '{print $2}'\"").Trim();
                if (long.TryParse(kb, out var k) && k > 0) mb = k / 1024;
            }
        }
        catch { }
        // An empty, unparsable or failed read falls back to the GC's available-memory figure, and
        // the cached result is never below 2048 MB.
        if (mb <= 0) mb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;
        _physicalMb = Math.Max(2048, mb);
        return _physicalMb.Value;
    }

    /// <summary>推荐的游戏内存（按物理内存分档，保留 2 GB 给系统）。</summary>
    public static int RecommendedMemoryMb()
    {
        var mb = TotalPhysicalMb();
        // 16384 MB gives a cap of 4096 and 16384 − 2048 = 14336, so 4096. 8192 MB gives 3072. The
        // 2048 MB floor gives min(2048, max(1536, 0)) = 1536.
        var cap = mb >= 15000 ? 4096 : mb >= 7000 ? 3072 : 2048;
        return (int)Math.Min(cap, Math.Max(1536, mb - 2048));
    }

    public static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // Windows opens the URL through shell execution; other systems pass it as a single
            // argument to open or xdg-open.
            if (IsMac) RunDetached("/usr/bin/open", url);
            else if (IsWindows) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else RunDetached("xdg-open", url);
        }
        catch { }
    }

    public static void OpenPath(string path)
    {
        // Only an existing file or directory is opened; anything else returns without starting a
        // process.
        if (!Directory.Exists(path) && !File.Exists(path)) return;
        try
        {
            if (IsMac) RunDetached("/usr/bin/open", path);
            else if (IsWindows) RunDetached("explorer", path);
            else RunDetached("xdg-open", path);
        }
        catch { }
    }

    public static string ReadLogTail(string path, int lines)
    {
        try
        {
            if (!File.Exists(path)) return "";
            var all = File.ReadAllLines(path);
            // Returns the last `lines` lines. A missing or unreadable file yields "", and so does
            // a lines value of zero or less.
            return string.Join(Environment.NewLine, all.Skip(Math.Max(0, all.Length - lines)));
        }
        catch { return ""; }
    }

    private static void RunDetached(string file, string argument)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes the value as one argument with no shell quoting, so spaces in paths
        // stay intact.
        psi.ArgumentList.Add(argument);
        Process.Start(psi);
    }

    private static string RunCapture(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            if (p == null) return "";
            var output = p.StandardOutput.ReadToEnd();
            // Output is read to the end first, then the wait allows up to 4 seconds for the
            // process to exit. Any launch or read failure returns "".
            p.WaitForExit(4000);
            return output;
        }
        catch { return ""; }
    }
}
