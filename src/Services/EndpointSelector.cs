/*
 * Chooses between a direct IPv6 TCP route and an IPv4 tunnel route by timing a connection to each,
 * then shares that choice. GetAsync returns an in-memory choice under ten minutes old or joins one
 * in-flight probe; RefreshAsync forces a probe and saves the result in memory and on disk, and
 * Warm runs it in the background. The static constructor seeds memory from the disk file.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalveLia.Services;

/// <summary>
/// TCP 线路的 IPv6 优先与自动降级（桌面端）。
/// IPv6 直连为主线路；IPv6 不可达时改走 IPv4 穿透线路。
/// </summary>
public static class EndpointSelector
{
    public const string Ipv6Address = "mc6.game-server.example:25565";
    public const string Ipv4Address = "frp-oak.com:26122";
    private const string Ipv6Host = "mc6.game-server.example";
    private const int Ipv6Port = 25565;
    private const string Ipv4Host = "frp-oak.com";
    private const int Ipv4Port = 26122;
    /// <summary>
    /// Per-attempt connect timeout; with two attempts a dead route costs about five seconds plus
    /// DNS time.
    /// </summary>
    private const int TimeoutMs = 2500;
    private const int Attempts = 2;

    // Keep a disk cache so launches share one choice instead of re-probing.
    private static readonly string CacheFile = System.IO.Path.Combine(DataPaths.Config, "endpoint-cache.json");
    private static readonly object Gate = new();
    private static Choice? _cached;
    private static DateTime _cachedAt;
    private static Task<Choice>? _inflight;

    static EndpointSelector()
    {
        try
        {
            if (System.IO.File.Exists(CacheFile))
            {
                var c = JsonSerializer.Deserialize<Choice>(System.IO.File.ReadAllText(CacheFile));
                // A saved choice is used only while its own timestamp is under ten minutes old;
                // unreadable files are ignored and a probe runs instead.
                if (c is not null && DateTime.Now - c.At < TimeSpan.FromMinutes(10)) { _cached = c; _cachedAt = c.At; }
            }
        }
        catch { }
    }

    /// <summary>是否应由客户端自动选择线路（设置里留空，或显式写 auto / 官方根域名）。</summary>
    public static bool IsAuto(string? address)
    {
        string t = (address ?? "").Trim().ToLowerInvariant();
        // Blank input, auto, or the root domain with or without its default port, ignoring case
        // and surrounding spaces, all mean automatic selection.
        return t.Length == 0 || t == "auto" || t == "game-server.example" || t == "game-server.example:25565";
    }

    public sealed class Choice
    {
        public string Address { get; init; } = Ipv4Address;   // 实际采用的 host:port
        public string Kind { get; init; } = "ipv4";           // ipv6 | ipv4
        public int? Ipv6Ms { get; init; }
        public int? Ipv4Ms { get; init; }
        public DateTime At { get; init; } = DateTime.Now;

        /// <summary>
        /// Kind decides which latency must be present; when both probes failed, Kind is ipv4 with
        /// no IPv4 time, so Available is false.
        /// </summary>
        public bool Available => Kind == "ipv6" ? Ipv6Ms is not null : Ipv4Ms is not null;
        public string Detail => !Available ? "线路不可用（IPv6 与樱花均未连通）"
            : Kind == "ipv6" ? $"IPv6 直连 {Ipv6Ms}ms"
            : $"樱花穿透 {Ipv4Ms}ms" + (Ipv6Ms is not null ? $"（IPv6 {Ipv6Ms}ms）" : "（无 IPv6）");
    }

    /// <summary>返回缓存或重新探测；并发调用只触发一次探测。</summary>
    public static async Task<Choice> GetAsync(bool force = false)
    {
        Task<Choice> pending;
        lock (Gate)
        {
            // GetAsync never writes _cached; only RefreshAsync and the static constructor do, so
            // without them every call probes. force skips the cache but still joins a probe
            // already running.
            if (!force && _cached is not null && DateTime.Now - _cachedAt < TimeSpan.FromMinutes(10)) return _cached;
            _inflight ??= Task.Run(ProbeAsync);
            pending = _inflight;
        }
        var choice = await pending;
        // Clearing the finished task lets the next uncached call start a new probe instead of
        // reusing this result.
        lock (Gate) { if (ReferenceEquals(_inflight, pending)) _inflight = null; }
        return choice;
    }

    /// <summary>忽略短缓存强制重新探测，并刷新磁盘缓存。</summary>
    public static async Task<Choice> RefreshAsync()
    {
        var c = await GetAsync(force: true);
        lock (Gate) { _cached = c; _cachedAt = c.At; }
        try { System.IO.Directory.CreateDirectory(DataPaths.Config);
              System.IO.File.WriteAllText(CacheFile, JsonSerializer.Serialize(c, JsonOptions.Indented)); } catch { }
        return c;
    }

    /// <summary>后台预热，不阻塞 UI。</summary>
    public static void Warm()
    {
        _ = Task.Run(async () => { try { await RefreshAsync(); } catch { } });
    }

    private static async Task<Choice> ProbeAsync()
    {
        // 两条线路并行探测：IPv6 主机只试 IPv6 地址，穿透主机只试 IPv4 地址。
        var v6Task = ProbeAsync(Ipv6Host, Ipv6Port, AddressFamily.InterNetworkV6);
        var v4Task = ProbeAsync(Ipv4Host, Ipv4Port, AddressFamily.InterNetwork);
        await Task.WhenAll(v6Task, v4Task);
        var v6 = await v6Task; var v4 = await v4Task;
        Choice choice;
        // Example: IPv4 at 100ms gives a limit of 135ms, so IPv6 at 130ms wins and IPv6 at 140ms
        // falls back to IPv4.
        if (v6.HasValue && v4.HasValue)
        {
            // 两条都通：IPv6 延迟不超过 IPv4 的 1.2 倍加 15ms 就优先。
            choice = v6.Value <= v4.Value * 1.2 + 15
                ? new Choice { Address = Ipv6Address, Kind = "ipv6", Ipv6Ms = v6, Ipv4Ms = v4 }
                : new Choice { Address = Ipv4Address, Kind = "ipv4", Ipv6Ms = v6, Ipv4Ms = v4 };
        }
        else if (v6.HasValue) choice = new Choice { Address = Ipv6Address, Kind = "ipv6", Ipv6Ms = v6 };
        else if (v4.HasValue) choice = new Choice { Address = Ipv4Address, Kind = "ipv4", Ipv4Ms = v4 };
        else choice = new Choice { Address = Ipv4Address, Kind = "ipv4" };
        // Rebuilt so At records when probing finished, the moment the ten-minute cache age is
        // measured from.
        return new Choice { Address = choice.Address, Kind = choice.Kind, Ipv6Ms = choice.Ipv6Ms, Ipv4Ms = choice.Ipv4Ms, At = DateTime.Now };
    }

    /// <summary>对指定协议族的解析结果做 TCP 连接，最多 2 次，首次连通即返回延迟；全部失败返回 null。</summary>
    private static async Task<int?> ProbeAsync(string host, int port, AddressFamily family)
    {
        IPAddress[] addrs;
        try { addrs = await Dns.GetHostAddressesAsync(host); }
        catch { return null; }
        // Only the first resolved address of the wanted family is tried; a host with none counts
        // as unreachable.
        var target = addrs.FirstOrDefault(a => a.AddressFamily == family);
        if (target is null) return null;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            // A fresh stopwatch per attempt makes the result the successful attempt's time alone;
            // a timeout cancels ConnectAsync and the caught exception moves on to the next
            // attempt.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient(family);
                using var cts = new CancellationTokenSource(TimeoutMs);
                await client.ConnectAsync(target, port, cts.Token);
                sw.Stop();
                if (client.Connected) return (int)sw.ElapsedMilliseconds;
            }
            catch { }
        }
        return null;
    }
}
