/*
 * Talks to the launcher's backend over HTTP and downloads files to disk. One HttpClient serves API
 * calls: it fetches JSON for the launcher config, server status, player stats and ban status,
 * which the code maps field by field into model objects, and it also posts JSON bodies. A second
 * HttpClient serves downloads. DownloadFileAsync retries whole attempts, probes the size and range
 * support with ProbeAsync, then fetches either in parallel byte ranges to `.seg` files that are
 * merged afterwards, or over one resumable stream. VerifySize checks the finished file against the
 * known length. Partial files left on disk let a later call resume instead of starting over.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalveLia.Models;

namespace JalveLia.Services;

public sealed class ApiClient
{
    /// <summary>
    /// Client for API calls: responses are decompressed, redirects are followed up to five times,
    /// and each request is limited to 15 seconds by the client itself. GetJsonAsync and
    /// PostJsonAsync both go through it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Client for file downloads. Decompression is off so that Content-Length and byte ranges count
    /// the same bytes that land on disk. Its timeout is infinite, so a long transfer ends only
    /// through the caller's token.
    /// </summary>
    private readonly HttpClient _downloadHttp;

    /// <summary>
    /// Reads the environment variable on every get, so a change takes effect without a restart;
    /// trailing slashes are stripped so that paths starting with "/" can be appended directly.
    /// </summary>
    public static string DefaultBaseUrl
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("BRAVELIO_API_BASE")?.Trim();
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env.TrimEnd('/');
            }

            return "https://api.gameserver.example";
        }
    }

    /// <summary>
    /// An outside service's address. With BRAVELIO_UPSTREAM_BASE set, its scheme and host give way
    /// to that base and its path and query stay; unset, the address is returned as it is.
    /// </summary>
    public static string Upstream(string url)
    {
        string? env = Environment.GetEnvironmentVariable("BRAVELIO_UPSTREAM_BASE")?.Trim();
        if (string.IsNullOrWhiteSpace(env))
        {
            return url;
        }

        string rest = new Uri(url).PathAndQuery;
        return env.TrimEnd('/') + (rest == "/" ? "" : rest);
    }

    public string BaseUrl { get; }

    public ApiClient(string? baseUrl = null)
    {
        // The trailing slash is trimmed here as well as in DefaultBaseUrl, because an explicit
        // baseUrl skips that getter.
        BaseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        });
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BravelioLauncher/" + PlatformInfo.AppVersion + " (macOS)");
        HttpClientHandler downloadHandler = new()
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            MaxConnectionsPerServer = 64,
        };
        _downloadHttp = new HttpClient(downloadHandler);
        // Downloads may run for many minutes; cancellation comes only from the token passed to
        // each send.
        _downloadHttp.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        _downloadHttp.DefaultRequestHeaders.UserAgent.ParseAdd("BravelioLauncher/" + PlatformInfo.AppVersion + " (macOS)");
    }

    /// <summary>
    /// A non-2xx status throws HttpRequestException, and a body that is not JSON throws from
    /// JsonNode.Parse. An empty or whitespace body gives null instead. GetConfigAsync lets these
    /// throw, while the other Get methods catch them.
    /// </summary>
    public async Task<JsonNode?> GetJsonAsync(string path, CancellationToken ct = default)
    {
        using HttpResponseMessage res = await _http.GetAsync(BaseUrl + path, ct);
        res.EnsureSuccessStatusCode();
        string text = await res.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    public async Task<LauncherConfig> GetConfigAsync(CancellationToken ct = default)
    {
        LauncherConfig cfg = new LauncherConfig();
        // A failed fetch throws, so the caller can fall back to its cached config.
        JsonNode? root = await GetJsonAsync("/api/config", ct);
        // An empty body yields a config with every field at its constructor default rather than an
        // error.
        if (root is null)
        {
            return cfg;
        }

        cfg.ServerName = J.Str(J.Node(root, "serverName"), "");
        cfg.ServerAddress = J.Str(J.Node(root, "serverAddress"), "");
        cfg.Address = J.Str(J.Node(root, "address"), "");
        cfg.MinLauncherVersion = J.Str(J.Node(root, "minLauncherVersion"), "");
        cfg.News = J.Str(J.Node(root, "news"), "");
        cfg.LauncherSessionUrl = J.Str(J.Node(root, "launcherSessionUrl"), "");
        cfg.LauncherHandshakeUrl = J.Str(J.Node(root, "launcherHandshakeUrl"), "");
        // When the primary key comes out blank, the alternate key "handshakeUrl" is tried.
        if (string.IsNullOrWhiteSpace(cfg.LauncherHandshakeUrl))
        {
            cfg.LauncherHandshakeUrl = J.Str(J.Node(root, "handshakeUrl"), "");
        }

        if (J.Node(root, "announcement") is JsonObject ann)
        {
            cfg.Announcement = new AnnouncementInfo
            {
                Enabled = J.Bool(J.Node(ann, "enabled"), false),
                Title = J.Str(J.Node(ann, "title"), ""),
                Level = J.Str(J.Node(ann, "level"), "info"),
                Body = J.Str(J.Node(ann, "body"), ""),
                LinkText = J.Str(J.Node(ann, "linkText"), ""),
                LinkUrl = J.Str(J.Node(ann, "linkUrl"), ""),
                UpdatedAt = J.Str(J.Node(ann, "updatedAt"), ""),
            };
        }

        if (J.Node(root, "banNotice") is JsonObject bnCfg)
        {
            cfg.BanNotice = ParseBanNotice(bnCfg);
        }

        if (J.Node(root, "update") is JsonObject upd)
        {
            cfg.Update = ParseUpdate(upd);
        }

        // The mac block starts from the shared update fields, then re-reads some of them:
        // MinVersion falls back to "minLauncherVersion", and it adds SizeBytes, which ParseUpdate
        // does not read.
        if (J.Node(root, "mac") is JsonObject mac)
        {
            cfg.Mac = ParseUpdate(mac);
            cfg.Mac.Enabled = J.Bool(J.Node(mac, "enabled"), true);
            cfg.Mac.MinVersion = J.Str(J.Node(mac, "minVersion"), J.Str(J.Node(mac, "minLauncherVersion"), ""));
            cfg.Mac.LatestVersion = J.Str(J.Node(mac, "latestVersion"), cfg.Mac.LatestVersion);
            if (string.IsNullOrWhiteSpace(cfg.Mac.DownloadUrl))
            {
                cfg.Mac.DownloadUrl = J.Str(J.Node(mac, "downloadUrl"), "");
            }

            cfg.Mac.SizeBytes = J.Long(J.Node(mac, "sizeBytes"), 0L);
        }

        // Each object-valued property becomes one package keyed by its property name. Non-object
        // values, and packages whose download URL comes out blank, are left out of MacPackages.
        if (J.Node(root, "macPackages") is JsonObject pkgs)
        {
            foreach (KeyValuePair<string, JsonNode?> entry in pkgs)
            {
                if (entry.Value is JsonObject pkg)
                {
                    UpdateInfo info = ParseUpdate(pkg);
                    info.DownloadUrl = J.Str(J.Node(pkg, "downloadUrl"), info.DownloadUrl);
                    info.Sha256 = J.Str(J.Node(pkg, "sha256"), info.Sha256);
                    info.SizeBytes = J.Long(J.Node(pkg, "sizeBytes"), 0L);
                    if (!string.IsNullOrWhiteSpace(info.DownloadUrl))
                    {
                        cfg.MacPackages[entry.Key] = info;
                    }
                }
            }
        }

        JsonNode? modpacks = J.Node(root, "modpacks");
        cfg.Modpacks = new ModpackManifest
        {
            Default = J.Str(J.Node(modpacks, "default"), ""),
            List = J.Array(J.Node(modpacks, "list")).Select(ParseModpack).Where(static p => p.Id.Length > 0).ToList(),
        };

        // Releases and their items are appended in JSON order, so the displayed changelog follows
        // the server's order.
        foreach (JsonNode? relNode in J.Array(J.Node(root, "changelog")))
        {
            ChangelogRelease release = new ChangelogRelease
            {
                Version = J.Str(J.Node(relNode, "version"), ""),
                Date = J.Str(J.Node(relNode, "date"), ""),
                Label = J.Str(J.Node(relNode, "label"), ""),
                Current = J.Bool(J.Node(relNode, "current"), false),
            };
            foreach (JsonNode? entryNode in J.Array(J.Node(relNode, "items")))
            {
                release.Items.Add(new ChangelogItem
                {
                    Type = J.Str(J.Node(entryNode, "type"), ""),
                    Text = J.Str(J.Node(entryNode, "text"), ""),
                });
            }

            cfg.Changelog.Add(release);
        }

        if (J.Node(root, "downloadUrls") is JsonObject dl)
        {
            foreach (KeyValuePair<string, JsonNode?> entry in dl)
            {
                // Blank values are skipped, so DownloadUrls only holds keys with a usable URL.
                string? url = J.Str(entry.Value, "");
                if (!string.IsNullOrWhiteSpace(url))
                {
                    cfg.DownloadUrls[entry.Key] = url;
                }
            }
        }

        return cfg;
    }

    /// <summary>
    /// Shared by the "update" and "mac" blocks and each macPackages entry. Enabled defaults to true
    /// here, so an entry without the key counts as enabled.
    /// </summary>
    private static UpdateInfo ParseUpdate(JsonNode node) => new UpdateInfo
    {
        Enabled = J.Bool(J.Node(node, "enabled"), true),
        LatestVersion = J.Str(J.Node(node, "latestVersion"), ""),
        MinVersion = J.Str(J.Node(node, "minVersion"), ""),
        ForceUpdate = J.Bool(J.Node(node, "forceUpdate"), false),
        DownloadUrl = J.Str(J.Node(node, "downloadUrl"), ""),
        Sha256 = J.Str(J.Node(node, "sha256"), ""),
        Signature = J.Str(J.Node(node, "signature"), ""),
        ReleaseNotes = J.Str(J.Node(node, "releaseNotes"), ""),
        PublishedAt = J.Str(J.Node(node, "publishedAt"), ""),
    };

    /// <summary>
    /// A modpack without a loader is treated as "vanilla".
    /// </summary>
    private static ModpackInfo ParseModpack(JsonNode? node) => new ModpackInfo
    {
        Id = J.Str(J.Node(node, "id"), ""),
        Name = J.Str(J.Node(node, "name"), ""),
        McVersion = J.Str(J.Node(node, "mcVersion"), ""),
        Loader = J.Str(J.Node(node, "loader"), "vanilla"),
        LoaderVersion = J.Str(J.Node(node, "loaderVersion"), ""),
        Version = J.Str(J.Node(node, "version"), ""),
        Sha1 = J.Str(J.Node(node, "sha1"), ""),
        SizeBytes = J.Long(J.Node(node, "sizeBytes"), 0L),
        DownloadUrl = J.Str(J.Node(node, "downloadUrl"), ""),
        ReleaseNotes = J.Str(J.Node(node, "releaseNotes"), ""),
        Recommended = J.Bool(J.Node(node, "recommended"), false),
        UpdatedAt = J.Str(J.Node(node, "updatedAt"), ""),
    };

    /// <summary>
    /// Never throws for a failed status fetch: any exception there, including cancellation, returns
    /// a status with its defaults, for example Online at its initial value.
    /// </summary>
    public async Task<ServerStatus> GetStatusAsync(CancellationToken ct = default)
    {
        ServerStatus status = new ServerStatus();
        // The stopwatch spans the whole GetJsonAsync call, body read included. Its reading is used
        // only when the server reports no latencyMs.
        Stopwatch sw = Stopwatch.StartNew();
        JsonNode? root;
        try
        {
            root = await GetJsonAsync("/api/status", ct);
        }
        catch
        {
            return status;
        }

        sw.Stop();
        if (root is null)
        {
            return status;
        }

        status.Online = J.Bool(J.Node(root, "online"), false);
        status.Host = J.Str(J.Node(root, "host"), "");
        if (string.IsNullOrWhiteSpace(status.Host))
        {
            status.Host = J.Str(J.Node(root, "address"), "");
        }

        // 25565 is the port assumed when the server does not send one.
        status.Port = J.Int(J.Node(root, "port"), 25565);
        status.Version = J.Str(J.Node(root, "version"), "");
        status.Source = J.Str(J.Node(root, "source"), "");
        status.LatencyMs = J.NullableNum(J.Node(root, "latencyMs")) ?? sw.ElapsedMilliseconds;
        status.Announcement = J.Str(J.Node(root, "announcement"), "");

        JsonNode? players = J.Node(root, "players");
        if (players is not null)
        {
            status.PlayersOnline = J.Int(J.Node(players, "online"), 0);
            status.PlayersMax = J.Int(J.Node(players, "max"), 0);
        }

        status.TpsOneMinute = J.NullableNum(J.Node(J.Node(root, "tps"), "oneMinute"));
        status.PlaytimeTotalSeconds = J.Long(J.Node(J.Node(root, "playtime"), "totalSeconds"), 0L);
        status.Worlds = ParseWorlds(J.Node(root, "worlds"));
        // The separate worlds endpoint is queried only when the status carried no usable worlds.
        // Its reply may be a bare array or an object with a "list" array, and any failure leaves
        // Worlds empty.
        if (status.Worlds.Count == 0)
        {
            try
            {
                JsonNode? worldRoot = await GetJsonAsync("/api/worlds", ct);
                status.Worlds = ParseWorlds(worldRoot is JsonArray ? worldRoot : J.Node(worldRoot, "list"));
            }
            catch
            {
            }
        }

        if (J.Node(root, "announcementInfo") is JsonObject ann)
        {
            // Enabled is forced to true: the presence of the object is what turns the status
            // announcement on, unlike the config announcement, which reads its own "enabled" flag.
            status.AnnouncementInfo = new AnnouncementInfo
            {
                Enabled = true,
                Title = J.Str(J.Node(ann, "title"), ""),
                Level = J.Str(J.Node(ann, "level"), "info"),
                Body = J.Str(J.Node(ann, "body"), ""),
                LinkText = J.Str(J.Node(ann, "linkText"), ""),
                LinkUrl = J.Str(J.Node(ann, "linkUrl"), ""),
                UpdatedAt = J.Str(J.Node(ann, "updatedAt"), ""),
            };
        }

        return status;
    }

    /// <summary>
    /// Players and Day are assigned only when the JSON value is a number; a string or other kind
    /// leaves them at their WorldStatus defaults. A world is kept when it has a name or an
    /// environment.
    /// </summary>
    private static List<WorldStatus> ParseWorlds(JsonNode? node)
    {
        List<WorldStatus> list = new List<WorldStatus>();
        foreach (JsonNode? item in J.Array(node))
        {
            WorldStatus w = new WorldStatus
            {
                Name = J.Str(J.Node(item, "name"), ""),
                Environment = J.Str(J.Node(item, "environment"), ""),
                EnvironmentKey = J.Str(J.Node(item, "environmentKey"), ""),
                Time = J.Str(J.Node(item, "time"), ""),
                Weather = J.Str(J.Node(item, "weather"), ""),
                Difficulty = J.Str(J.Node(item, "difficulty"), ""),
            };
            JsonNode? p = J.Node(item, "players");
            if (p is not null && p.GetValueKind() == JsonValueKind.Number)
            {
                w.Players = J.Int(p, 0);
            }

            JsonNode? day = J.Node(item, "day");
            if (day is not null && day.GetValueKind() == JsonValueKind.Number)
            {
                w.Day = J.Int(day, 0);
            }

            if (w.Name.Length > 0 || w.Environment.Length > 0)
            {
                list.Add(w);
            }
        }

        return list;
    }

    public async Task<PlayerStats> GetPlayerStatsAsync(string name, CancellationToken ct = default)
    {
        PlayerStats stats = new PlayerStats();
        // A blank name makes no request and returns stats with Found left at its default.
        if (string.IsNullOrWhiteSpace(name))
        {
            return stats;
        }

        try
        {
            JsonNode? root = await GetJsonAsync("/api/player?name=" + Uri.EscapeDataString(name), ct);
            // A reply counts as a match when "ok" is true or when it carries a "name", even if
            // "ok" is false or missing.
            if (root is null || (!J.Bool(J.Node(root, "ok"), false) && J.Node(root, "name") is null))
            {
                return stats;
            }

            stats.Found = true;
            stats.Name = J.Str(J.Node(root, "name"), name);
            stats.Online = J.Bool(J.Node(root, "online"), false);
            stats.PlaytimeSeconds = J.Long(J.Node(root, "playtimeSeconds"), 0L);
            stats.TodaySeconds = J.Long(J.Node(root, "todaySeconds"), 0L);
            stats.WeekSeconds = J.Long(J.Node(root, "weekSeconds"), 0L);
            // DateTime.TryParse uses the current culture. A string without an offset parses as
            // Unspecified, which ToLocalTime treats as UTC. An unparsable value leaves FirstPlayed
            // unset.
            if (DateTime.TryParse(J.Str(J.Node(root, "firstPlayed"), ""), out DateTime fp))
            {
                stats.FirstPlayed = fp.ToLocalTime();
            }
        }
        catch
        {
        }

        return stats;
    }

    public async Task<BanStatus?> GetBanStatusAsync(string? name, string? uuid, CancellationToken ct = default)
    {
        // Null means "unknown": it is returned when there is no identity, when the body is empty,
        // and on any exception, cancellation included.
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(uuid))
        {
            return null;
        }

        try
        {
            // Both parameters are always sent; a missing one goes out as an empty value.
            string q = "/api/ban?name=" + Uri.EscapeDataString(name ?? "") + "&uuid=" + Uri.EscapeDataString(uuid ?? "");
            JsonNode? root = await GetJsonAsync(q, ct);
            if (root is null)
            {
                return null;
            }

            BanStatus status = new BanStatus
            {
                Fresh = J.Bool(J.Node(root, "fresh"), false),
                LastSyncAt = J.Str(J.Node(root, "lastSyncAt"), ""),
                Name = J.Str(J.Node(root, "name"), name ?? ""),
                Banned = J.Bool(J.Node(root, "banned"), false),
            };
            status.Ban = ParseBan(J.Node(root, "ban"));
            status.Notice = ParseBanNotice(J.Node(root, "notice"));
            // A banned flag without a usable ban entry is reported as not banned, so callers that
            // see Banned true can rely on Ban being set.
            if (status.Banned && status.Ban is null)
            {
                status.Banned = false;
            }

            return status;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the node is an object with a non-blank name. Permanent is three-valued:
    /// absent or JSON null stays null, otherwise it holds the boolean read from the node.
    /// </summary>
    public static BanEntryInfo? ParseBan(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return null;
        }

        string nm = J.Str(J.Node(obj, "name"), "");
        if (string.IsNullOrWhiteSpace(nm))
        {
            return null;
        }

        JsonNode? permanentNode = J.Node(obj, "permanent");
        return new BanEntryInfo
        {
            Name = nm,
            Uuid = J.Str(J.Node(obj, "uuid"), ""),
            Reason = J.Str(J.Node(obj, "reason"), ""),
            Source = J.Str(J.Node(obj, "source"), ""),
            Created = J.Str(J.Node(obj, "created"), ""),
            Expires = J.Str(J.Node(obj, "expires"), ""),
            Permanent = permanentNode is null || permanentNode.GetValueKind() == JsonValueKind.Null ? null : J.Bool(permanentNode, false),
        };
    }

    /// <summary>
    /// Always returns an object, never null. A non-object node gives a BanNoticeInfo with its
    /// initial values.
    /// </summary>
    public static BanNoticeInfo ParseBanNotice(JsonNode? node)
    {
        BanNoticeInfo notice = new BanNoticeInfo();
        if (node is not JsonObject obj)
        {
            return notice;
        }

        // The notice is enabled when the key is missing; when the key is present its boolean
        // decides.
        notice.Enabled = J.Node(obj, "enabled") is null || J.Bool(J.Node(obj, "enabled"), false);
        // Title, AppealUrl and AppealText fall back to whatever BanNoticeInfo starts with, rather
        // than to an empty string.
        notice.Title = J.Str(J.Node(obj, "title"), notice.Title);
        notice.Intro = J.Str(J.Node(obj, "intro"), "");
        notice.AppealUrl = J.Str(J.Node(obj, "appealUrl"), notice.AppealUrl);
        notice.AppealText = J.Str(J.Node(obj, "appealText"), notice.AppealText);
        notice.UpdatedAt = J.Str(J.Node(obj, "updatedAt"), "");
        // Whatever the JSON holds, a blank appeal URL is replaced by the fixed appeal address.
        if (string.IsNullOrWhiteSpace(notice.AppealUrl))
        {
            notice.AppealUrl = "https://appeal.gameserver.example";
        }

        return notice;
    }

    /// <summary>
    /// Takes an absolute url, not a path joined to BaseUrl. It never throws. A reply with any
    /// status returns its code, raw text and parsed JSON. StatusCode 0 with an Error text means no
    /// response was obtained.
    /// </summary>
    public async Task<(JsonNode? Json, int StatusCode, string RawText, string Error)> PostJsonAsync(
        string url,
        object body,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        try
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions.Compact), Encoding.UTF8, "application/json");
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Either this linked timeout or the client's own 15-second Timeout ends the request,
            // whichever comes first. Both surface as OperationCanceledException while the caller's
            // token is still live.
            cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(20));
            using HttpResponseMessage res = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            string raw = await res.Content.ReadAsStringAsync(cts.Token);
            JsonNode? json = null;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // A body that is not JSON leaves Json null but still returns RawText, so
                    // callers can show an HTML error page or plain text.
                    json = JsonNode.Parse(raw);
                }
                catch
                {
                }
            }

            return (json, (int)res.StatusCode, raw, "");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, 0, "", "请求超时");
        }
        catch (Exception ex)
        {
            return (null, 0, "", ex.Message);
        }
    }

    public async Task DownloadFileAsync(
        string url,
        string destPath,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken ct,
        long knownSize = -1L,
        int segmentCap = 8,
        int maxAttempts = 1)
    {
        // Every attempt but the last swallows its failure and starts again from what is on disk.
        // A cancellation is never retried.
        for (int attempt = 1; attempt < maxAttempts; attempt++)
        {
            try
            {
                await DownloadFileAsync(url, destPath, progress, ct, knownSize, segmentCap);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !ct.IsCancellationRequested)
            {
            }
        }

        // The '!' asserts that destPath has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        (long probedTotal, bool acceptRanges) = await ProbeAsync(url, ct);
        // The probed size wins. Otherwise the caller's knownSize is used, and it may stay -1,
        // which turns off the size check and resume.
        long total = probedTotal > 0 ? probedTotal : knownSize;
        // Segments are used only when the server accepts byte ranges, the size is at least 3 MiB
        // (3,145,728 bytes), and at least two segments are allowed.
        if (acceptRanges && total >= 3 * 1024 * 1024 && segmentCap >= 2)
        {
            try
            {
                await DownloadSegmentedAsync(url, destPath, total, progress, ct, segmentCap);
                VerifySize(destPath, total);
                return;
            }
            catch (OperationCanceledException)
            {
                // The .seg files are kept on cancellation, so a later call with the same size and
                // segment cap picks up where these segments stopped.
                throw;
            }
            catch (Exception)
            {
                // Any other failure, including a merged file whose size check fails, removes only
                // the merged file and falls back to a single connection starting from zero bytes.
                TryDelete(destPath);
                // 分段下载失败时退回单连接下载
            }
        }

        await DownloadSingleAsync(url, destPath, total, progress, ct);
        VerifySize(destPath, total);
    }

    /// <summary>
    /// A size of zero or less means unknown and skips the check. A mismatch throws, which the retry
    /// loop in DownloadFileAsync treats like any other failed attempt.
    /// </summary>
    private void VerifySize(string path, long total)
    {
        if (total <= 0)
        {
            return;
        }

        long actual = new FileInfo(path).Length;
        if (actual != total)
        {
            throw new IOException($"下载不完整（{actual} / {total} 字节）");
        }
    }

    /// <summary>
    /// Returns the total size, or -1 when it is unknown, and whether ranged requests work. Every
    /// exception here, cancellation included, is swallowed, and the caller's next request sees the
    /// token instead.
    /// </summary>
    private async Task<(long total, bool acceptRanges)> ProbeAsync(string url, CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage head = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage res = await _downloadHttp.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, ct);
            if (res.IsSuccessStatusCode)
            {
                long total = res.Content.Headers.ContentLength ?? -1;
                // Either an Accept-Ranges value of "bytes" or a Content-Range header on the HEAD
                // reply counts as range support.
                bool ranges = res.Headers.AcceptRanges.Contains("bytes") || res.Content.Headers.ContentRange is not null;
                // A HEAD reply without a usable length falls through to the ranged GET below
                // rather than being trusted.
                if (total > 0)
                {
                    return (total, ranges);
                }
            }
        }
        catch
        {
        }

        try
        {
            using HttpRequestMessage probe = new HttpRequestMessage(HttpMethod.Get, url);
            // Asks for only the first byte. A 206 reply's Content-Range carries the full length.
            // Because only headers are read, a server that ignores the range and starts sending
            // the whole file is not read to the end.
            probe.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
            using HttpResponseMessage res = await _downloadHttp.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, ct);
            long? crTotal = res.Content.Headers.ContentRange?.Length;
            if (crTotal is > 0)
            {
                return (crTotal.Value, true);
            }

            long total = res.Content.Headers.ContentLength ?? -1;
            // Without Content-Range, the length counts as range support only when the status is
            // 206. A 200 reply gives the full size but no ranges.
            return (total, total > 0 && res.StatusCode == HttpStatusCode.PartialContent);
        }
        catch
        {
        }

        return (-1L, false);
    }

    private async Task DownloadSingleAsync(string url, string destPath, long total, IProgress<(long Done, long Total)>? progress, CancellationToken ct)
    {
        long existing = File.Exists(destPath) ? new FileInfo(destPath).Length : 0L;
        // A file already at the full size is reported as complete without any request.
        if (total > 0 && existing == total)
        {
            progress?.Report((existing, total));
            return;
        }

        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
        // Resume only when a partial file is shorter than the known total. With an unknown total,
        // or a file longer than the total, the download starts over and overwrites the file.
        bool resumable = existing > 0 && total > existing;
        if (resumable)
        {
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
        }

        using HttpResponseMessage res = await _downloadHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A server that ignores the Range header replies 200 with the whole body, so the partial
        // file must be rewritten from the start, not appended to.
        if (resumable && res.StatusCode != HttpStatusCode.PartialContent)
        {
            existing = 0;
        }

        res.EnsureSuccessStatusCode();
        // Example: total 10,000,000 and existing 4,000,000 send "bytes=4000000-"; a 206 reply
        // appends, and done starts at 4,000,000.
        FileMode mode = existing > 0 && res.StatusCode == HttpStatusCode.PartialContent
            ? FileMode.Append
            : FileMode.Create;
        await using Stream input = await res.Content.ReadAsStreamAsync(ct);
        FileStream output = new FileStream(destPath, mode, FileAccess.Write, FileShare.None, 81920, true);
        await using (output)
        {
            byte[] buffer = new byte[81920];
            long done = mode == FileMode.Append ? existing : 0L;
            // Starting at -1000 makes the first chunk report at once; after that, reports come at
            // most every 150 ms.
            long last = -1000L;
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                int read = await input.ReadAsync(buffer, ct);
                if (read <= 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                long now = clock.ElapsedMilliseconds;
                if (now - last >= 150)
                {
                    last = now;
                    // With an unknown total, the bytes written so far stand in as the total, so
                    // the progress shows as full throughout.
                    progress?.Report((done, total > 0 ? total : done));
                }
            }

            // The final report always goes out, even when the last chunk fell inside the throttle
            // window.
            progress?.Report((done, total > 0 ? total : done));
        }
    }

    private async Task DownloadSegmentedAsync(
        string url,
        string destPath,
        long total,
        IProgress<(long Done, long Total)>? progress,
        CancellationToken ct,
        int segmentCap)
    {
        // Example: with a 50 MiB total and a cap of 8, 50 MiB / 2 MiB = 25, so 8 segments. A 5 MiB
        // total gives 5 / 2 = 2 (integer division), so 2 segments, whatever the cap. The count is
        // never over 16.
        int segCountCandidate = Math.Min(Math.Max(2, segmentCap), (int)Math.Max(2, total / (2L * 1024 * 1024)));
        int segCount = Math.Min(segCountCandidate, 16);
        // The last segment takes the remainder: a total of 10,000,001 split in two gives
        // 0–4,999,999 and 5,000,000–10,000,000.
        long segSize = total / segCount;
        List<(long Start, long End, string Path)> segments = new List<(long, long, string)>();
        for (int i = 0; i < segCount; i++)
        {
            long start = i * segSize;
            long end = i == segCount - 1 ? total - 1 : start + segSize - 1;
            // Segment file names depend only on destPath and the index, so a run with the same
            // total and segment count reuses the same byte ranges and files.
            segments.Add((start, end, destPath + ".seg" + i));
        }

        long done = 0L;
        long last = -1000L;
        Stopwatch clock = Stopwatch.StartNew();
        // The initial and maximum counts both equal the number of segments, so every segment can
        // hold the gate at the same time.
        SemaphoreSlim gate = new SemaphoreSlim(segments.Count, segments.Count);
        async Task FetchSegment((long Start, long End, string Path) seg)
        {
            long have = File.Exists(seg.Path) ? new FileInfo(seg.Path).Length : 0L;
            // Example: a 4,000,000-byte segment with 1,500,000 bytes on disk needs 2,500,000 more
            // and asks for Start+1,500,000 through End. A complete segment is only counted toward
            // progress.
            long need = seg.End - seg.Start + 1 - have;
            if (need <= 0)
            {
                AddProgress(have);
                return;
            }

            await gate.WaitAsync(ct);
            try
            {
                using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(seg.Start + have, seg.End);
                using HttpResponseMessage res = await _downloadHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                res.EnsureSuccessStatusCode();
                await using Stream input = await res.Content.ReadAsStreamAsync(ct);
                // Bytes on disk are kept only when the server answers 206. Otherwise the segment
                // file is recreated.
                FileMode mode = have > 0 && res.StatusCode == HttpStatusCode.PartialContent
                    ? FileMode.Append
                    : FileMode.Create;
                // Bytes kept from an earlier run count toward progress like newly read ones.
                if (mode == FileMode.Append)
                {
                    AddProgress(have);
                }

                FileStream output = new FileStream(seg.Path, mode, FileAccess.Write, FileShare.None, 1048576, true);
                await using (output)
                {
                    byte[] buffer = new byte[1 << 20];
                    while (true)
                    {
                        int read = await input.ReadAsync(buffer, ct);
                        if (read <= 0)
                        {
                            break;
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        AddProgress(read);
                    }
                }
            }
            finally
            {
                gate.Release();
            }
        }

        void AddProgress(long delta)
        {
            // Segments run concurrently, so the running total is kept with Interlocked. The
            // throttle timestamp itself is a plain field.
            long now = Interlocked.Add(ref done, delta);
            long ts = clock.ElapsedMilliseconds;
            if (ts - last < 150)
            {
                return;
            }

            last = ts;
            progress?.Report((now, total));
        }

        try
        {
            // WhenAll waits for every segment before it throws, so segments that finished keep
            // their files for the next attempt.
            await Task.WhenAll(segments.Select(FetchSegment).ToList());
            // The merge writes segments in index order into a truncated destPath. Any failure
            // here, including cancellation, leaves the segment files in place.
            await using (FileStream output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true))
            {
                foreach ((long Start, long End, string Path) seg in segments)
                {
                    await using FileStream input = File.OpenRead(seg.Path);
                    await input.CopyToAsync(output, ct);
                }
            }

            // Segment files are deleted only after the whole merge has been written.
            foreach ((long Start, long End, string Path) seg in segments)
            {
                TryDelete(seg.Path);
            }

            progress?.Report((total, total));
        }
        finally
        {
            gate.Dispose();
        }
    }

    /// <summary>
    /// Any error during deletion is ignored, so a locked or vanished file does not fail the
    /// download path that calls it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
